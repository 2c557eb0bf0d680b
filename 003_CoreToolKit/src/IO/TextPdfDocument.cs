/*
 * Builds an A4 PDF (595 by 842 points) from a title and paragraphs, using the standard Courier and
 * Courier-Bold fonts. Create checks its inputs, wraps each paragraph into lines of a fixed
 * character width and splits those lines into pages. It then builds the PDF objects as strings and
 * writes them with their byte offsets, which the cross-reference table needs. Encode turns each
 * character into a two-digit hex WinAnsi byte and throws for characters it cannot map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CoreToolKit.IO
{
    /// <summary>Native PDF writer based on WinAnsi Courier.</summary>
    public static class TextPdfDocument
    {
        /// <summary>Create one to one hundred pages of printable monospaced WinAnsi text.</summary>
        public static byte[] Create(string title, IEnumerable<string> paragraphs, int fontSize = 10, int margin = 48)
        {
            if (title == null || title.Length > 60)
                throw new ArgumentException(nameof(title));
            if (paragraphs == null)
                throw new ArgumentNullException(nameof(paragraphs));
            if (fontSize < 9 || fontSize > 12 || margin < 30 || margin > 72)
                throw new ArgumentOutOfRangeException(nameof(fontSize));
            // Encoding the title here makes an unsupported character fail before any layout work.
            Encode(title);
            // Each Courier glyph is 0.6 em wide, so this is the number of characters per line;
            // margin 48 and size 10 give 499 / 6 = 83.
            int width = (int)((595 - (2 * margin)) / (fontSize * 0.6));
            // The title shrinks to fit on one line; a 60-character title with margin 48 gives 499
            // / 36 ≈ 13.86 instead of 14.
            double titleSize = Math.Min(fontSize + 4, (595 - (2 * margin)) / (Math.Max(1, title.Length) * 0.6));
            var lines = new List<string>();
            int total = 0, count = 0;
            foreach (string paragraph in paragraphs)
            {
                // The count and total are updated inside the condition, limiting input to 2000
                // paragraphs and 100000 characters in all.
                if (paragraph == null || ++count > 2000 || (total += paragraph.Length) > 100000)
                    throw new ArgumentException(nameof(paragraphs));
                foreach (string rawLine in paragraph.Replace("\r\n", "\n").Split('\n'))
                {
                    Encode(rawLine);
                    string remaining = rawLine;
                    while (remaining.Length > width)
                    {
                        // Searches backward from index width for a space, so a space at exactly
                        // width lets the full line fit; returns -1 if there is none.
                        int split = remaining.LastIndexOf(' ', width, width);
                        // No space, or one in the first half, forces a hard break at width, so
                        // lines are never too short.
                        if (split < width / 2)
                            split = width;
                        lines.Add(remaining.Substring(0, split));
                        // Drops the spaces at the break so the next line does not start with
                        // blanks.
                        remaining = remaining.Substring(split).TrimStart(' ');
                    }
                    lines.Add(remaining);
                }
                lines.Add(string.Empty);
            }
            // Lines per page; margin 48 and size 10 give 691 / 14 = 49.
            int perPage = (842 - (2 * margin) - 55) / (fontSize + 4);
            // Ceiling division, with at least one page even when there are no lines.
            int pages = Math.Max(1, (lines.Count + perPage - 1) / perPage);
            if (pages > 100)
                throw new ArgumentException(nameof(paragraphs));
            var objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            // Objects 1 to 4 are fixed, and each page then adds a page object and a content
            // object, so page i is object 5 + 2i.
            objects.Add("<< /Type /Pages /Count " + pages + " /Kids [" +
                string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, pages), i => (5 + (i * 2)) + " 0 R")) + "] >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>");
            for (int page = 0; page < pages; page++)
            {
                var stream = new StringBuilder();
                stream.AppendFormat(CultureInfo.InvariantCulture, "BT /F2 {0} Tf 1 0 0 1 {1} {2} Tm <{3}> Tj ET\n",
                    titleSize, margin, 842 - margin, Encode(title));
                // Body text starts 30 points below the title baseline.
                int y = 842 - margin - 30;
                foreach (string line in System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(lines, page * perPage), perPage))
                {
                    stream.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf 1 0 0 1 {1} {2} Tm <{3}> Tj ET\n",
                        fontSize, margin, y, Encode(line));
                    y -= fontSize + 4;
                }
                stream.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 9 Tf 1 0 0 1 {0} 24 Tm ({1}/{2}) Tj ET\n",
                    margin, page + 1, pages);
                string content = stream.ToString();
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + page * 2) + " 0 R >>");
                // Content is plain ASCII because all text is hex-encoded, so its ASCII byte count
                // is the stream length.
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
            }
            using (var output = new MemoryStream())
            {
                Action<string> write = value => { byte[] data = Encoding.ASCII.GetBytes(value); output.Write(data, 0, data.Length); };
                write("%PDF-1.4\n");
                // The leading 0 stands for object 0, the free entry, so offsets.Count equals the
                // xref size.
                var offsets = new List<long> { 0 };
                for (int index = 0; index < objects.Count; index++)
                {
                    offsets.Add(output.Position);
                    write((index + 1) + " 0 obj\n" + objects[index] + "\nendobj\n");
                }
                long xref = output.Position;
                write("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n");
                foreach (long offset in System.Linq.Enumerable.Skip(offsets, 1))
                    write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                write("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return output.ToArray();
            }
        }

        internal static string Encode(string text)
        {
            var builder = new StringBuilder(text.Length * 2);
            foreach (char raw in text)
            {
                // A narrow no-break space has no WinAnsi code, so it becomes a regular no-break
                // space (0xA0).
                char c = raw == '\u202f' ? '\u00A0' : raw;
                int code;
                if ((c >= 32 && c <= 126) || (c >= 160 && c <= 255))
                    code = c;
                else
                {
                    // The characters sit at WinAnsi codes 128 to 159 by their position; NUL
                    // entries fill the unused codes so the later indexes line up.
                    string extended = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
                    int index = extended.IndexOf(c);
                    // Rejecting c == 0 stops a NUL input from matching a filler slot.
                    if (index < 0 || c == 0)
                        throw new ArgumentException("PdfUnsupportedCharacter");
                    code = 128 + index;
                }
                builder.Append(code.ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
