/*
 * Lays out A4 PDF pages with PdfSharp from caller-supplied regular and bold font bytes, and checks
 * every size, position, colour and count it is given. A page must be opened with AddPage or
 * SelectPage before measuring or drawing. All drawing goes through one XGraphics for the current
 * page, and switching pages disposes it first. ToArray saves the document once and marks it
 * completed, so any later call fails. PostalAddress validates address text and formats it as
 * newline-separated lines.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CoreToolKit.IO
{
    public sealed class PdfLayoutDocument : IDisposable
    {
        public const double PageWidth = 595.276, PageHeight = 841.89; // A4 in points.
        private readonly PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument();
        private readonly XGlyphTypeface regular, bold; private readonly Dictionary<string, XFont> fonts = new Dictionary<string, XFont>();
        /// <summary>
        /// A null maximumPages or maximumOutputBytes turns that limit off. completed is set by
        /// ToArray and disposed by Dispose, and CheckOpen rejects calls once either is set.
        /// </summary>
        private XGraphics graphics; private readonly int? maximumPages; private readonly long? maximumOutputBytes; private bool completed, disposed;

        public int PageCount => document.PageCount;

        /// <summary>
        /// The defaults are a 100-page limit and a 10485760-byte (10 MiB) output limit.
        /// </summary>
        public PdfLayoutDocument(byte[] regularFont, byte[] boldFont, string title) : this(regularFont, boldFont, title, 100, 10485760) { }
        public PdfLayoutDocument(byte[] regularFont, byte[] boldFont, string title, int? maximumPages, long? maximumOutputBytes)
        {
            // A null limit compares false with <= 0, so it passes these checks unlimited.
            if (maximumPages <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPages)); if (maximumOutputBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumOutputBytes));
            this.maximumPages = maximumPages; this.maximumOutputBytes = maximumOutputBytes; ValidateFont(regularFont); ValidateFont(boldFont);
            if (title == null || title.Length > 300) throw new ArgumentException(nameof(title));
            // The font bytes are cloned, so later changes to the caller's arrays cannot reach the
            // typefaces.
            regular = new XGlyphTypeface(XFontSource.GetOrCreateFrom((byte[])regularFont.Clone()));
            bold = new XGlyphTypeface(XFontSource.GetOrCreateFrom((byte[])boldFont.Clone()));
            document.Info.Title = title;
        }
        public int AddPage()
        {
            CheckOpen(); if (maximumPages.HasValue && PageCount >= maximumPages.Value) throw new InvalidDataException("PdfPageLimit");
            // The previous page's graphics is disposed before a new one is opened, so only one
            // page is ever drawable at a time.
            graphics?.Dispose(); var page = document.AddPage(); page.Size = PdfSharp.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page); return PageCount - 1;
        }
        /// <summary>
        /// Append mode keeps what the page already holds and draws new content on top of it.
        /// </summary>
        public void SelectPage(int index) { CheckOpen(); if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index)); graphics?.Dispose(); graphics = XGraphics.FromPdfPage(document.Pages[index], PdfSharp.Drawing.XGraphicsPdfPageOptions.Append); }
        public double MeasureText(string text, PdfTextStyle style) { CheckDrawing(); return graphics.MeasureString(Normalize(text), Font(style)).Width; }
        public string[] WrapText(string text, double width, PdfTextStyle style)
        {
            CheckDrawing();
            if (!Finite(width) || width < 1 || width > PageWidth) throw new ArgumentOutOfRangeException(nameof(width));
            var result = new List<string>(); var font = Font(style);
            if (text == null || text.Length > 16000) throw new ArgumentException(nameof(text));
            // CRLF and lone CR are turned into LF first, so each kind of line break starts a new
            // paragraph, and an empty paragraph yields one empty line.
            foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var suffix = Normalize(paragraph);
                if (suffix.Length == 0) { result.Add(""); continue; }
                while (suffix.Length > 0)
                {
                    if (graphics.MeasureString(suffix, font).Width <= width) { result.Add(suffix); break; }
                    // This binary search finds the longest prefix that fits the width. The upper
                    // midpoint keeps low = mid moving forward, so the loop always ends.
                    int low = 0, high = suffix.Length; while (low < high) { int mid = (low + high + 1) / 2; if (graphics.MeasureString(suffix.Substring(0, mid), font).Width <= width) low = mid; else high = mid - 1; }
                    // It searches backward from low-1 for a space. Example: low=10 with the last
                    // space at 6 cuts at 6, but a space at 3 is below 10/2, so the line is broken
                    // hard at 10. A cut at index 0 is also below low/2, so each line takes at
                    // least one character.
                    if (low == 0) throw new ArgumentException("PdfTextColumnTooNarrow"); int cut = suffix.LastIndexOf(' ', low - 1, low); if (cut < low / 2) cut = low;
                    // The spaces left at the break are trimmed so the next line does not start
                    // with blanks.
                    result.Add(suffix.Substring(0, cut)); suffix = suffix.Substring(cut).TrimStart(' ');
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// The height is the wrapped line count times the line height, the same value DrawText
        /// returns.
        /// </summary>
        public double TextHeight(string text, double width, PdfTextStyle style) => WrapText(text, width, style).Length * style.LineHeight;
        public double DrawText(string text, double x, double y, double width, PdfTextStyle style, PdfTextAlignment alignment = PdfTextAlignment.Left)
        {
            // The whole wrapped block is checked against the page before anything is drawn, so
            // text that would overflow draws nothing.
            var lines = WrapText(text, width, style); double height = lines.Length * style.LineHeight; CheckBox(x,y,width,height);
            var font = Font(style); var brush = new XSolidBrush(ParseColor(style.Color));
            foreach (var line in lines)
            {
                double left = alignment == PdfTextAlignment.Right ? x + width - graphics.MeasureString(line, font).Width : x;
                // The baseline sits style.Size below the line's top, so y names the top edge of
                // the text.
                graphics.DrawString(line, font, brush, new XPoint(left, y + style.Size)); y += style.LineHeight;
            }
            return height;
        }
        public void FillRectangle(double x,double y,double width,double height,string color,double radius=0)
        {
            CheckDrawing(); CheckBox(x,y,width,height); if (!Finite(radius) || radius < 0 || radius > Math.Min(width,height)/2) throw new ArgumentOutOfRangeException(nameof(radius));
            var brush = new XSolidBrush(ParseColor(color));
            // DrawRoundedRectangle takes the corner ellipse's width and height, so the radius is
            // doubled.
            if (radius == 0) graphics.DrawRectangle(brush,x,y,width,height); else graphics.DrawRoundedRectangle(brush,x,y,width,height,radius*2,radius*2);
        }
        public void DrawImage(byte[] content,double x,double y,double width,double height)
        {
            // CheckBox allows zero sizes, but an image needs a positive box.
            CheckDrawing(); CheckBox(x,y,width,height); if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (content == null || content.Length < 8 || content.Length > 5*1024*1024) throw new ArgumentException("PdfImageInvalid", nameof(content));
            bool png = content.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            bool jpeg = content[0] == 0xff && content[1] == 0xd8 && content[2] == 0xff;
            if (!png && !jpeg) throw new ArgumentException("PdfImageInvalid", nameof(content));
            // The stream wraps the caller's array without copying it and is read-only.
            using (var stream = new MemoryStream(content,0,content.Length,false,true)) using (var image = XImage.FromStream(stream))
            {
                if (image.PixelWidth < 1 || image.PixelHeight < 1 || (long)image.PixelWidth * image.PixelHeight > 100000000) throw new InvalidDataException("PdfImageLimit");
                // Fits the image inside the box, keeping its aspect ratio, and centres it.
                // Example: 200×100 px in a 50×50 box gives scale min(0.25, 0.5)=0.25, a 50×25
                // image, and a 12.5 offset down.
                double scale = Math.Min(width/image.PixelWidth,height/image.PixelHeight), targetWidth = image.PixelWidth*scale, targetHeight = image.PixelHeight*scale;
                graphics.DrawImage(image,x+(width-targetWidth)/2,y+(height-targetHeight)/2,targetWidth,targetHeight);
            }
        }
        public void DrawRule(double y,double left,double right,string color="#E5E0EC",double thickness=0.6)
        {
            // A rule is checked as a zero-height box, so right must not be less than left.
            CheckDrawing(); CheckBox(left,y,right-left,0); if (!Finite(thickness) || thickness <= 0 || thickness > 10) throw new ArgumentOutOfRangeException(nameof(thickness));
            graphics.DrawLine(new XPen(ParseColor(color),thickness),left,y,right,y);
        }
        public byte[] ToArray()
        {
            // Disposing the graphics before saving flushes the current page's content into the
            // document.
            CheckOpen(); if (PageCount == 0) throw new InvalidOperationException("PdfPageRequired"); graphics?.Dispose(); graphics = null;
            // completed is set before the size check, so the instance stays completed even when
            // the output limit throws.
            using (var output = new MemoryStream()) { document.Save(output,false); completed = true; if (maximumOutputBytes.HasValue && output.Length > maximumOutputBytes.Value) throw new InvalidDataException("PdfOutputLimit"); return output.ToArray(); }
        }
        public void Dispose() { if (disposed) return; disposed = true; graphics?.Dispose(); document.Dispose(); }
        /// <summary>
        /// Accepts only "#RRGGBB" and ignores alpha. Example: "#336699" gives 51, 102, 153.
        /// </summary>
        internal static XColor ParseColor(string color) { if (color == null || color.Length != 7 || color[0] != '#' || !int.TryParse(color.Substring(1),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out int value)) throw new ArgumentException("PdfColorInvalid", nameof(color)); return XColor.FromArgb((value>>16)&255,(value>>8)&255,value&255); }
        /// <summary>
        /// Fonts are cached per size (round-trip text) and weight, and at most 64 distinct styles
        /// can exist. Unicode encoding embeds the glyphs needed for non-Latin text.
        /// </summary>
        private XFont Font(PdfTextStyle style){ if (style == null) throw new ArgumentNullException(nameof(style)); string key=style.Size.ToString("R",CultureInfo.InvariantCulture)+":"+style.Bold; if (!fonts.TryGetValue(key,out var font)) { if (fonts.Count >= 64) throw new ArgumentException("PdfFontStyleLimit"); font=new XFont(style.Bold?bold:regular,style.Size,new XPdfFontOptions(PdfFontEncoding.Unicode)); fonts.Add(key,font);} return font; }
        /// <summary>
        /// A narrow no-break space is mapped to an ordinary no-break space. The result of
        /// TextPdfDocument.Encode is discarded, and the mapped text is returned.
        /// </summary>
        private static string Normalize(string text){if(text==null||text.Length>16000)throw new ArgumentException(nameof(text));text=text.Replace('\u202F','\u00a0');TextPdfDocument.Encode(text);return text;}
        private static void ValidateFont(byte[] font) { if (font == null || font.Length < 12 || font.Length > 5*1024*1024) throw new ArgumentException("PdfFontInvalid"); }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// The right and bottom limits are 0.01 point beyond PageWidth and PageHeight, so boxes
        /// ending exactly at the page edge pass despite rounding.
        /// </summary>
        private static void CheckBox(double x,double y,double width,double height) { if(!Finite(x)||!Finite(y)||!Finite(width)||!Finite(height)||x<0||y<0||width<0||height<0||x+width>595.286||y+height>841.9)throw new ArgumentOutOfRangeException("PdfBounds"); }
        private void CheckOpen(){ if (disposed) throw new ObjectDisposedException(nameof(PdfLayoutDocument)); if (completed) throw new InvalidOperationException("PdfAlreadyCompleted"); }
        private void CheckDrawing() { CheckOpen(); if (graphics == null) throw new InvalidOperationException("PdfPageRequired"); }
    }
    public sealed class PostalAddress
    {
        public string AddressLine1 { get; set; } = "";
        public string AddressLine2 { get; set; } = "";
        public string PostalCode { get; set; } = "";
        public string City { get; set; } = "";
        public string Region { get; set; } = "";
        public string CountryCode { get; set; } = "";
        /// <summary>
        /// Returns a new cleaned copy and leaves this instance unchanged.
        /// </summary>
        public PostalAddress Validate()
        {
            // Length and control characters are checked before trimming. Newlines and carriage
            // returns are allowed, and any other control character throws.
            string Clean(string value,int maximum){if(value==null||value.Length>maximum||value.Any(d=>char.IsControl(d)&&d!='\n'&&d!='\r'))throw new ArgumentException("PostalAddress");return value.Trim();}
            var result=new PostalAddress { AddressLine1=Clean(AddressLine1,2000),AddressLine2=Clean(AddressLine2,300),PostalCode=Clean(PostalCode,32),City=Clean(City,200),Region=Clean(Region,200),CountryCode=Clean(CountryCode,2).ToUpperInvariant() };
            // RegionInfo throws on unknown names, and the round-trip comparison accepts only codes
            // that map back to themselves as two-letter ISO names.
            if (result.CountryCode.Length!=0&&(result.CountryCode.Length!=2||new RegionInfo(result.CountryCode).TwoLetterISORegionName!=result.CountryCode))throw new ArgumentException("CountryCode");
            if(result.ToString().Length>2000)throw new ArgumentException("PostalAddress");return result;
        }
        /// <summary>
        /// Postal code and city share one line, and any empty part is dropped along with its line
        /// break.
        /// </summary>
        public override string ToString() => string.Join("\n", new[] { AddressLine1, AddressLine2, string.Join(" ", new[] { PostalCode, City }.Where(value => !string.IsNullOrEmpty(value))), Region, CountryCode }.Where(value => !string.IsNullOrEmpty(value)));
    }
}
