using Launcher.controls.dialogs;
using Launcher.data.transfer;
using Launcher.Properties;
using Launcher.util;
using log4net;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Launcher.controls.tiles
{
    /// <summary>
    /// Tile control that opens the configured URL in the system default browser.
    /// </summary>
    internal class LauncherWebTileControl : LauncherTileControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LauncherWebTileControl));

        // Config (JSON interpreted) configuration for the launcher web tile
        private readonly LauncherWebTile tileConfig;

        /// <summary>
        /// Constructor to initialize the tile. It stores a reference to the configuration for the tile as member variable
        /// and does the basic UI configuration of the tile.
        /// </summary>
        /// <param name="tileConfig">the configuration for the tile</param>
        public LauncherWebTileControl(TilesUserControl tilesUserControl, LauncherWebTile tileConfig)
            : base(tileConfig, tilesUserControl, LauncherConstants.DEFAULT_WIDTH_WEB_TILE)
        {
            this.tileConfig = tileConfig;
        }

        /// <summary>
        /// async init method to initialize the specific tile
        /// </summary>
        public override Task Init()
        {
            // Each call to Init attaches another Click handler. Calling it twice would open the
            // URL twice per click.
            Click += (_, _) =>
            {
                // A missing or blank URL is ignored without a message. Only a non-blank URL that
                // fails to parse shows an error dialog.
                if (tileConfig != null && !string.IsNullOrWhiteSpace(tileConfig.Url))
                {
                    if (IsUrlCorrect(tileConfig?.Url) == true)
                    {
                        string url = tileConfig.Url;
                        // let the shell open the URL in the system default browser
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            UseShellExecute = true,
                            FileName = url
                        };
                        log.InfoFormat("Opening URL \"{0}\" in system default browser", url);
                        // With a URL as FileName, the start needs UseShellExecute. Without it,
                        // .NET would try to run the URL as an executable.
                        Process.Start(psi);
                    }
                }
            };

            // initialize the context menu
            PrepareContextMenu();
            // All the setup is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Verify the URL
        /// </summary>
        /// <param name="url">URL to verify</param>
        private static bool IsUrlCorrect(string url)
        {
            if (url == null)
                return false;

            try
            {
                // Only parsing is checked. The Uri(string) constructor needs an absolute URI, so a
                // relative string ends in UriFormatException.
                Uri uri = new(url);
                return true;
            }
            catch (UriFormatException e)
            {
                log.Error(e.Message);
                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.WebTileUrlIncorrectTitle, string.Format(Properties.Resources.WebTileUrlIncorrectText, url), false);
                return false;
            }
            catch (ArgumentNullException e)
            {
                log.Error(e.Message);
                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.WebTileUrlMissingTitle, string.Format(Properties.Resources.WebTileUrlMissingText, url), false);
                return false;
            }
        }

        /// <summary>
        /// Constructs the context menu for this tile.
        /// </summary>
        private void PrepareContextMenu()
        {
            ContextMenu = new ContextMenu();

            // copy url to clipboard
            MenuItem copyUrlMenuItem = new MenuItem
            {
                Header = Properties.Resources.CopyUrlMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE
            };
            copyUrlMenuItem.Click += (_, _) =>
            {
                // Checked at click time because the menu item is added whether or not a URL is
                // configured.
                if (!string.IsNullOrEmpty(tileConfig?.Url))
                {
                    Clipboard.SetText(tileConfig.Url);
                }
            };
            ContextMenu.Items.Add(copyUrlMenuItem);
        }
    }
}
