/*
 * Tests CommMarshalObject, which forwards requests, connections and subscriptions to an
 * ICommMarshalImpl engine and raises its own events around them; FakeCommMarshalImpl scripts the
 * engine's answers and records the calls it gets. The facade also keeps state of its own,
 * interprocess values and client process ids, and the second class checks that state through
 * CommMarshalObjectServer instances that all use one static Comm object, ServiceHost and logger.
 * Events tied to a Process call carry a per-call serial number, while events relayed from the
 * engine carry -1.
 */
using System.Collections.Generic;
using System.ServiceModel;
using VisionApiDotNet;

namespace Program.Tests.VisionApiDotNet;

// The CommMarshalObject facade over an engine (ICommMarshalImpl).
public class CommMarshalObjectTests
{
    /// <summary>
    /// Target URI for the Process requests in these tests.
    /// </summary>
    private const string ValueUri = "interDomain://vision/0/VisionApiService/value";

    [Fact]
    public void ProcessAnnouncesRequestThenReportsProcessedWithOneSerialNumber()
    {
        // ProcessResult 3 is what Process must return; Answer is replaced a few lines below.
        var impl = new FakeCommMarshalImpl { ProcessResult = 3, Answer = r => FakeCommMarshalImpl.Ok("{\"value\":1}") };
        var comm = new CommMarshalObject(impl);
        var log = new List<string>();
        var requests = new List<CommEventArgs>();
        var processed = new List<CommProcessEventArgs>();
        comm.EventRaised += (s, e) => { requests.Add(e); log.Add("request"); };
        comm.Processed += (s, e) => { processed.Add(e); log.Add("processed"); };
        // Replaced so that the log also shows when the engine runs compared with the two events.
        impl.Answer = r => { log.Add("impl"); return FakeCommMarshalImpl.Ok("{\"value\":1}"); };

        var result = comm.Process(FakeCommMarshalImpl.Request(ValueUri, CommMethod.PATCH, "{\"path\":\"X\"}"), out var response);
        // A second call, so the test can see the serial number go from 0 to 1.
        comm.Process(FakeCommMarshalImpl.Request(ValueUri), out _);

        Assert.Equal(3, result);
        Assert.Equal("{\"value\":1}", response.Body.JSON);
        // For each request, EventRaised comes before the engine call and Processed comes after it.
        Assert.Equal(new[] { "request", "impl", "processed", "request", "impl", "processed" }, log);
        Assert.Equal(ValueUri, requests[0].Cond.TargetURI);
        Assert.Equal(CommMethod.PATCH, requests[0].Cond.Method);
        Assert.Equal("{\"path\":\"X\"}", requests[0].Data);
        Assert.Equal(new long[] { 0, 1 }, new[] { requests[0].SerialNum, requests[1].SerialNum });
        // Each Processed event carries the same serial number as its request event.
        Assert.Equal(new long[] { 0, 1 }, new[] { processed[0].SerialNum, processed[1].SerialNum });
        Assert.Equal(3, processed[0].Result);
        Assert.True(processed[0].DurationMilliseconds >= 0);
    }

    [Fact]
    public void ProcessWithEventsDisabledOnlyCallsTheEngine()
    {
        var impl = new FakeCommMarshalImpl { Answer = r => FakeCommMarshalImpl.Ok("{}") };
        // With EnableProcessEvents off, neither EventRaised nor Processed fires for Process.
        var comm = new CommMarshalObject(impl) { EnableProcessEvents = false };
        var raised = 0;
        comm.EventRaised += (s, e) => raised++;
        comm.Processed += (s, e) => raised++;

        comm.Process(FakeCommMarshalImpl.Request(ValueUri), out var response);

        Assert.Equal(0, raised);
        // Calls holds one entry per engine call; Process is the only one made here.
        Assert.Equal(new[] { "Process " + ValueUri }, impl.Calls);
        Assert.NotNull(response);
    }

