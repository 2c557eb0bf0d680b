/*
 * Maps null to Collapsed, which removes the element from layout, and any other value, even an
 * empty string or zero, to Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public partial class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

}
