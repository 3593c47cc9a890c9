/*
 * Maps a bool to a vertical scrollbar setting: true disables scrolling, false shows scrollbars
 * automatically when needed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Lorvevo.Windows.Converters
{
    class AutoVerticalScrollIfFalse : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                return ((bool)value) ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }
            // Anything that is not a bool, including null, also disables the scrollbar.
            return ScrollBarVisibility.Disabled;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
