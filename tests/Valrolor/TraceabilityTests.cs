/*
 * Tests Traceability<T>, which keeps records of a watched value in an in-memory Values list and in
 * NDJSON files named by Name and date. In Event mode it records on each PropertyChanged; otherwise
 * it records at each Interval. Each test instance gets its own temp folder, deleted in Dispose,
 * and checks what ends up in Values, in the files, in ReadHistoryAsync results and in export and
 * restore.
 */
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using Valrolor.Data;

namespace Program.Tests.ValrolorTests;

public sealed class TraceabilityTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("valrolor-trace").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Raises PropertyChanged on every set, even for an equal value; this is the event that Event
    /// mode records from.
    /// </summary>
    public sealed class Measure : INotifyPropertyChanged
    {
        private double level;
        public double Level { get => level; set { level = value; PropertyChanged?.Invoke(this, new(nameof(Level))); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    [Fact]
    public async Task EventMode_RecordsEachChange_ThenExportRestoreAndHistoryGiveThemBack()
    {
        var measure = new Measure();
        var trace = new Traceability<Measure>(Path.Combine(dir, "trace.ndjson")) { Name = "Line1", Mode = TraceabilityMode.Event };
        trace.Value = measure;
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // another calendar: the daily file keeps its name
        try
        {
            measure.Level = 1.5;
            measure.Level = 2.5;
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        trace.Dispose();

        // Each record is a copy, not the live object.
        Assert.Equal([1.5, 2.5], trace.Values.Select(record => record.Value.Level));

        // A two-hour window around now with a limit of 10: both changes fall inside it and under
        // the limit.
        var history = await trace.ReadHistoryAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), 10);
        Assert.Equal([1.5, 2.5], history.Select(snapshot => ((Measure)snapshot.Value).Level));
        // The date in the file name uses the invariant yyyyMMdd, so the name matches even though
        // the changes were made under the Thai culture.
        Assert.True(File.Exists(Path.Combine(dir, "Line1_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".ndjson")));

        var export = Path.Combine(dir, "export", "all.ndjson");
        Directory.CreateDirectory(Path.GetDirectoryName(export));
        // The export is read into a fresh instance with another name and path; timestamps and
        // values must match one for one.
        trace.ExportAllRecords(export);
        var restored = new Traceability<Measure>(Path.Combine(dir, "other.ndjson")) { Name = "Copy" };
        restored.RestoreRecords(export);
        Assert.Equal(trace.Values.Select(record => (record.Timestamp, record.Value.Level)),
            restored.Values.Select(record => (record.Timestamp, record.Value.Level)));
    }

    [Fact]
    public void TimerMode_RecordsAtTheInterval()
    {
        // No Mode is set, so recording happens on the 20 ms Interval, and each record takes the
        // current Value.
        using var trace = new Traceability<int>(Path.Combine(dir, "tick.ndjson")) { Name = "Tick", Interval = TimeSpan.FromMilliseconds(20) };
        trace.Value = 7;
        Assert.True(SpinWait.SpinUntil(() => trace.Values.Count >= 2, TimeSpan.FromSeconds(10)));
        Assert.All(trace.Values.ToArray(), record => Assert.Equal(7, record.Value));
    }

    [Fact]
    public void TimerMode_WritesEverySample_WhenSamplesOverlap()
    {
        // A 20000-element array with a 1 ms Interval: writing one sample can take longer than the
        // interval, so samples overlap.
        var trace = new Traceability<int[]>(Path.Combine(dir, "fast.ndjson")) { Name = "Fast", MaxRecords = 0, Interval = TimeSpan.FromMilliseconds(1) };
        trace.Value = new int[20000];
        Thread.Sleep(300);
        trace.Dispose();
        // The pause after Dispose gives any write still under way time to finish before the lines
        // are counted.
        Thread.Sleep(200);
        var file = Path.Combine(dir, "Fast_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".ndjson");
        // One line per sample held in Values: when writes overlap, no sample may be lost or
        // written twice.
        Assert.Equal(trace.Values.Count, File.ReadAllLines(file).Length);
    }

    [Fact]
    public async Task ReadHistory_FromGivenFiles_ReadsEachFileOnce_AndSkipsSamplesOutsideThePeriod()
    {
        var trace = new Traceability<int>(Path.Combine(dir, "h.ndjson")) { Name = "H" };
        var now = DateTime.Now;
        var file = Path.Combine(dir, "given.ndjson");
        // Three samples at -2, 0 and +1 hours from now, each a JSON line with Value and Timestamp.
        File.WriteAllLines(file, new[] { -2, 0, 1 }.Select(hours => JsonConvert.SerializeObject(new { Value = hours, Timestamp = now.AddHours(hours) })));

        // The same file given twice, in two forms, is read once; the sample two hours back doesn't count
        // towards the limit of two.
        var history = await trace.ReadHistoryAsync(now.AddMinutes(-1), now.AddHours(2), 2, [file, Path.Combine(dir, ".", "given.ndjson")]);
        Assert.Equal([0, 1], history.Select(snapshot => Convert.ToInt32(snapshot.Value)));
    }
}
