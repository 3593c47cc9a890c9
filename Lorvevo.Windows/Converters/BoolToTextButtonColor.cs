/*
 * Chooses a button's text brush from a bool: true gives a white brush parsed from a hex string,
 * false the deactivated text brush from the application resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    class BoolToTextButtonColor : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                // A new white brush is created on each true conversion rather than read from the
                // resources.
                return ((bool)value) ? new BrushConverter().ConvertFrom("#ffffff") as SolidColorBrush : Application.Current.Resources["DeactivatedTextColorBrush"] as SolidColorBrush;
            }
            // Null or non-bool input gets the deactivated text brush, the same as false.
            return Application.Current.Resources["DeactivatedTextColorBrush"] as SolidColorBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
