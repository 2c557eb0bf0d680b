/*
 * Tests SimulatorClient against the in-process host shared through the "VsCreator" collection
 * fixture. ToPort sends the client's requests to the host's HTTP port. The tests read the program
 * and its tools and keep that inventory in a journal, switch from Setup to Run, let the pilot
 * trigger one cycle per lot image, and follow cycles triggered from outside while counting missed
 * ones. They share one simulator, so each test sets the operation mode it needs first; xUnit does
 * not run tests of one collection in parallel.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Program.Tests.VsCreator;
using VsCreator;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Services;

namespace Program.Tests.VsSimulatorDiag;

/// <summary>Sends the client's requests for 127.0.0.1:80 to the stand-in's own loopback port.</summary>
sealed class ToPort(int port) : DelegatingHandler(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Only the port is replaced; scheme, host, path and query stay as the client built them.
        request.RequestUri = new UriBuilder(request.RequestUri!) { Port = port }.Uri;
        return base.SendAsync(request, token);
    }
}

// SimulatorClient against the VS Creator stand-in's HTTP door: reading the program and its
// tools, entering Run mode, following passages, and the pilot that triggers one cycle per image.
[Collection("VsCreator")]
public class SimulatorClientTests(VsCreatorFixture fixture)
{
    /// <summary>
    /// Each test builds its own client and disposes it with await using.
    /// </summary>
    SimulatorClient Client() => new(IPAddress.Loopback, new ToPort(fixture.Host.HttpPort));

    /// <summary>
    /// Sets the mode by calling the host's simulator directly, not through the client under test.
    /// </summary>
    void Mode(string mode) => fixture.Host.Simulator.Action(new Client("test", "test"), "Misc.Input.OperationMode." + mode, null);

    /// <summary>
    /// Validate pads the number, so this profile's tool is "0001", the key the passages below are
    /// read with.
    /// </summary>
    static readonly List<ToolSpec> Tools = ToolSpec.Validate([new ToolSpec { Number = "1", Criterion = "Niveau", ScoreField = "Level" }]);

    [Fact]
    public async Task ProgramAndToolsAreRead()
    {
        await using var client = Client();
        await client.Login(CancellationToken.None);
        Assert.Equal("0 · Demo", await client.ReadProgram(CancellationToken.None));

        var tools = await client.DiscoverTools([], [], CancellationToken.None);
        // The capture tool has a compound number, "0000/0000"; the other tools have four digits.
        Assert.Equal(new[] { "0000/0000", "0001", "0002", "0003" }, tools.Select(t => t.Number));
        Assert.Equal(new[] { "Capture", "Niveau", "Correspondance", "Calcul" }, tools.Select(t => t.Name));
        var level = tools[1];
        // The Level tool offers a verdict and a score field but starts unselected.
        Assert.Equal(("General.Pass", "Level", false), (level.Verdict, level.Score, level.Selected));
        Assert.Contains("General.Fail", level.Verdicts);
        // A calculation tool offers the answers enabled in the program.
        Assert.Contains("Answer[0].Index[1]", tools[3].Scores);
        Assert.Contains("Condition1.Pass", tools[3].Verdicts);
        Assert.DoesNotContain(tools[3].Scores.Concat(tools[3].Others), f => f.StartsWith("Answer[1]"));
        // The inventory kept in the journal reopens the tool picker without reading the simulator.
        using var d = new DiagFolder();
        // The inventory is stored per address and program, and read back with the same pair.
        d.Journal.SaveInventory("127.0.0.1", "0 · Demo", tools);
        var cached = d.Journal.Inventory("127.0.0.1", "0 · Demo");
        Assert.Equal(tools.Select(t => (t.Package, t.Number, t.Type, t.Name)), cached.Select(t => (t.Package, t.Number, t.Type, t.Name)));
        Assert.Equal(level.Verdicts, cached[1].Verdicts);
    }

    [Fact]
    public async Task RunModeIsEnteredFromSetup()
    {
        Mode("Setup");
        await using var client = Client();
        await client.Login(CancellationToken.None);
        Assert.Equal("SetupMode", await client.ReadMode(CancellationToken.None));
        // EnsureRun switches the mode itself when it finds Setup.
        await client.EnsureRun(CancellationToken.None);
        Assert.Equal("RunMode", await client.ReadMode(CancellationToken.None));
    }

    [Fact]
    public async Task PilotTriggersOneCyclePerImageAndMatchesEachByItsDigest()
    {
        Mode("Run");
        using var d = new DiagFolder();
        var lot = ImageLot.Index(fixture.ImageFolder, CancellationToken.None, null, d.Journal);
        var received = new List<Passage>();
        Trial? started = null;
        // With pilot set, the client triggers the cycles itself; the started callback receives the
        // trial, and includeDetails fills each measure's Outputs.
        await using (var client = Client())
            await client.Follow(d.Journal, "pilot", fixture.ImageFolder, "0 · Demo", lot, Tools, t => started = t, received.Add,
                CancellationToken.None, pilot: true, includeDetails: true);

        // Both sides are sorted, since only the set of paths is checked, not the order of cycles.
        Assert.Equal(lot.Select(i => i.Path).Order(), received.Select(p => p.Path).Order());
        Assert.All(received, p => Assert.Equal(0, p.Missed));
        Assert.All(received, p => Assert.Contains("General.Fail", p.Tools["0001"].Outputs!.Keys));
        var saved = d.Journal.Load(started!);
        // The journal holds the same passages in the order they were received.
        Assert.Equal(received.Select(p => p.Revision), saved.Results.Select(p => p.Revision));
        Assert.Equal(received[0].Tools["0001"].Score, saved.Results[0].Tools["0001"].Score);
    }

    [Fact]
    public async Task FollowCountsMissedCyclesAndRefusesAnotherProgram()
    {
        Mode("Run");
        using var d = new DiagFolder();
        await using (var other = Client())
            await Assert.ThrowsAsync<InvalidDataException>(() => other.Follow(d.Journal, "x", "", "9 · Autre", [], Tools, _ => { }, _ => { }, CancellationToken.None));

        using var stop = new CancellationTokenSource();
        var received = new List<Passage>();
        await using var client = Client();
        // The baseline is the last result; two cycles then run before the first reading, so one
        // passage is recorded, with one missed cycle.
        fixture.Host.Simulator.Trigger();
        // Recording one passage cancels the token, so Follow ends with an
        // OperationCanceledException; ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.Follow(d.Journal, "manual", "", "0 · Demo", [], Tools,
            _ => { fixture.Host.Simulator.Trigger(); fixture.Host.Simulator.Trigger(); },
            p => { received.Add(p); stop.Cancel(); }, stop.Token));
        var passage = Assert.Single(received);
        // Without a lot the passage matches no image, so its path is null.
        Assert.Equal((1L, (string?)null), (passage.Missed, passage.Path));
        Assert.Single(d.Journal.Load(d.Journal.Trials()[0]).Results);
    }
}
