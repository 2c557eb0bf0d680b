/*
 * Checks the failure results and edit rules of the Keyence VS SDK against the simulator hosted by
 * the shared VsCreator fixture. The cases are edits refused while another client holds the
 * transaction, all-or-nothing cell batches, bad mnemonics, history generations without a result,
 * refused execution, missing files, and the teardown of closed or dropped connections. Each test
 * opens its own device through Connect. Connect, Threshold, Cells, WaitFor, Remote and Local come
 * from the statically imported DeviceJobsTests. Several tests end by reading Threshold back as 100
 * and Cells as 0, so they rely on the device holding those values when the test starts.
 */
using System.Collections.Concurrent;
using Keyence.VSSdk;
using Program.Tests.VsCreator;
using VsCreator;
using static Program.Tests.KeyenceVSSdk.DeviceJobsTests;

namespace Program.Tests.KeyenceVSSdk;

// The rules and error paths that the SDK's jobs rest on, against the stand-in VS Creator.
[Collection("VsCreator")]
public class DeviceRulesTests(VsCreatorFixture fixture)
{
    [Fact]
    public void EditsAreRefusedWhileAnotherClientHoldsTheTransaction()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        var other = new Client("other", "other");
        // The other client opens its transaction on the simulator directly, so this SDK connection
        // sees the device as held by someone else and does not hold the lock itself.
        Assert.Equal("Success", fixture.Host.Simulator.BeginTransaction(other));
        try
        {
            Assert.Equal(VSEditPrivilege.Busy, access.GetOperationState().EditPrivilege);
            // Single-value and single-cell edits both turn the lock held elsewhere into NotPermit.
            Assert.Equal(VSEditStatus.NotPermit, access.SetValue(Threshold, 60));
            Assert.Equal(VSEditStatus.NotPermit, access.SetCellFormula(new VSCellAddress("D1"), new VSCellFormula("=1")));
            // The batch cannot open its own transaction.
            Assert.Equal(VSEditStatus.Failed, access.SetCellFormulas([new VSCellFormulaEntry(new VSCellAddress("D1"), new VSCellFormula("=1"))]));
        }
        finally
        {
            // Discarding in finally releases the other client's transaction even when an assertion
            // fails, so later tests in the collection do not find the device busy.
            fixture.Host.Simulator.DiscardTransaction(other);
        }
        // Threshold still reads 100 and the cell count 0, so none of the refused edits reached the
        // device.
        Assert.Equal(100.0, access.GetValue<double>(Threshold).Value);
        Assert.Equal(0, access.GetValue<int>(Cells).Value);
    }

    [Fact]
    public void AFailingEntryDiscardsTheWholeCellBatch()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        // E1 is a valid address and the second one is not; the cell count staying 0 below shows
        // that E1 was not kept either.
        Assert.Equal(VSEditStatus.Failed, access.SetCellFormulas([
            new VSCellFormulaEntry(new VSCellAddress("E1"), new VSCellFormula("=1")),
            new VSCellFormulaEntry(new VSCellAddress("not a cell"), new VSCellFormula("=2")),
        ]));
        Assert.Equal(0, access.GetValue<int>(Cells).Value);
        // The privilege is Free again, so the batch released the transaction it opened even though
        // it failed.
        Assert.Equal(VSEditPrivilege.Free, access.GetOperationState().EditPrivilege);
        // Removing a cell that is not there changes nothing and succeeds.
        Assert.Equal(VSEditStatus.Success, access.SetCellFormula(new VSCellAddress("E1"), new VSCellFormula("")));
    }

    [Fact]
    public void UnknownReadOnlyAndMistypedMnemonicsAreReported()
    {
        using var device = Connect();
        var access = device.ParamAccess;
        // Reads, writes and schema lookups all answer ParseError for this mnemonic, because it
        // does not resolve on the device.
        var unknown = new VSMnemonic("Tool[0009].Input.Nothing");
        Assert.Equal(VSGetStatus.ParseError, access.GetValue<int>(unknown).Status);
        Assert.Equal(VSEditStatus.ParseError, access.SetValue(unknown, 1));
        Assert.Equal(VSGetStatus.ParseError, device.Schema.GetAttribute(unknown).Status);
        // The output mnemonic resolves but cannot be written, which gives NotPermit rather than
        // ParseError.
        Assert.Equal(VSEditStatus.NotPermit, access.SetValue(new VSMnemonic("Tool[0001].Output.Level"), 1));
        // The name text resolves, but reading it as int does not match its type, so the status is
        // TypeError and not ParseError.
        Assert.Equal(VSGetStatus.TypeError, access.GetValue<int>(new VSMnemonic("Tool[0001].Input.General.Name.en")).Status);
    }

    [Fact]
    public void AGenerationWithoutResultGivesAnInvalidResult()
    {
        using var device = Connect();
        var results = new ConcurrentQueue<VSResult>();
        // After Refresh, the history stream for generation (0, 1000) yields exactly one result,
        // and that result is marked invalid.
        using var subscription = device.ResultAccess.HistoryStream(new VSResultGeneration(0, 1000)).Subscribe(results.Enqueue);
        device.ResultAccess.Refresh();
        WaitFor(() => !results.IsEmpty);
        var result = Assert.Single(results);
        Assert.False(result.IsValid);
        // Values and images taken from an invalid result report NotExecuted instead of failing.
        Assert.Equal(VSGetStatus.NotExecuted, result.GetValue<double>(new VSMnemonic("Tool[0001].Output.Level")).Status);
        Assert.Equal(VSGetStatus.NotExecuted, result.GetImage(new VSMnemonic(Simulator.ImageMnemonic)).Status);
    }

    [Fact]
    public void ExecutionRefusalsAreReported()
    {
        using var device = Connect();
        var execution = device.Execution;
        // Setup mode is entered first, and in that mode Trigger is refused with Rejected.
        Assert.Equal(VSOperationStatus.Success, device.ParamAccess.EnterSetupMode());
        Assert.Equal(VSTriggerStatus.Rejected, execution.Trigger());
        var command = execution.RunCommand(new VSCommandRequest("XX\r"));
        // The unknown command, sent with its trailing carriage return, comes back as a failure
        // with error code 2.
        Assert.Equal((false, 2), (command.IsSuccess, command.ErrorCode));
        Assert.Equal(VSEditStatus.Success, execution.EnterRetestMode());
        try
        {
            // A retest pointed at a folder that does not exist is refused as InvalidParameter.
            Assert.Equal(VSSimulationStatus.InvalidParameter, execution.RunRetest(Remote(VSDrive.InternalStorage, "no-such-folder")));
        }
        finally
        {
            // Leaving retest mode in finally keeps the device out of retest mode for later tests,
            // even if the assertion fails.
            execution.LeaveRetestMode();
        }
    }

    [Fact]
    public void MissingFilesAreReportedWithoutTouchingTheOtherSide()
    {
        using var device = Connect();
        var files = device.FileAccess;
        // A fresh GUID under the temp folder gives a local path that does not exist yet.
        string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var missing = Remote(VSDrive.InternalStorage, "no-such-file.txt");
        Assert.Equal(VSFileStatus.NotFound, files.DownloadFile(missing, Local(local)));
        // The failed download must not create the local file.
        Assert.False(File.Exists(local));
        Assert.Equal(VSFileStatus.NotFound, files.UploadFile(missing, Local(local)));
        Assert.Equal(VSFileStatus.NotFound, files.CopyFile(missing, Remote(VSDrive.SDCard, "copy.txt")));
        Assert.Equal(VSFileStatus.NotFound, files.DeleteDirectory(Remote(VSDrive.InternalStorage, "no-such-folder")));
        // Listing a missing folder reports Error, unlike the other calls here, which report
        // NotFound.
        Assert.Equal(VSFileStatus.Error, files.GetFileList(Remote(VSDrive.InternalStorage, "no-such-folder"), VSSearchTarget.All).Status);
    }

    [Fact]
    public void AClosedOrLostDeviceLeavesTheNextConnectionOnItsSlotAlone()
    {
        // The relay sits between the SDK and the simulator, so the test can cut the connection
        // with Drop.
        using var relay = new Relay();
        var closed = Connect(Relay.Address);
        bool lost = false;
        var stale = new ConcurrentQueue<VSResult>();
        using var a = closed.LostEvent.Subscribe(_ => lost = true);
        using var b = closed.ResultAccess.ResultStream.Subscribe(stale.Enqueue);
        closed.Dispose();
        // After Dispose, an edit on the closed device returns Failed instead of throwing.
        Assert.Equal(VSEditStatus.Failed, closed.ParamAccess.SetValue(Threshold, 60));

        // The second device also connects through the relay; running it and getting a result puts
        // its connection in use before the drop.
        using var device = Connect(Relay.Address);
        var results = new ConcurrentQueue<VSResult>();
        using var c = device.ResultAccess.ResultStream.Subscribe(results.Enqueue);
        Assert.Equal(VSOperationStatus.Success, device.ParamAccess.EnterRunMode());
        device.Execution.Trigger();
        WaitFor(() => !results.IsEmpty);
        device.ParamAccess.EnterSetupMode();
        // Dropping the relay loses the second connection. The stale queue staying empty and lost
        // staying false show that neither its results nor its loss reached the disposed device's
        // subscriptions.
        relay.Drop();
        WaitFor(() => !device.IsConnected);
        Assert.Empty(stale);
        Assert.False(lost);
        // A new direct connection opens before the lost device is disposed, and that disposal must
        // leave the new connection able to read.
        using var next = Connect();
        device.Dispose();
        Assert.Equal(VSGetStatus.Success, next.ParamAccess.GetValue<double>(Threshold).Status);
    }
}
