using System.Linq;
using CoreToolKit.IO;

namespace Valrolor.Controls;

internal static class RichTextContentConverter
{
    /// <summary>
    /// Font sizes for heading levels 1 and 2; any other heading value gets defaultFontSize.
    /// </summary>
    private const double HeadingOneSize = 22;
    private const double HeadingTwoSize = 18;

    public static System.Windows.Documents.FlowDocument ToDocument(RichTextContent value, double defaultFontSize)
    {
        var document = new System.Windows.Documents.FlowDocument { PagePadding = new System.Windows.Thickness(8) };
        foreach (var item in value.Paragraphs)
        {
            // CaptureBlocks reads the heading level back from Tag only when Tag holds an int.
            var paragraph = new System.Windows.Documents.Paragraph { Tag = item.Heading };
            paragraph.FontSize = item.Heading == 1 ? HeadingOneSize
                               : item.Heading == 2 ? HeadingTwoSize
                               : defaultFontSize;
            // The alignment is matched by enum name, e.g. "Center"; an unrecognised or empty
            // string leaves the paragraph's default alignment. FromDocument writes
            // TextAlignment.ToString(), so names written there are read back here.
            if (System.Enum.TryParse<System.Windows.TextAlignment>(item.Alignment, out var alignment))
            {
                paragraph.TextAlignment = alignment;
            }

            foreach (var part in item.Runs)
            {
                var run = new System.Windows.Documents.Run(part.Text)
                {
                    FontWeight = part.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    FontStyle = part.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                };
                if (part.Underline)
                {
                    run.TextDecorations = System.Windows.TextDecorations.Underline;
                }
                // Empty Color and FontFamily and a zero FontSize mean "not set", so the run
                // inherits from the paragraph; a set colour goes through ColorConverter, so forms
                // such as "#RRGGBB" or a named colour work.
                if (part.Color.Length != 0)
                {
                    run.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(part.Color));
                }
                if (part.FontFamily.Length != 0)
                {
                    run.FontFamily = new System.Windows.Media.FontFamily(part.FontFamily);
                }
                if (part.FontSize != 0)
                {
                    run.FontSize = part.FontSize;
                }
                paragraph.Inlines.Add(run);
            }

            document.Blocks.Add(paragraph);
        }

        return document;
    }

    public static RichTextContent FromDocument(System.Windows.Documents.FlowDocument document, System.Windows.Media.Brush defaultForeground)
    {
        if (document is null) throw new System.ArgumentNullException(nameof(document));
        var paragraphs = new System.Collections.Generic.List<RichTextParagraph>();
        // Nested blocks are appended in document order, so the result is one flat list with no
        // sections, lists or tables.
        CaptureBlocks(document.Blocks, paragraphs, defaultForeground);
        return new RichTextContent { Paragraphs = paragraphs.ToArray() };
    }

    private static void CaptureBlocks(System.Windows.Documents.BlockCollection blocks,
        System.Collections.Generic.List<RichTextParagraph> paragraphs, System.Windows.Media.Brush defaultForeground)
    {
        foreach (var block in blocks)
        {
            if (block is System.Windows.Documents.Paragraph paragraph)
            {
                var runs = new System.Collections.Generic.List<RichTextRun>();
                CaptureInlines(paragraph.Inlines, runs, defaultForeground);
                paragraphs.Add(new RichTextParagraph
                {
                    Heading = paragraph.Tag is int level ? level : 0,
                    Alignment = paragraph.TextAlignment.ToString(),
                    Runs = runs.ToArray(),
                });
            }
            else if (block is System.Windows.Documents.Section section)
            {
                CaptureBlocks(section.Blocks, paragraphs, defaultForeground);
            }
            else if (block is System.Windows.Documents.List list)
            {
                CaptureList(list, paragraphs, defaultForeground);
            }
            else if (block is System.Windows.Documents.Table table)
            {
                // Cells are read row by row and left to right, and their paragraphs are appended
                // in that order, so the table layout itself is not kept.
                foreach (var group in table.RowGroups)
                {
                    foreach (var row in group.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            CaptureBlocks(cell.Blocks, paragraphs, defaultForeground);
                        }
                    }
                }
            }
        }
    }

    private static void CaptureList(System.Windows.Documents.List list,
        System.Collections.Generic.List<RichTextParagraph> paragraphs, System.Windows.Media.Brush defaultForeground)
    {
        // Numbering starts at the list's StartIndex and goes up once per item, even for items that
        // yield no paragraph; with StartIndex 3 the items read "3. ", "4. ", "5. ".
        var order = list.StartIndex;
        foreach (System.Windows.Documents.ListItem item in list.ListItems)
        {
            // The count before capturing marks the item's first paragraph, which is the only one
            // that gets the marker. If the item begins with a nested list, that list's marker is
            // already there, giving e.g. "1. • text".
            int paragraphStart = paragraphs.Count;
            CaptureBlocks(item.Blocks, paragraphs, defaultForeground);
            if (paragraphs.Count > paragraphStart)
            {
                // Only Decimal lists get numbers; every other marker style, None included, becomes
                // a bullet.
                string marker = list.MarkerStyle == System.Windows.TextMarkerStyle.Decimal
                    ? order.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". "
                    : "• ";
                paragraphs[paragraphStart].Runs = new[] { new RichTextRun { Text = marker } }
                    .Concat(paragraphs[paragraphStart].Runs).ToArray();
            }
            order++;
        }
    }

    private static void CaptureInlines(System.Windows.Documents.InlineCollection inlines,
        System.Collections.Generic.List<RichTextRun> runs, System.Windows.Media.Brush defaultForeground)
    {
        foreach (var inline in inlines)
        {
            // Bold, Italic, Underline and Hyperlink are spans too; their formatting reaches the
            // children through inherited property values, which the reads below pick up.
            if (inline is System.Windows.Documents.Span span)
            {
                CaptureInlines(span.Inlines, runs, defaultForeground);
                continue;
            }

            // A Run gives its text and a LineBreak gives "\n"; any other inline, and any empty
            // run, yields "" and is skipped.
            var text = inline is System.Windows.Documents.Run run ? run.Text
                     : inline is System.Windows.Documents.LineBreak ? "\n" : "";
            if (text.Length == 0)
            {
                continue;
            }
            runs.Add(new RichTextRun
            {
                Text = text,
                Bold = inline.FontWeight.ToOpenTypeWeight() >= 600,
                Italic = inline.FontStyle == System.Windows.FontStyles.Italic
                         || inline.FontStyle == System.Windows.FontStyles.Oblique,
                Underline = inline.TextDecorations.Any(decoration =>
                    decoration.Location == System.Windows.TextDecorationLocation.Underline),
                Color = ToHex(inline.Foreground, defaultForeground),
                FontFamily = inline.FontFamily.Source,
                FontSize = inline.FontSize,
            });
        }
    }

    /// <summary>
    /// Returns "" for any non-solid brush and for the default foreground brush. Brush equality here
    /// is DependencyObject reference equality, so a separate brush of the same colour is still
    /// written out. Alpha is dropped: ARGB #80FF0000 becomes "#FF0000".
    /// </summary>
    private static string ToHex(System.Windows.Media.Brush brush, System.Windows.Media.Brush defaultForeground)
    {
        if (!(brush is System.Windows.Media.SolidColorBrush solid) || brush.Equals(defaultForeground))
        {
            return "";
        }
        return "#" + solid.Color.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                   + solid.Color.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                   + solid.Color.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    }
}
