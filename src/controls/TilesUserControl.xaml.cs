/*
 * Shows the signed-in user's launcher tiles and adds refresh and logout buttons to the main window
 * header. The constructor starts DisplayTiles without awaiting it. LoadTiles fetches the tiles
 * from the server using the current access token, and failures there lead to dialogs or a
 * main-window reset. InitializeTiles then builds one control per tile, waits for all of their Init
 * tasks, and only then reveals the panel. One cancellation token source is handed to the
 * richclient tile and cancelled on launcher reset, logout or unload. The tilesLoading flag stops a
 * refresh from overlapping a running load.
 */
using log4net;
using Launcher.authentication;
using Launcher.controls.dialogs;
using Launcher.controls.tiles;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.Properties;
using Launcher.util;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Launcher.controls
{
    /// <summary>
    /// Interaction logic for TilesUserControl.xaml
    /// </summary>
    public partial class TilesUserControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TilesUserControl));
        private readonly MainWindow mainWindow;
        private Button refreshButton;
        private Button logoutButton;
        /// <summary>
        /// Lives for the whole control and is shared with the richclient tile control. It is
        /// cancelled by OnLauncherReset, Logout and TilesUserControl_Unloaded, and disposed only on
        /// unload.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// True while DisplayTiles runs. RefreshButton_Click checks it so a second load does not
        /// start on top of one in progress.
        /// </summary>
        private bool tilesLoading;

        public TilesUserControl(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            // The handler is removed again in TilesUserControl_Unloaded, so the static event stops
            // calling into an unloaded control.
            LauncherDialogs.OnLauncherReset += OnLauncherReset;
            Unloaded += TilesUserControl_Unloaded;

            mainWindow.SetHeaderMessage(Launcher.Properties.Resources.HeaderTilesView);
            InitializeComponent();
            AddWindowCommandButtons();
            // The constructor returns before any tiles arrive, and the result of the task is
            // discarded.
            _ = DisplayTiles();
        }

        /// <summary>
        /// Display launcher tiles. They will be rendered as soon as they are loaded
        /// </summary>
        /// <returns>Task</returns>
        private async Task DisplayTiles()
        {
            // The panel stays hidden during loading. InitializeTiles makes it visible only after
            // every tile's Init has completed.
            TilesPanel.Visibility = Visibility.Hidden;
            tilesLoading = true;
            LauncherTilesResult launcherTilesResult = await LoadTiles();
            // A null result from a failed load yields empty lists, so the no-tiles message is
            // shown.
            List<ThirdPartySoftware> thirdPartySoftwareList = launcherTilesResult?.ThirdPartySoftware ?? [];
            List<LauncherTile> launcherTiles = [];
            if (launcherTilesResult != null)
            {
                launcherTiles = launcherTilesResult.Tiles;
            }

            if (launcherTiles != null && launcherTiles.Count > 0)
            {
                await InitializeTiles(launcherTiles, thirdPartySoftwareList);
            }
            else
            {
                log.Warn("There are no tiles for this user");
                NoTilesTextBlock.Visibility = Visibility.Visible;
            }

            tilesLoading = false;

            // Focusing the first tile puts keyboard navigation at the start of the panel.
            if (TilesPanel.Children.Count > 0)
            {
                TilesPanel.Children[0].Focus();
            }
        }

        /// <summary>
        /// Loop over tiles and render them, once all are rendered and rendering is done display the WrapPanel
        /// </summary>
        /// <param name="launcherTiles">Tiles to display</param>
        /// <returns>Task</returns>
        private async Task InitializeTiles(List<LauncherTile> launcherTiles, List<ThirdPartySoftware> thirdPartySoftwareList)
        {
            // Only the first richclient tile gets a control. Any later richclient tiles are
            // skipped and never initialized.
            bool addedRichclient = false;

            List<Task> initTasks = [];

            foreach (LauncherTile lt in launcherTiles)
            {
                LauncherTileControl ltc = null; // Necessary because the later you initialize a LauncherTileControl the later it is drawn

                if (lt is LauncherWebTile webTile)
                {
                    ltc = new LauncherWebTileControl(this, webTile);
                    TilesPanel.Children.Add(ltc);
                }
                else if (lt is LauncherRichclientTile richclientTile)
                {
                    if (!addedRichclient)
                    {
                        ltc = new LauncherRichclientTileControl(this, richclientTile, thirdPartySoftwareList, cancellationTokenSource.Token);
                        TilesPanel.Children.Add(ltc);
                        addedRichclient = true;
                    }
                }

                if (ltc != null)
                {
                    // Init starts here, so all tiles initialize concurrently. If any Init faults,
                    // the WhenAll await rethrows and the panel is not made visible.
                    initTasks.Add(ltc.Init());
                }
            }

            await Task.WhenAll(initTasks.ToArray());

            log.Info("Initialized all tiles");

            TilesPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Load the tiles from COSIMA server
        /// </summary>
        /// <returns></returns>
        private async Task<LauncherTilesResult> LoadTiles()
        {
            // The previous tiles are cleared at the start of every load, so a refresh never shows
            // old and new tiles together.
            NoTilesTextBlock.Visibility = Visibility.Collapsed;
            TilesPanel.Children.Clear();

            // The request URL is the server URL plus /launcherTiles, with the value from
            // TileUtils.GetLanguage as the lang query parameter.
            string url = $"{LauncherState.Instance.CosimaServerUrl}/launcherTiles?lang=";
            url += TileUtils.GetLanguage();

            try
            {
                LauncherTilesResult launcherTilesResult = await LauncherHttpClient.GetLauncherTiles(url, OidcUserAuthentication.Instance.AccessToken);
                if (launcherTilesResult != null)
                {
                    return launcherTilesResult;
                }
                else
                {
                    log.Debug("TilesResult is null");
                }
            }
            catch (LoadingTilesException ex)
            {
                log.Error(ex.Message);

                // The license dialog is offered only when the exception allows a license update
                // and the user may update the license. The main window is reset afterwards whether
                // or not the user chose the update.
                if (ex.CanUpdateLicense && OidcUserAuthentication.Instance.CanUpdateCosimaLicense)
                {
                    if (await LauncherDialogs.Instance.ShowErrorMessageWithAlternativeAction(Launcher.Properties.Resources.ErrorWhileLoadingTilesTitle, string.Format(Launcher.Properties.Resources.ErrorWhileLoadingTilesNoLicenseTextAsAdmin, LauncherState.Instance.CosimaServerUrl), Launcher.Properties.Resources.UpdateLicenseErrorDialogOption))
                    {
                        await LauncherDialogs.Instance.ShowUpdateCosimaLicenseWindow();
                    }

                    mainWindow.Reset();
                }
                else
                {
                    LauncherDialogs.Instance.ShowErrorMessage(Launcher.Properties.Resources.ErrorWhileLoadingTilesTitle, ex.Message, true);
                }
            }
            catch (ResourceAccessNotAllowedException)
            {
                mainWindow.Reset();
            }

            // Every failure path reaches this line. DisplayTiles treats the null result as having
            // no tiles.
            return null;
        }

        /// <summary>
        /// Add refresh and logout button to window command buttons
        /// </summary>
        private void AddWindowCommandButtons()
        {
            List<Button> windowButtons = [];
            // The null checks stop the buttons from being created or subscribed twice. Only newly
            // created buttons are passed to the main window.
            if (refreshButton == null)
            {
                Viewbox viewbox = DyIcons.GetDyIcon(DyIcon.Refresh, (System.Windows.Media.SolidColorBrush)Application.Current.Resources["default-fg"]);
                refreshButton = TileUtils.CreateMenuButton(viewbox, Launcher.Properties.Resources.RefreshButtonTitle);
                refreshButton.Click += RefreshButton_Click;
                windowButtons.Add(refreshButton);
            }
            if (logoutButton == null)
            {
                Viewbox viewbox = DyIcons.GetDyIcon(DyIcon.Logout, (System.Windows.Media.SolidColorBrush)Application.Current.Resources["default-fg"]);
                logoutButton = TileUtils.CreateMenuButton(viewbox, Launcher.Properties.Resources.LogoutButtonTitle);
                logoutButton.Click += LogoutButton_Click;
                windowButtons.Add(logoutButton);
            }

            mainWindow.AddWindowCommandButtons(windowButtons);
        }

        /// <summary>
        /// Set IsEnabled property on refresh button
        /// </summary>
        /// <param name="isEnabled">isEnabled</param>
        public void SetIsEnabledRefreshButton(bool isEnabled)
        {
            // Nothing happens if the refresh button was never created.
            if (refreshButton != null)
            {
                refreshButton.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Reload the tiles
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">RoutedEventArgs</param>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A reload happens only when no load is running and the token is valid. An invalid
            // token triggers logout even during a load. A valid token during a load means the
            // click is ignored.
            if (!tilesLoading && OidcUserAuthentication.Instance.IsAccessTokenValid())
            {
                log.Info("Refresh button clicked");
                _ = DisplayTiles();
            }
            else if (!OidcUserAuthentication.Instance.IsAccessTokenValid())
            {
                log.Info("Refresh button clicked but access token is not valid. Doing logout");
                _ = Logout();
            }
        }

        /// <summary>
        /// User clicked logout button. Do logout
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">RoutedEventArgs</param>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("Logout was called. Cancelling active tile processes");
            _ = Logout();
        }

        /// <summary>
        /// Cancel processes if launcher is reset
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private void OnLauncherReset(object sender, EventArgs e)
        {
            log.Info("Launcher Reset was initiated. Cancelling active tile processes");
            // This cancels the token held by the richclient tile control.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Cancel processes if tile user control is unloaded
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private void TilesUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            LauncherDialogs.OnLauncherReset -= OnLauncherReset;
            // Cancel must come before Dispose, because cancelling an already disposed source
            // throws ObjectDisposedException.
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Logout user and display CosimaServerInputUserControl
        /// </summary>
        /// <returns>Task</returns>
        private async Task Logout()
        {
            // Tile work is cancelled before the session ends, so the richclient tile sees
            // cancellation before logout proceeds.
            await cancellationTokenSource.CancelAsync();

            await OidcUserAuthentication.Instance.Logout();

            mainWindow.RemoveExtraWindowCommandsButtons();
            mainWindow.ShowCosimaServerInputUserControl();

            // After the header buttons are removed and the server-input view is shown, the stored
            // server URL is handed straight back to
            // CosimaServerInputUserControl.HandleCosimaServerUrl, but only when the WebView2
            // Evergreen runtime is registered.
            if (RegistryAccess.IsWebView2EvergreenInstalled())
            {
                CosimaServerInputUserControl.HandleCosimaServerUrl(LauncherState.Instance.CosimaServerUrl, mainWindow);
            }
        }
    }
}
