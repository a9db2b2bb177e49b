/*
 * Lets the user type or pick a server URL, fetches that server's OIDC configuration, records the
 * server as the current and a known one, and then hands over to the login view. The constructor
 * fills the combobox from the known servers in LauncherState and mirrors two persisted settings
 * into checkboxes; every toggle writes its setting back to LauncherState at once. When the main
 * window reports it is initialized, the stored URL may be submitted automatically. The Submit
 * button and the Enter key both persist the proxy settings before calling the static
 * HandleCosimaServerUrl. That method is also called from the auto-reconnect path.
 */
using Launcher.authentication;
using Launcher.controls.dialogs;
using Launcher.data.events;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.util;
using log4net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Launcher.controls
{
    /// <summary>
    /// Interaction logic for CosimaServerInputUserControl.xaml
    /// </summary>
    public partial class CosimaServerInputUserControl : UserControl
    {
        /// <summary>
        /// Shared logger for every instance of this control and for the static
        /// HandleCosimaServerUrl.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(CosimaServerInputUserControl));

        private readonly MainWindow mainWindow;

        /// <summary>
        /// The header is set before InitializeComponent, and cosimaServerUrl may be null, which
        /// leaves the input empty. Automatic reconnect is deferred to the OnMainWindowInitialized
        /// event so that it runs only once the main window is ready.
        /// </summary>
        public CosimaServerInputUserControl(MainWindow mainWindow, string? cosimaServerUrl)
        {
            this.mainWindow = mainWindow;

            mainWindow.SetHeaderMessage(Properties.Resources.HeaderConnectToCosimaServerView);

            InitializeComponent();

            CosimaServerUrlInput.Text = cosimaServerUrl;
            AddHelpCircleIcon();
            log.Info("Cosima Server Input User Control initialized");

            // Autoload the known cosima server URL (if one seems to be configured) and reconnect to that server
            mainWindow.OnMainWindowInitialized += (a, b) =>
            {
                // The test uses the constructor argument and the setting as they are when the
                // event fires, but submits the text box's current value. Auto-reconnect happens
                // only when a URL was passed in and reconnecting is enabled.
                if (!string.IsNullOrWhiteSpace(cosimaServerUrl) && LauncherState.Instance.ReconnectToLastConnectedServer)
                {
                    HandleCosimaServerUrl(CosimaServerUrlInput.Text, mainWindow);
                }
            };

            // Load all known server URLs into the combobox
            LauncherState.Instance.GetKnownServers().ForEach(knownServer => CosimaServerUrlInput.Items.Add(knownServer));

            // Schedule event handler on checkbox change
            ReconnectToLastServerCheckbox.IsChecked = LauncherState.Instance.ReconnectToLastConnectedServer;
            // IsChecked is assigned before these handlers are attached, so the initial value does
            // not trigger a write back to the state file.
            ReconnectToLastServerCheckbox.Checked += (a, b) =>
            {
                UpdateReconnectToLastServerCheckboxState(true);
            };
            ReconnectToLastServerCheckbox.Unchecked += (a, b) =>
            {
                UpdateReconnectToLastServerCheckboxState(false);
            };

            // The checkbox shows the configured mode rather than the effective Mode. When the two
            // differ, the override hint explains the difference.
            ExternalBrowserAuthenticationCheckbox.IsChecked = LauncherState.Instance.AuthenticationSettings.ConfiguredMode == AuthenticationMode.ExternalBrowser;
            UpdateAuthenticationModeOverrideHint();
            ExternalBrowserAuthenticationCheckbox.Checked += (a, b) =>
            {
                UpdateAuthenticationModeCheckboxState(true);
            };
            ExternalBrowserAuthenticationCheckbox.Unchecked += (a, b) =>
            {
                UpdateAuthenticationModeCheckboxState(false);
            };
        }

        /// <summary>
        /// Every toggle persists the whole launcher state right away.
        /// </summary>
        private static void UpdateReconnectToLastServerCheckboxState(bool isChecked)
        {
            LauncherState.Instance.ReconnectToLastConnectedServer = isChecked;
            LauncherState.Instance.WriteState();

            log.InfoFormat("ReconnectToLastConnectedServer is now {0}", LauncherState.Instance.ReconnectToLastConnectedServer ? "checked" : "unchecked");
        }

        /// <summary>
        /// Stores the configured mode and refreshes the hint. The log line prints the effective
        /// Mode, which can differ from what was just configured when the mode is overridden.
        /// </summary>
        private void UpdateAuthenticationModeCheckboxState(bool useExternalBrowser)
        {
            LauncherState.Instance.AuthenticationSettings.SetConfiguredMode(useExternalBrowser ? AuthenticationMode.ExternalBrowser : AuthenticationMode.Embedded);
            LauncherState.Instance.WriteState();
            UpdateAuthenticationModeOverrideHint();

            log.InfoFormat("Authentication mode configured as {0}", LauncherState.Instance.AuthenticationSettings.Mode);
        }

        /// <summary>
        /// The hint is shown only while the configured mode is overridden. Its text names the
        /// effective mode: the external-browser label or the embedded label.
        /// </summary>
        private void UpdateAuthenticationModeOverrideHint()
        {
            AuthenticationSettings authenticationSettings = LauncherState.Instance.AuthenticationSettings;
            if (!authenticationSettings.IsModeOverridden)
            {
                AuthenticationModeOverrideHint.Visibility = Visibility.Collapsed;
                return;
            }

            string configuredModeLabel = authenticationSettings.Mode == AuthenticationMode.ExternalBrowser
                ? Properties.Resources.ExternalBrowserAuthenticationCheckboxLabel
                : Properties.Resources.EmbeddedAuthenticationModeLabel;
            AuthenticationModeOverrideHint.Text = string.Format(Properties.Resources.AuthenticationModeOverrideHint, configuredModeLabel);
            AuthenticationModeOverrideHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds an 18×18 help icon in the default foreground colour, with a 5-pixel left margin
        /// and a tooltip that appears with no delay, and appends it to the label's stack panel.
        /// </summary>
        private void AddHelpCircleIcon()
        {
            Viewbox helpIcon = DyIcons.GetDyIcon(DyIcon.Help, (SolidColorBrush)Application.Current.Resources["default-fg"]);
            helpIcon.ToolTip = Properties.Resources.EnterCosimaServerUrlHelpCircleText;
            ToolTipService.SetInitialShowDelay(helpIcon, 0);
            helpIcon.Height = 18;
            helpIcon.Width = 18;
            helpIcon.Margin = new Thickness(5, 0, 0, 0);
            this.CosimaServerUrlLabelStackPanel.Children.Add(helpIcon);
        }

        /// <summary>
        /// If UrlUtils.CheckURL yields null or whitespace, the method returns without any message.
        /// The state is changed and the login view opened only when a non-null OIDC config comes
        /// back; a null config also ends silently. The two exception types caught here become error
        /// dialogs, and any other exception propagates to the caller.
        /// </summary>
        public static void HandleCosimaServerUrl(string cosimaUrl, MainWindow mainWindow)
        {
            string? cosimaServerUrl = UrlUtils.CheckURL(cosimaUrl);
            if (!string.IsNullOrWhiteSpace(cosimaServerUrl))
            {
                try
                {
                    LauncherOidcConfig? launcherOidcConfig = OidcUserAuthentication.Instance.GetOidcConfigFromCosima(cosimaServerUrl);
                    // The client secret is never written to the log, only whether it equals
                    // "public".
                    log.DebugFormat("------------> OidcConfig: OpenIdConfigurationUrl='{0}', ClientId='{1}', Scopes='{2}', GrantType='{3}', ClientType='{4}'", 
                        launcherOidcConfig?.OpenIdConfigurationUrl, launcherOidcConfig?.ClientId, launcherOidcConfig?.Scopes, launcherOidcConfig?.GrantType,
                        launcherOidcConfig?.ClientSecret == "public" ? "public" : "confidential");
                    if (launcherOidcConfig != null)
                    {
                        // The URL, the reset server info and the known-server list are all written
                        // in one WriteState call before switching to the login view.
                        LauncherState.Instance.CosimaServerUrl = cosimaServerUrl;
                        LauncherState.Instance.cosimaServerInfo = null;
                        LauncherState.Instance.AddKnownServer(cosimaServerUrl);
                        LauncherState.Instance.WriteState();

                        mainWindow.ShowOidcLoginUserControl(launcherOidcConfig);
                    }
                }
                catch (MissingProjectConfigException e)
                {
                    log.Error(e.Message);
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.MissingProjectConfigErrorTitle, e.Message, false);
                }
                catch (CosimaServerUnavailableException e)
                {
                    log.Error(e.Message);
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.CosimaServerUnavailableTitle, e.Message, false);
                }
            }
        }

        /// <summary>
        /// Clears only the text; the known-server items in the combobox stay.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.CosimaServerUrlInput.Text = "";
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Proxy settings are persisted before the connect attempt, in the same order as the
            // Enter-key path.
            ProxySettingsControl.Persist();
            HandleCosimaServerUrl(this.CosimaServerUrlInput.Text, mainWindow);
        }

        private void CosimaServerUrlInput_KeyUpHandler(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the Submit button and then repeats the steps of
            // SubmitButton_Click.
            if (e.Key == Key.Enter)
            {
                this.SubmitButton.Focus();
                ProxySettingsControl.Persist();
                HandleCosimaServerUrl(this.CosimaServerUrlInput.Text, mainWindow);
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked remove button until it reaches the enclosing
        /// ComboBoxItem. If the root is reached first, the method returns without doing anything.
        /// </summary>
        private void RemoveKnownServer_Click(object sender, RoutedEventArgs args)
        {
            DependencyObject? buttonParent = sender as DependencyObject;
            while (!(buttonParent is ComboBoxItem))
            {
                if (buttonParent == null)
                    return;
                buttonParent = VisualTreeHelper.GetParent(buttonParent);
            }

            // After the loop buttonParent is a ComboBoxItem, so this cast succeeds whenever this
            // point is reached.
            ComboBoxItem? parentComboboxItem = buttonParent as ComboBoxItem;
            if (parentComboboxItem != null)
            {
                KnownCosimaServer? knownServerData = parentComboboxItem.Content as KnownCosimaServer;
                if (knownServerData != null)
                {
                    log.InfoFormat("Removing known server {0} from server selection", knownServerData.Url);
                    // The entry is removed from the persisted list and from the combobox.
                    // Items.Remove finds the same KnownCosimaServer object that the constructor
                    // added as an item.
                    LauncherState.Instance.RemoveKnownServer(knownServerData);
                    this.CosimaServerUrlInput.Items.Remove(knownServerData);
                }
            }
        }
    }
}
