/*
 * Writes connection settings into a rich client's plugin_customization.ini. SetConnectionSettings
 * checks the installation folder and splits the connection URL into host, port and https flag. It
 * then asks IdentifyCustomizationIniFile for the single matching file, loads it, sets global keys
 * through setValue and writes it back in UTF-8. The file is chosen by the name of the plugin
 * folder holding it, tested by PathMatches against name patterns.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;

using Launcher.data.persistent;

using log4net;

using System.Text;
using System.Text.RegularExpressions;

namespace Launcher.util
{
    internal static class RichclientPatcher
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RichclientPatcher));

        /// <summary>
        /// Patches the plugin_customization.ini in RC installation dir with the passed connection url.
        /// </summary>
        /// <param name="richclientPath">the path to the richclient installation for which the configuration will be changed</param>
        /// <param name="connectionUrl">the url of the connection to be set</param>
        public static bool SetConnectionSettings(string richclientPath, string connectionUrl)
        {
            log.InfoFormat("Patching connection url (\"{0}\" for richclient \"{1}\"", connectionUrl, richclientPath);

            if (!Directory.Exists(richclientPath))
            {
                log.ErrorFormat("setConnectionSettings has been called, but given RC path {0} does not exist or is not a directory", richclientPath);
                return false;
            }

            // Throws for a URL that is not absolute and well-formed; the folder check runs first,
            // so a missing folder returns false before the URL is parsed.
            Uri connectionUri = new Uri(connectionUrl);

            // Uri lowercases the scheme, so an upper-case HTTPS also counts.
            bool useHttps = connectionUri.Scheme.Equals("https");
            string host = connectionUri.Host;
            // Uri supplies the scheme's default when no port is written, so an https URL without a
            // port yields 443.
            int port = connectionUri.Port;

            string pluginCustomizationIniFile = IdentifyCustomizationIniFile(richclientPath);
            if (pluginCustomizationIniFile == null)
            {
                log.ErrorFormat("Could not identify unique customization ini in {0}", richclientPath);
                return false;
            }

            log.InfoFormat("Customizing {0}", pluginCustomizationIniFile);

            // parse the configuration file
            var parser = new IniParser.Parser.IniDataParser
            {
                Configuration = { CommentString = "#", AllowKeysWithoutSection = true }
            };

            // Comments start with # and keys outside any section are accepted; the connection keys
            // are read and written in that global part.
            FileIniDataParser iniParser = new FileIniDataParser(parser);
            IniData configurationData = iniParser.ReadFile(pluginCustomizationIniFile, Encoding.UTF8);
            configurationData.SectionKeySeparator = '?';
            log.InfoFormat("{0} was parsed", pluginCustomizationIniFile);

            setValue(configurationData, "de.dordavio.cosima.ui/cmshost", host);
            setValue(configurationData, "de.dordavio.cosima.ui/cmsport", Convert.ToString(port));
            setValue(configurationData, "de.dordavio.cosima.ui/cmshttps", Convert.ToString(useHttps));

            setValue(configurationData, "de.dordavio.cosima.ui/autologin", "true");

            // Only set when the option is on; when it is off, an existing value in the file is
            // left as it is.
            if (LauncherState.Instance.AdvancedSettings.ShowConnectionSettingsInRichClient)
            {
                setValue(configurationData, "de.dordavio.cosima.ui/showAdditionalInformation", "true");
            }

            // write the changes
            iniParser.WriteFile(pluginCustomizationIniFile, configurationData, Encoding.UTF8);
            log.InfoFormat("{0} was overwritten with connection settings for {1}", pluginCustomizationIniFile, connectionUrl);
            return true;

        }

        /// <summary>
        /// Sets or adds a global key and always lowercases the value, e.g. "True" from
        /// Convert.ToString(true) is stored as "true", and a host name is lowercased too. A failed
        /// add is only logged, and SetConnectionSettings still returns true.
        /// </summary>
        private static void setValue(IniData parsedData, String keyName, String value)
        {
            KeyData kd = parsedData.Global.GetKeyData(keyName);
            if (kd != null)
            {
                kd.Value = value.ToLower();
                parsedData.Global.SetKeyData(kd);
            }
            else
            {
                KeyData kd2 = new KeyData(keyName);
                kd2.Value = value.ToLower();
                if (!parsedData.Global.AddKey(kd2))
                {
                    log.ErrorFormat("Could not set {0} key to {1}", keyName, value);
                }
            }
        }

        static string IdentifyCustomizationIniFile(string richClientPath)
        {
            // richclientPath is "customization data" plugin dir aka cosima base plugin dir
            // means we can search for the plugins_customization.ini file inside
            string pluginsDir = Path.Combine(richClientPath, "plugins");

            if (!Directory.Exists(pluginsDir))
            {
                log.ErrorFormat("Plugins directory in {0} does not exist!", pluginsDir);
                return null;
            }

            // Searches every depth below plugins; only files whose containing folder matches
            // de.dordavio, minus the help plugin, remain.
            var plugins = Directory.GetFiles(pluginsDir, "plugin_customization.ini", SearchOption.AllDirectories).ToList();
            plugins = plugins.FindAll(f => IsDordavioPlugin(f));
            plugins = plugins.FindAll(f => !IsHelpPlugin(f));
            // E.g. folders de.dordavio.cosima.ui_1, de.dordavio.help_1 and de.dordavio.cosima.go_1
            // leave two files after the help filter; dropping cosima.go leaves one, which is
            // returned. If exactly one was already left, a cosima.go file is kept.
            if (plugins.Count != 1)
            {
                // if we don't have exactly one de.dordavio plugin (except the help plugin), exclude the cosima go plugin as well
                plugins = plugins.FindAll(f => !IsCosimaGoPlugin(f));
            }

            if (plugins.Count != 1)
            {
                log.ErrorFormat("Could not identify plugin_customization.ini unambigously for richclient {0}", richClientPath);
                return null;
            }
            else
            {
                return plugins.First();
            }
        }

        private static bool IsDordavioPlugin(String path)
        {
            // Unanchored, so any folder name containing de.dordavio followed by at least one
            // character matches; a match slower than 500 ms throws RegexMatchTimeoutException.
            Regex pluginNameRegex = new Regex("de\\.dordavio.+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
            return PathMatches(path, pluginNameRegex);
        }

        private static bool IsHelpPlugin(String path)
        {
            Regex helpPluginNameRegex = new Regex("de\\.dordavio\\.help.+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
            return PathMatches(path, helpPluginNameRegex);
        }

        private static bool IsCosimaGoPlugin(String path)
        {
            Regex cgoPluginNameRegex = new Regex("de\\.dordavio\\.cosima\\.go.+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
            return PathMatches(path, cgoPluginNameRegex);
        }

        private static bool PathMatches(String path, Regex regex)
        {
            // input is the full path in the plugin folder to the plugin_customization.ini file
            String pluginPath = path;
            // An existing file is tested by its parent folder's name, an existing folder by its
            // own name; a path that is neither never matches.
            if (File.Exists(pluginPath))
            {
                // get the path of the containing dir
                pluginPath = Path.GetDirectoryName(pluginPath);
            }

            if (Directory.Exists(pluginPath))
            {
                // get the directory name which is the bundle name
                String bundleName = Path.GetFileName(pluginPath);

                if (regex.Match(bundleName).Success)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
