using log4net;
using Microsoft.Win32;

using System.Drawing.Imaging;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Launcher.util
{
    internal static class TileUtils
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(TileUtils));

        /// <summary>
        /// One MD5 instance is shared by every GenerateHash call in this class.
        /// </summary>
        private static readonly MD5 md5 = MD5.Create();

        /// <summary>
        ///     Measures the size if given text would be rendered in given size
        /// </summary>
        public static double MeasureTextSize(string text, string font, double fontSize)
        {
            // FormattedText measures at one pixel per device-independent unit, and the width is
            // rounded up to a whole unit. For example, 41.2 becomes 42.
            return Math.Ceiling(new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(font), fontSize, Brushes.Black,
                new NumberSubstitution(), 1).Width);
        }

        /// <summary>
        ///     Creates a SolidColorBrush from given colorcode given as a string. If parsing of hexColor fails, the method tries
        ///     to obtain the default color brush from the
        ///     app resources by its
        ///     corresponding key.
        /// </summary>
        /// <param name="hexColor">color code of brush</param>
        /// <param name="defaultColorResouce">
        ///     key in app resource dictionary corresponding to the defaultColor, if not found, app will
        ///     crash!
        /// </param>
        /// <returns>created SolidColorBrush</returns>
        /// <exception cref="ApplicationException">if defaultColorResoure is not found</exception>
        public static SolidColorBrush BrushFromHexValue(string hexColor, string defaultColorResouce = "default-tile-fg")
        {
            // A null colour code skips parsing and goes straight to the resource lookup.
            if (hexColor != null)
            {
                try
                {
                    // Only a FormatException falls back to the default. Any other exception from
                    // the converter reaches the caller.
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
                }
                catch (FormatException)
                {
                    log.WarnFormat("Could not convert color code {0}, using default color {1} instead.", hexColor, defaultColorResouce);
                }
            }
            // A key that is not in the resources makes the indexer give null, so null is returned.
            // A resource that is not a SolidColorBrush makes the cast throw InvalidCastException.
            return (SolidColorBrush)Application.Current.Resources[defaultColorResouce];
        }

        /// <summary>
        ///     Returns Image element with source attached from base64icon
        /// </summary>
        /// <param name="base64icon">base64encoded image</param>
        public static Image GetImageFromBase64(string base64icon)
        {
            // The stream is not disposed because, with the default cache option, the BitmapImage
            // may decode from it after EndInit. Invalid base64 throws FormatException here.
            var memStream = new MemoryStream(Convert.FromBase64String(base64icon));
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memStream;
            bitmapImage.EndInit();

            // The image always gets the default icon size, whatever the bitmap's own pixel size
            // is.
            return new Image { Width = LauncherConstants.DEFAULT_WIDTH_ICON, Height = LauncherConstants.DEFAULT_HEIGHT_ICON, Source = bitmapImage };
        }

        /// <summary>
        ///     Simple method to determine current user language configuration
        /// </summary>
        /// <returns></returns>
        public static string GetLanguage()
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            if (ci == null)
                return "en";

            // Every culture whose name starts with "de" (de-DE, de-AT, de-CH) gives "de". All
            // others, including the invariant culture with its empty name, give "en".
            return ci.Name.StartsWith("de") ? "de" : "en";
        }

        /// <summary>
        ///     Method for decoding a base64 encoded string
        /// </summary>
        /// <param name="encodedString">base64 encoded string</param>
        /// <returns>decoded string</returns>
        public static string DecodeBase64(String encodedString)
        {
            var bytes = Convert.FromBase64String(encodedString);
            return Encoding.UTF8.GetString(bytes);
        }

        public static Button CreateMenuButton(Viewbox viewBoxIcon, string buttonToolTip)
        {
            // ensure viewbox has dimensions set
            if (double.IsNaN(viewBoxIcon.Height))
            {
                // NaN means the size was never set. Width and height are filled in separately, and
                // an explicit size is kept.
                viewBoxIcon.Height = 18;
            }
            if (double.IsNaN(viewBoxIcon.Width))
            {
                viewBoxIcon.Width = 18;
            }

            return CreateButton(viewBoxIcon, buttonToolTip);
        }

        private static Button CreateButton(FrameworkElement content, String tooltip)
        {
            Button button = new Button();
            button.Content = content;
            button.ToolTip = tooltip;
            button.Cursor = System.Windows.Input.Cursors.Hand;
            return button;
        }

        // cannot be in registry utils because of circular dependency with SettingsUtils
        public static string GenerateInstallationHash(string richclientNameWithoutExtension, string cosimaServerUrl)
        {
            return GenerateHash($"{richclientNameWithoutExtension}_{cosimaServerUrl}");
        }

        // cannot be in registry utils because of circular dependency on registry utils
        public static string GenerateHashFromFile(String filePath)
        {
            // A null path or a missing file gives null. Read errors such as denied access reach
            // the caller. The whole file is loaded into memory before hashing.
            if (filePath != null && File.Exists(filePath))
            {
                return GenerateHash(File.ReadAllBytes(filePath));
            }
            return null;
        }

        public static string GenerateHash(String value)
        {
            return GenerateHash(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// MD5 gives 16 bytes, which Convert.ToHexString turns into 32 uppercase hex characters.
        /// </summary>
        private static string GenerateHash(byte[] inputBytes)
        {
            var hash = md5.ComputeHash(inputBytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        ///     Returns the version identifier of the Dordavio Launcher. First, it tries to obtain the informal assembly version so
        ///     a given semantic version as the maven build process replaces any dashes (and other characters) with dots. If this
        ///     is not available, the default assembly version will be returned. If the default assembly version it cannot be
        ///     returned, too, an empty string is returned.
        /// </summary>
        /// <returns>the version identifier of the Dordavio Launcher</returns>
        public static String GetLauncherVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The informational version is preferred because it keeps the full version text. The
            // numeric assembly version is the fallback, and an empty string is returned only when
            // that is missing too.
            var infoVersion = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(infoVersion))
            {
                infoVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
            }

            return infoVersion;
        }
    }
}
