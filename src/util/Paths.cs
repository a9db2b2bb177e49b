/*
 * Computes the launcher's file-system locations once, when the type is initialized. These are a
 * data directory taken from an environment variable or else the roaming application-data folder,
 * the state file and subfolders beneath it, a licenses folder next to the running assembly, and
 * Windows tool executables. Static fields are initialized in textual order, so each path may only
 * use fields declared above it. GetInstallationPath and GetWebView2ProfilePath build further paths
 * from these when called.
 */
using log4net;

namespace Launcher.util
{
    internal static class Paths
    {
        /// <summary>
        /// Must stay above PATH_LAUNCHER_WORKING: GetDataDirectory may log during initialization,
        /// and a logger declared later would still be null at that point.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Paths));

        public static readonly string FILENAME_LAUNCHER_STATE = "launcher_state.json";

        public static readonly String PATH_LAUNCHER_WORKING = GetDataDirectory();
        public static readonly String PATH_LAUNCHER_STATE = Path.Join(PATH_LAUNCHER_WORKING, FILENAME_LAUNCHER_STATE);
        public static readonly String PATH_INSTALLATION = Path.Join(PATH_LAUNCHER_WORKING, "installation");
        public static readonly String PATH_DOWNLOAD = Path.Join(PATH_LAUNCHER_WORKING, "downloads");
        public static readonly String PATH_LOGS = Path.Join(PATH_LAUNCHER_WORKING, "logs");
        public static readonly String PATH_WEBVIEW2 = Path.Join(PATH_LAUNCHER_WORKING, "wv2");
        public static readonly String PATH_THIRDPARTY = Path.Join(PATH_LAUNCHER_WORKING, "thirdparty");

        // placeholders to be replaced!
        public static readonly String PATH_RICHCLIENT_CHECKOUT = GetInstallationPath("{0}", "workspace", "CMS", "checkout");

        public static readonly String DEPENDENCY_FILE_PATH = Path.Join(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "licenses");
        /// <summary>
        /// Nested twice, e.g. &lt;assembly dir&gt;\licenses\licenses.
        /// </summary>
        public static readonly String DEPENDENCY_TEXT_FILE_PATH = Path.Join(DEPENDENCY_FILE_PATH, "licenses");
        public static readonly String DEPENDENCY_XML_FILE_NAME = "dy-dependencies.xml";

        // system paths
        private static readonly String PATH_WINDOWS_DIR = Environment.ExpandEnvironmentVariables("%WINDIR%");
        public static readonly String PATH_EXECUTABLE_EXPLORER = Path.Join(PATH_WINDOWS_DIR, "explorer.exe");
        public static readonly String PATH_EXECUTABLE_CMD = Path.Join(PATH_WINDOWS_DIR, "system32", "cmd.exe");
        public static readonly String PATH_EXECUTABLE_MSIEXEC = Path.Join(PATH_WINDOWS_DIR, "system32", "msiexec.exe");

        public static string GetInstallationPath(params string[] parts)
        {
            // Appends the parts below the installation folder, e.g. ("a", "b") gives <data
            // dir>\installation\a\b; with no parts the installation folder itself comes back.
            return Path.Join(PATH_INSTALLATION, Path.Join(parts));
        }

        public static string GetWebView2ProfilePath(string cosimaServerUrl)
        {
            string serverHash = TileUtils.GenerateHash(cosimaServerUrl);
            // One profile folder per server URL: the URL's MD5 hash as hex gives a fixed-length
            // name of hex characters only, and the same URL always maps to the same folder.
            return $"{PATH_WEBVIEW2}{Path.DirectorySeparatorChar}EBWebView{Path.DirectorySeparatorChar}WV2Profile_{serverHash}";
        }

        private static string GetDataDirectory()
        {
            string envDataDir = Environment.GetEnvironmentVariable(LauncherConstants.ENV_DATA_DIRECTORY);
            if (!String.IsNullOrWhiteSpace(envDataDir))
            {
                if (Path.IsPathFullyQualified(envDataDir))
                {
                    return Path.GetFullPath(envDataDir);
                }
                else
                {
                    log.WarnFormat("Environment variable '{0}' is not an absolute path and will be ignored.", LauncherConstants.ENV_DATA_DIRECTORY);
                }
            }

            String appDataDir = Environment.ExpandEnvironmentVariables("%APPDATA%");
            return Path.Join(appDataDir, "DORDAVIO", "Launcher");
        }
    }
}
