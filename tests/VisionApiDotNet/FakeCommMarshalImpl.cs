/*
 * Replaces the communication engine under CommMarshalObject in tests. Most calls append a line to
 * Calls, Process answers through the Answer delegate and returns ProcessResult, and Raise and
 * LoseSession fire the engine's events on demand. Tests set Answer and ProcessResult before the
 * code under test calls Process, then read Calls to check which operations ran and in what order.
 * Request and Ok build a JSON request and a status 200 JSON response.
 */
using System.Collections.Generic;
using VisionApiDotNet;

namespace Program.Tests.VisionApiDotNet;

// Test engine behind CommMarshalObject: records what reaches it and answers with what the test sets.
internal sealed class FakeCommMarshalImpl : ICommMarshalImpl
{
    public readonly List<string> Calls = new();
    /// <summary>
    /// When Answer is unset, Process hands back a null response.
    /// </summary>
    public Func<CommRequestObject, CommResponseObject>? Answer;
    public int ProcessResult;
    public VeControllerLogCallBackDelegate? VeLog;

    /// <summary>
    /// One vision server and one result index are reported as connected.
    /// </summary>
    public string[] ConnectedServers { get; } = { "vision/0" };
    public int[] ConnectedResults { get; } = { 0 };

    public event CommEventHandler? EventRaised;
    public event ConnectionLostEventHandler? SessionLostRaised;

    public void Raise(CommEventArgs e) => EventRaised?.Invoke(this, e);
    public void LoseSession(int index) => SessionLostRaised?.Invoke(this, new ConnectionLostEventArgs { ConnectionIndex = index });

    public int Process(CommRequestObject request, out CommResponseObject response)
    {
        Calls.Add("Process " + request.Header.Uri);
        response = Answer?.Invoke(request)!;
        return ProcessResult;
    }

    public int Connect(ConnectParam param) { Calls.Add("Connect " + param.IPAddr); return 0; }
    /// <summary>
    /// ConnectAuth records the user id and returns Result 7 whatever the input.
    /// </summary>
    public ConnectResult ConnectAuth(ConnectParam param) { Calls.Add("ConnectAuth " + param.UserId); return new ConnectResult { Result = 7 }; }
    public int Disconnect(ConnectParam param) { Calls.Add("Disconnect"); return 0; }
    public int SubscribeToEvent(EventSubscribeCondObject targetEvent) { Calls.Add("Subscribe " + targetEvent.TargetURI); return 0; }
    public int UnsubscribeToEvent(EventSubscribeCondObject targetEvent) { Calls.Add("Unsubscribe " + targetEvent.TargetURI); return 0; }
    /// <summary>
    /// Output data is a zero-filled array of the requested size, 496 bytes by default.
    /// </summary>
    public byte[] GetOutputData(IoProtocolType protocolType, bool bClearBuffer = true, int bufferSize = 496) => new byte[bufferSize];
    public void InputDataTo(IoProtocolType protocolType, byte[] inputBuffer) { }
    public void AddIoDataListener(IoProtocolType protocolType) { }
    public void RemoveIoDataListener(IoProtocolType protocolType) { }
    public void ResetInputDataUpdated(IoProtocolType protocolType) { }
    public void ResetOutputDataUpdated(IoProtocolType protocolType) { }
    public bool IsUpdateInputData(IoProtocolType protocolType) => false;
    public bool IsUpdateOutputData(IoProtocolType protocolType) => false;
    /// <summary>
    /// The callback is kept in VeLog, so a test can invoke it directly.
    /// </summary>
    public void SetVeControllerLogCallBack(VeControllerLogCallBackDelegate callback) => VeLog = callback;
    public void UpdateVeControllerCallBackExecuteFlag(bool bOn) { }
    public void WaitEventVeControllerLog() { }
    /// <summary>
    /// Debug information reports board version B1, while firmware information stays empty.
    /// </summary>
    public void GetVisionDebugInformation(out VisionDebugInformation information) => information = new VisionDebugInformation { BoardVersion = "B1" };
    public void GetFirmwareVersionInformation(out VisionDebugInformation information) => information = new VisionDebugInformation();
    public void SetSessionLostCallback(int connectionIndex) { Calls.Add("SessionLostCallback " + connectionIndex); }
    public void Dispose() { Calls.Add("Dispose"); }

    /// <summary>
    /// Request fills the header with the APITester client type, JSON content and a fixed local
    /// agent, and defaults to GET with an empty JSON object.
    /// </summary>
    public static CommRequestObject Request(string uri, CommMethod method = CommMethod.GET, string json = "{}") => new()
    {
        Header = new CommRequestHeaderObject { ClientType = ClientType.APITester, Method = method, Uri = uri, ContentType = ContentType.JSON, Agent = "domainLocal://lite_comm/0" },
        Body = new CommRequestBodyObject { JSON = json },
    };

    public static CommResponseObject Ok(string json) => new()
    {
        Header = new CommResponseHeaderObject { ContentType = ContentType.JSON, ResponseStatus = 200 },
        Body = new CommResponseBodyObject { JSON = json },
    };
}
