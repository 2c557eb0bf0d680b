/*
 * Turns RTF text into a FlowDocument after guarding and filtering it, then cleans the element tree
 * that results. ParseRtf rejects blank, oversized or non-RTF input and input containing certain
 * control words, strips picture groups from the text, loads the rest through a TextRange, and then
 * runs Sanitize. Sanitize walks blocks and inlines recursively, removes UI containers and anchored
 * blocks, unwraps hyperlinks into plain inlines, clamps font sizes, clears font families that fail
 * a character pattern and clears non-solid brushes. SaveRtf writes a document back out as ASCII
 * RTF.
 */
using System.Linq;

namespace Valrolor.Controls;

internal static class RichTextSanitizer
{
    /// <summary>
    /// 16 MiB, i.e. 16,777,216, compared against the string's character count.
    /// </summary>
    public const int MaximumRtfLength = 16 * 1024 * 1024;
    /// <summary>
    /// Font sizes set on an element are clamped to 4–200, so 2 becomes 4 and 500 becomes 200.
    /// </summary>
    public const double MinimumFontSize = 4;
    public const double MaximumFontSize = 200;
    /// <summary>
    /// Matches \object, \objdata or \filetbl as whole control words, or \bin followed by an
    /// optional minus and a digit such as "\bin512", in any letter case; one match anywhere rejects
    /// the whole input.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ForbiddenControlWords =
        new(@"\\(?:(?:object|objdata|filetbl)\b|bin-?\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows 1 to 100 letters, digits, spaces and the characters . , _ -; "Segoe UI" passes, while
    /// a name containing "#", "/" or ";" fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AllowedFontFamily =
        new(@"^[\p{L}\p{N} .,_-]{1,100}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Group openers whose whole brace-balanced group StripPictures removes.
    /// </summary>
    private static readonly string[] PictureGroups = ["{\\pict", "{\\*\\shppict", "{\\nonshppict", "{\\*\\blipuid"];

    /// <summary>
    /// Leading whitespace is ignored, but the "{\rtf" prefix must match exactly, case included.
    /// </summary>
    public static bool LooksLikeRtf(string? text) => text is not null && text.TrimStart().StartsWith(@"{\rtf", System.StringComparison.Ordinal);

    public static System.Windows.Documents.FlowDocument ParseRtf(string rtf)
    {
        if (string.IsNullOrWhiteSpace(rtf) || rtf.Length > MaximumRtfLength || !LooksLikeRtf(rtf)
            || ForbiddenControlWords.IsMatch(rtf)) throw new System.ArgumentException(Properties.ResRichTextBox.InvalidRtf, nameof(rtf));

        var sanitizedRtf = StripPictures(rtf);
        var document = new System.Windows.Documents.FlowDocument();
        // ASCII encoding turns any non-ASCII character into '?', so only the RTF's own escapes
        // carry such characters through.
        using (var stream = new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(sanitizedRtf)))
        {
            new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd).Load(stream, System.Windows.DataFormats.Rtf);
        }
        // Loading can still produce UI containers, hyperlinks, arbitrary brushes and fonts, which
        // Sanitize then handles.
        Sanitize(document);
        return document;
    }

