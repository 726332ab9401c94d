/*
 * One-way WPF converter that turns the installed flag into the label text: Uninstall when true,
 * Install when false.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace FPBootstrapper.Converters
{
    public class InstallUninstallConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isInstalled = (bool)value;
            return isInstalled ? "Uninstall" : "Install";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is unsupported, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