    [Fact]
    public void EngineEventsAndSessionLossAreRelayedAsEvents()
    {
        var impl = new FakeCommMarshalImpl();
        var comm = new CommMarshalObject(impl);
        CommEventArgs? got = null;
        ConnectionLostEventArgs? lost = null;
        comm.EventRaised += (s, e) => got = e;
        comm.SessionLostRaised += (s, e) => lost = e;

        // An event coming from the engine has no Process call behind it, so it is relayed with
        // SerialNum -1.
        impl.Raise(new CommEventArgs(new EventSubscribeCondObject { TargetURI = "interDomain://vision/0/VisionClientService/disp_image_ready" }, "{\"a\":1}"));
        // A session loss on the engine is relayed with its connection index.
        impl.LoseSession(2);

        Assert.Equal(-1, got!.SerialNum);
        Assert.Equal("{\"a\":1}", got.Data);
        Assert.Equal(2, lost!.ConnectionIndex);
    }

    [Fact]
    public void ConnectSubscribeAndDebugInformationGoToTheEngine()
    {
        var impl = new FakeCommMarshalImpl();
        var comm = new CommMarshalObject(impl);
        var param = new ConnectParam { IPAddr = "127.0.0.1", UserId = "admin", ConnectionIndex = 1 };
        var cond = new EventSubscribeCondObject { TargetURI = "interDomain://vision/0/VisionClientService/disp_image_ready" };

        Assert.Equal(7, comm.ConnectAuth(param).Result);
        comm.Connect(param);
        comm.SubscribeToEvent(cond);
        comm.UnsubscribeToEvent(cond);
        comm.SetSessionLostCallback(1);
        comm.Disconnect(param);
        comm.GetVisionDebugInformation(out var info);
        comm.Dispose();

        // Each facade call reaches the engine once and in call order, and Dispose is forwarded as
        // well.
        Assert.Equal(new[] { "ConnectAuth admin", "Connect 127.0.0.1", "Subscribe " + cond.TargetURI, "Unsubscribe " + cond.TargetURI, "SessionLostCallback 1", "Disconnect", "Dispose" }, impl.Calls);
        Assert.Equal("B1", info.BoardVersion);
        Assert.Equal(new[] { "vision/0" }, comm.GetConnectedServers());
    }

    [Fact]
    public void InterprocessValueChangesRaiseOnlyWhenTheValueDiffers()
    {
        var comm = new CommMarshalObject(new FakeCommMarshalImpl());
        var changes = new List<CommInterprocessValueChangedEventArgs>();
        comm.InterprocessValueChanged += (s, e) => changes.Add(e);

        // The first set of a raises, the repeat of 5 does not, and 6 does; b set to null raises
        // nothing, yet b is stored, since two values are listed at the end.
        comm.SetInterprocessValue("a", 5);
        comm.SetInterprocessValue("a", 5);
        comm.SetInterprocessValue("a", 6);
        comm.SetInterprocessValue("b", null);

        Assert.Equal(2, changes.Count);
        Assert.Equal(5, changes[1].OldValue);
        Assert.Equal(6, changes[1].NewValue);
        Assert.Equal(6, comm.GetInterprocessValue("a"));
        // A key that was never set gives null.
        Assert.Null(comm.GetInterprocessValue("missing"));
        Assert.Equal(2, comm.GetInterprocessValues().Length);
    }

    [Fact]
    public void ClientProcessIdsSetReplacesAddSkipsDuplicatesRemoveSkipsMissing()
    {
        var comm = new CommMarshalObject(new FakeCommMarshalImpl());
        var changed = 0;
        comm.ClientProcessChanged += (s, e) => changed++;

        // Change count: adding 10 and 11 gives 2, the duplicate 10 and the missing 99 give
        // nothing, and SetClientProcessId(12) gives 3.
        comm.AddClientProcessId(10);
        comm.AddClientProcessId(11);
        comm.AddClientProcessId(10);
        Assert.Equal(new[] { 10, 11 }, comm.GetClientProcessIds());
        comm.RemoveClientProcessId(99);
        // SetClientProcessId replaces the whole list, so only 12 is left and it becomes
        // ClientProcessId.
        comm.SetClientProcessId(12);

        Assert.Equal(new[] { 12 }, comm.GetClientProcessIds());
        Assert.Equal(12, comm.ClientProcessId);
        Assert.Equal(3, changed);
    }

