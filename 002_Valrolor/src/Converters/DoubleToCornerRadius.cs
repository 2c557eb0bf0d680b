/*
 * Turns a double into a CornerRadius applied to every corner; any other input, including null or a
 * boxed integer, gives a zero radius.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    public partial class DoubleToCornerRadius : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
            {
                return new CornerRadius(doubleValue); // Applique la même valeur à tous les coins
            }
            return new CornerRadius(0);
        }
    }
}
