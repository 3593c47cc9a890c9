/*
 * Colors a button from a bool using brushes in the application resources: true gives the primary
 * color brush, false the deactivated one.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    public class BoolToButtonColor : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                return ((bool)value) ? Application.Current.Resources["PrimaryColorBrush"] as SolidColorBrush : Application.Current.Resources["DeactivatedColorBrush"] as SolidColorBrush;
            }
            // Null or non-bool values fall back to the deactivated brush; if the resource is not a
            // SolidColorBrush, the as cast yields null.
            return Application.Current.Resources["DeactivatedColorBrush"] as SolidColorBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