    [Fact]
    public void ClientProcessIdsStayConsistentUnderConcurrentClients()
    {
        // The WCF server runs calls of several sessions at once on the one shared object.
        var comm = new CommMarshalObject(new FakeCommMarshalImpl());

        // The barrier makes all eight clients enter the loop together, so their calls contend.
        var start = new Barrier(8);
        // LongRunning gives each task its own thread, so all eight can reach the barrier without
        // waiting for the thread pool to grow.
        var clients = Enumerable.Range(1, 8).Select(id => Task.Factory.StartNew(() =>
        {
            start.SignalAndWait();
            for (int i = 0; i < 20000; i++)
            {
                comm.AddClientProcessId(id);
                // Each id must be visible right after its own add, even while other clients add
                // and remove theirs.
                Assert.Contains(id, comm.GetClientProcessIds());
                comm.RemoveClientProcessId(id);
            }
        }, TaskCreationOptions.LongRunning)).ToArray();
        Task.WaitAll(clients);

        // Every add was matched by a remove, so the count must come back to zero.
        Assert.Equal(0, comm.GetClientProcessCount());
    }

    [Fact]
    public void VeControllerLogCallbackIsRaisedAsControlEvent()
    {
        var impl = new FakeCommMarshalImpl();
        var comm = new CommMarshalObject(impl);
        CommControlArgs? got = null;
        comm.VeControllerLogCallbacked += (s, e) => got = e;

        comm.SetVeControllerLogCallback();
        // The callback registered on the engine is invoked directly, as the engine would, and must
        // come out as a VeControllerLogCallbacked event.
        impl.VeLog!(42, FakeCommMarshalImpl.Request(ValueUri), null!, true);

        Assert.Equal(42, got!.RequestId);
        Assert.True(got.isStart);
        Assert.Equal(ValueUri, got.Request.Header.Uri);
    }
}

// The WCF server object, run in process over the stand-in ServiceHost (no network host).
public class CommMarshalObjectServerTests
{
    /// <summary>
    /// Only NotifyLoggerFatal is set below; it collects what the server logs on an engine failure.
    /// </summary>
    private sealed class Logger : IVisionEngineServerLogger
    {
        public NotifyLoggerHandler NotifyLoggerFatal { get; set; }
        public NotifyLoggerHandler NotifyLoggerNormal { get; set; }
        public NotifyLoggerHandler NotifyLoggerError { get; set; }
    }

    [Fact]
    public void ServerSessionsShareOneCommObjectAndLogEngineFailures()
    {
        var impl = new FakeCommMarshalImpl { Answer = r => FakeCommMarshalImpl.Ok("{\"ok\":true}") };
        var logged = new List<Exception>();
        // Static members: every server instance made below uses this one Comm object, host and
        // logger.
        CommMarshalObjectServer.Comm = new CommMarshalObject(impl);
        CommMarshalObjectServer.ServiceHost = new ServiceHost(typeof(CommMarshalObjectServer));
        CommMarshalObjectServer.LoggerWrapper = new Logger { NotifyLoggerFatal = (s, e) => logged.Add(e.Exception) };
        var first = new CommMarshalObjectServer();
        var second = new CommMarshalObjectServer();

        first.AddClientProcessId(1);
        second.AddClientProcessId(2);
        // Ids added through two separate server instances show up in one list.
        Assert.Equal(new[] { 1, 2 }, second.GetClientProcessIds());
        second.SetClientProcessId(3);
        Assert.Equal(new[] { 3 }, first.GetClientProcessIds());
        first.RemoveClientProcessId(3);
        Assert.Equal(0, first.GetClientProcessCount());

        first.SetInterprocessValue("p", "v");
        Assert.Equal("v", second.GetInterprocessValue("p"));
        // Through the server, Process returns the engine's result, 0 here, together with its
        // response.
        Assert.Equal(0, second.Process(FakeCommMarshalImpl.Request("interDomain://vision/0/VisionApiService/value"), out var response));
        Assert.Equal("{\"ok\":true}", response.Body.JSON);

        // An engine failure is logged and answered with the fallback value, never thrown.
        impl.Answer = r => throw new InvalidOperationException("engine down");
        // -1 with a null response, and the exception reaches the Fatal handler once.
        Assert.Equal(-1, first.Process(FakeCommMarshalImpl.Request("interDomain://vision/0/VisionApiService/value"), out var failed));
        Assert.Null(failed);
        Assert.Equal("engine down", Assert.Single(logged).Message);
        // A null parameter to Connect also gives -1 instead of throwing.
        Assert.Equal(-1, first.Connect(null));
        first.Dispose();
        second.Dispose();
    }
}
