/*
 * Builds the transfers window title from a paused flag; when true, the localized paused suffix is
 * appended after a space.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Windows.Converters
{
    class IsPausedToTransfersTitle : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                var paused = (bool)value;
                return paused ? $"{DesktopStrings.transfer_window_title} {DesktopStrings.transfer_window_paused_transfers}" : DesktopStrings.transfer_window_title;
            }
            // Null or non-bool values get the plain title, the same as false.
            return DesktopStrings.transfer_window_title;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
