/*
 * Blends the collapsed and expanded widths according to a progress value, for use in a
 * multi-binding.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Valrolor.UI;

public sealed class NavigationPaneWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Requires exactly three finite doubles (progress, collapsed width, expanded width) with
        // both widths positive; anything else yields UnsetValue, so the target falls back to its
        // other value sources.
        if (values is not { Length: 3 } ||
            values[0] is not double progress ||
            values[1] is not double collapsed ||
            values[2] is not double expanded ||
            !IsFinite(progress) || !IsFinite(collapsed) || !IsFinite(expanded) ||
            collapsed <= 0 || expanded <= 0)
        {
            return DependencyProperty.UnsetValue;
        }

        // Progress is scaled by 180 and clamped; with widths 56 and 216, progress 90 gives amount
        // 0.5 and width 136, and progress 270 gives 216.
        var amount = Math.Clamp(progress / 180, 0, 1);
        return collapsed * (1 - amount) + expanded * amount;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Returns DoNothing for every source, so edits to the target never flow back.
        var values = new object[targetTypes.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = Binding.DoNothing;
        return values;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
