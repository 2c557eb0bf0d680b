// Stand-in for the "lite_comm" transport object of the vendor's ControllerDotNet library (not served).
// One TCP socket per connection index to the VS Creator stand-in (stubs/VsCreator), carrying
// newline-delimited JSON: requests {"id","op",...} answered by {"id",...}, and pushed events
// {"event":<subscribed URI>,"body":<JSON text>}. Images are handed on through a named shared memory
// map where the platform has one (Windows), else in Body.Binary.
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using VisionApiDotNet;

namespace ControllerDotNet;

internal sealed class LiteComm : ICommMarshalImpl
{
    readonly ConcurrentDictionary<int, Session> _sessions = new();
    readonly ConcurrentDictionary<int, bool> _lostCallbacks = new();
    readonly int _maxConnections;

    public LiteComm(int maxConnections) => _maxConnections = maxConnections;

    public string[] ConnectedServers => _sessions.Values.Select(s => s.Node).ToArray();
    public int[] ConnectedResults => _sessions.Keys.ToArray();

    public event CommEventHandler EventRaised;
    public event ConnectionLostEventHandler SessionLostRaised;

    public int Connect(ConnectParam param) => ConnectAuth(param).Result;

    public ConnectResult ConnectAuth(ConnectParam param)
    {
        const int internalError = 8;
        if (_sessions.ContainsKey(param.ConnectionIndex))
            return new ConnectResult { Result = 1 };
        if (_sessions.Count >= _maxConnections)
            return new ConnectResult { Result = 7 };
        var timeout = TimeSpan.FromSeconds(param.KeepAliveTimeout > 0 ? param.KeepAliveTimeout : 5);
        Session session;
        try
        {
            var client = new TcpClient();
            if (!client.ConnectAsync(param.IPAddr, int.Parse(param.PortNo)).Wait(timeout))
            {
                client.Dispose();
                return new ConnectResult { Result = internalError };
            }
            session = new Session(this, param, client, timeout);
        }
        catch (Exception)
        {
            return new ConnectResult { Result = internalError };
        }
        var reply = session.Call(new JObject
        {
            ["op"] = "connect",
            ["index"] = param.ConnectionIndex,
            ["processNo"] = param.ProcessNo,
            ["loginAuth"] = param.LoginAuth,
            ["userId"] = param.UserId,
            ["password"] = param.Password,
        });
        int result = reply?["result"]?.Value<int>() ?? internalError;
        if (result != 0)
        {
            session.Close();
            return new ConnectResult { Result = result };
        }
        _sessions[param.ConnectionIndex] = session;
        session.StartReading();
        return new ConnectResult { Result = 0 };
    }

    public int Disconnect(ConnectParam param)
    {
        if (!_sessions.TryRemove(param.ConnectionIndex, out var session))
            return 1;
        session.Call(new JObject { ["op"] = "disconnect" });
        session.Close();
        return 0;
    }

    public int Process(CommRequestObject request, out CommResponseObject response)
    {
        response = null;
        var session = FindByAgent(request?.Header?.Agent) ?? FindByUri(request?.Header?.Uri);
        if (session == null)
            return 1;
        var reply = session.Call(new JObject
        {
            ["op"] = "process",
            ["method"] = request.Header.Method.ToString(),
            ["uri"] = request.Header.Uri,
            ["body"] = request.Body?.JSON ?? "",
            ["binary"] = request.Body?.Binary is { } bin ? Convert.ToBase64String(bin) : null,
        });
        if (reply == null)
            return 1;
        var body = new CommResponseBodyObject { JSON = reply["body"]?.Value<string>() ?? "" };
        if (reply["binary"]?.Value<string>() is { } b64)
        {
            body.Binary = Convert.FromBase64String(b64);
            ShareImage(body);
        }
        response = new CommResponseObject
        {
            Header = new CommResponseHeaderObject
            {
                Uri = request.Header.Uri,
                ContentType = request.Header.ContentType,
                Agent = request.Header.Agent,
                ResponseStatus = reply["status"]?.Value<long>() ?? 500,
            },
            Body = body,
        };
        return 0;
    }

    // Named maps live as long as this process; a later image replaces an earlier one.
    static readonly List<MemoryMappedFile> SharedImages = new();
    static int _imageCount;

    static void ShareImage(CommResponseBodyObject body)
    {
        try
        {
            string name = $"LiteCommImage_{Environment.ProcessId}_{Interlocked.Increment(ref _imageCount)}";
            var map = MemoryMappedFile.CreateNew(name, Math.Max(1, body.Binary.Length));
            using (var view = map.CreateViewStream())
                view.Write(body.Binary, 0, body.Binary.Length);
            lock (SharedImages)
            {
                SharedImages.ForEach(m => m.Dispose());
                SharedImages.Clear();
                SharedImages.Add(map);
            }
            body.SharedMemoryFileName = name;
            body.SharedMemorySize = body.Binary.Length;
        }
        catch (PlatformNotSupportedException)
        {
            // Named maps are Windows only: the bytes stay in Body.Binary.
        }
    }

    public int SubscribeToEvent(EventSubscribeCondObject targetEvent)
    {
        var session = FindByUri(targetEvent?.TargetURI);
        if (session == null)
            return 1;
        var reply = session.Call(new JObject { ["op"] = "subscribe", ["uri"] = targetEvent.TargetURI });
        return reply?["result"]?.Value<int>() ?? 1;
    }

