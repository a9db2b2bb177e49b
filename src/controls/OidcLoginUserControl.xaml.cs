/*
 * Runs the OIDC login for the selected server, either inside an embedded WebView2 or in the system
 * browser, waits for the authorization redirect, and then switches to the tiles view. The
 * constructor chooses the mode: browserControl is created only when the effective mode is Embedded
 * and the WebView2 Evergreen runtime is installed; otherwise it stays null, and that null test
 * picks the system-browser path in every method. PerformOidcLogin is started from the constructor:
 * it prepares the authorize URL, subscribes the logout and redirect handlers, navigates, and then
 * awaits the callback. Each handler detaches itself on its first call.
 */
using Launcher.authentication;
using Launcher.controls.dialogs;
using Launcher.data.persistent;
using Launcher.util;
using log4net;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Launcher.controls
{
    /// <summary>
    /// Interaction logic for OidcLoginUserControl.xaml
    /// </summary>
    public partial class OidcLoginUserControl : UserControl
    {
        /// <summary>
        /// Shared logger for all instances of this control.
        /// </summary>
        private static readonly log4net.ILog log = LogManager.GetLogger(typeof(OidcLoginUserControl));

        private readonly MainWindow mainWindow;
        private readonly LauncherOidcConfig oidcConfig;
        /// <summary>
        /// Null when the system browser is used; every browser-specific branch checks it.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2? browserControl;

        public OidcLoginUserControl(MainWindow mainWindow, LauncherOidcConfig oidcConfig)
        {
            this.mainWindow = mainWindow;
            this.oidcConfig = oidcConfig;

            string cosimaUrl = LauncherState.Instance.CosimaServerUrl.Split("/cmsweb")[0];
            mainWindow.SetHeaderMessage(string.Format(Properties.Resources.HeaderAuthenticationAtServerView, cosimaUrl));

            InitializeComponent();
            log.Info("OIDC Login User Control initialized");

            if (LauncherState.Instance.AuthenticationSettings.Mode == AuthenticationMode.Embedded && RegistryAccess.IsWebView2EvergreenInstalled())
            {
                // Removes the panel's XAML content before the WebView2 is inserted.
                BrowserDockPanel.Children.Clear();
                browserControl = new Microsoft.Web.WebView2.Wpf.WebView2()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Focusable = true
                };
                this.BrowserDockPanel.Children.Add(browserControl);
                // The auto-proceed checkbox and the Continue button are made visible only in
                // embedded mode, which is the only mode that uses them.
                this.AutoProceedCheckbox.Visibility = Visibility.Visible;
                this.AutoProceedCheckbox.IsChecked = LauncherState.Instance.AutoContinue;
                this.ContinueButton.Visibility = Visibility.Visible;
                // Refocuses the browser after each navigation so that keyboard input reaches the
                // login page.
                browserControl.NavigationCompleted += (a, b) =>
                {
                    browserControl.Focus();
                };
            }

            // The task is not awaited, so the constructor returns immediately. Failures in the
            // first phase are caught inside PerformOidcLogin.
            PerformOidcLogin();

        }

        /// <summary>
        /// Phase one prepares the login and navigates; any exception there shows an error dialog
        /// and ends the method. Phase two awaits the redirect callback and chooses how to continue.
        /// </summary>
        private async Task PerformOidcLogin()
        {
            log.InfoFormat("Login at OIDC Provider {0}", oidcConfig.OpenIdConfigurationUrl);

            try
            {
                string? authorizeUrl = await OidcUserAuthentication.Instance.PrepareOidcAuth(oidcConfig);

                // A null authorize URL ends the login silently, with no handlers subscribed and no
                // navigation.
                if (authorizeUrl == null)
                {
                    return;
                }

                // The handlers are attached only once an authorize URL exists, so a login that
                // fails early leaves no subscriptions behind.
                OidcUserAuthentication.Instance.OnLogout += HandleOnLogout;
                OidcUserAuthentication.Instance.OnRedirectOccured += HandleOnRedirect;

                await NavigateToUrl(authorizeUrl);
            }
            catch (Exception e)
            {
                log.Error("OIDC login could not be started", e);
                await LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.OidcProviderUnavailableTitle, e.Message, true);
                return;
            }

            try
            {
                // An ObjectDisposedException raised while waiting is treated as an aborted login
                // and is only logged.
                bool isSuccessFullyLoggedIn = await OidcUserAuthentication.Instance.WaitForRedirectCallback();
                if (isSuccessFullyLoggedIn)
                {
                    if (browserControl != null)
                    {
                        // In embedded mode the user either continues automatically after 500 ms or
                        // gets the Continue button enabled, depending on the persisted
                        // AutoContinue setting.
                        if (LauncherState.Instance.AutoContinue)
                        {
                            await Task.Delay(500);
                            ProceedToTiles();
                        }
                        else
                        {
                            ContinueButton.IsEnabled = true;
                        }
                    }
                    else
                    {
                        // Using an external browser, automatically proceed to tiles once finished logging in
                        ProceedToTiles();
                    }

                    return;
                }

                // A result of false sends the user back to the server input view.
                log.Error("CRITICAL - Login has not been successful. This indicates that the user credentials were correct, but the code endpoint did not return valid JWT tokens.");
                mainWindow.ShowCosimaServerInputUserControl();
            }
            catch (ObjectDisposedException)
            {
                log.Warn("Login was aborted. The awaited redirect callback can no longer occur");
            }
        }

        private async Task NavigateToUrl(string url)
        {
            // Logs only the scheme, host and path, so the query string carrying the OIDC
            // parameters stays out of the log. An invalid URL makes new Uri throw, which the first
            // try block in PerformOidcLogin catches.
            log.InfoFormat("Navigating to OIDC authorization endpoint: {0}", new Uri(url).GetLeftPart(UriPartial.Path));
            if (browserControl != null)
            {
                log.Info("Using WebView2");
                // See https://learn.microsoft.com/en-us/aspnet/core/blazor/hybrid/webview?view=aspnetcore-9.0#install-the-webview2-sdk&tabs=visual-studio#supported-operating-systems-and-prerequisites
                // See https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution?tabs=csharp
                CoreWebView2Environment webView2Environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    Paths.PATH_WEBVIEW2,
                    null
                );
                CoreWebView2ControllerOptions options = webView2Environment.CreateCoreWebView2ControllerOptions();
                // The profile name is derived from a hash of the server URL, so the WebView2
                // profile, with its cookies and saved logins, is chosen per server URL.
                options.ProfileName = TileUtils.GenerateHash(LauncherState.Instance.CosimaServerUrl);
                await browserControl.EnsureCoreWebView2Async(webView2Environment, options);
                // Password autosave and general autofill are switched on in the embedded login
                // page.
                browserControl.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                browserControl.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;

                // Since we are doing a periodic hard refresh of all open tiles, we need to stay logged in (via WebView2)
                // to be allowed to access webtiles in the first place. This is achieved by asking OIDC authority to deliver a Web-styled
                // login page (the default one otherwise depends on the user agent string). See
                // https://learn.microsoft.com/en-us/azure/active-directory/develop/msal-js-sso
                // https://auth0.com/docs/authenticate/login/configure-default-login-routes/customize-the-default-login-page-prompts#to-optimize-the-prompts-for-desktop-browser-sessions
                // https://learn.microsoft.com/en-us/entra/identity-platform/howto-v1-configure-a-client-application-to-access-web-apis#update-the-azure-ad-application-manifest
                browserControl.CoreWebView2.Settings.UserAgent = LauncherConstants.WEBVIEW2_USERAGENT;

                // See https://learn.microsoft.com/en-us/microsoft-edge/webview2/reference/win32/icorewebview2?view=webview2-1.0.2478.35#openclose-the-browser-window
                browserControl.CoreWebView2.Navigate(url);
            }
            else
            {
                log.Info("Using system browser");
                // Open the URL with the default browser via the shell, without passing it through a command interpreter
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        #region Redirect and Logout Handlers
        /// <summary>
        /// An async void event handler. In embedded mode, when an authority URL is given, it
        /// deletes every cookie of the WebView2 profile on the UI thread through the Dispatcher. In
        /// system-browser mode it opens a non-blank logout URL without awaiting it. In either case
        /// it then unsubscribes, so it acts at most once per control.
        /// </summary>
        private async void HandleOnLogout(object sender, data.events.OidcLogoutEventArgs logoutArgs)
        {
            if (browserControl != null && logoutArgs.OidcAuthorityUrl != null)
            {
                await this.Dispatcher.InvokeAsync(new Action(() =>
                {
                    browserControl.CoreWebView2.CookieManager.DeleteAllCookies();
                }));

            }
            else if (browserControl == null && logoutArgs.LogoutUrl != null && !string.IsNullOrWhiteSpace(logoutArgs.LogoutUrl))
            {
                NavigateToUrl(logoutArgs.LogoutUrl);
            }

            OidcUserAuthentication.Instance.OnLogout -= HandleOnLogout;
        }

        /// <summary>
        /// Only detaches itself. The outcome of the redirect is consumed through
        /// WaitForRedirectCallback in PerformOidcLogin.
        /// </summary>
        private void HandleOnRedirect(object sender, EventArgs args)
        {
            OidcUserAuthentication.Instance.OnRedirectOccured -= HandleOnRedirect;
        }
        #endregion

        #region Event Handlers
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ProceedToTiles();
        }

        /// <summary>
        /// A window that is not maximized is set to Normal, which restores it if minimized, and is
        /// then activated before the tiles view is shown. This also covers a login finished in an
        /// external browser.
        /// </summary>
        private void ProceedToTiles()
        {
            if (mainWindow.WindowState != WindowState.Maximized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }
            mainWindow.Activate();
            mainWindow.ShowTilesUserControl();
        }

        /// <summary>
        /// Both checkbox handlers persist AutoContinue immediately; the value is read after the
        /// next successful embedded login.
        /// </summary>
        private void AutoProceedCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            LauncherState.Instance.AutoContinue = true;
            LauncherState.Instance.WriteState();
        }

        private void AutoProceedCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            LauncherState.Instance.AutoContinue = false;
            LauncherState.Instance.WriteState();
        }
        #endregion
    }
}
