/*
 * Maps a boolean binding value to a WPF Visibility for one-way bindings: true shows the element,
 * false collapses it, and a null value also leaves it visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Weltezo.UI.GUI
{
    class ConvertBoolToVisibility: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // Any non-null value must be a boxed bool, or this cast fails.
                if ((bool)value)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
            else
                return Visibility.Visible;
            
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("not implemented yet, due not intended to use for two way binding");
        }
    }
}