    public static string SaveRtf(System.Windows.Documents.FlowDocument document)
    {
        if (document is null) throw new System.ArgumentNullException(nameof(document));
        using var stream = new System.IO.MemoryStream();
        new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd).Save(stream, System.Windows.DataFormats.Rtf);
        return System.Text.Encoding.ASCII.GetString(stream.ToArray());
    }

    public static void Sanitize(System.Windows.Documents.FlowDocument document)
    {
        if (document is null) throw new System.ArgumentNullException(nameof(document));
        SanitizeBlocks(document.Blocks);
    }

    private static string StripPictures(string rtf)
    {
        // Quick exit when no picture control word appears anywhere, so the text is returned as is.
        if (rtf.IndexOf(@"\pict", System.StringComparison.Ordinal) < 0 && rtf.IndexOf(@"\blipuid", System.StringComparison.Ordinal) < 0)
        {
            return rtf;
        }

        var result = new System.Text.StringBuilder(rtf.Length);
        var index = 0;
        while (index < rtf.Length)
        {
            // At each position either a whole picture group is skipped or one character is copied.
            var length = MatchPictureGroup(rtf, index);
            if (length > 0)
            {
                index += length;
                continue;
            }

            result.Append(rtf[index]);
            index++;
        }
        return result.ToString();
    }

    /// <summary>
    /// Returns the length of a picture group starting at start, or 0 when none starts there.
    /// </summary>
    private static int MatchPictureGroup(string rtf, int start)
    {
        if (rtf[start] != '{')
        {
            return 0;
        }

        var matched = false;
        foreach (var group in PictureGroups)
        {
            if (string.CompareOrdinal(rtf, start, group, 0, group.Length) == 0)
            {
                matched = true;
                break;
            }
        }
        if (!matched)
        {
            return 0;
        }

        var depth = 0;
        for (var index = start; index < rtf.Length; index++)
        {
            var character = rtf[index];
            // A backslash skips the next character, so escaped braces such as \{ and \} do not
            // change the depth.
            if (character == '\\')
            {
                index++;
                continue;
            }
            if (character == '{')
            {
                depth++;
            }
            else if (character == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // For "{\pict{\x}ab}" the depth goes 1, 2, 1, 0, giving a length of 13.
                    return index - start + 1;
                }
            }
        }
        // An unterminated group runs to the end of the text, so everything after its opener is
        // dropped.
        return rtf.Length - start;
    }

    private static void SanitizeBlocks(System.Windows.Documents.BlockCollection blocks)
    {
        // Iterates over a copy so blocks can be removed from the live collection inside the loop.
        foreach (var block in blocks.Cast<System.Windows.Documents.Block>().ToList())
        {
            // Embedded UI is removed along with everything inside it.
            if (block is System.Windows.Documents.BlockUIContainer)
            {
                blocks.Remove(block);
                continue;
            }

            SanitizeElement(block);
            if (block is System.Windows.Documents.Paragraph paragraph)
            {
                SanitizeInlines(paragraph.Inlines);
            }
            else if (block is System.Windows.Documents.Section section)
            {
                SanitizeBlocks(section.Blocks);
            }
            else if (block is System.Windows.Documents.List list)
            {
                foreach (var item in list.ListItems)
                {
                    SanitizeBlocks(item.Blocks);
                }
            }
            else if (block is System.Windows.Documents.Table table)
            {
                foreach (var group in table.RowGroups)
                {
                    foreach (var row in group.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            SanitizeBlocks(cell.Blocks);
                        }
                    }
                }
            }
        }
    }

    private static void SanitizeInlines(System.Windows.Documents.InlineCollection inlines)
    {
        // First pass: removes UI and anchored blocks, and replaces each hyperlink with its
        // children in their original order, so the text stays but the link does not.
        foreach (var inline in inlines.Cast<System.Windows.Documents.Inline>().ToList())
        {
            if (inline is System.Windows.Documents.InlineUIContainer or System.Windows.Documents.AnchoredBlock)
            {
                inlines.Remove(inline);
                continue;
            }
            if (inline is System.Windows.Documents.Hyperlink hyperlink)
            {
                var children = hyperlink.Inlines.Cast<System.Windows.Documents.Inline>().ToList();
                // The children are detached from the hyperlink before being inserted, so each
                // child belongs to only one collection at a time.
                hyperlink.Inlines.Clear();
                foreach (var child in children) inlines.InsertBefore(hyperlink, child);
                inlines.Remove(hyperlink);
            }
        }

        // This second pass sees the unwrapped children, so they are filtered, cleaned and recursed too.
        foreach (var inline in inlines.Cast<System.Windows.Documents.Inline>().ToList())
        {
            if (inline is System.Windows.Documents.InlineUIContainer or System.Windows.Documents.AnchoredBlock)
            {
                inlines.Remove(inline);
                continue;
            }
            // Bold, Italic, Underline and other spans are cleaned, then recursed into, so
            // hyperlinks nested in them are unwrapped at that level.
            SanitizeElement(inline);
            if (inline is System.Windows.Documents.Span span)
            {
                SanitizeInlines(span.Inlines);
            }
        }
    }

    private static void SanitizeElement(System.Windows.Documents.TextElement element)
    {
        // ReadLocalValue sees only values set on this element; inherited or styled values are left
        // alone, and when nothing is set it returns UnsetValue, which fails the double test.
        var size = element.ReadLocalValue(System.Windows.Documents.TextElement.FontSizeProperty);
        if (size is double number)
        {
            // NaN and infinity cannot be clamped meaningfully, so the value is cleared and the
            // size is inherited instead.
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                element.ClearValue(System.Windows.Documents.TextElement.FontSizeProperty);
            }
            else if (number is < MinimumFontSize or > MaximumFontSize)
            {
                // For example 1.5 becomes 4 and 300 becomes 200.
                element.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, System.Math.Min(MaximumFontSize, System.Math.Max(MinimumFontSize, number)));
            }
        }

        var family = element.ReadLocalValue(System.Windows.Documents.TextElement.FontFamilyProperty) as System.Windows.Media.FontFamily;
        // A family with no Source, or one that fails the pattern, is cleared so the parent's font
        // is inherited.
        if (family is not null && (family.Source is not { } source || !AllowedFontFamily.IsMatch(source)))
        {
            element.ClearValue(System.Windows.Documents.TextElement.FontFamilyProperty);
        }

        // Gradient, image, drawing and visual brushes are cleared from both text colour and
        // background; solid colours stay.
        ClearUnlessSolid(element, System.Windows.Documents.TextElement.ForegroundProperty);
        ClearUnlessSolid(element, System.Windows.Documents.TextElement.BackgroundProperty);
    }

    private static void ClearUnlessSolid(System.Windows.Documents.TextElement element, System.Windows.DependencyProperty property)
    {
        if (element.ReadLocalValue(property) is System.Windows.Media.Brush brush && brush is not System.Windows.Media.SolidColorBrush)
        {
            element.ClearValue(property);
        }
    }
}
