/*
 * WPF binding converter that inverts a bool into Visibility: true collapses the element, false
 * shows it, and ConvertBack maps a Visibility back to a bool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace zalvimex.eid.reader.Converters
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }

            // Null or non-bool input leaves the element visible.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibilityValue)
            {
                // Hidden also maps to true, the same as Collapsed.
                return visibilityValue != Visibility.Visible;
            }

            return false;
        }
    }
}
