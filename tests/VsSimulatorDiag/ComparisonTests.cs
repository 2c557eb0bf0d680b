/*
 * Tests Comparison, which sets trial B's passages against each image's reference and tags and
 * against trial A's scores, fills per-verdict and per-tool statistics, and exports a
 * semicolon-separated CSV report. The other tests check that references and labels stored in the
 * journal reach their rows, and that two images with the same fingerprint stay two rows. The Trial
 * and Pass helpers build the data, all under program "1 · P" with the single-tool profile.
 */
using System.Globalization;
using System.IO;
using VsSimulatorDiag.Domain;

namespace Program.Tests.VsSimulatorDiag;

// Trial B judged against the references and tags, the statistics, and the CSV report.
public class ComparisonTests
{
    /// <summary>
    /// One tool, "0001", judged by its Level score; the trials, the comparison and the report all
    /// use this profile.
    /// </summary>
    static readonly List<ToolSpec> Profile = [new ToolSpec { Number = "0001", Criterion = "Niveau", ScoreField = "Level" }];

    static TrialData Trial(long id, string folder, List<SourceImage> images, params Passage[] passes) =>
        new(new Trial(id, "t" + id, "d", folder, "1 · P"), images, [.. passes], Profile);

    /// <summary>
    /// The revision is count × 10, so pass 3 has revision 30, as the last report line shows. Each
    /// pass carries one measure for tool 0001, no missed cycles and the time "h".
    /// </summary>
    static Passage Pass(long count, string? path, string verdict, string tool, double score) =>
        new(count, count * 10, path, verdict, new() { ["0001"] = new Measure(tool, score) }, 0, "h");

    [Fact]
    public void TrialBIsJudgedAgainstReferencesAndTagsAndReported()
    {
        using var d = new DiagFolder();
        List<SourceImage> lot = [new("ok.png", "H1", "OK"), new("ng.png", "H2", "NG"), new("x.png", "H3", null)];
        var a = Trial(1, d.Root, lot, Pass(1, "ok.png", "OK", "OK", 0.75), Pass(2, "ng.png", "NG", "NG", 0.5));
        // Trial B inverts both verdicts: ok.png (reference OK) gets NG, a false reject, and ng.png
        // (reference NG) gets OK, a false accept. Its third pass has no image path. x.png never
        // appears in B, so it is not evaluated.
        var b = Trial(2, d.Root, lot, Pass(1, "ok.png", "NG", "NG", 0.5), Pass(2, "ng.png", "OK", "NG", 0.25), Pass(3, null, "OK", "OK", 1));
        // The key with an empty tool gives x.png an expected verdict of OK. The key ("H1", "0001")
        // tags tool 0001 on ok.png as NG.
        var tags = new Dictionary<(string, string), string> { [("H3", "")] = "OK", [("H1", "0001")] = "NG" };

        var c = new Comparison(lot, d.Root, a, b, Profile, tags, null);
        Assert.Equal(new[] { "Faux rejet", "Fausse acceptation", "Non évalué" }, c.Rows.Select(r => r.Comparison));
        // The tool on ok.png agrees with its NG tool tag. The tool on ng.png has no tag, so the
        // image reference NG judges it, and its NG measure agrees.
        Assert.Equal(new[] { "Accord", "Accord", "Non évalué" }, c.Rows.Select(r => r.Tools[0].Comparison));
        Assert.Equal("OK", c.Rows[2].Expected);
        // Trial B's score on ok.png minus trial A's: 0.5 − 0.75 = −0.25.
        Assert.Equal(-0.25, c.Rows[0].Delta);
        Assert.Equal(Path.Combine(d.Root, "ok.png"), c.Rows[0].Photo);
        Assert.Equal((2, 1, 1, 1.0), (c.Stats[0].Evaluated, c.Stats[0].Accept, c.Stats[0].Reject, c.Stats[0].Rate));
        Assert.Equal((2, 0), (c.Stats[1].Evaluated, c.Stats[1].Gaps));
        // Without the image reference as fallback, only the tool tag judges a tool.
        Assert.Equal(1, new Comparison(lot, d.Root, a, b, Profile, tags, null, useImageReference: false).Stats[1].Evaluated);

        var report = Path.Combine(d.Root, "report.csv");
        // The labels come out in English, yet the expected lines below write numbers with a comma
        // as the decimal separator.
        c.Export(report, a, b, CultureInfo.GetCultureInfo("en"));
        var lines = File.ReadAllLines(report);
        Assert.Equal("\"Trial A\";\"#1 · t1 · d · 1 · P\";\"Folder\";\"" + d.Root + "\"", lines[0]);
        // Trial B matched 2 of the 3 images. Its pathless pass counts as one unidentified passage,
        // with no missed cycles.
        Assert.Contains("\"Coverage\";\"#2 · t2 · d · 1 · P\";\"2\";\"3\";\"Unidentified\";\"1\";\"Missed\";\"0\"", lines);
        Assert.Contains("\"Overall verdict\";\"2\";\"1\";\"1\";\"100\"", lines);
        Assert.Contains("\"ok.png\";\"" + Path.Combine(d.Root, "ok.png") + "\";\"0001\";\"Niveau\";\"NG\";\"OK\";\"NG\";\"Agreement\";\"0,75\";\"0,5\";\"-0,25\"", lines);
        // The last line is the passage that reached no image: an empty name, count 3, revision 30,
        // verdict OK, time h.
        Assert.Equal("\"\";\"#2 · t2 · d · 1 · P\";\"3\";\"30\";\"OK\";\"h\"", lines[^1]);
        // The report is the only file written at the root; the journal sits in a subfolder.
        Assert.Single(Directory.GetFiles(d.Root));
    }

    [Fact]
    public void ReferencesAndLabelsSetInTheJournalReachTheirImages()
    {
        using var d = new DiagFolder();
        List<SourceImage> lot = [new("a.png", "H1", null), new("b.png", "H2", null)];
        d.Journal.SetReferences("1 · P", ["H1", "H2"], "", "NG");
        // The value "Effacer" clears H2's reference that the call above set, which leaves its row
        // without an expected verdict.
        d.Journal.SetReferences("1 · P", ["H2"], "", "Effacer");
        d.Journal.SetImageLabels(["H1", "H2"], " Rayure ", true);
        // The earlier label is trimmed when stored. Passing false with a differently cased text
        // still removes it from H2.
        d.Journal.SetImageLabels(["H2"], "RAYURE", false);

        var c = new Comparison(lot, "", null, null, [], d.Journal.Tags("1 · P"), null, d.Journal.ImageLabels());
        Assert.Equal(new[] { "NG", null }, c.Rows.Select(r => r.Expected));
        Assert.Equal(new[] { "Rayure", "" }, c.Rows.Select(r => r.LabelText));
        // Tags are kept per program, so another program has none.
        Assert.Empty(d.Journal.Tags("2 · Q"));
    }

    [Fact]
    public void SameOpticalConditionTwiceStaysTwoRows()
    {
        List<SourceImage> lot = [new("a.png", "H", "OK"), new("b.png", "H", "NG")];
        var c = new Comparison(lot, "", null, null, [], [], null);
        // The tag key joins the fingerprint with the upper-cased path, so equal fingerprints keep
        // separate keys and separate references.
        Assert.Equal(new[] { "H:A.PNG", "H:B.PNG" }, c.Rows.Select(r => r.TagKey));
        Assert.Equal(new[] { "OK", "NG" }, c.Rows.Select(r => r.Expected));
    }
}
