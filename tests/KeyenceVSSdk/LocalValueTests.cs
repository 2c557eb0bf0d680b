/*
 * Tests SDK value types and converters that need no device. These cover remote and local file
 * paths, task and thread ids, command response parsing, mnemonic value text, status mappings,
 * model names, URIs, result generations and connection parameters. Each test builds values
 * directly and checks their parsing, formatting and equality rules, including what they do with
 * null, empty or malformed input.
 */
using System;
using System.Net;
using Keyence.VSSdk;
using Keyence.VSSdk.Comm.Auth;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;
using Keyence.VSSdk.Comm.Uri;
using Keyence.VSSdk.Infrastructure;

namespace Program.Tests.KeyenceVSSdk;

// The SDK's local value logic (no device needed).
public class LocalValueTests
{
    [Fact]
    public void RemoteFilePathParsesDriveLetterAndRejectsOthers()
    {
        // A lower-case letter is accepted: d maps to SDCard, and what follows the colon and
        // separator becomes the relative path.
        Assert.True(VSRemoteFilePath.TryCreate(@"d:\RamDisk\a.jpg", out var sd));
        Assert.Equal(VSDrive.SDCard, sd!.Drive);
        Assert.Equal(@"RamDisk\a.jpg", sd.RelativePath);

        // Leading separators of either kind are dropped, so both spellings are one path.
        Assert.True(VSRemoteFilePath.TryCreate("G:/x/y.bmp", out var g1));
        // The separator after the colon is dropped, so both inputs give drive G and relative path
        // x/y.bmp.
        Assert.True(VSRemoteFilePath.TryCreate(@"G:\x/y.bmp", out var g2));
        Assert.Equal(VSDrive.DataStorage, g1!.Drive);
        Assert.True(g1 == g2);
        // ToFullPath rebuilds the path with a forward slash after the colon, whichever separator
        // was given.
        Assert.Equal("G:/x/y.bmp", g1.ToFullPath());

        // An unknown letter, a path without a drive, and an empty string all return false, and the
        // out value is null on failure.
        Assert.False(VSRemoteFilePath.TryCreate("X:/a.jpg", out var unknown));
        Assert.Null(unknown);
        Assert.False(VSRemoteFilePath.TryCreate("RamDisk/a.jpg", out _));
        Assert.False(VSRemoteFilePath.TryCreate("", out _));
    }

    [Fact]
    public void LocalFilePathRejectsOnlyEmptyAndComparesExactly()
    {
        Assert.False(VSLocalFilePath.TryCreate(null!, out var none));
        Assert.Null(none);
        // The two paths differ only in letter case and compare unequal, while two paths built from
        // the same text compare equal.
        Assert.True(VSLocalFilePath.TryCreate("/tmp/A.png", out var upper));
        Assert.True(VSLocalFilePath.TryCreate("/tmp/a.png", out var lower));
        Assert.NotEqual(upper, lower);
        VSLocalFilePath.TryCreate("/tmp/a.png", out var again);
        Assert.Equal(lower, again);
    }

    [Fact]
    public void TaskAndThreadIdsFormatAndParse()
    {
        // The index is zero-padded to four digits inside Task[...], and parsing reads the digits
        // back.
        Assert.Equal("Task[0007]", new VSTaskId(7).Value);
        Assert.Equal(12, new VSTaskId("Task[0012]").Index);
        // Empty brackets and null text give InvalidIndex instead of throwing.
        Assert.Equal(VSTaskId.InvalidIndex, new VSTaskId("Task[]").Index);
        Assert.Equal(VSTaskId.InvalidIndex, new VSTaskId((string)null!).Index);
        // Equality is on the text, not the index.
        Assert.NotEqual(new VSTaskId("Task[12]"), new VSTaskId("Task[0012]"));
        // An id built from 12 formats as Task[0012], so it equals an id parsed from that exact
        // text.
        Assert.Equal(new VSTaskId(12), new VSTaskId("Task[0012]"));

        // A thread id joins the task index and the thread index, each padded to four digits;
        // DefaultThread uses thread 0.
        Assert.Equal("Thread[0002][0005]", new VSThreadId(2, 5).Value);
        Assert.Equal("Thread[0003][0000]", VSThreadId.DefaultThread(new VSTaskId(3)).Value);
        Assert.Equal(new VSThreadId(new VSTaskId(1), 2), new VSThreadId(1, 2));
        Assert.Equal(2, new VSThreadId("Thread[0001][0002]").ThreadIndex);
        // Text with a single bracket pair has no thread index and gives InvalidIndex.
        Assert.Equal(VSThreadId.InvalidIndex, new VSThreadId("Thread[0003]").ThreadIndex);
    }

