using Launcher.authentication;
using Launcher.controls;
using Launcher.controls.dialogs;
using Launcher.data.persistent;
using log4net;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Launcher
{
    /// <summary>
    /// The launcher's window: a header, the window-command buttons of the current view, and one user control at a time.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MainWindow));

        /// <summary>
        /// Raised once, when the window has loaded.
        /// </summary>
        public event EventHandler? OnMainWindowInitialized;

        public MainWindow()
        {
            InitializeComponent();
            ShowCosimaServerInputUserControl();
            Loaded += (_, _) => OnMainWindowInitialized?.Invoke(this, EventArgs.Empty);
        }

        public void SetHeaderMessage(string message)
        {
            HeaderTextBlock.Text = message;
        }

        public void AddWindowCommandButtons(List<Button> buttons)
        {
            buttons.ForEach(button => WindowCommandsPanel.Children.Add(button));
        }

        public void RemoveExtraWindowCommandsButtons()
        {
            WindowCommandsPanel.Children.Clear();
        }

        public void ShowCosimaServerInputUserControl()
        {
            MainContent.Content = new CosimaServerInputUserControl(this, LauncherState.Instance.CosimaServerUrl);
        }

        internal void ShowOidcLoginUserControl(LauncherOidcConfig oidcConfig)
        {
            MainContent.Content = new OidcLoginUserControl(this, oidcConfig);
        }

        public void ShowTilesUserControl()
        {
            MainContent.Content = new TilesUserControl(this);
        }

        /// <summary>
        /// Cancels running tile work, signs out and goes back to the server input.
        /// </summary>
        public void Reset()
        {
            log.Info("Resetting the launcher");
            LauncherDialogs.NotifyLauncherReset(this);
            OidcUserAuthentication.Instance.ResetAuthentication();
            RemoveExtraWindowCommandsButtons();
            ShowCosimaServerInputUserControl();
        }
    }
}
