/*
 * Turns spreadsheets and PDFs into plain row and page records. ReadSpreadsheet walks every sheet
 * with ExcelDataReader and yields each row with invariant raw text plus display text shaped by the
 * cell's number format. ReadPdf yields each page's text from PdfPig, drops embedded XFA html
 * blocks that carry no visible text, and flags pages without text for recognition. Both are lazy
 * iterators, so argument checks and parsing happen only when enumeration starts, and cancellation
 * is checked once per row or page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDataReader;
using ExcelNumberFormat;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
namespace CoreToolKit.IO
{
    public sealed class SpreadsheetSourceCell
    {
        public int    ColumnIndex { get; internal set; }
        public string RawValue    { get; internal set; }
        public string DisplayText { get; internal set; }
        /// <summary>
        /// The format string reported by the reader for this cell, or an empty string when there is
        /// none.
        /// </summary>
        public string NumberFormat { get; internal set; }
        public bool   IsEmpty     { get; internal set; }
    }
    public sealed class SpreadsheetSourceRow
    {
        public string SheetName { get; internal set; }
        public int    RowNumber { get; internal set; }
        public IReadOnlyList<SpreadsheetSourceCell> Cells { get; internal set; }
    }
    public sealed class SourceDocumentPage
    {
        public int    PageNumber       { get; internal set; }
        public int    PageCount        { get; internal set; }
        public string Text             { get; internal set; }
        public bool   RequiresRecognition { get; internal set; }
        public bool   ContainsImages   { get; internal set; }
    }
    public static class TabularDocumentReader
    {
        /// <summary>
        /// Registers code pages once; ExcelDataReader on .NET Core needs them for the text
        /// encodings used by older workbook formats.
        /// </summary>
        static TabularDocumentReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static IEnumerable<SpreadsheetSourceRow> ReadSpreadsheet(
            Stream stream,CultureInfo culture,CancellationToken token=default(CancellationToken))
        {
            if(stream==null||!stream.CanRead||!stream.CanSeek)
                throw new ArgumentException("A readable seekable stream is required.",nameof(stream));
            if(culture==null) throw new ArgumentNullException(nameof(culture));
            // LeaveOpen keeps the caller's stream open after the reader is disposed at the end of
            // enumeration.
            using(var reader=ExcelReaderFactory.CreateReader(stream,new ExcelReaderConfiguration
            {
                LeaveOpen=true
            }))
            {
                do
                {
                    // Row numbers restart at 1 for each sheet and count only the rows the reader
                    // returns.
                    int row=0;
                    while(reader.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        var cells=new List<SpreadsheetSourceCell>(reader.FieldCount);
                        for(int column=0;column<reader.FieldCount;column++)
                        {
                            object value=reader.GetValue(column);
                            bool empty=value==null||value is DBNull;
                            string format=reader.GetNumberFormatString(column)??"";
                            // Raw text is culture-neutral and round-trips: a double uses R (0.1
                            // stays 0.1), a DateTime uses the ISO O format, and an empty cell
                            // gives an empty string.
                            string raw=empty?""
                                :value is double?((double)value).ToString("R",CultureInfo.InvariantCulture)
                                :value is DateTime?((DateTime)value).ToString(
                                    "O",CultureInfo.InvariantCulture)
                                :Convert.ToString(value,CultureInfo.InvariantCulture);
                            string display=raw;
                            // Display text stays equal to the raw text when the cell is empty, has
                            // no format, or the format fails to parse. Otherwise it follows the
                            // format and culture, so 0.5 with format 0% shows as 50%.
                            if(!empty&&format.Length>0)
                            {
                                var parsed=new NumberFormat(format);
                                if(parsed.IsValid)
                                    display=parsed.Format(value,culture);
                            }
                            cells.Add(new SpreadsheetSourceCell
                            {
                                ColumnIndex=column,
                                RawValue=raw,
                                DisplayText=display,
                                NumberFormat=format,
                                IsEmpty=empty
                            });
                        }
                        yield return new SpreadsheetSourceRow
                        {
                            SheetName=reader.Name,
                            RowNumber=++row,
                            Cells=cells.AsReadOnly()
                        };
                    }
                } while(reader.NextResult());
            }
        }

        public static IEnumerable<SourceDocumentPage> ReadPdf(
            Stream stream,CancellationToken token=default(CancellationToken))
        {
            if(stream==null||!stream.CanRead||!stream.CanSeek)
                throw new ArgumentException("A readable seekable stream is required.",nameof(stream));
            using(var document=PdfDocument.Open(stream))
            {
                foreach(var page in document.GetPages())
                {
                    token.ThrowIfCancellationRequested();
                    // Text follows the order of the page's content stream and is not rearranged by
                    // layout.
                    string text=RemoveEmbeddedXfaLinks(
                        ContentOrderTextExtractor.GetText(page));
                    yield return new SourceDocumentPage
                    {
                        PageNumber=page.Number,
                        PageCount=document.NumberOfPages,
                        Text=text,
                        RequiresRecognition=string.IsNullOrWhiteSpace(text),
                        ContainsImages=page.NumberOfImages>0
                    };
                }
            }
        }

        /// <summary>
        /// Matches html blocks whose opening tag declares the XFA data namespace, extending lazily
        /// to the nearest closing tag across lines. A match is removed only when stripping every
        /// tag leaves nothing but whitespace; blocks with visible text stay. The 250 ms limit makes
        /// a slow match throw RegexMatchTimeoutException instead of running on.
        /// </summary>
        static string RemoveEmbeddedXfaLinks(string text)
        {
            return Regex.Replace(text,
                @"<html\b(?=[^>]*\bxmlns:xfa\s*=\s*['""']http://www\.xfa\.org/schema/xfa-data/1\.0/['""'])[^>]*>.*?</html\s*>",
                match=>string.IsNullOrWhiteSpace(Regex.Replace(match.Value,
                    @"<[^>]+>",string.Empty))?string.Empty:match.Value,
                RegexOptions.IgnoreCase|RegexOptions.Singleline,
                TimeSpan.FromMilliseconds(250));
        }
    }
}
