/*
 * Drives the SDK's public API against the simulated device served by the shared VsCreator fixture.
 * It covers connection, parameters, modes, cell formulas, edit and result streams, triggers,
 * commands, retest, files and schema. The static helpers Connect, WaitFor, Remote and Local assert
 * that each SDK call succeeded, so a test body only states the behaviour under test. Tests that
 * change device state undo it in finally blocks. Relay, at the end, sits between the SDK and the
 * device so a test can cut the TCP link and watch the SDK react.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using Keyence.VSSdk;
using Program.Tests.VsCreator;
using VsCreator;

namespace Program.Tests.KeyenceVSSdk;

// The SDK's jobs through VSDeviceManager and VSDevice against the stand-in VS Creator on
// 127.0.0.1:8502. The result image through named shared memory is Windows only: no test.
// Every test leaves the stand-in in Setup mode with its inputs, cells and drives as it found them.
[Collection("VsCreator")]
public class DeviceJobsTests(VsCreatorFixture fixture)
{
    /// <summary>
    /// Read-write double parameter, 100 by default, whose schema range is 0..255.
    /// </summary>
    internal static readonly VSMnemonic Threshold = new("Tool[0001].Input.Threshold");
    /// <summary>
    /// A count that rises and falls with cell formula inserts and removals.
    /// </summary>
    internal static readonly VSMnemonic Cells = new("Worksheet.Input.Worksheet.NumberOfCells");
    /// <summary>
    /// Inspection counter that rises by one per accepted trigger.
    /// </summary>
    static readonly VSMnemonic TotalCount = new("SystemProperty.Output.TotalCount");

    internal static VSDevice Connect(IPAddress? address = null)
    {
        // Fails the test unless Connect reports Success, in which case the device is non-null.
        Assert.Equal(VSConnectStatus.Success, VSDeviceManager.Connect(new VSDeviceParam(address ?? IPAddress.Loopback), out var device));
        return device!;
    }

    /// <summary>
    /// Polls every 20 ms and fails the test once the limit passes; because the condition is checked
    /// first, one that already holds returns at once.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
            Thread.Sleep(20);
        }
    }

    internal static VSRemoteFilePath Remote(VSDrive drive, string path)
    {
        // The assert turns a refusal by TryCreate into a test failure.
        Assert.True(VSRemoteFilePath.TryCreate(drive, path, out var remote));
        return remote!;
    }

    internal static VSLocalFilePath Local(string path)
    {
        Assert.True(VSLocalFilePath.TryCreate(path, out var local));
        return local!;
    }

    [Fact]
    public void ConnectReadsTheDeviceAndDisconnectClosesTheLink()
    {
        var device = Connect();
        Assert.True(device.IsConnected);
        Assert.Equal("Demo", device.ParamAccess.GetValue<string>(new VSMnemonic("SystemProperty.Output.ProgramName")).Value);
        device.Disconnect();
        Assert.False(device.IsConnected);
        // After Disconnect a read reports Failed instead of throwing.
        Assert.Equal(VSGetStatus.Failed, device.ParamAccess.GetValue<string>(new VSMnemonic("SystemProperty.Output.ProgramName")).Status);
    }

    [Fact]
    public void LostEventFiresWhenTheLinkBreaks()
    {
        using var relay = new Relay();
        // Connects through the relay address so that Drop can break the link.
        using var device = Connect(Relay.Address);
        var lost = new TaskCompletionSource<VSDevice>();
        // TrySetResult keeps a second firing from throwing.
        using var subscription = device.LostEvent.Subscribe(d => lost.TrySetResult(d));
        relay.Drop();
        Assert.True(lost.Task.Wait(5000));
        Assert.Same(device, lost.Task.Result);
        Assert.False(device.IsConnected);
    }

    [Fact]
    public void ConnectAutoRetriesReconnectsAfterALossAndCancels()
    {
        var param = new VSDeviceParam(Relay.Address);
        var cancelled = new BlockingCollection<VSConnectStatus>();
        var answers = new BlockingCollection<(VSConnectStatus Status, VSDevice? Device)>();
        try
        {
            // Nothing listens yet: each registration's first attempt fails; the first is cancelled.
            VSDeviceManager.ConnectAuto(param, (status, _) => cancelled.Add(status));
            // The first registration's callback reports ConnectionFailed. After it is cancelled, a
            // second registration for the same param also starts with a failure and a null device.
            Assert.True(cancelled.TryTake(out var refused, 5000));
            Assert.Equal(VSConnectStatus.ConnectionFailed, refused);
            VSDeviceManager.CancelAutoConnect(param);
            VSDeviceManager.ConnectAuto(param, (status, device) => answers.Add((status, device)));
            Assert.True(answers.TryTake(out var failed, 5000));
            Assert.Equal((VSConnectStatus.ConnectionFailed, null), failed);

            // Starting the relay lets the pending retry succeed, and the 15 s wait covers one
            // retry interval.
            using var relay = new Relay();
            Assert.True(answers.TryTake(out var first, 15000));   // the retry, one interval later
            Assert.Equal(VSConnectStatus.Success, first.Status);
            relay.Drop();
            Assert.True(answers.TryTake(out var second, 5000));   // reconnected after the loss
            Assert.Equal(VSConnectStatus.Success, second.Status);
            // The lost first device stays disconnected, while the reconnect produced a new,
            // working device.
            Assert.False(first.Device!.IsConnected);
            Assert.Equal(VSGetStatus.Success, second.Device!.ParamAccess.GetValue<double>(Threshold).Status);
            // A deliberate disconnect must not start another reconnect, and the half-second pause
            // leaves room for a stray callback. Then the relay must have seen exactly two links,
            // and the cancelled registration must have had no further answers.
            second.Device.Disconnect();
            Thread.Sleep(500);
            Assert.Empty(cancelled);
            Assert.Equal(2, relay.Accepted);
        }
        finally
        {
            // Cancelled in every case so that no retry keeps running into later tests.
            VSDeviceManager.CancelAutoConnect(param);
        }
    }

    /// <summary>The limit only counts before the SDK's first connection, so this test loads a fresh copy of the SDK.</summary>
    [Fact]
    public void SetMaxConnectionCountLimitsTheConnections()
    {
        // The SDK loaded again in its own load context has its own static state, so no earlier
        // connection counts. Its types are reached by reflection because they are not the ones the
        // tests were compiled against.
        var sdk = new FreshSdk().LoadFromAssemblyName(new AssemblyName("Keyence.VSSdk"));
        var manager = sdk.GetType("Keyence.VSSdk.VSDeviceManager")!;
        // Invoke writes out parameters back into the argument array, so first[1] and second[1]
        // receive the devices.
        object Call(string name, params object?[] args) => manager.GetMethod(name)!.Invoke(null, args)!;
        var param = Activator.CreateInstance(sdk.GetType("Keyence.VSSdk.VSDeviceParam")!, IPAddress.Loopback);

        // 0 is refused, and 1 is taken because nothing has connected yet in this copy.
        Assert.Equal("InvalidParameter", Call("SetMaxConnectionCount", 0).ToString());
        Assert.Equal("Success", Call("SetMaxConnectionCount", 1).ToString());
        object?[] first = [param, null, null, null], second = [param, null, null, null];
        Assert.Equal("Success", Call("Connect", first).ToString());
        // With one connection allowed, a second connect is refused, and once connected the limit
        // can no longer change.
        Assert.Equal("ClientConnectionLimitReached", Call("Connect", second).ToString());
        Assert.Equal("AlreadyInitialized", Call("SetMaxConnectionCount", 2).ToString());
        ((IDisposable)first[1]!).Dispose();
        // The first device was disposed just above, freeing its slot, so the same argument array
        // now connects.
        Assert.Equal("Success", Call("Connect", second).ToString());
        ((IDisposable)second[1]!).Dispose();
    }

    sealed class FreshSdk() : AssemblyLoadContext("ConnectionLimit")
    {
        /// <summary>
        /// Loads the SDK and the two assemblies named with it from the test output folder into this
        /// context; any other name returns null and falls back to the default context.
        /// </summary>
        protected override Assembly? Load(AssemblyName name) => name.Name is "Keyence.VSSdk" or "ControllerDotNet" or "VisionApiDotNet"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Fact]
    public void OperationModeEntersRunAndSetupAndStreamsTheChanges()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        var modes = new ConcurrentQueue<VSOperationMode>();
        using var subscription = access.OperationModeStream.Subscribe(s => modes.Enqueue(s.Mode));
        // Setup first, then Clear, so only the changes this test causes stay in the queue.
        Assert.Equal(VSOperationStatus.Success, access.EnterSetupMode());
        modes.Clear();
        Assert.Equal(VSOperationStatus.Success, access.EnterRunMode());
        Assert.Equal(VSOperationMode.Run, access.GetOperationState().Mode);
        WaitFor(() => modes.Contains(VSOperationMode.Run));
        Assert.Equal(VSOperationStatus.Success, access.EnterSetupMode());
        Assert.Equal(VSOperationMode.Setup, access.GetOperationState().Mode);
        WaitFor(() => modes.Count == 2);
        // Exactly two changes arrive, Run then Setup, in that order.
        Assert.Equal([VSOperationMode.Run, VSOperationMode.Setup], modes);
    }

    [Fact]
    public void SetValueChangesWhatGetValueReads()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        // The default value, which finally restores so later tests see it.
        Assert.Equal(100.0, access.GetValue<double>(Threshold).Value);
        try
        {
            Assert.Equal(VSEditStatus.Success, access.SetValue(Threshold, 50));
            // Set as a whole number and read back as int.
            Assert.Equal(50, access.GetValue<int>(Threshold).Value);
        }
        finally
        {
            access.SetValue(Threshold, 100);
        }
    }

    [Fact]
    public void NumbersTravelInInvariantFormWhateverTheCulture()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, yet 50.5 must still be sent and read back
        // as 50.5.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        Assert.Equal(VSOperationStatus.Success, access.EnterRunMode());
        try
        {
            Assert.Equal(VSEditStatus.Success, access.SetValue(Threshold, 50.5));
            Assert.Equal(50.5, access.GetValue<double>(Threshold).Value);
            // Of two images in turn, at least one is not the model image, and its likeness has decimals.
            var results = new ConcurrentQueue<VSResult>();
            using var subscription = device.ResultAccess.ResultStream.Subscribe(results.Enqueue);
            device.Execution.Trigger();
            WaitFor(() => results.Count == 1);
            device.Execution.Trigger();
            WaitFor(() => results.Count == 2);
            foreach (var result in results)
                Assert.Contains(result.GetValue<double>(new VSMnemonic("Tool[0002].Output.Match")).Value, new[] { 100.0, 64.706, 29.412 });
        }
        finally
        {
            // Culture, threshold and mode are all put back.
            CultureInfo.CurrentCulture = culture;
            access.SetValue(Threshold, 100);
            access.EnterSetupMode();
        }
    }

    [Fact]
    public void CellFormulasAreInsertedModifiedAndRemoved()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        Assert.Equal(VSEditStatus.Success, access.SetCellFormula(new VSCellAddress("A0"), new VSCellFormula("=1+2")));
        // A second formula on the same cell modifies it rather than adding another.
        Assert.Equal(VSEditStatus.Success, access.SetCellFormula(new VSCellAddress("A0"), new VSCellFormula("=2+2")));
        Assert.Equal("=2+2", access.GetValue<string>(new VSMnemonic("A0.Input.Formula")).Value);
        // One transaction: insert B1, modify it, remove A0.
        Assert.Equal(VSEditStatus.Success, access.SetCellFormulas([
            new VSCellFormulaEntry(new VSCellAddress("B1"), new VSCellFormula("=3")),
            new VSCellFormulaEntry(new VSCellAddress("B1"), new VSCellFormula("=4")),
            new VSCellFormulaEntry(new VSCellAddress("A0"), new VSCellFormula("")),
        ]));
        // B1 inserted and A0 removed by an empty formula leaves one cell.
        Assert.Equal(1, access.GetValue<int>(Cells).Value);
        Assert.Equal("=4", access.GetValue<string>(new VSMnemonic("B1.Input.Formula")).Value);
        Assert.Equal(VSEditStatus.Success, access.SetCellFormula(new VSCellAddress("B1"), new VSCellFormula("")));
        // Removing B1 leaves no cells.
        Assert.Equal(0, access.GetValue<int>(Cells).Value);
    }

    [Fact]
    public void EditStreamTellsOfAnotherClientsEdits()
    {
        // Two separate connections, so edits made by editor must reach watcher's stream.
        using var watcher = Connect();
        using var editor = Connect();
        var events = new ConcurrentQueue<VSEditEvent>();
        using var subscription = watcher.ParamAccess.EditStream.Subscribe(events.Enqueue);
        var remote = Remote(VSDrive.SDCard, "edits.txt");
        try
        {
            // One committed transaction of two inserts gives two events of one notification.
            Assert.Equal(VSEditStatus.Success, editor.ParamAccess.SetCellFormulas([
                new VSCellFormulaEntry(new VSCellAddress("C1"), new VSCellFormula("=1")),
                new VSCellFormulaEntry(new VSCellAddress("C2"), new VSCellFormula("=2")),
            ]));
            Assert.Equal(VSFileStatus.Success, editor.FileAccess.UploadFile(remote, Local(Path.Combine(fixture.ImageFolder, "image0.bmp"))));
            // Three events: two cell inserts and one upload.
            WaitFor(() => events.Count >= 3);
            var edits = events.ToArray();
            // The SD card drive appears as D: in the upload target.
            Assert.Equal([("Insert", "C1"), ("Insert", "C2"), ("Upload", "D:/edits.txt")], edits.Take(3).Select(e => (e.Operation.Type, e.Operation.Target)));
            // Both events of one transaction carry the same time.
            Assert.Equal(edits[0].Time, edits[1].Time);
            Assert.Equal(VSDrive.SDCard, edits[2].Setting.Drive);
        }
        finally
        {
            // Empty formulas remove the cells, and the uploaded file is deleted.
            editor.ParamAccess.SetCellFormulas([
                new VSCellFormulaEntry(new VSCellAddress("C1"), new VSCellFormula("")),
                new VSCellFormulaEntry(new VSCellAddress("C2"), new VSCellFormula("")),
            ]);
            editor.FileAccess.DeleteFile(remote);
        }
    }

    [Fact]
    public void TriggerInspectsTheNextImageInRunMode()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        Assert.Equal(VSOperationStatus.Success, access.EnterRunMode());
        try
        {
            long before = access.GetValue<long>(TotalCount).Value;
            // TotalCount is read right after Accepted, without waiting, and must already be one
            // higher.
            Assert.Equal(VSTriggerStatus.Accepted, device.Execution.Trigger());
            Assert.Equal(before + 1, access.GetValue<long>(TotalCount).Value);
        }
        finally
        {
            access.EnterSetupMode();
        }
    }

    [Fact]
    public void RunCommandAnswersTheCommand()
    {
        using var device = Connect();
        // The command text ends with a carriage return; result field 1 must equal the program
        // number the simulator holds.
        var response = device.Execution.RunCommand(new VSCommandRequest("PR\r"));
        Assert.True(response.IsSuccess);
        Assert.Equal(fixture.Host.Simulator.ProgramNumber, response.GetResult<int>(1));
    }

    [Fact]
    public void RetestInspectsTheImagesOfADriveFolder()
    {
        using var device = Connect();
        var execution = device.Execution;
        // The simulation image list holds only the simulator's image.
        Assert.Equal([Simulator.ImageMnemonic], execution.GetSimulationImageList().Select(m => m.Value));
        // InternalStorage maps to drive "C" in the simulator's folders, so the image copied here
        // is what RunRetest on InternalStorage/retest reads.
        string folder = fixture.Host.Simulator.DrivePath("C", "retest")!;
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(fixture.ImageFolder, "image1.bmp"), Path.Combine(folder, "a.bmp"));
        var results = new ConcurrentQueue<VSResult>();
        using var subscription = device.ResultAccess.ResultStream.Subscribe(results.Enqueue);
        Assert.Equal(VSEditStatus.Success, execution.EnterRetestMode());
        try
        {
            Assert.Equal(VSSimulationStatus.Success, execution.RunRetest(Remote(VSDrive.InternalStorage, "retest")));
            WaitFor(() => !results.IsEmpty);
            // The copied image1 must give a level of 130.
            Assert.Equal(130.0, results.Last().GetValue<double>(new VSMnemonic("Tool[0001].Output.Level")).Value);
        }
        finally
        {
            // Retest mode is left before the folder is deleted, and afterwards RunRetest reports
            // NotAvailable.
            Assert.Equal(VSEditStatus.Success, execution.LeaveRetestMode());
            Directory.Delete(folder, true);
        }
        Assert.Equal(VSSimulationStatus.NotAvailable, execution.RunRetest(Remote(VSDrive.InternalStorage, "retest")));
    }

    [Fact]
    public void ResultAndHistoryStreamsFollowTheInspections()
    {
        using var device = Connect();
        Assert.Equal(VSOperationStatus.Success, device.ParamAccess.EnterRunMode());
        try
        {
            var recent = new ConcurrentQueue<VSResult>();
            var previous = new ConcurrentQueue<VSResult>();
            using var a = device.ResultAccess.ResultStream.Subscribe(recent.Enqueue);
            // The history stream, opened with generation (0, 1), must in time deliver the result
            // just before the latest.
            using var b = device.ResultAccess.HistoryStream(new VSResultGeneration(0, 1)).Subscribe(previous.Enqueue);
            long Count(VSResult r) => r.GetValue<long>(TotalCount).Value;

            device.Execution.Trigger();
            WaitFor(() => recent.Count == 1);
            device.Execution.Trigger();
            WaitFor(() => recent.Count == 2);
            long last = Count(recent.Last());
            // After two triggers, the second result's TotalCount is the first's plus one.
            Assert.Equal(Count(recent.First()) + 1, last);
            WaitFor(() => previous.Any(r => Count(r) == last - 1));
            Assert.Contains(recent.Last().GetValue<double>(new VSMnemonic("Tool[0001].Output.Level")).Value, new[] { 40.0, 130.0, 220.0 });

            // Refresh hands the same latest result again.
            device.ResultAccess.Refresh();
            WaitFor(() => recent.Count == 3);
            // Refresh resends the latest result, so the count is unchanged.
            Assert.Equal(last, Count(recent.Last()));
        }
        finally
        {
            device.ParamAccess.EnterSetupMode();
        }
    }

    [Fact]
    public void FilesAreUploadedCopiedDownloadedListedAndDeleted()
    {
        using var device = Connect();
        var files = device.FileAccess;
        // GetTempFileName creates the local file; back is the download target beside it.
        string local = Path.GetTempFileName(), back = local + ".back";
        File.WriteAllText(local, "hello");
        var source = Remote(VSDrive.InternalStorage, "files/a.txt");
        var copy = Remote(VSDrive.DataStorage, "files/b.txt");
        try
        {
            Assert.Equal(VSFileStatus.Success, files.UploadFile(source, Local(local)));
            // The copy goes across drives, from internal storage to data storage.
            Assert.Equal(VSFileStatus.Success, files.CopyFile(source, copy));
            Assert.Equal(VSFileStatus.Success, files.DownloadFile(copy, Local(back)));
            Assert.Equal("hello", File.ReadAllText(back));
            var list = files.GetFileList(Remote(VSDrive.InternalStorage, "files"), VSSearchTarget.All);
            Assert.Equal(VSFileStatus.Success, list.Status);
            var entry = Assert.Single(list.Files);
            // The listing shows one file: its path relative to the drive, 5 bytes for "hello", and
            // type File.
            Assert.Equal(("files/a.txt", 5L, VSFileType.File), (entry.Path.RelativePath, entry.FileSize, entry.FileType));
            Assert.Equal(VSFileStatus.Success, files.DeleteFile(source));
            // A second delete reports NotFound.
            Assert.Equal(VSFileStatus.NotFound, files.DeleteFile(source));
            Assert.Empty(files.GetFileList(Remote(VSDrive.InternalStorage, "files"), VSSearchTarget.All).Files);
        }
        finally
        {
            // The folders on both drives are removed so that later runs start empty.
            Assert.Equal(VSFileStatus.Success, files.DeleteDirectory(Remote(VSDrive.InternalStorage, "files")));
            Assert.Equal(VSFileStatus.Success, files.DeleteDirectory(Remote(VSDrive.DataStorage, "files")));
            File.Delete(local);
            File.Delete(back);
        }
    }

    [Fact]
    public void SchemaGivesTypePermissionAndRange()
    {
        using var device = Connect();
        var threshold = device.Schema.GetAttribute(Threshold);
        Assert.Equal(VSGetStatus.Success, threshold.Status);
        var range = Assert.IsType<VSMnemonicAttributeDouble>(threshold.Attribute);
        // Threshold is a read-write double limited to 0..255.
        Assert.Equal((VSMnemonicType.Double, VSMnemonicPermission.ReadWrite, 0.0, 255.0), (range.Type, range.Permission, range.MinValue, range.MaxValue));
        var pass = device.Schema.GetAttribute(new VSMnemonic("Tool[0001].Output.General.Pass")).Attribute;
        // The pass flag is a read-only boolean.
        Assert.Equal((VSMnemonicType.Boolean, VSMnemonicPermission.ReadOnly), (pass.Type, pass.Permission));
    }
}

/// <summary>Forwards 127.0.0.3:8502 to the stand-in, so that a test can break the SDK's link as a lost device would.</summary>
sealed class Relay : IDisposable
{
    /// <summary>
    /// A second loopback address on the device's port 8502, so the relay and the device can both
    /// listen on that port.
    /// </summary>
    public static readonly IPAddress Address = IPAddress.Parse("127.0.0.3");
    readonly TcpListener _listener = new(Address, 8502);
    /// <summary>
    /// Holds both sockets of every link so that Drop can close them all; entries are never removed.
    /// </summary>
    readonly ConcurrentQueue<TcpClient> _links = new();
    int _accepted;

    public Relay()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            // The accept loop ends when Stop makes the accept throw.
            while (true)
            {
                TcpClient inner;
                try
                {
                    inner = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    return;
                }
                var outer = new TcpClient();
                await outer.ConnectAsync(IPAddress.Loopback, 8502);
                Interlocked.Increment(ref _accepted);
                _links.Enqueue(inner);
                _links.Enqueue(outer);
                // Two pumps, one per direction, run without being awaited.
                _ = Pump(inner, outer);
                _ = Pump(outer, inner);
            }
        });
    }

    public int Accepted => _accepted;

    /// <summary>
    /// Copies until the source closes or fails, then disposes the destination, so closing one side
    /// of a link closes the other.
    /// </summary>
    static async Task Pump(TcpClient from, TcpClient to)
    {
        try
        {
            await from.GetStream().CopyToAsync(to.GetStream());
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        to.Dispose();
    }

    /// <summary>
    /// Closes every link but keeps the listener running, so the SDK can reconnect through the
    /// relay.
    /// </summary>
    public void Drop()
    {
        foreach (var link in _links)
            link.Dispose();
    }

    public void Dispose()
    {
        // The listener is stopped first so the accept loop ends before the open links are closed.
        _listener.Stop();
        Drop();
    }
}