    [Fact]
    public void CommandResponseSplitsFieldsAndReadsErrorCodes()
    {
        // OK marks success, and the rest splits on commas outside quotes, so "a,b" stays one
        // field. GetResult(0) is the first field after OK, a field that is not a number reads as
        // 0, and an index past the end gives null.
        var ok = new VSCommandResponse("OK,12,\"a,b\",x");
        Assert.True(ok.IsSuccess);
        Assert.Equal(0, ok.ErrorCode);
        Assert.Equal(12, ok.GetResult<int>(0));
        Assert.Equal("a,b", ok.GetResult<string>(1));
        Assert.Equal(0, ok.GetResult<int>(2));     // not a number
        Assert.Null(ok.GetResult<string>(3));      // past the last field

        // After ER, the code is read from the field after the command name, here 22, and no result
        // fields are returned.
        var er = new VSCommandResponse("ER,TRG,22");
        Assert.False(er.IsSuccess);
        Assert.Equal(22, er.ErrorCode);
        Assert.Null(er.GetResult<string>(0));

        // A reply too short to hold a code, or a null reply, reports ErrorCodeServerUnreachable.
        Assert.Equal(VSCommandResponse.ErrorCodeServerUnreachable, new VSCommandResponse("ER,TRG").ErrorCode);
        var empty = new VSCommandResponse(null!);
        Assert.False(empty.IsSuccess);
        Assert.Equal(VSCommandResponse.ErrorCodeServerUnreachable, empty.ErrorCode);
    }

    [Fact]
    public void MnemonicValueTextFollowsStatus()
    {
        // Success shows the value, with null as an empty string. NotExecuted shows nothing, cell
        // errors show their spreadsheet marker, and NotPermit shows --- even when a value is
        // present.
        Assert.Equal("42", new VSMnemonicValue<int>(VSGetStatus.Success, 42).ToString());
        Assert.Equal("", new VSMnemonicValue<string>(VSGetStatus.Success, null!).ToString());
        Assert.Equal("", new VSMnemonicValue<int>(VSGetStatus.NotExecuted, 0).ToString());
        Assert.Equal("#DIV/0!", new VSMnemonicValue<double>(VSGetStatus.CellDiv0Error, 0).ToString());
        Assert.Equal("#MEMORY!", new VSMnemonicValue<double>(VSGetStatus.CellMemoryError, 0).ToString());
        Assert.Equal("---", new VSMnemonicValue<int>(VSGetStatus.NotPermit, 7).ToString());
    }

    [Fact]
    public void DeviceStatusNumbersMapToPublicStatuses()
    {
        // Zero maps to Success and named device codes map to public statuses; 999, outside the
        // known set, falls back to Failed.
        Assert.Equal(VSGetStatus.Success, ((MnemonicStatus)0).ToGetStatus());
        Assert.Equal(VSGetStatus.ParseError, MnemonicStatus.NotFound.ToGetStatus());
        Assert.Equal(VSGetStatus.NotExecuted, MnemonicStatus.NotAcceptable.ToGetStatus());
        Assert.Equal(VSGetStatus.CellSpillError, MnemonicStatus.SpillErrorValue.ToGetStatus());
        Assert.Equal(VSGetStatus.Failed, ((MnemonicStatus)999).ToGetStatus());

        // "result" texts are parsed by name; an unknown or missing one is a failure.
        Assert.Equal(VSOperationStatus.Ok, "Success".Parse().ToOperationStatus());
        Assert.Equal(VSOperationStatus.OtherClientEditing, "DataPrivilegeError".Parse().ToOperationStatus());
        Assert.Equal(VSOperationStatus.Failed, "NotPermit".Parse().ToOperationStatus());
        // Parsing is by exact name, so lower-case success and null both give OperationFailed.
        Assert.Equal(EditStatus.OperationFailed, "success".Parse());
        Assert.Equal(EditStatus.OperationFailed, ((string)null!).Parse());
        // Clipped counts as a successful edit, NotFound as a parse error, and DataPrivilegeError
        // as NotPermit.
        Assert.Equal(VSEditStatus.Success, "Clipped".Parse().ToEditStatus());
        Assert.Equal(VSEditStatus.ParseError, "NotFound".Parse().ToEditStatus());
        Assert.Equal(VSEditStatus.NotPermit, "DataPrivilegeError".Parse().ToEditStatus());
    }

