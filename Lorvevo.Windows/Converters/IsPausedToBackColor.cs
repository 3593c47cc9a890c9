/*
 * Chooses a background brush from a paused flag: the error brush when paused, and the soft black
 * brush when running or when the value is null or not a bool.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    class IsPausedToBackColor : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                var paused = (bool)value;
                // The two lookups share one as cast, so a resource that is not a SolidColorBrush
                // yields null.
                return (paused ? Application.Current.Resources["ErrorColorBrush"] : Application.Current.Resources["SoftBlackBrush"]) as SolidColorBrush;
            }
            return Application.Current.Resources["SoftBlackBrush"] as SolidColorBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
