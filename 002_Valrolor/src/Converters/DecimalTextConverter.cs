/*
 * Moves decimal values between a bound property and TextBox text in the binding culture, and
 * validates that text with the same parsing rules. TryRead is shared by ConvertBack and
 * DecimalInputValidationRule, so text the rule accepts is text the converter can turn back into a
 * decimal.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Valrolor.Converters;

/// <summary>
/// Converts decimal values to and from culture-specific text for numeric TextBoxes.
/// </summary>
public sealed class DecimalTextConverter : IValueConverter
{
    /// <summary>
    /// The pattern drops trailing zeros and shows up to 28 fractional digits, so 1.50m becomes 1.5
    /// in en-US and 1,5 in fr-FR; null becomes empty text and any other type is UnsetValue.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal number
            ? number.ToString("0.############################", culture)
            : (value is null ? string.Empty : DependencyProperty.UnsetValue);

    /// <summary>
    /// Blank text clears a decimal? target to null; for a plain decimal target, blank text fails
    /// TryRead and UnsetValue transfers nothing to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo culture) =>
        targetType == typeof(decimal?) && string.IsNullOrWhiteSpace(value as string)
            ? null
            : TryRead(value as string, culture, out var number) ? number : DependencyProperty.UnsetValue;

    internal static bool TryRead(string? text, CultureInfo culture, out decimal number)
    {
        number = default;
        var separator = culture.NumberFormat.NumberDecimalSeparator;
        // Text ending in the decimal separator, such as 12. in en-US, is rejected before parsing
        // so a half-typed number is not pushed to the source; thousands separators and exponents
        // are not among the allowed styles.
        if (string.IsNullOrWhiteSpace(text) ||
            text.TrimEnd().EndsWith(separator, StringComparison.Ordinal) ||
            !decimal.TryParse(text,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                culture, out number))
            return false;

        var trimmed = text.Trim();
        var negative = trimmed.StartsWith(culture.NumberFormat.NegativeSign, StringComparison.Ordinal);
        if (negative)
            trimmed = trimmed[culture.NumberFormat.NegativeSign.Length..];
        else if (trimmed.StartsWith(culture.NumberFormat.PositiveSign, StringComparison.Ordinal))
            trimmed = trimmed[culture.NumberFormat.PositiveSign.Length..];

        var separatorIndex = trimmed.IndexOf(separator, StringComparison.Ordinal);
        // The text is rebuilt in canonical form with a dot, without sign, leading integer zeros or
        // trailing fraction zeros: 007,50 in fr-FR becomes 7.5.
        var integerPart = (separatorIndex < 0 ? trimmed : trimmed[..separatorIndex]).TrimStart('0');
        var decimalPart = separatorIndex < 0
            ? string.Empty
            : trimmed[(separatorIndex + separator.Length)..].TrimEnd('0');
        trimmed = (integerPart.Length == 0 ? "0" : integerPart) +
            (decimalPart.Length == 0 ? "" : "." + decimalPart);
        if (negative && trimmed != "0")
            trimmed = "-" + trimmed;
        // Accepted only if the canonical text equals the parsed value in invariant form, which
        // rejects input whose digits the parse did not keep exactly.
        if (trimmed == number.ToString("0.############################", CultureInfo.InvariantCulture))
            return true;

        number = default;
        return false;
    }
}

/// <summary>
/// Validates culture-specific decimal text entered in numeric TextBoxes.
/// </summary>
public sealed class DecimalInputValidationRule : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        return value is decimal || DecimalTextConverter.TryRead(value as string, cultureInfo, out _)
            ? ValidationResult.ValidResult
            : new ValidationResult(false, Properties.ResDecimalInput.InvalidNumber);
    }
}
