using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Valrolor.Converters;

/// <summary>
/// true gives Visible, anything else Collapsed. Usable as a markup extension: {VisibilityFromBoolConverter}.
/// </summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class VisibilityFromBoolConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Each markup use returns its own instance as the converter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    /// <summary>
    /// Null, a boxed false or any non-bool value gives Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both give back false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility == Visibility.Visible;
}
