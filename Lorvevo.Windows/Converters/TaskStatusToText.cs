/*
 * Turns an int task status into a localized label for transfer folders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Windows.Converters
{
    class TaskStatusToText : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is int)
            {
                // Four statuses have their own label, and any other int, including values the enum
                // does not name, shows the waiting label.
                switch ( (Models.Database.TransferTaskStatus)value)
                {
                    case Models.Database.TransferTaskStatus.InProcess: return DesktopStrings.transfer_folder_in_progress;
                    case Models.Database.TransferTaskStatus.Paused   : return DesktopStrings.transfer_folder_in_pause;
                    case Models.Database.TransferTaskStatus.Done     : return DesktopStrings.transfer_folder_finished;
                    case Models.Database.TransferTaskStatus.Error    : return DesktopStrings.transfer_window_completed_error;
                    default                                          : return DesktopStrings.transfer_folder_waiting;
                }

            }
            // Null or non-int input, including a boxed enum value, yields an empty string rather
            // than the waiting label.
            return "";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
