/*
 * Holds proxy host, port and credentials, with value equality over every field so that
 * LauncherState can ignore unchanged assignments. In JSON, the password is stored as Base64 text
 * of bytes protected by Windows DPAPI for the current user, so it decrypts only under that same
 * user account. An empty password is written as null, and a value that cannot be decoded or
 * decrypted reads back as null.
 */
using System;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using log4net;

namespace Launcher.data.persistent
{
    internal class ProxySettings
    {
        public ProxySettings(string? host, int? port, bool useSystemCredentials, string? user, string? password)
        {
            Host = host;
            Port = port;
            UseSystemCredentials = useSystemCredentials;
            User = user;
            Password = password;
        }

        public string? Host { get; set; }
        public int? Port { get; set; }
        public bool UseSystemCredentials { get; set; }
        public string? User { get; set; }
        [JsonConverter(typeof(ProxyPasswordJsonConverter))]
        public string? Password { get; set; }

        public override bool Equals(object? obj)
        {
            return obj is ProxySettings settings &&
                   Host == settings.Host &&
                   Port == settings.Port &&
                   UseSystemCredentials == settings.UseSystemCredentials &&
                   User == settings.User &&
                   Password == settings.Password;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Host, Port, UseSystemCredentials, User, Password);
        }
    }

    internal class ProxyPasswordJsonConverter : JsonConverter<string?>
    {
        /// <summary>
        /// Logs under the LauncherState logger rather than this converter's own type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(LauncherState));

        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                // Text that is not valid Base64 returns false and gives null. Decryption failures,
                // such as a file protected by another user, are caught below.
                if (reader.TryGetBytesFromBase64(out byte[] protectedBytes))
                {
                    var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception e)
            {
                // Logs only the exception type and the first stack-trace line, not the exception
                // message.
                log.ErrorFormat("Failed to decode password: {0} at {1}", e.GetType().Name, e.StackTrace?.Split('\n')[0]);
            }

            return null;
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            // Null and empty both become JSON null, so an empty password reads back as null.
            if (!string.IsNullOrEmpty(value))
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                writer.WriteBase64StringValue(protectedBytes);
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }

}
