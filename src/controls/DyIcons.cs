using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher.controls
{
    /// <summary>
    /// Icons shown by the launcher.
    /// </summary>
    public enum DyIcon
    {
        Help,
        Refresh,
        Logout,
        Download,
        Update,
        UpdateWarning,
        XmaxError,
        Type,
        Box,
        UacShield
    }

    /// <summary>
    /// Creates the launcher's icons as glyphs of the Segoe MDL2 Assets font.
    /// </summary>
    internal static class DyIcons
    {
        /// <summary>
        /// Menu icons are fixed at 16 by 16 units.
        /// </summary>
        private const double MENU_ICON_SIZE = 16;

        private static readonly FontFamily iconFont = new FontFamily("Segoe MDL2 Assets");

        /// <summary>
        /// Every DyIcon value needs an entry here. A missing one makes GetDyIcon throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<DyIcon, string> glyphs = new Dictionary<DyIcon, string>
        {
            { DyIcon.Help, "\uE897" },
            { DyIcon.Refresh, "\uE72C" },
            { DyIcon.Logout, "\uF3B1" },
            { DyIcon.Download, "\uE896" },
            { DyIcon.Update, "\uE895" },
            { DyIcon.UpdateWarning, "\uE7BA" },
            { DyIcon.XmaxError, "\uE783" },
            { DyIcon.Type, "\uE8D2" },
            { DyIcon.Box, "\uE7B8" },
            { DyIcon.UacShield, "\uEA18" }
        };

        /// <summary>
        /// Returns the icon in the given brush, scaled to the size that the caller gives the Viewbox.
        /// </summary>
        public static Viewbox GetDyIcon(DyIcon icon, SolidColorBrush brush)
        {
            // The Viewbox scales the glyph to whatever size the caller sets. Left unsized, it
            // takes the text's natural size.
            return new Viewbox
            {
                Child = new TextBlock { Text = glyphs[icon], FontFamily = iconFont, Foreground = brush }
            };
        }

        /// <summary>
        /// Icon of a menu item that needs administrator rights.
        /// </summary>
        public static Viewbox GetUacShieldIcon()
        {
            return GetMenuIcon(DyIcon.UacShield);
        }

        /// <summary>
        /// Icon of a menu item that installs software.
        /// </summary>
        public static Viewbox GetBoxIcon()
        {
            return GetMenuIcon(DyIcon.Box);
        }

        private static Viewbox GetMenuIcon(DyIcon icon)
        {
            // The "default-fg" resource must exist and be a SolidColorBrush, or this cast throws.
            Viewbox viewbox = GetDyIcon(icon, (SolidColorBrush)Application.Current.Resources["default-fg"]);
            viewbox.Width = MENU_ICON_SIZE;
            viewbox.Height = MENU_ICON_SIZE;
            return viewbox;
        }
    }
}
