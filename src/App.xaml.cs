/*
 * Sets up the launcher at start: log4net writes into a size-rolled launcher.log in the logs
 * folder, errors that reach the dispatcher are logged and swallowed, and then the main window is
 * shown. Logging is configured first, so the startup message reaches the file.
 */
using Launcher.util;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System.Windows;

namespace Launcher
{
    /// <summary>
    /// Starts the launcher: logging into the logs folder, then the main window.
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ConfigureLogging();
            DispatcherUnhandledException += (sender, args) =>
            {
                log.Error("Unhandled error", args.Exception);
                // Marking the exception handled keeps the launcher running after the error instead
                // of letting WPF end the process.
                args.Handled = true;
            };
            log.InfoFormat("Starting DORDAVIO Launcher {0}", TileUtils.GetLauncherVersion());
            new MainWindow().Show();
        }

        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            // At most five 10 MB backups are kept beside the current file, so the logs stay under
            // about 60 MB.
            var appender = new RollingFileAppender
            {
                File = Path.Join(Paths.PATH_LOGS, "launcher.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "10MB",
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(App).Assembly), appender);
        }
    }
}
