/*
 * Binds integers to text: Convert shows the value's text, or "" for null; ConvertBack returns the
 * parsed int, or null when the text does not parse, e.g. "abc".
 */
using System.Globalization;
using System.Windows.Data;

namespace Launcher.util
{
    class StringToInt : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value?.ToString();
            return str ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (int.TryParse(value as string, out var val))
                return val;

            return null;
        }
    }
}
