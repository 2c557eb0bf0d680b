/*
 * Turns a double into a Thickness with that value, unchanged, on all four sides; any non-double
 * input, including null, gives zero thickness.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    public partial class DoubleToThickness : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
            {
                double halfOfDouble = doubleValue;
                return new Thickness(halfOfDouble);
            }

            return new Thickness(0);
        }
    }
}
