using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    // The interface members the partial converters of this folder lack.

    public partial class NullToVisibilityConverter
    {
        /// <summary>No value can be rebuilt from a visibility.</summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public partial class DoubleToThickness
    {
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public partial class DoubleToCornerRadius
    {
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public partial class CornerRadiusConverter
    {
        /// <summary>
        /// Four numbers give the top-left, top-right, bottom-right and bottom-left radii; fewer give
        /// the first on every corner; none, or values that aren't numbers, give zero.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var radii = (values ?? []).Select(value => value is IConvertible ? System.Convert.ToDouble(value, culture ?? CultureInfo.CurrentCulture) : 0d).ToArray();
            return radii.Length >= 4 ? new CornerRadius(radii[0], radii[1], radii[2], radii[3])
                : radii.Length > 0 ? new CornerRadius(radii[0]) : new CornerRadius(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
    }
}
