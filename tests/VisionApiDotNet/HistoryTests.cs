/*
 * Tests that a CommHistoryItemCollection gives each item a kind from the notification it wraps,
 * writes JSON that reads back as the same items, and writes CSV with a header row and quoted
 * cells. All three tests start from the seven items Sample builds. The two file tests each work in
 * their own temporary directory, which the finally block removes even when an assertion fails.
 */
using VisionApiDotNet;
using VisionApiDotNet.Common;
using VisionApiDotNet.History;

namespace Program.Tests.VisionApiDotNet;

// The history model, its kinds and its JSON/CSV files.
public class HistoryTests
{
    private const string ValueUri = "interDomain://vision/0/VisionApiService/value";

    /// <summary>
    /// Builds seven items whose expected kinds are checked in order. The process notifications
    /// differ only by the trailing 4 (Command, then CommandEnd). The events differ by the extra
    /// count and time (Event, then CommandStart). The control flag true gives ControlStart and
    /// false gives ControlEnd, and a bare string gives Message. The request body holds commas and
    /// double quotes, which the CSV test relies on.
    /// </summary>
    private static CommHistoryItemCollection Sample()
    {
        var request = FakeCommMarshalImpl.Request(ValueUri, CommMethod.PATCH, "{\"path\":\"Tool[1].X\",\"value\":\"a,b\"}");
        var response = FakeCommMarshalImpl.Ok("{\"value\":1}");
        var cond = new EventSubscribeCondObject { TargetURI = ValueUri, Method = CommMethod.PATCH };
        return new CommHistoryItemCollection
        {
            new CommHistoryItem(new CommProcessEventArgs(request, response, DateTime.Now, 2.5, 0)),
            new CommHistoryItem(new CommProcessEventArgs(request, response, DateTime.Now, 1.5, 0, 4)),
            new CommHistoryItem(new CommEventArgs(cond, "{\"e\":1}")),
            new CommHistoryItem(new CommEventArgs(cond, "{}", 4, DateTime.Now)),
            new CommHistoryItem(new CommControlArgs(request, response, DateTime.Now, 9, true)),
            new CommHistoryItem(new CommControlArgs(request, response, DateTime.Now, 9, false)),
            new CommHistoryItem("say \"hi\""),
        };
    }

    [Fact]
    public void ItemsTakeTheirKindFromTheNotification()
    {
        var items = Sample();

        Assert.Equal(new[] { CommHistoryKind.Command, CommHistoryKind.CommandEnd, CommHistoryKind.Event, CommHistoryKind.CommandStart, CommHistoryKind.ControlStart, CommHistoryKind.ControlEnd, CommHistoryKind.Message },
            items.Select(i => i.Kind));
        // An event item still exposes a request, and its method comes from the subscribe
        // condition's Method.
        Assert.Equal(CommMethod.PATCH, items[3].Request.Header.Method);
        // For an event, the condition's TargetURI becomes the request URI and the event payload
        // becomes the response body.
        Assert.Equal(ValueUri, items[2].Request.Header.Uri);
        Assert.Equal("{\"e\":1}", items[2].Response.CommResponse.Body.JSON);
    }

    [Fact]
    public void JsonExportImportsBackTheSameItems()
    {
        var dir = Directory.CreateTempSubdirectory("vision_history").FullName;
        try
        {
            var items = Sample();
            var path = Path.Combine(dir, "history.txt");
            // The JSON export keeps the given .txt path as it is, unlike the CSV export below,
            // which changes the extension.
            items.Export(path, FileDialog.FileExtension.json);
            Assert.True(File.Exists(path));

            var loaded = new CommHistoryItemCollection();
            // An empty string adds no items and does not throw; the sequence comparison below
            // would fail on any extra item.
            loaded.DeserializeAdd("");
            loaded.Import(path);

            // Timestamps and durations must survive the round trip exactly, not just kinds and
            // messages.
            Assert.Equal(items.Select(i => (i.Kind, i.SerialNum, i.DurationMilliseconds, i.Message, i.CallDateTime)),
                loaded.Select(i => (i.Kind, i.SerialNum, i.DurationMilliseconds, i.Message, i.CallDateTime)));
            Assert.Equal(ValueUri, loaded[0].Request.Header.Uri);
            Assert.Equal("{\"value\":1}", loaded[1].Response.CommResponse.Body.JSON);
            // The status set by FakeCommMarshalImpl.Ok is stored and restored with the body.
            Assert.Equal(200, loaded[1].Response.CommResponse.Header.ResponseStatus);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void CsvExportWritesHeaderAndQuotedCells()
    {
        var dir = Directory.CreateTempSubdirectory("vision_history").FullName;
        try
        {
            var items = Sample();
            // The CSV export is given a .dat path but writes history.csv beside it, and no .dat
            // file is created.
            items.Export(Path.Combine(dir, "history.dat"), FileDialog.FileExtension.csv);

            var lines = File.ReadAllLines(Path.Combine(dir, "history.csv"));
            // Enum.GetNames returns the CSVHeader names in value order, and that order is the
            // expected header row.
            Assert.Equal(string.Join(",", Enum.GetNames(typeof(CSVHeader))), lines[0]);
            Assert.StartsWith("Command,PATCH value,'", lines[1]);
            // The body holds commas, so its cell is quoted, and its double quotes are dropped.
            Assert.Contains(",\"{path:Tool[1].X,value:a,b}, \",", lines[1]);
            // lines[0] is the header, so lines[7] is the seventh item, the plain message, with its
            // double quotes removed.
            Assert.EndsWith(",say hi", lines[7]);
            Assert.False(File.Exists(Path.Combine(dir, "history.dat")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