    public int UnsubscribeToEvent(EventSubscribeCondObject targetEvent)
    {
        var session = FindByUri(targetEvent?.TargetURI);
        if (session == null)
            return 1;
        var reply = session.Call(new JObject { ["op"] = "unsubscribe", ["uri"] = targetEvent.TargetURI });
        return reply?["result"]?.Value<int>() ?? 1;
    }

    public void SetSessionLostCallback(int connectionIndex) => _lostCallbacks[connectionIndex] = true;

    Session FindByAgent(string agent)
    {
        int slash = agent?.LastIndexOf('/') ?? -1;
        return slash >= 0 && int.TryParse(agent.Substring(slash + 1), out int index)
            && _sessions.TryGetValue(index, out var session) ? session : null;
    }

    Session FindByUri(string uri)
    {
        if (uri == null)
            return null;
        int start = uri.IndexOf("://", StringComparison.Ordinal);
        string rest = start >= 0 ? uri.Substring(start + 3) : uri;
        string node = rest.Split('/')[0];
        return _sessions.Values.FirstOrDefault(s => s.Node == node);
    }

    void OnEvent(string uri, string body)
    {
        EventRaised?.Invoke(this, new CommEventArgs(new EventSubscribeCondObject { TargetURI = uri }, body));
    }

    void OnClosed(Session session)
    {
        int index = session.Param.ConnectionIndex;
        if (_sessions.TryGetValue(index, out var current) && current == session)
        {
            _sessions.TryRemove(index, out _);
            if (_lostCallbacks.ContainsKey(index))
                SessionLostRaised?.Invoke(this, new ConnectionLostEventArgs { ConnectionIndex = index });
        }
    }

    public void Dispose()
    {
        foreach (var index in _sessions.Keys.ToArray())
            if (_sessions.TryRemove(index, out var session))
                session.Close();
    }

    // Fieldbus I/O buffers and the vision-engine log do not exist on the lite_comm path.
    public byte[] GetOutputData(IoProtocolType protocolType, bool bClearBuffer = true, int bufferSize = 496) => new byte[bufferSize];
    public void InputDataTo(IoProtocolType protocolType, byte[] inputBuffer) { }
    public void AddIoDataListener(IoProtocolType protocolType) { }
    public void RemoveIoDataListener(IoProtocolType protocolType) { }
    public void ResetInputDataUpdated(IoProtocolType protocolType) { }
    public void ResetOutputDataUpdated(IoProtocolType protocolType) { }
    public bool IsUpdateInputData(IoProtocolType protocolType) => false;
    public bool IsUpdateOutputData(IoProtocolType protocolType) => false;
    public void SetVeControllerLogCallBack(VeControllerLogCallBackDelegate callback) { }
    public void UpdateVeControllerCallBackExecuteFlag(bool bOn) { }
    public void WaitEventVeControllerLog() { }
    public void GetVisionDebugInformation(out VisionDebugInformation information) => information = new VisionDebugInformation();
    public void GetFirmwareVersionInformation(out VisionDebugInformation information) => information = new VisionDebugInformation();

    sealed class Session
    {
        readonly LiteComm _owner;
        readonly TcpClient _client;
        readonly StreamReader _reader;
        readonly StreamWriter _writer;
        readonly TimeSpan _timeout;
        readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> _pending = new();
        readonly BlockingCollection<(string, string)> _events = new();
        long _nextId;
        int _closed;

        public Session(LiteComm owner, ConnectParam param, TcpClient client, TimeSpan timeout)
        {
            _owner = owner;
            Param = param;
            _client = client;
            _timeout = timeout;
            // Until the reader thread runs, the connect answer is awaited for the keep-alive time at most.
            client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
            var stream = client.GetStream();
            _reader = new StreamReader(stream, new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            bool loopback = System.Net.IPAddress.TryParse(param.IPAddr, out var ip) && System.Net.IPAddress.IsLoopback(ip);
            Node = $"{param.IPAddr}_{(loopback ? param.ProcessNo : param.PortNo)}";
        }

        public ConnectParam Param { get; }
        public string Node { get; }
        Thread _thread;

        public JObject Call(JObject message)
        {
            long id = Interlocked.Increment(ref _nextId);
            message["id"] = id;
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = tcs;
            try
            {
                lock (_writer)
                    _writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
                // Before the reader thread runs (connect), the answer is read here.
                if (_thread == null)
                    return JObject.Parse(_reader.ReadLine() ?? "null");
                return tcs.Task.Wait(_timeout) ? tcs.Task.Result : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        public void StartReading()
        {
            _client.ReceiveTimeout = 0;
            _thread = new Thread(Read) { IsBackground = true, Name = "LiteComm reader" };
            _thread.Start();
            new Thread(Dispatch) { IsBackground = true, Name = "LiteComm events" }.Start();
        }

        // Events are raised on their own thread, in order, so a handler may call Process.
        void Dispatch()
        {
            foreach (var (uri, body) in _events.GetConsumingEnumerable())
            {
                try
                {
                    _owner.OnEvent(uri, body);
                }
                catch (Exception)
                {
                }
            }
        }

        void Read()
        {
            try
            {
                string line;
                while ((line = _reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    if (message["event"] != null)
                        _events.Add((message["event"].Value<string>(), message["body"]?.Value<string>() ?? ""));
                    else if (_pending.TryGetValue(message["id"]?.Value<long>() ?? -1, out var tcs))
                        tcs.TrySetResult(message);
                }
            }
            catch (Exception)
            {
            }
            Close();
            _owner.OnClosed(this);
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1)
                return;
            foreach (var tcs in _pending.Values)
                tcs.TrySetResult(null);
            _events.CompleteAdding();
            _client.Dispose();
        }
    }
}
