// Stand-in for VS Creator's web API (HTTP 80, /api/v1/g{group}/...), as 006's SimulatorClient calls
// it: login/logout with an access token, mnemonic values and attributes queries, operation mode,
// mnemonic action, result locks, result image, trigger and package members.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VsCreator;

internal sealed class HttpDoor : IDisposable
{
    const int GroupNo = 1;
    const int MaxOperands = 64;
    // 006 reads status 2 as "no such mnemonic" (end of the calculation answers).
    static int StatusCode(ValueStatus s) => s switch { ValueStatus.Ok => 0, ValueStatus.NotFound => 2, _ => 1 };

    readonly Simulator _sim;
    readonly HttpListener _listener = new();
    readonly Dictionary<string, Client> _tokens = new(StringComparer.Ordinal);

    public HttpDoor(Simulator sim, int port)
    {
        _sim = sim;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Port = port;
        new Thread(Accept) { IsBackground = true, Name = "HTTP door" }.Start();
    }

    public int Port { get; }

    void Accept()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, json, binary) = Handle(context.Request);
            response.StatusCode = status;
            byte[] bytes = binary ?? Encoding.UTF8.GetBytes(json?.ToJsonString() ?? "{}");
            response.ContentType = binary != null ? "application/octet-stream" : "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"VsCreator HTTP {context.Request.Url?.AbsolutePath}: {e.Message}");
            try { response.StatusCode = 400; } catch (Exception) { }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    (int, JsonObject?, byte[]?) Handle(HttpListenerRequest request)
    {
        var m = Regex.Match(request.Url!.AbsolutePath, @"^/api/v1/g(\d+)/(.+)$");
        if (!m.Success)
            return (404, null, null);
        int group = int.Parse(m.Groups[1].Value);
        string path = m.Groups[2].Value;
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            text = reader.ReadToEnd();
        var body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();

        if (request.HttpMethod == "POST" && group == 0 && path == "login")
        {
            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            lock (_tokens)
                _tokens[token] = new Client(request.RemoteEndPoint.Address.ToString(), body["userId"]?.GetValue<string>() ?? "");
            return (200, new JsonObject { ["groupNo"] = GroupNo, ["accessToken"] = token }, null);
        }
        Client? client;
        string? auth = request.Headers["Authorization"];
        lock (_tokens)
            client = auth != null && group == GroupNo ? _tokens.GetValueOrDefault(auth) : null;
        if (client == null)
            return (401, null, null);

        switch (request.HttpMethod, path)
        {
            case ("POST", "logout"):
                lock (_tokens)
                    _tokens.Remove(auth!);
                _sim.Forget(client);
                return (200, new JsonObject(), null);
            case ("POST", "vision/mnemonic/values/query"):
            {
                var paths = Paths(body);
                if (paths == null)
                    return (400, null, null);
                long revision = body["max"]?.GetValue<long>() ?? -1;
                var values = new JsonArray();
                foreach (var p in paths)
                {
                    var (status, value) = _sim.GetValue(p, revision);
                    values.Add(new JsonObject { ["status"] = StatusCode(status), ["value"] = Json(value) });
                }
                return (200, new JsonObject { ["values"] = values }, null);
            }
            case ("POST", "vision/mnemonic/attributes/query"):
            {
                var paths = Paths(body);
                if (paths == null)
                    return (400, null, null);
                var attributes = new JsonArray();
                foreach (var p in paths)
                    attributes.Add(_sim.GetAttribute(p) is { } a
                        ? new JsonObject { ["status"] = 0, ["attribute"] = a }
                        : new JsonObject { ["status"] = StatusCode(ValueStatus.NotFound) });
                return (200, new JsonObject { ["attributes"] = attributes }, null);
            }
            case ("GET", "vision/operation_mode"):
            {
                var (mode, privilege) = _sim.OperationMode(client);
                return (200, new JsonObject { ["mode"] = mode, ["privilege"] = privilege }, null);
            }
            case ("POST", "vision/mnemonic/action"):
            {
                string result = _sim.Action(client, body["scm"]?.GetValue<string>() ?? "", body);
                return (result == "DataPrivilegeError" ? 403 : result == "NotFound" ? 404 : 200, new JsonObject { ["result"] = result }, null);
            }
            case ("POST", "vision/lock_results"):
            {
                var targets = (body["array"]?.AsArray() ?? []).Select(t => (t?["path"]?.GetValue<string>() ?? "", -1));
                var results = new JsonArray();
                foreach (var (locked, original, completed) in _sim.Lock(client, targets))
                    results.Add(new JsonObject { ["lockedRevision"] = locked, ["isCompleted"] = completed, ["originalRevision"] = original });
                return (200, new JsonObject { ["results"] = results }, null);
            }
            case ("POST", "vision/unlock_results"):
                _sim.Unlock(client);
                return (200, new JsonObject(), null);
            case ("POST", "vision/mnemonic/image/query"):
            {
                var bytes = _sim.GetImage(body["path"]?.GetValue<string>() ?? "", body["revision"]?.GetValue<long>() ?? -1);
                return bytes == null ? (404, null, null) : (200, null, bytes);
            }
            case ("POST", "vision/trigger"):
                return (200, new JsonObject { ["results"] = new JsonArray(new JsonObject { ["success"] = _sim.Trigger() }) }, null);
            case ("GET", "vision/package_members"):
                return (200, new JsonObject
                {
                    ["array"] = new JsonArray(_sim.Tools.Select(t => (JsonNode)new JsonObject { ["package"] = t.Package, ["type"] = t.Type }).ToArray()),
                }, null);
            default:
                return (404, null, null);
        }
    }

    static JsonNode? Json(object? value) => value switch
    {
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        double d => JsonValue.Create(d),
        string s => JsonValue.Create(s),
        _ => null,
    };

    /// <summary>The paths of a query; null above the simulator's 64 operands.</summary>
    static List<string>? Paths(JsonObject body)
    {
        var array = body["array"]?.AsArray() ?? [];
        return array.Count > MaxOperands ? null : array.Select(a => a?["path"]?.GetValue<string>() ?? "").ToList();
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch (ObjectDisposedException) { }
        _listener.Close();
    }
}
