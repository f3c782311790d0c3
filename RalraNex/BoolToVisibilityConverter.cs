/*
 * Multi-binding converter that shows an element only when the first bound flag is true and the
 * second is false; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalraNex
{
    public class BoolToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var notConnected = !(bool) values[0];
            var connecting = (bool) values[1];

            // Example: (true, false) gives Visible, while (false, anything) or (true, true) gives
            // Collapsed.
            return notConnected || connecting ? Visibility.Collapsed : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