    [Fact]
    public void DeviceModelNormalisesUnderscoresAndTellsControllers()
    {
        // Underscores become hyphens, so both spellings compare equal; VS_G100 is classed as a
        // controller, VS_L320MX as a camera, and null gives an empty value.
        var controller = new VSDeviceModel("VS_G100");
        Assert.Equal("VS-G100", controller.Value);
        Assert.True(controller.IsController);
        Assert.Equal(new VSDeviceModel("VS-G100"), controller);
        var camera = new VSDeviceModel("VS_L320MX");
        Assert.True(camera.IsCamera);
        Assert.Equal("", new VSDeviceModel(null!).Value);
    }

    [Fact]
    public void UrisCarryNodeDomainServiceAndPath()
    {
        var loopback = UriScheme.InterNode(IPAddress.Loopback, PortNo.ClientDefault, 3);
        Assert.Equal("interNode://127.0.0.1_3/", loopback.Value);
        var remote = UriScheme.InterNode(IPAddress.Parse("192.0.2.7"), PortNo.ClientDefault);
        Assert.Equal("interNode://192.0.2.7_8502/", remote.Value);

        var service = UriService.From(ServiceIdentifier.VisionServer);
        var full = new UriFull(loopback, UriDomain.DefaultVision, service, new UriPath("operation_mode"));
        // A full URI joins node, domain vision/0, service name and path with slashes.
        Assert.Equal("interNode://127.0.0.1_3/vision/0/VisionServerService/operation_mode", full.ToString());
        // A missing part stops the join: the path after a missing domain is dropped.
        Assert.Equal("interNode://127.0.0.1_3/", new UriFull(loopback, null!, service, new UriPath("x")).ToString());
        // Without a node, the text starts at the domain, and a null path ends it after the
        // service.
        Assert.Equal("system/VisionServerService", new UriFull(UriDomain.System, service, null!).ToString());

        Assert.Equal(DomainIdentifier.VisionDomain(new DomainIndex(2)), UriDomain.Vision(new DomainIndex(2)).ToDomainIdentifier());
        Assert.Equal(DomainIdentifier.SystemDomain, UriDomain.System.ToDomainIdentifier());
        Assert.Equal(ServiceIdentifier.VisionServer, service.ToServiceIdentifier());
        // Service names parse by exact case, so visionServerService gives null.
        Assert.Null(ServiceIdentifier.Parse("visionServerService"));
    }

    [Fact]
    public void ResultGenerationChoosesLockTarget()
    {
        // The most recent generation locks no history entry: its target is empty and its prior is
        // -1.
        var recent = VSResultGeneration.Recent.ToLockResultRequest();
        Assert.Equal("", recent.HistoryTarget);
        Assert.Equal(-1, recent.HistoryPrior);

        var history = new VSResultGeneration(3, 2);
        Assert.True(history.IsHistory());
        Assert.Equal(LockResultRequest.History(3, 2), history.ToLockResultRequest());
        // History(3, 2) targets Task[0000].Input.History[3], and a negative second value makes a
        // generation invalid.
        Assert.Equal("Task[0000].Input.History[3]", history.ToLockResultRequest().HistoryTarget);
        Assert.False(new VSResultGeneration(3, -1).IsValid());
    }

    [Fact]
    public void ConnectRequestBuildsTheTransportParameters()
    {
        // Without credentials, LoginAuth is still true and the user id is empty; the address, port
        // 8502 and process 0 go out as text, with keep-alive 5 and connection index 2.
        var anonymous = ConnectRequest.ForRealDevice(IPAddress.Loopback).ToConnectParam(new Keyence.VSSdk.Comm.Connection.Data.ConnectionId(2));
        Assert.Equal("127.0.0.1", anonymous.IPAddr);
        Assert.Equal("8502", anonymous.PortNo);
        Assert.Equal("0", anonymous.ProcessNo);
        Assert.Equal(5, anonymous.KeepAliveTimeout);
        Assert.Equal(2, anonymous.ConnectionIndex);
        Assert.True(anonymous.LoginAuth);
        Assert.Equal("", anonymous.UserId);

        var auth = new AuthRequest(new Account("admin"), new Password("pw"));
        var withAuth = ConnectRequest.ForRealDevice(IPAddress.Loopback, TimeSpan.FromSeconds(2.9), auth);
        var param = withAuth.ToConnectParam(new Keyence.VSSdk.Comm.Connection.Data.ConnectionId(0));
        // The 2.9 second keep-alive becomes 2, so the seconds are cut off, not rounded.
        Assert.Equal(("admin", "pw", 2), (param.UserId, param.Password, param.KeepAliveTimeout));
    }
}
