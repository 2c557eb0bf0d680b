/*
 * Supplies six internal messages from the ResRichTextValidation resource set, each looked up in
 * the current UI culture whenever it is read.
 */
using System.Globalization;
using System.Resources;

namespace CoreToolKit.Resources;

internal static class ResRichTextValidation
{
    /// <summary>
    /// The culture is read on every access, so a change to the thread's CurrentUICulture applies to
    /// the next lookup. A missing resource returns the property's own name instead of null.
    /// </summary>
    internal static string UnsupportedFormat => Manager.GetString(nameof(UnsupportedFormat), CultureInfo.CurrentUICulture) ?? nameof(UnsupportedFormat);
    internal static string InvalidStructure => Manager.GetString(nameof(InvalidStructure), CultureInfo.CurrentUICulture) ?? nameof(InvalidStructure);
    internal static string TextTooLong => Manager.GetString(nameof(TextTooLong), CultureInfo.CurrentUICulture) ?? nameof(TextTooLong);
    internal static string TooManyParagraphs => Manager.GetString(nameof(TooManyParagraphs), CultureInfo.CurrentUICulture) ?? nameof(TooManyParagraphs);
    internal static string TooManyRuns => Manager.GetString(nameof(TooManyRuns), CultureInfo.CurrentUICulture) ?? nameof(TooManyRuns);
    internal static string InvalidCharacter => Manager.GetString(nameof(InvalidCharacter), CultureInfo.CurrentUICulture) ?? nameof(InvalidCharacter);

    /// <summary>
    /// Although declared after the properties, this static field is set during type initialisation,
    /// before any property can use it.
    /// </summary>
    private static readonly ResourceManager Manager = new ResourceManager(
        "CoreToolKit.Resources.ResRichTextValidation",
        typeof(ResRichTextValidation).Assembly);
}
