/*
 * Looks up installed programs in the machine-wide uninstall registry keys listed in
 * LauncherConstants, and checks for the WebView2 runtime. The three public lookups walk each
 * listed key in turn and hand it to SearchSoftwareInRegistryKey. That method scans the key's
 * subkeys for a display-name substring match and closes the key it was given. The first matching
 * subkey is returned open and disposed by the caller's using.
 */
using log4net;

using Microsoft.Win32;

namespace Launcher.util;

public static class RegistryAccess
{
    private static readonly ILog log = LogManager.GetLogger(typeof(RegistryAccess));

    /// <summary>
    /// Returns true at the first listed key with a subkey whose display name contains the name and,
    /// when a version is given, whose display version contains that version; the outcome is logged
    /// either way.
    /// </summary>
    public static bool IsSoftwareInstalled(string softwareDisplayName, string softwareDisplayVersion = null)
    {
        bool software_found = false;
        foreach (string key in LauncherConstants.INSTALL_REGISTRY_KEY_NAMES)
        {
            RegistryKey softwareRegKey = Registry.LocalMachine.OpenSubKey(key);
            if (softwareRegKey != null)
            {
                using RegistryKey keyForSoftware = SearchSoftwareInRegistryKey(softwareRegKey, softwareDisplayName, softwareDisplayVersion);
                if (keyForSoftware != null)
                {
                    software_found = true;
                    break;
                }
            }
        }

        log.InfoFormat("Found that software {0} ({1}) {2}", softwareDisplayName, softwareDisplayVersion, software_found ? "is installed" : "is NOT installed");
        return software_found;
    }

    public static string GetInstalledSoftwareVersion(string softwareDisplayName)
    {
        foreach (string key in LauncherConstants.INSTALL_REGISTRY_KEY_NAMES)
        {
            RegistryKey softwareRegKey = Registry.LocalMachine.OpenSubKey(key);
            if (softwareRegKey != null)
            {
                using RegistryKey keyForSoftware = SearchSoftwareInRegistryKey(softwareRegKey, softwareDisplayName);
                if (keyForSoftware != null)
                {
                    // A match without a string DisplayVersion does not end the search; the next
                    // listed key is tried, and null comes back if none has one.
                    string version = keyForSoftware.GetValue(LauncherConstants.KEY_DISPLAY_VERSION) as string;
                    if (version != null)
                    {
                        return version;
                    }
                }
            }
        }
        return null;
    }

    public static string GetInstalledSoftwareGUID(string softwareDisplayName)
    {
        foreach (string key in LauncherConstants.INSTALL_REGISTRY_KEY_NAMES)
        {
            RegistryKey softwareRegKey = Registry.LocalMachine.OpenSubKey(key);
            if (softwareRegKey != null)
            {
                using RegistryKey keyForSoftware = SearchSoftwareInRegistryKey(softwareRegKey, softwareDisplayName);
                if (keyForSoftware != null)
                {
                    string uninstall = keyForSoftware.GetValue(LauncherConstants.KEY_UNINSTALL_STRING) as string;
                    if (uninstall != null)
                    {
                        // Strips the msiexec call from the uninstall string, e.g. "MsiExec.exe
                        // /I{…}" becomes "{…}"; strings without those two substrings come back
                        // only trimmed.
                        uninstall = uninstall.Replace("/I", "");
                        uninstall = uninstall.Replace("MsiExec.exe", "").Trim();
                        return uninstall;
                    }
                }
            }
        }
        return null;
    }

    private static RegistryKey SearchSoftwareInRegistryKey(RegistryKey key, string softwareDisplayName, string softwareDisplayVersion = null)
    {
        RegistryKey regKeyOfSoftware = null;
        // Subkeys are opened lazily one at a time; a null result, such as for a subkey that no
        // longer exists, is dropped by OfType.
        foreach (RegistryKey subKey in key.GetSubKeyNames().Select(keyName => { return key.OpenSubKey(keyName); }).OfType<RegistryKey>())
        {
            string subKeyDisplayName = subKey.GetValue(LauncherConstants.KEY_DISPLAY_NAME) as string;
            if (subKeyDisplayName != null && subKeyDisplayName.Contains(softwareDisplayName))
            {

                // Without a version the first name match wins; with one, a name match whose
                // version does not contain it is closed and the scan continues.
                if (softwareDisplayVersion == null)
                {
                    regKeyOfSoftware = subKey;
                    break;
                }

                string subKeyDisplayVersion = subKey.GetValue(LauncherConstants.KEY_DISPLAY_VERSION) as string;
                if (subKeyDisplayVersion != null && subKeyDisplayVersion.Contains(softwareDisplayVersion))
                {
                    regKeyOfSoftware = subKey;
                    break;
                }
            }
            subKey.Close();
        }

        // Closes the key passed in, so callers must not use it afterwards; only the returned
        // subkey stays open.
        key.Close();
        return regKeyOfSoftware;
    }

    public static bool IsWebView2EvergreenInstalled()
    {
        // Checks two EdgeUpdate client keys, in the 32-bit WOW6432Node view and the native view; a
        // non-empty pv value in either counts as installed.
        return new[] {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        }.Any(key =>
        {
            try
            {
                using (var subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (subKey is not null)
                    {
                        object value = subKey.GetValue("pv");
                        if (value != null && value.ToString() != "")
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                // A key that cannot be read, for example for lack of rights, counts as absent
                // instead of failing the whole check.
                return false;
            }
        });
    }
}
