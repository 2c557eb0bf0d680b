using System.Globalization;
using System.Windows.Data;

namespace Valrolor.Converters;

/// <summary>
/// true when the value, as text, equals the converter parameter; nothing is given back.
/// </summary>
public sealed class IsEqualValueToParameterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(System.Convert.ToString(value, culture), System.Convert.ToString(parameter, culture), StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
