/*
 * Turns an error flag into a border brush from the application resources: true gives the error
 * brush, and false or any non-bool value gives the gray border brush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    public class ErrorBoolToBorderColor : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                return ((bool)value) ? Application.Current.Resources["ErrorColorBrush"] as SolidColorBrush : Application.Current.Resources["BorderGrayBrush"] as SolidColorBrush;
            }
            return Application.Current.Resources["BorderGrayBrush"] as SolidColorBrush;
        }

        /// <summary>
        /// Binding works one way only; converting back returns an empty string.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
