/*
 * WPF binding converter that maps a bool to Visible or Collapsed, and maps only Visible back to
 * true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FPBootstrapper.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast throws if the bound value is null or not a bool.
            if ((bool)value)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden, Collapsed and any non-Visibility value all convert back to false.
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
