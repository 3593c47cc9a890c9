/*
 * Maps an int task status to a background brush: the primary brush for in-progress or done tasks,
 * and soft black for every other status and for non-int input.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    class TaskStatusToBgColor : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is int)
            {
                // The check passes only boxed ints, which are then cast to the enum; a value bound
                // as the enum type itself falls through to soft black.
                return ((Models.Database.TransferTaskStatus)value == Models.Database.TransferTaskStatus.InProcess
                    || (Models.Database.TransferTaskStatus)value == Models.Database.TransferTaskStatus.Done) ? Application.Current.Resources["PrimaryColorBrush"] as SolidColorBrush : Application.Current.Resources["SoftBlackBrush"] as SolidColorBrush;
            }
            return Application.Current.Resources["SoftBlackBrush"] as SolidColorBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
