/*
 * Hides an element when the bound int equals the integer given as a string parameter, and shows it
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorvevo.Windows.Converters
{
    class VisibleIfIntIsNot : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int iValue;
            // The element is also hidden when the value is not an int or the parameter is missing
            // or not an integer. For example, value 3 with parameter "3" hides it, while parameter
            // "0" shows it.
            if (value != null && value is int && parameter is string && int.TryParse( (string)parameter, out iValue))
                return ((int)value == iValue) ? Visibility.Hidden : Visibility.Visible;
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 0;
        }
    }
}
