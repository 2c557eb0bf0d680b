// Stand-in for VS Creator's controller port (TCP 8502), as spoken by the ControllerDotNet stand-in:
// newline-delimited JSON. Requests {"id","op":"connect|disconnect|process|subscribe|unsubscribe",...}
// get {"id",...}; events are pushed as {"event":<subscribed URI>,"body":<JSON text>}. A process
// request carries the URI "interNode://<node>/<domain>/<service>/<path>", the method and the JSON
// body; the answer carries the HTTP-like status, the JSON body and, for images, base64 binary.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VsCreator;

internal sealed class LiteCommDoor : IDisposable
{
    const int MaxSessions = 8;
    // 004's MnemonicStatus numbers.
    static int StatusCode(ValueStatus s) => s switch { ValueStatus.Ok => 0, ValueStatus.NotFound => 1, _ => 2 };

    readonly Simulator _sim;
    readonly TcpListener _listener;
    readonly List<Session> _sessions = new();

    public LiteCommDoor(Simulator sim, int port)
    {
        _sim = sim;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _sim.Published += OnPublished;
        new Thread(Accept) { IsBackground = true, Name = "LiteComm door" }.Start();
    }

    public int Port { get; }

    void Accept()
    {
        try
        {
            while (true)
            {
                var socket = _listener.AcceptTcpClient();
                var session = new Session(socket);
                new Thread(() => Serve(session)) { IsBackground = true, Name = "LiteComm session" }.Start();
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    void Serve(Session session)
    {
        try
        {
            string? line;
            while ((line = session.Reader.ReadLine()) != null)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                JsonObject reply;
                bool close = false;
                try
                {
                    reply = Handle(session, request, out close);
                }
                catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
                {
                    reply = new JsonObject { ["result"] = 1, ["status"] = 400, ["body"] = "" };
                }
                reply["id"] = request["id"]?.DeepClone();
                session.Send(reply);
                if (close)
                    break;
            }
        }
        catch (Exception) { } // a broken line or link ends the session, as a closed socket does
        lock (_sessions)
            _sessions.Remove(session);
        if (session.Client != null)
            _sim.Forget(session.Client);
        session.Socket.Dispose();
    }

    JsonObject Handle(Session session, JsonObject request, out bool close)
    {
        close = false;
        string op = request["op"]?.GetValue<string>() ?? "";
        if (op == "connect")
        {
            lock (_sessions)
            {
                if (session.Client != null)
                    return new JsonObject { ["result"] = 1 };
                if (_sessions.Count >= MaxSessions)
                    return new JsonObject { ["result"] = 6 };
                var remote = (IPEndPoint)session.Socket.Client.RemoteEndPoint!;
                session.Client = new Client(remote.Address.ToString(), request["userId"]?.GetValue<string>() ?? "");
                _sessions.Add(session);
            }
            return new JsonObject { ["result"] = 0 };
        }
        if (session.Client == null)
            return new JsonObject { ["result"] = 1, ["status"] = 401, ["body"] = "" };
        switch (op)
        {
            case "disconnect":
                close = true;
                return new JsonObject { ["result"] = 0 };
            case "subscribe":
                lock (session.Subscriptions)
                    session.Subscriptions.Add(request["uri"]!.GetValue<string>());
                return new JsonObject { ["result"] = 0 };
            case "unsubscribe":
                lock (session.Subscriptions)
                    return new JsonObject { ["result"] = session.Subscriptions.Remove(request["uri"]!.GetValue<string>()) ? 0 : 1 };
            case "process":
                string bodyText = request["body"]?.GetValue<string>() ?? "";
                var body = string.IsNullOrWhiteSpace(bodyText) ? new JsonObject() : JsonNode.Parse(EscapeControls(bodyText))!.AsObject();
                var (status, json, binary) = Process(session.Client, request["method"]?.GetValue<string>() ?? "GET", Target(request["uri"]?.GetValue<string>()), body);
                return new JsonObject
                {
                    ["status"] = status,
                    ["body"] = json?.ToJsonString() ?? "",
                    ["binary"] = binary == null ? null : Convert.ToBase64String(binary),
                };
            default:
                return new JsonObject { ["result"] = 1 };
        }
    }

    /// <summary>The SDK writes a command's CR raw inside a JSON string; it is escaped before parsing.</summary>
    static string EscapeControls(string json)
    {
        var sb = new StringBuilder(json.Length);
        bool inString = false, escaped = false;
        foreach (char c in json)
        {
            if (inString && c < ' ')
                sb.Append($"\\u{(int)c:x4}");
            else
                sb.Append(c);
            if (escaped) escaped = false;
            else if (c == '\\') escaped = inString;
            else if (c == '"') inString = !inString;
        }
        return sb.ToString();
    }

    /// <summary>"interNode://127.0.0.1_0/vision/0/VisionApiService/value" gives "vision/0/VisionApiService/value".</summary>
    static string Target(string? uri)
    {
        if (uri == null)
            return "";
        int start = uri.IndexOf("://", StringComparison.Ordinal);
        string rest = start >= 0 ? uri[(start + 3)..] : uri;
        int slash = rest.IndexOf('/');
        return slash >= 0 ? rest[(slash + 1)..] : "";
    }

    static JsonObject Result(string result) => new() { ["result"] = result };

    (int, JsonObject?, byte[]?) Process(Client client, string method, string target, JsonObject body)
    {
        string S(string name) => body[name]?.GetValue<string>() ?? "";
        long L(string name, long fallback) => body[name]?.GetValue<long>() ?? fallback;
        switch (method, target)
        {
            case ("GET", "vision/0/VisionServerService/operation_mode"):
                var (mode, privilege) = _sim.OperationMode(client);
                return (200, new JsonObject { ["mode"] = mode, ["privilege"] = privilege }, null);
            case ("POST", "vision/0/VisionApiService/action"):
                return (200, Result(_sim.Action(client, S("path"), body)), null);
            case ("GET", "vision/0/VisionApiService/value"):
            {
                var (status, value) = _sim.GetValue(S("path"), L("revisionNumber", -1));
                return (200, new JsonObject { ["status"] = StatusCode(status), ["value"] = Text(value) }, null);
            }
            case ("PATCH", "vision/0/VisionApiService/value"):
                return (200, Result(_sim.SetValue(client, S("path"), S("value"))), null);
            case ("GET", "vision/0/VisionApiService/values"):
            {
                long revision = L("revisionNumber", -1);
                var values = new JsonArray();
                foreach (var p in body["paths"]?.AsArray() ?? [])
                {
                    var (status, value) = _sim.GetValue(p?["path"]?.GetValue<string>() ?? "", revision);
                    values.Add(new JsonObject { ["status"] = StatusCode(status), ["value"] = Text(value) });
                }
                return (200, new JsonObject { ["values"] = values }, null);
            }
            case ("GET", "vision/0/VisionApiService/attribute"):
                return _sim.GetAttribute(S("path")) is { } attribute ? (200, attribute, null) : (404, null, null);
            case ("POST", "vision/0/VisionApiService/trigger"):
            {
                var targets = body["targets"]?.AsArray().Select(t => t?["target"]?.GetValue<string>()).ToList() ?? [];
                // One camera: the whole trigger or ID1.
                var results = new JsonArray();
                foreach (var t in targets.Count == 0 ? [null] : targets)
                    results.Add(new JsonObject { ["target"] = t, ["success"] = (t == null || t == "ID1") && _sim.Trigger() });
                return (200, new JsonObject { ["results"] = results }, null);
            }
            case ("GET", "vision/0/VisionApiService/image"):
            {
                var bytes = _sim.GetImage(S("path"), L("revisionNumber", -1));
                return bytes == null ? (404, null, null) : (200, new JsonObject(), bytes);
            }
            case ("GET", "vision/0/VisionApiService/simulation_image_list"):
                return (200, new JsonObject
                {
                    ["array"] = new JsonArray(_sim.SimulationImageList((int)L("taskId", 0), (int)L("threadId", 0), body["isSimulateLumiTrax"]?.GetValue<bool>() ?? false)
                        .Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()),
                }, null);
            case ("POST", "vision/0/VisionApiService/beginTransaction"):
                return (200, Result(_sim.BeginTransaction(client)), null);
            case ("POST", "vision/0/VisionApiService/commitTransaction"):
                return (200, Result(_sim.CommitTransaction(client)), null);
            case ("POST", "vision/0/VisionApiService/discardTransaction"):
                return (200, Result(_sim.DiscardTransaction(client)), null);
            case ("POST", "vision/0/VisionServerService/command/server"):
                return (200, Result(_sim.RunCommand(client, S("command"))), null);
            case ("POST", "vision/0/VisionServerService/retest/mode/enter"):
                return (200, Result(_sim.Retest(true)), null);
            case ("POST", "vision/0/VisionServerService/retest/mode/leave"):
                return (200, Result(_sim.Retest(false)), null);
            case ("POST", "vision/0/VisionServerService/load_image"):
                _sim.LoadImages(S("path"));
                return (200, Result("Success"), null);
            case ("POST", "vision/0/VisionServerService/step_execute"):
            {
                var (status, allDone) = _sim.StepExecute(body["isQueueTask"]?.GetValue<bool>() ?? false);
                return (status, status == 200 ? new JsonObject { ["allDone"] = allDone, ["status"] = allDone ? "Done" : "Running" } : null, null);
            }
            case ("DELETE", "vision/0/VisionServerService/step_execute"):
                _sim.StepAbort();
                return (200, Result("Success"), null);
            case ("POST", "vision/0/VisionServerService/lock_results"):
            {
                var targets = (body["targets"]?.AsArray() ?? []).Select(t =>
                    (t?["history_target"]?.GetValue<string>() ?? "", t?["history_prior"]?.GetValue<int>() ?? -1));
                var results = new JsonArray();
                foreach (var (locked, original, completed) in _sim.Lock(client, targets))
                    results.Add(new JsonObject { ["lockedRevision"] = locked, ["originalRevision"] = original, ["isCompleted"] = completed });
                return (200, new JsonObject { ["results"] = results }, null);
            }
            case ("POST", "vision/0/VisionServerService/unlock_results"):
                _sim.Unlock(client);
                return (200, new JsonObject(), null);
            case ("GET", "device/DeviceApiService/file/attribute"):
                return (200, _sim.FileAttribute(S("drive"), S("filePath")), null);
            case ("POST", "device/DeviceApiService/file/download"):
                return (_sim.Download(S("drive"), S("filePath"), S("clientPath")), new JsonObject(), null);
            case ("POST", "device/DeviceApiService/file/upload"):
                return (_sim.Upload(client, S("drive"), S("filePath"), S("clientPath")), new JsonObject(), null);
            case ("POST", "device/DeviceApiService/file/copy"):
                return (_sim.Copy(client, body["src"]?["drive"]?.GetValue<string>() ?? "", body["src"]?["filePath"]?.GetValue<string>() ?? "",
                    body["dest"]?["drive"]?.GetValue<string>() ?? "", body["dest"]?["filePath"]?.GetValue<string>() ?? ""), new JsonObject(), null);
            case ("DELETE", "device/DeviceApiService/file"):
                return (_sim.Delete(client, S("drive"), S("filePath"), false), new JsonObject(), null);
            case ("DELETE", "device/DeviceApiService/directory"):
                return (_sim.Delete(client, S("drive"), S("filePath"), true), new JsonObject(), null);
            case ("GET", "device/DeviceApiService/file/list"):
                return _sim.FileList(S("drive"), S("path"), body["searchOption"]?.GetValue<string>(), body["disableSorting"]?.GetValue<bool>() ?? false) is { } list
                    ? (200, list, null) : (404, null, null);
            default:
                return (404, null, null);
        }
    }

    /// <summary>Values travel as text on this door, numbers in invariant form and booleans as true/false.</summary>
    static string? Text(object? value) => value switch
    {
        null => null,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    void OnPublished(string key, string body)
    {
        Session[] sessions;
        lock (_sessions)
            sessions = _sessions.ToArray();
        foreach (var session in sessions)
        {
            string[] uris;
            lock (session.Subscriptions)
                uris = session.Subscriptions.Where(u => Target(u) == key).ToArray();
            foreach (var uri in uris)
                session.Send(new JsonObject { ["event"] = uri, ["body"] = body });
        }
    }

    public void Dispose()
    {
        _sim.Published -= OnPublished;
        _listener.Stop();
        lock (_sessions)
            foreach (var session in _sessions)
                session.Socket.Dispose();
    }

    sealed class Session
    {
        public Session(TcpClient socket)
        {
            Socket = socket;
            var stream = socket.GetStream();
            Reader = new StreamReader(stream, new UTF8Encoding(false));
            Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public TcpClient Socket { get; }
        public StreamReader Reader { get; }
        StreamWriter Writer { get; }
        public Client? Client { get; set; }
        public HashSet<string> Subscriptions { get; } = new(StringComparer.Ordinal);

        public void Send(JsonObject message)
        {
            try
            {
                lock (Writer)
                    Writer.WriteLine(message.ToJsonString());
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
