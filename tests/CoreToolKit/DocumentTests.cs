/*
 * Tests document helpers on inputs built in memory: minimal DOCX and XLSX packages assembled as
 * zips, generated PDFs, and CSV, OFX and rich text strings. Word bookmarks are listed, filled with
 * text and a formatted table, and filled again through the zone the first fill left. PDF output
 * from the text and layout writers is read back with TabularDocumentReader, and spreadsheet cells
 * keep both raw and formatted values. Delimited text, bank statements and rich text validation are
 * checked with their error cases.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using CoreToolKit.IO;
using CoreToolKit.IO.Banking;

namespace Program.Tests.CoreToolKit;

public class DocumentTests
{
    const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Builds a zip with one entry per name and text pair, written as UTF-8 without a byte order
    /// mark. leaveOpen keeps output usable, and the archive is disposed before ToArray so its
    /// central directory is written.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] parts)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, text) in parts)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        return output.ToArray();
    }

    /// <summary>
    /// Reads one entry of a package back as text.
    /// </summary>
    static string Part(byte[] package, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Smallest DOCX the Word tests need: content types plus a body with two bookmarks. Client
    /// covers a run holding X, and Lines is empty in its own paragraph.
    /// </summary>
    static byte[] Docx() => Zip(
        ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
        ("word/document.xml", $"<?xml version=\"1.0\"?><w:document xmlns:w=\"{WordNs}\"><w:body>"
            + "<w:p><w:r><w:t>Client: </w:t></w:r><w:bookmarkStart w:id=\"1\" w:name=\"Client\"/><w:r><w:t>X</w:t></w:r><w:bookmarkEnd w:id=\"1\"/></w:p>"
            + "<w:p><w:bookmarkStart w:id=\"2\" w:name=\"Lines\"/><w:bookmarkEnd w:id=\"2\"/></w:p></w:body></w:document>"));

    [Fact]
    public void WordBookmarks_AreFilledWithTextAndFormattedTable()
    {
        var docx = Docx();
        // Inspect is expected to return the bookmark names in document order.
        Assert.Equal(new[] { "Client", "Lines" }, WordBookmarkDocument.Inspect(docx));
        // Client's text becomes ACME, and Lines gets a two-row table whose widths 70 and 30 add up
        // to 100. The table has left and right column alignment, a bold shaded first row, and a
        // header repeated on each page.
        var filled = WordBookmarkDocument.Fill(docx, new Dictionary<string, WordBookmarkContent>
        {
            ["Client"] = new WordBookmarkContent { Text = "ACME" },
            ["Lines"] = new WordBookmarkContent
            {
                Rows = new[] { new[] { "Article", "Prix" }, new[] { "Vis", "3,50" } },
                TableLayout = new WordTableLayout
                {
                    ColumnWidths = new[] { 70, 30 }, ColumnAlignments = new[] { WordTableAlignment.Left, WordTableAlignment.Right },
                    Rows = new[] { new WordTableRowLayout { Bold = true, Background = "D9D9D9" }, new WordTableRowLayout() }, RepeatHeader = true
                }
            }
        });
        string xml = Part(filled, "word/document.xml");
        Assert.Contains(">ACME<", xml);
        Assert.DoesNotContain(">X<", xml);
        Assert.Contains("w:fill=\"D9D9D9\"", xml);
        Assert.Contains("w:tblHeader", xml);
        // The filled package records one managed zone in its properties under
        // CoreToolKit.ManagedZones.
        Assert.Equal("1", WordBookmarkDocument.ReadProperties(filled)["CoreToolKit.ManagedZones"]);
        // A second fill goes through the managed zone written by the first one.
        var again = WordBookmarkDocument.Fill(filled, new Dictionary<string, WordBookmarkContent> { ["Client"] = new WordBookmarkContent { Text = "Durand" } });
        Assert.Contains(">Durand<", Part(again, "word/document.xml"));
    }

    [Fact]
    public void WordFill_RejectsBadLayoutAndUnknownBookmark()
    {
        var docx = Docx();
        // Widths 50 and 40 add up to 90, unlike the accepted 70 and 30 above, and Fill throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => WordBookmarkDocument.Fill(docx, new Dictionary<string, WordBookmarkContent>
        {
            ["Lines"] = new WordBookmarkContent { Rows = new[] { new[] { "a", "b" } }, TableLayout = new WordTableLayout { ColumnWidths = new[] { 50, 40 } } }
        }));
        // A bookmark name the document lacks makes Fill throw InvalidDataException rather than
        // being skipped.
        Assert.Throws<InvalidDataException>(() => WordBookmarkDocument.Fill(docx, new Dictionary<string, WordBookmarkContent> { ["Nope"] = new WordBookmarkContent { Text = "a" } }));
    }

    [Fact] // PDF text read back
    public void TextPdf_IsReadBackByTabularReader()
    {
        // A title and two lines fit on one page, whose extracted text holds the second line and
        // which is not flagged as needing recognition.
        var pdf = TextPdfDocument.Create("Rapport", new[] { "Ligne un", "Ligne deux" });
        var pages = TabularDocumentReader.ReadPdf(new MemoryStream(pdf)).ToList();
        Assert.Single(pages);
        Assert.Contains("Ligne deux", pages[0].Text);
        Assert.False(pages[0].RequiresRecognition);
    }

    [Fact]
    public void PdfLayout_DrawsWrappedTextAndEnforcesPageLimit()
    {
        // The regular and bold DejaVu fonts back normal and bold styles. The fourth constructor
        // argument is 1, and a second AddPage throws InvalidDataException, so it acts as the page
        // limit.
        const string fonts = "/usr/share/fonts/truetype/dejavu/";
        using var document = new PdfLayoutDocument(File.ReadAllBytes(fonts + "DejaVuSans.ttf"), File.ReadAllBytes(fonts + "DejaVuSans-Bold.ttf"), "Facture", 1, null);
        document.AddPage();
        var style = new PdfTextStyle { Size = 10, LineHeight = 12, Color = "#202020" };
        // Sixty-one words wrapped into a width of 100 must take more than three lines.
        var lines = document.WrapText("mot " + string.Join(" ", Enumerable.Repeat("mot", 60)), 100, style);
        Assert.True(lines.Length > 3);
        // DrawText returns the height it used: one line at LineHeight 14 gives 14, right-aligned
        // in a 200-wide box at 40, 40.
        double height = document.DrawText("Total 12,00 €", 40, 40, 200, new PdfTextStyle { Bold = true, Size = 12, LineHeight = 14 }, PdfTextAlignment.Right);
        Assert.Equal(14, height);
        Assert.Throws<InvalidDataException>(() => document.AddPage());
        var bytes = document.ToArray();
        var page = TabularDocumentReader.ReadPdf(new MemoryStream(bytes)).Single();
        Assert.Contains("Total", page.Text);
    }

    [Fact]
    public void Spreadsheet_RowsAreReadWithNumberFormats()
    {
        // Minimal XLSX with one sheet named Ventes. The styles part's second cell format, index 1,
        // applies number format 4, and row 1 holds the inline string Total in A1 and 1234.5 in B1
        // with style 1.
        var xlsx = Zip(
            ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>"),
            ("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
            ("xl/workbook.xml", "<?xml version=\"1.0\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Ventes\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>"),
            ("xl/styles.xml", "<?xml version=\"1.0\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><cellXfs count=\"2\"><xf numFmtId=\"0\"/><xf numFmtId=\"4\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", "<?xml version=\"1.0\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Total</t></is></c><c r=\"B1\" s=\"1\"><v>1234.5</v></c></row></sheetData></worksheet>"));
        // With the invariant culture, B1 keeps its raw text 1234.5, while its display text follows
        // the cell's style and comes out as 1,234.50.
        var row = TabularDocumentReader.ReadSpreadsheet(new MemoryStream(xlsx), CultureInfo.InvariantCulture).Single();
        Assert.Equal("Ventes", row.SheetName);
        Assert.Equal("Total", row.Cells[0].RawValue);
        Assert.Equal("1234.5", row.Cells[1].RawValue);
        Assert.Equal("1,234.50", row.Cells[1].DisplayText);
    }

    [Fact]
    public void DelimitedText_ParsesQuotesAndRejectsBadSeparator()
    {
        // Trace: the first row, a;"b;c", gives a and b;c, because the separator inside quotes is
        // text. The second row, "d""e";f, gives d"e and f, because a doubled quote inside quotes
        // stands for one quote. CRLF ends a row.
        var rows = DelimitedTextTable.Parse("a;\"b;c\"\r\n\"d\"\"e\";f", ';');
        Assert.Equal(new[] { "a", "b;c" }, rows[0]);
        Assert.Equal(new[] { "d\"e", "f" }, rows[1]);
        // The pipe character is refused as a separator with ArgumentException.
        Assert.Throws<ArgumentException>(() => DelimitedTextTable.Parse("a|b", '|'));
    }

    [Fact] // bank statements
    public void BankStatements_CsvAndOfxAreRead()
    {
        // The default profile skips the header and splits on semicolons, so 01/02/2024 becomes 1
        // February 2024 and -750,00 becomes -750.00. The amount 1 000,00, with a space between
        // groups, throws FormatException, and ToList makes the reading run inside the Throws
        // lambda.
        var csv = BankStatementReader.ReadCsv(new StringReader("Date;Libellé;Montant\n01/02/2024;Loyer;-750,00\n"), new BankCsvProfile()).Single();
        Assert.Equal(new DateTime(2024, 2, 1), csv.Date);
        Assert.Equal(-750.00m, csv.Amount);
        Assert.Throws<FormatException>(() => BankStatementReader.ReadCsv(new StringReader("h\n01/02/2024;Loyer;1 000,00\n"), new BankCsvProfile()).ToList());
        // OFX in SGML form, with tags left unclosed. The single transaction has amount -12.5, and
        // its FITID T1 comes back as ExternalId.
        const string ofx = "<OFX><CURDEF>EUR<ACCTID>123<STMTTRN><TRNAMT>-12.5<DTPOSTED>20240105120000<FITID>T1<NAME>Café</STMTTRN></OFX>";
        var entry = BankStatementReader.ReadOfx(new StringReader(ofx), "123", "EUR").Single();
        Assert.Equal("T1", entry.ExternalId);
        Assert.Equal(-12.5m, entry.Amount);
        // Asking for account 999 when the statement holds account 123 throws FormatException.
        Assert.Throws<FormatException>(() => BankStatementReader.ReadOfx(new StringReader(ofx), "999", "EUR"));
    }

    [Fact]
    public void RichText_ValidatesAndReportsLocalizedErrors()
    {
        // FromText makes one paragraph with one run. Validate(100) returns content whose lowercase
        // color is normalized to #FF0000 and whose ToString is the plain text.
        var content = RichTextContent.FromText("Bonjour");
        content.Paragraphs[0].Runs[0].Color = "#ff0000";
        var valid = content.Validate(100);
        Assert.Equal("#FF0000", valid.Paragraphs[0].Runs[0].Color);
        Assert.Equal("Bonjour", valid.ToString());
        // Validate(3) on the 7-character text fails with TextTooLong.
        var tooLong = Assert.Throws<RichTextValidationException>(() => RichTextContent.FromText("Bonjour").Validate(3));
        Assert.Equal(RichTextValidationError.TextTooLong, tooLong.Error);
        Assert.Contains("7", tooLong.Message); // from the .resx text, {0} = actual
        Assert.DoesNotContain(nameof(RichTextValidationError.TextTooLong), tooLong.Message);
        // The control character U+0001 gives InvalidCharacter, and FormatVersion 2 gives
        // UnsupportedFormat.
        var control = Assert.Throws<RichTextValidationException>(() => RichTextContent.FromText("a\u0001").Validate(10));
        Assert.Equal(RichTextValidationError.InvalidCharacter, control.Error);
        Assert.Equal(RichTextValidationError.UnsupportedFormat,
            Assert.Throws<RichTextValidationException>(() => new RichTextContent { FormatVersion = 2 }.Validate(10)).Error);
    }
}
