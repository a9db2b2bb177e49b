using Launcher.data.transfer;
using Launcher.util;
using MahApps.Metro.Controls;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Launcher.controls.tiles {

    /// <summary>
    /// Abstract base class for all launcher tile controls. Displays a icon based tile with caption. That's it.
    /// </summary>
    internal abstract class LauncherTileControl : Tile
    {
        /// <summary>
        /// Configuration of the tile
        /// </summary>
        protected readonly LauncherTile config;

        /// <summary>
        /// The host tiles user control
        /// </summary>
        protected readonly TilesUserControl tilesUserControl;

        /// <summary>
        /// Constructor to use via inheritance. It stores a reference to the configuration for the tile as member variable
        /// and does the basic UI configuration of the tile.
        /// </summary>
        /// <param name="tileConfig">the configuration for the tile</param>
        /// <param name="tilesUserControl">the host tile user control</param>
        /// <param name="width">the width of the tile</param>
        protected LauncherTileControl(LauncherTile tileConfig, TilesUserControl tilesUserControl, int width)
        {
            this.config = tileConfig;
            this.tilesUserControl = tilesUserControl;

            // Width must be set before the title is computed below, because ComputeDisplayTitle
            // measures the label against Width.
            Height = LauncherConstants.DEFAULT_HEIGHT_TILE;
            Width = width;
            Foreground = TileUtils.BrushFromHexValue(config.FontColor, "default-tile-fg");
            Background = TileUtils.BrushFromHexValue(this.config.BackgroundColor, "default-tile-bg");
            Margin = new System.Windows.Thickness(0, 4, 4, 0);

            Cursor = Cursors.Hand;
            TitleFontSize = LauncherConstants.DEFAULT_FONT_SIZE;
            // Must follow the TitleFontSize assignment for the same reason. ComputeDisplayTitle
            // also sets ToolTip as a side effect.
            Title = ComputeDisplayTitle(config.Label);
            ActivateTile();
        }

        /// <summary>
        /// async init method to initialize the specific tile
        /// </summary>
        public abstract Task Init();

        /// <summary>
        /// Active tile and show tile icon
        /// </summary>
        protected void ActivateTile()
        {
            this.Cursor = Cursors.Hand;
            // This hard cast needs the "default-fg" application resource to be a SolidColorBrush.
            // Any other brush type throws InvalidCastException.
            ControlsHelper.SetMouseOverBorderBrush(this, (SolidColorBrush)System.Windows.Application.Current.Resources["default-fg"]);
            ShowTileIcon();
        }
        /// <summary>
        /// De-Active tile and remove the mouse over border
        /// </summary>
        protected void DeactivateTile()
        {
            this.Cursor = Cursors.Arrow;
            // A null brush removes the hover border, so an inactive tile gives no mouse-over
            // feedback.
            ControlsHelper.SetMouseOverBorderBrush(this, null);
        }

        /// <summary>
        /// Shows tile icon
        /// </summary>
        protected void ShowTileIcon()
        {
            // Replaces whatever Content the tile held before.
            Content = getIcon();
        }

        /// <summary>
        /// Gets the tile icon
        /// </summary>
        protected Image getIcon()
        {
            return TileUtils.GetImageFromBase64(config.Icon);
        }

        /// <summary>
        /// Calculates the display title for a tile, shortening the input string and appending an elipsis as necessary.
        /// </summary>
        /// <param name="titleText">full title for a tile</param>
        /// <returns>display title for a tile</returns>
        protected string ComputeDisplayTitle(String titleText)
        {
            String result = titleText;
            // Each pass drops four characters and adds three dots, so the text shrinks by one
            // character net. For example, 20 characters become 16 + "..." = 19. This repeats until
            // the text fits within Width minus TITLE_PADDING_HORIZONTAL.
            while (TileUtils.MeasureTextSize(result, FontFamily.ToString(), TitleFontSize) > (Width - LauncherConstants.TITLE_PADDING_HORIZONTAL))
            {
                result = result.Substring(0, result.Length - 4) + "...";
            }

            // The full label appears as a tooltip only when the title was shortened.
            ToolTip = titleText == result ? null : titleText;
            return result;
        }

    }
}
