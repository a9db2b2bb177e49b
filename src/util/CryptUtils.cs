using System.Security.Cryptography;
using System.Text;

namespace Launcher.util
{
    /// <summary>
    /// Reads values that COSIMA hands over encrypted, such as the OpenID client secret:
    /// ENC(Base64 of a 16 byte IV followed by the AES-256-CBC cipher text), with the SHA-256 hash of
    /// <see cref="LauncherConstants.CRYPT_PASSPHRASE"/> as key.
    /// </summary>
    internal static class CryptUtils
    {
        public static bool IsEncrypted(string value)
        {
            return value.StartsWith(LauncherConstants.CRYPT_PREFIX) && value.EndsWith(LauncherConstants.CRYPT_SUFFIX);
        }

        public static string Decrypt(string value)
        {
            byte[] data = Convert.FromBase64String(value[LauncherConstants.CRYPT_PREFIX.Length..^LauncherConstants.CRYPT_SUFFIX.Length]);
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(LauncherConstants.CRYPT_PASSPHRASE));
            byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
            return Encoding.UTF8.GetString(plain);
        }
    }
}
