using System.Globalization;
using System.Windows.Data;

namespace Valrolor.Converters;

/// <summary>
/// Formats a value with its unit for display purposes.
/// Takes 3 inputs: [0] = Value, [1] = Unit string, [2] = Format string (optional)
/// </summary>
public sealed class ValueWithUnitFormatterConverter : IMultiValueConverter
{
    /// <summary>
    /// With fewer than two inputs, DoNothing leaves the target showing its previous text.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo? culture)
    {
        // values[0] = la valeur "Value" (object ou any)
        // values[1] = l'unité en TextFormatted
        // values[2] = le format string, ex "{0:N2}"
        if (values == null || values.Length < 2)
            return Binding.DoNothing;

        object? rawValue = values[0];
        string unitStr = values[1]?.ToString() ?? string.Empty;

        // Si la valeur brute est null => on retourne une chaîne vide
        if (rawValue == null)
        {
            return string.Empty;
        }

        // A missing or null format falls back to "{0}", which is plain culture formatting.
        string format = values.Length > 2 ? (values[2]?.ToString() ?? "{0}") : "{0}";

        // Applique le format
        try
        {
            string formatted;
            // Only IFormattable values use the format. Any other value, and an empty format, fall
            // through to plain "{0}".
            if (rawValue is IFormattable fmtVal &&
                !string.IsNullOrEmpty(format))
            {
                // A brace marks a composite format such as "{0:N2}". Otherwise the text is a bare
                // specifier such as "N2", passed directly to ToString.
                formatted = format.Contains('{')
                    ? string.Format(culture ?? CultureInfo.CurrentCulture, format, rawValue)
                    : fmtVal.ToString(format, culture);
            }
            else
            {
                // Sinon on passe par string.Format
                formatted = string.Format(culture ?? CultureInfo.CurrentCulture, "{0}", rawValue);
            }

            // On concatène l'unité
            return string.IsNullOrWhiteSpace(unitStr)
                ? formatted
                : $"{formatted}{unitStr}";
        }
        catch
        {
            // En cas d'erreur, on retourne la valeur brute en string
            return rawValue?.ToString() ?? string.Empty;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException("ConvertBack non supporté.");
    }
}
