// Stand-in for VS Creator, the vendor's vision simulator program (a host program that cannot be had
// here). This is its one shared state: operation mode, program number and name, tools with their
// types, names, inputs and outputs, counter and revisions, results, the images of a folder, a
// worksheet with transactions, retest mode and the files of its drives. HttpDoor (006) and
// LiteCommDoor (ControllerDotNet) answer from it; each result's outputs are computed from the bytes
// of the image it inspected.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VsCreator;

public enum ValueStatus { Ok, NotFound, NoResult }

/// <summary>One client of either door; it owns locks and transactions and signs edit events.</summary>
public sealed class Client(string host, string user)
{
    public string Host { get; } = host;
    public string User { get; } = user;
}

public sealed class Simulator
{
    const int KeptResults = 32;
    public const string ImageMnemonic = "Tool[0000][0000].Output.Camera[0].Normal.Image";
    static readonly string[] ImageExtensions = [".png", ".bmp", ".jpg", ".jpeg", ".gif", ".tif", ".tiff"];
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    sealed class Input(string type, string value, double min = 0, double max = 0)
    {
        public string Type = type;
        public string Value = value;
        public double Min = min, Max = max;
    }

    sealed record Result(long Revision, long Count, string ImagePath, Dictionary<string, object> Values);

    readonly object _gate = new();
    readonly string[] _images;
    readonly byte[] _reference;
    readonly string _drives;
    readonly (string Package, string Type)[] _tools =
        [("Tool[0000][0000]", "Imaging"), ("Tool[0001]", "Level"), ("Tool[0002]", "PatternMatch"), ("Tool[0003]", "CalcProgram")];
    readonly Dictionary<string, Input> _inputs = new(StringComparer.Ordinal);
    readonly SortedDictionary<string, string> _cells = new(StringComparer.Ordinal);
    readonly List<Result> _results = new();
    readonly Dictionary<Client, HashSet<long>> _locks = new();
    int _nextImage;
    long _count, _revision;
    string _mode = "SetupMode";
    Client? _transactionOwner;
    Dictionary<string, string>? _backupInputs, _backupCells;
    readonly List<JsonObject> _transactionOps = new();
    bool _retest;
    string[]? _retestImages;
    int _retestNext;

    public Simulator(string imageFolder, string drivesFolder)
    {
        _images = Directory.Exists(imageFolder)
            ? Directory.GetFiles(imageFolder).Where(IsImage).Order(StringComparer.Ordinal).ToArray() : [];
        // The first image is the model that PatternMatch compares every image with.
        _reference = _images.Length > 0 ? Pixels(File.ReadAllBytes(_images[0])) : [];
        _drives = drivesFolder;
        foreach (var d in "CDG")
            Directory.CreateDirectory(Path.Combine(_drives, d.ToString()));
        string[][] names = [["Capture", "Capture"], ["Niveau", "Level"], ["Correspondance", "Match"], ["Calcul", "Calculation"]];
        for (int i = 0; i < _tools.Length; i++)
        {
            _inputs[_tools[i].Package + ".Input.General.Name.fr"] = new("stringType", names[i][0]);
            _inputs[_tools[i].Package + ".Input.General.Name.en"] = new("stringType", names[i][1]);
        }
        _inputs["Tool[0001].Input.Threshold"] = new("decimalType", "100", 0, 255);
        _inputs["Tool[0002].Input.Threshold"] = new("decimalType", "80", 0, 100);
        for (int i = 0; i < 4; i++)
        {
            _inputs[$"Tool[0003].Input.Calculation.Answer[{i}].Enable"] = new("Boolean", i == 0 ? "true" : "false");
            _inputs[$"Tool[0003].Input.Calculation.Answer[{i}].Elements"] = new("intType", i == 0 ? "2" : "0", 0, 8);
        }
    }

    public int ProgramNumber { get; } = 0;
    public string ProgramName { get; } = "Demo";
    public string ModelName { get; init; } = "VS_SIMULATOR";
    public string UserDefinedName { get; init; } = "VsCreator";
    public string MacAddress { get; init; } = "02:00:7F:00:00:01";
    public IReadOnlyList<(string Package, string Type)> Tools => _tools;

    /// <summary>Raised outside the lock with the event's "domain/service/path" and its JSON body.</summary>
    public event Action<string, string>? Published;

    static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    void Publish(List<(string, string)> events)
    {
        foreach (var (key, body) in events)
            Published?.Invoke(key, body);
    }

    // ---- operation mode ----

    public (string Mode, string Privilege) OperationMode(Client client)
    {
        lock (_gate)
            return (_mode, _transactionOwner == null ? "Free" : _transactionOwner == client ? "Owned" : "Busy");
    }

    string SetMode(Client client, string mode, List<(string, string)> events)
    {
        if (_transactionOwner != null && _transactionOwner != client)
            return "DataPrivilegeError";
        if (_mode != mode)
        {
            _mode = mode;
            events.Add(("vision/0/VisionServerService/operation_mode_changed", new JsonObject { ["mode"] = mode }.ToJsonString()));
        }
        return "Success";
    }

    // ---- inspection ----

    /// <summary>Inspects the next image of the folder, in Run mode only.</summary>
    public bool Trigger()
    {
        var events = new List<(string, string)>();
        bool accepted;
        lock (_gate)
        {
            accepted = _mode == "RunMode" && _images.Length > 0;
            if (accepted)
                Inspect(_images[_nextImage++ % _images.Length], events);
        }
        Publish(events);
        return accepted;
    }

    void Inspect(string imagePath, List<(string, string)> events)
    {
        var values = Evaluate(Pixels(File.ReadAllBytes(imagePath)));
        _count++;
        _revision++;
        values["SystemProperty.Output.TotalCount"] = _count;
        _results.Add(new Result(_revision, _count, imagePath, values));
        var locked = _locks.Values.SelectMany(l => l).ToHashSet();
        for (int i = 0; _results.Count > KeptResults && i < _results.Count;)
        {
            if (locked.Contains(_results[i].Revision)) i++;
            else _results.RemoveAt(i);
        }
        events.Add(("vision/0/inspection/transaction_finished", new JsonObject { ["revision"] = _revision, ["count"] = _count }.ToJsonString()));
    }

    /// <summary>The pixel bytes of a BMP; the whole file for formats this stand-in does not decode.</summary>
    static byte[] Pixels(byte[] file) =>
        file.Length > 54 && file[0] == (byte)'B' && file[1] == (byte)'M' && BitConverter.ToInt32(file, 10) is var offset && offset < file.Length
            ? file[offset..] : file;

    double Number(string path) => double.Parse(_inputs[path].Value, Inv);

    /// <summary>Every output of the program for one image: mean grey level, likeness to the model (first) image in percent, and their verdicts.</summary>
    Dictionary<string, object> Evaluate(byte[] image)
    {
        double level = image.Length == 0 ? 0 : Math.Round(image.Average(b => (double)b), 3);
        int n = Math.Min(image.Length, _reference.Length);
        double diff = 0;
        for (int i = 0; i < n; i++)
            diff += Math.Abs(image[i] - _reference[i]);
        diff += 255.0 * (Math.Max(image.Length, _reference.Length) - n);
        int longest = Math.Max(image.Length, _reference.Length);
        double match = longest == 0 ? 0 : Math.Round(100 * (1 - diff / (255.0 * longest)), 3);
        bool captured = image.Length > 0;
        bool levelPass = captured && level >= Number("Tool[0001].Input.Threshold");
        bool matchPass = captured && match >= Number("Tool[0002].Input.Threshold");
        var v = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["SystemProperty.Output.ProgramNumber"] = ProgramNumber,
            ["SystemProperty.Output.ProgramName"] = ProgramName,
            ["SystemProperty.Output.TotalCount"] = _count,
            ["SystemProperty.Output.TotalPass"] = captured && levelPass && matchPass,
            ["Tool[0000][0000].Output.General.Pass"] = captured,
            ["Tool[0000][0000].Output.General.Fail"] = !captured,
            ["Tool[0001].Output.Level"] = level,
            ["Tool[0001].Output.General.Pass"] = levelPass,
            ["Tool[0001].Output.General.Fail"] = !levelPass,
            ["Tool[0002].Output.Match"] = match,
            ["Tool[0002].Output.General.Pass"] = matchPass,
            ["Tool[0002].Output.General.Fail"] = !matchPass,
            ["Tool[0003].Output.Condition1.Pass"] = levelPass && matchPass,
            ["Tool[0003].Output.Condition1.Fail"] = !(levelPass && matchPass),
            ["Tool[0003].Output.General.Pass"] = levelPass && matchPass,
            ["Tool[0003].Output.General.Fail"] = !(levelPass && matchPass),
        };
        double[] operands = [level, match];
        for (int i = 0; _inputs.ContainsKey($"Tool[0003].Input.Calculation.Answer[{i}].Enable"); i++)
        {
            if (!bool.Parse(_inputs[$"Tool[0003].Input.Calculation.Answer[{i}].Enable"].Value))
                continue;
            int elements = int.Parse(_inputs[$"Tool[0003].Input.Calculation.Answer[{i}].Elements"].Value, Inv);
            v[$"Tool[0003].Output.Answer[{i}].Type"] = "Numeric";
            v[$"Tool[0003].Output.Answer[{i}].Elements"] = elements;
            for (int k = 0; k < elements; k++)
                v[$"Tool[0003].Output.Answer[{i}].Index[{k}]"] = operands[k % operands.Length];
        }
        return v;
    }

    Result? Find(long revision) =>
        revision < 0 ? _results.LastOrDefault() : _results.FirstOrDefault(r => r.Revision == revision);

    // ---- mnemonics ----

    static object Typed(Input input) => input.Type switch
    {
        "Boolean" => bool.Parse(input.Value),
        "intType" => int.Parse(input.Value, Inv),
        "decimalType" => double.Parse(input.Value, Inv),
        _ => input.Value,
    };

    /// <summary>A mnemonic's value: inputs and the worksheet now, outputs at a revision (-1 = latest result).</summary>
    public (ValueStatus Status, object? Value) GetValue(string path, long revision)
    {
        lock (_gate)
        {
            if (_inputs.TryGetValue(path, out var input))
                return (ValueStatus.Ok, Typed(input));
            if (path == "Worksheet.Input.Worksheet.NumberOfCells")
                return (ValueStatus.Ok, _cells.Count);
            var m = Regex.Match(path, @"^Worksheet\.Input\.Worksheet\.Address\[(\d+)\]$");
            if (m.Success)
            {
                int i = int.Parse(m.Groups[1].Value, Inv);
                return i < _cells.Count ? (ValueStatus.Ok, _cells.Keys.ElementAt(i)) : (ValueStatus.NotFound, null);
            }
            m = Regex.Match(path, @"^(\w+)\.Input\.Formula$");
            if (m.Success)
                return _cells.TryGetValue(m.Groups[1].Value, out var formula) ? (ValueStatus.Ok, formula) : (ValueStatus.NotFound, null);
            var result = Find(revision);
            // The program and the counter are known before any inspection.
            if (result == null && revision < 0)
            {
                switch (path)
                {
                    case "SystemProperty.Output.ProgramNumber": return (ValueStatus.Ok, ProgramNumber);
                    case "SystemProperty.Output.ProgramName": return (ValueStatus.Ok, ProgramName);
                    case "SystemProperty.Output.TotalCount": return (ValueStatus.Ok, _count);
                }
            }
            if (!Evaluate([]).ContainsKey(path))
                return (ValueStatus.NotFound, null);
            if (result == null)
                return (ValueStatus.NoResult, null);
            return result.Values.TryGetValue(path, out var value) ? (ValueStatus.Ok, value) : (ValueStatus.NotFound, null);
        }
    }

    /// <summary>Type, permission and bounds of a mnemonic, in the device's attribute form.</summary>
    public JsonObject? GetAttribute(string path)
    {
        lock (_gate)
        {
            if (_inputs.TryGetValue(path, out var input))
                return Attribute(input.Type, "readwrite", input.Min, input.Max);
            if (path == ImageMnemonic)
            {
                var (w, h) = ImageSize(_results.LastOrDefault()?.ImagePath ?? _images.FirstOrDefault());
                return new JsonObject
                {
                    ["type"] = "imageType", ["permission"] = "readonly", ["referenceable"] = "true",
                    ["body"] = new JsonObject { ["imageType"] = new JsonObject { ["desc"] = new JsonObject { ["width"] = w, ["height"] = h } } },
                };
            }
            if (path == "Worksheet.Input.Worksheet.NumberOfCells")
                return Attribute("intType", "readonly", 0, int.MaxValue);
            if (Regex.IsMatch(path, @"^Worksheet\.Input\.Worksheet\.Address\[\d+\]$"))
                return Attribute("stringType", "readonly", 0, 0);
            var m = Regex.Match(path, @"^(\w+)\.Input\.Formula$");
            if (m.Success && _cells.ContainsKey(m.Groups[1].Value))
                return Attribute("stringType", "readwrite", 0, 0);
            if (!Evaluate([]).TryGetValue(path, out var sample))
                return null;
            return sample switch
            {
                bool => Attribute("Boolean", "readonly", 0, 0),
                int => Attribute("intType", "readonly", int.MinValue, int.MaxValue),
                long => Attribute("longlongType", "readonly", 0, long.MaxValue),
                double => Attribute("decimalType", "readonly", double.MinValue, double.MaxValue),
                _ when path.EndsWith(".Type", StringComparison.Ordinal) => Attribute("Enum", "readonly", 0, 0),
                _ => Attribute("stringType", "readonly", 0, 0),
            };
        }
    }

    static JsonObject Attribute(string type, string permission, double min, double max)
    {
        JsonObject body = type switch
        {
            "Boolean" => new JsonObject { ["enumType"] = new JsonObject { ["type"] = "Boolean", ["selectable"] = Choices("false", "true") } },
            "Enum" => new JsonObject { ["enumType"] = new JsonObject { ["type"] = "Enum", ["selectable"] = Choices("Numeric") } },
            "intType" => new JsonObject { ["intType"] = new JsonObject { ["minValue"] = (int)min, ["maxValue"] = (int)max } },
            "longlongType" => new JsonObject { ["longlongType"] = new JsonObject { ["minValue"] = (long)min, ["maxValue"] = (long)max } },
            "decimalType" => new JsonObject { ["decimalType"] = new JsonObject { ["minValue"] = min, ["maxValue"] = max } },
            _ => new JsonObject { ["stringType"] = new JsonObject { ["maxLength"] = 255 } },
        };
        string wire = type is "Boolean" or "Enum" ? "enumType" : type;
        return new JsonObject { ["type"] = wire, ["permission"] = permission, ["referenceable"] = "true", ["body"] = body };
    }

    static JsonArray Choices(params string[] symbols) =>
        new(symbols.Select((s, i) => (JsonNode)new JsonObject { ["symbolString"] = s, ["ordinal"] = i }).ToArray());

    /// <summary>Width and height read from a PNG or BMP header; 0 for other formats.</summary>
    static (int, int) ImageSize(string? path)
    {
        if (path == null || !File.Exists(path))
            return (0, 0);
        var head = new byte[26];
        using (var s = File.OpenRead(path))
            s.ReadExactly(head, 0, (int)Math.Min(head.Length, s.Length));
        if (head[0] == 0x89 && head[1] == (byte)'P')
            return ((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19], (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23]);
        if (head[0] == (byte)'B' && head[1] == (byte)'M')
            return (BitConverter.ToInt32(head, 18), Math.Abs(BitConverter.ToInt32(head, 22)));
        return (0, 0);
    }

    /// <summary>The bytes of the image a result inspected (-1 = latest).</summary>
    public byte[]? GetImage(string path, long revision)
    {
        lock (_gate)
            return path == ImageMnemonic && Find(revision) is { } r ? File.ReadAllBytes(r.ImagePath) : null;
    }

    public IReadOnlyList<string> SimulationImageList(int taskId, int threadId, bool lumiTrax) =>
        taskId == 0 && threadId == 0 && !lumiTrax ? [ImageMnemonic] : [];

    // ---- edits (EditStatus names) ----

    public string SetValue(Client client, string path, string text)
    {
        var events = new List<(string, string)>();
        string result;
        lock (_gate)
            result = SetValueCore(client, path, text, events);
        Publish(events);
        return result;
    }

    string SetValueCore(Client client, string path, string text, List<(string, string)> events)
    {
        if (_transactionOwner != null && _transactionOwner != client)
            return "DataPrivilegeError";
        var m = Regex.Match(path, @"^(\w+)\.Input\.Formula$");
        if (m.Success && _cells.ContainsKey(m.Groups[1].Value))
        {
            if (_cells[m.Groups[1].Value] == text)
                return "EqualValue";
            _cells[m.Groups[1].Value] = text;
            return Edited(client, new JsonObject { ["type"] = "SetValue", ["target"] = path, ["value"] = text }, events);
        }
        if (!_inputs.TryGetValue(path, out var input))
            return GetAttributeUnlocked(path) ? "NotPermit" : "NotFound";
        string value = text;
        string clipped = "Success";
        switch (input.Type)
        {
            case "Boolean":
                if (!bool.TryParse(text, out var b)) return "OperationFailed";
                value = b ? "true" : "false";
                break;
            case "intType":
            case "decimalType":
                if (!double.TryParse(text, NumberStyles.Float, Inv, out var d) || input.Type == "intType" && d != Math.Floor(d))
                    return "OperationFailed";
                if (d < input.Min || d > input.Max)
                {
                    d = Math.Clamp(d, input.Min, input.Max);
                    clipped = "Clipped";
                }
                value = d.ToString(Inv);
                break;
        }
        if (input.Value == value)
            return "EqualValue";
        input.Value = value;
        var status = Edited(client, new JsonObject { ["type"] = "SetValue", ["target"] = path, ["value"] = value }, events);
        return status == "Success" ? clipped : status;
    }

    bool GetAttributeUnlocked(string path) => Evaluate([]).ContainsKey(path) || path == ImageMnemonic
        || path == "Worksheet.Input.Worksheet.NumberOfCells" || Regex.IsMatch(path, @"^Worksheet\.Input\.Worksheet\.Address\[\d+\]$");

    /// <summary>An edit is announced at once, or with its transaction's commit.</summary>
    string Edited(Client client, JsonObject operation, List<(string, string)> events)
    {
        if (_transactionOwner == client)
        {
            _transactionOps.Add(operation);
            return "TransactionReserved";
        }
        events.Add(EditEvent("vision/0/VisionServerService/event/edit/monitoring", client, "EM", $"{ProgramNumber:000}.prog", [operation]));
        return "Success";
    }

    static (string, string) EditEvent(string key, Client client, string drive, string name, JsonObject[] operations) =>
        (key, new JsonObject
        {
            ["time"] = DateTime.Now.ToString("o", Inv),
            ["host"] = client.Host,
            ["user"] = client.User,
            ["setting"] = new JsonObject { ["drive"] = drive, ["name"] = name },
            ["operations"] = new JsonArray(operations.Select(o => (JsonNode)o.DeepClone()).ToArray()),
        }.ToJsonString());

    /// <summary>Actions: operation mode changes and worksheet cell insert/remove.</summary>
    public string Action(Client client, string path, JsonNode? body)
    {
        var events = new List<(string, string)>();
        string result;
        lock (_gate)
        {
            string? address = body?["address"]?.GetValue<string>();
            switch (path)
            {
                case "Misc.Input.OperationMode.Run":
                    result = SetMode(client, "RunMode", events);
                    break;
                case "Misc.Input.OperationMode.Setup":
                    result = SetMode(client, "SetupMode", events);
                    break;
                case "Worksheet.Input.Worksheet.Insert":
                    if (_transactionOwner != null && _transactionOwner != client)
                        result = "DataPrivilegeError";
                    else if (address == null || !Regex.IsMatch(address, @"^[A-Z]{1,3}\d{1,4}$") || _cells.ContainsKey(address))
                        result = "OperationFailed";
                    else
                    {
                        _cells[address] = body?["formula"]?.GetValue<string>() ?? "";
                        result = Edited(client, new JsonObject { ["type"] = "Insert", ["target"] = address, ["formula"] = _cells[address] }, events);
                    }
                    break;
                case "Worksheet.Input.Worksheet.Remove":
                    if (_transactionOwner != null && _transactionOwner != client)
                        result = "DataPrivilegeError";
                    else if (address == null || !_cells.Remove(address))
                        result = "NotFound";
                    else
                        result = Edited(client, new JsonObject { ["type"] = "Remove", ["target"] = address }, events);
                    break;
                default:
                    result = "NotFound";
                    break;
            }
        }
        Publish(events);
        return result;
    }

    public string BeginTransaction(Client client)
    {
        lock (_gate)
        {
            if (_transactionOwner != null)
                return "DataPrivilegeError";
            _transactionOwner = client;
            _backupInputs = _inputs.ToDictionary(p => p.Key, p => p.Value.Value);
            _backupCells = new Dictionary<string, string>(_cells);
            _transactionOps.Clear();
            return "Success";
        }
    }

    public string CommitTransaction(Client client)
    {
        var events = new List<(string, string)>();
        lock (_gate)
        {
            if (_transactionOwner != client)
                return "OperationFailed";
            if (_transactionOps.Count > 0)
                events.Add(EditEvent("vision/0/VisionServerService/event/edit/monitoring", client, "EM", $"{ProgramNumber:000}.prog", _transactionOps.ToArray()));
            EndTransaction();
        }
        Publish(events);
        return "Success";
    }

    /// <summary>Also called when a client goes away.</summary>
    public string DiscardTransaction(Client client)
    {
        lock (_gate)
        {
            if (_transactionOwner != client)
                return "OperationFailed";
            foreach (var (path, value) in _backupInputs!)
                _inputs[path].Value = value;
            _cells.Clear();
            foreach (var (address, formula) in _backupCells!)
                _cells[address] = formula;
            EndTransaction();
            return "Success";
        }
    }

    void EndTransaction()
    {
        _transactionOwner = null;
        _backupInputs = _backupCells = null;
        _transactionOps.Clear();
    }

    public void Forget(Client client)
    {
        DiscardTransaction(client);
        Unlock(client);
    }

    // ---- result locks ----

    /// <summary>Locks the latest result (target "") or the prior-th one before it (history); -1 when there is none.</summary>
    public List<(long Locked, long Original, bool Completed)> Lock(Client client, IEnumerable<(string Target, int Prior)> targets)
    {
        lock (_gate)
        {
            var list = new List<(long, long, bool)>();
            foreach (var (target, prior) in targets)
            {
                int index = string.IsNullOrEmpty(target) ? _results.Count - 1
                    : target == "Task[0000].Input.History[0]" && prior >= 0 ? _results.Count - 1 - prior : -1;
                if (index < 0)
                {
                    list.Add((-1, -1, false));
                    continue;
                }
                var r = _results[index];
                if (!_locks.TryGetValue(client, out var set))
                    _locks[client] = set = new HashSet<long>();
                set.Add(r.Revision);
                list.Add((r.Revision, r.Revision, true));
            }
            return list;
        }
    }

    public void Unlock(Client client)
    {
        lock (_gate)
            _locks.Remove(client);
    }

    // ---- commands and retest ----

    /// <summary>Server commands: T1 trigger, PR program number, RM mode (1 = Run), R0/S0 enter Run/Setup, RS reset.</summary>
    public string RunCommand(Client client, string command)
    {
        var fields = command.TrimEnd('\r', '\n').Split(',');
        string name = fields[0];
        switch (name)
        {
            case "T1":
                return Trigger() ? "OK,T1" : $"ER,{name},03";
            case "PR":
                return $"OK,PR,{ProgramNumber}";
            case "RM":
                return $"OK,RM,{(OperationMode(client).Mode == "RunMode" ? 1 : 0)}";
            case "R0":
            case "S0":
                return Action(client, name == "R0" ? "Misc.Input.OperationMode.Run" : "Misc.Input.OperationMode.Setup", null) == "Success"
                    ? $"OK,{name}" : $"ER,{name},03";
            case "RS":
                lock (_gate)
                {
                    _count = 0;
                    _results.RemoveAll(r => !_locks.Values.Any(l => l.Contains(r.Revision)));
                }
                Publish([("vision/0/VisionServerService/reset", "{}")]);
                return "OK,RS";
            default:
                return $"ER,{name},02";
        }
    }

    public string Retest(bool enter)
    {
        lock (_gate)
        {
            _retest = enter;
            _retestImages = null;
            _retestNext = 0;
            return "Success";
        }
    }

    /// <summary>Loads the images of a drive folder or a drive image file for retest; an unknown path leaves none.</summary>
    public void LoadImages(string fullPath)
    {
        lock (_gate)
        {
            string? local = fullPath.Length >= 2 && fullPath[1] == ':' ? DrivePath(fullPath[..1], fullPath[2..]) : null;
            _retestImages = local == null ? null
                : Directory.Exists(local) ? Directory.GetFiles(local).Where(IsImage).Order(StringComparer.Ordinal).ToArray()
                : File.Exists(local) && IsImage(local) ? [local] : null;
            _retestNext = 0;
        }
    }

    /// <summary>Inspects the next loaded image (all of them when queued): 503 outside retest mode, 400 with no images.</summary>
    public (int Status, bool AllDone) StepExecute(bool all)
    {
        var events = new List<(string, string)>();
        (int, bool) answer;
        lock (_gate)
        {
            if (!_retest)
                answer = (503, false);
            else if (_retestImages is not { Length: > 0 })
                answer = (400, false);
            else
            {
                do Inspect(_retestImages[_retestNext++ % _retestImages.Length], events);
                while (all && _retestNext < _retestImages.Length);
                answer = (200, _retestNext >= _retestImages.Length);
            }
        }
        Publish(events);
        return answer;
    }

    public void StepAbort()
    {
        lock (_gate)
            _retestNext = 0;
    }

    // ---- drives ----

    /// <summary>The local path of a drive path (C, D or G), or null when it is outside the drive.</summary>
    public string? DrivePath(string drive, string relative)
    {
        if (drive is not ("C" or "D" or "G"))
            return null;
        string root = Path.GetFullPath(Path.Combine(_drives, drive));
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', '/').TrimStart('/')));
        return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    static string DriveCode(string drive) => drive switch { "D" => "SD", "G" => "DS", _ => "EM" };

    public JsonObject FileAttribute(string drive, string relative)
    {
        string? local = DrivePath(drive, relative);
        bool isFile = local != null && File.Exists(local), isDir = local != null && Directory.Exists(local);
        var info = isFile ? new FileInfo(local!) : isDir ? (FileSystemInfo)new DirectoryInfo(local!) : null;
        return new JsonObject
        {
            ["exists"] = info != null,
            ["fileType"] = isDir ? "Directory" : "File",
            ["fileSize"] = isFile ? ((FileInfo)info!).Length : 0,
            ["modifiedTime"] = info == null ? 0 : BitConverter.DoubleToInt64Bits(info.LastWriteTime.ToOADate()),
        };
    }

    /// <summary>File operations answer an HTTP code: 200, 404 when the source is missing, 400 for a bad path.</summary>
    public int Download(string drive, string relative, string clientPath)
    {
        string? local = DrivePath(drive, relative);
        if (local == null) return 400;
        if (!File.Exists(local)) return 404;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(clientPath))!);
        File.Copy(local, clientPath, true);
        return 200;
    }

    public int Upload(Client client, string drive, string relative, string clientPath)
    {
        string? local = DrivePath(drive, relative);
        if (local == null) return 400;
        if (!File.Exists(clientPath)) return 404;
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.Copy(clientPath, local, true);
        FileEdited(client, drive, relative, "Upload");
        return 200;
    }

    public int Copy(Client client, string srcDrive, string srcPath, string dstDrive, string dstPath)
    {
        string? src = DrivePath(srcDrive, srcPath), dst = DrivePath(dstDrive, dstPath);
        if (src == null || dst == null) return 400;
        if (!File.Exists(src)) return 404;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst, true);
        FileEdited(client, dstDrive, dstPath, "Copy");
        return 200;
    }

    public int Delete(Client client, string drive, string relative, bool directory)
    {
        string? local = DrivePath(drive, relative);
        if (local == null || directory && local == DrivePath(drive, "")) return 400;
        if (directory ? !Directory.Exists(local) : !File.Exists(local)) return 404;
        if (directory) Directory.Delete(local, true);
        else File.Delete(local);
        FileEdited(client, drive, relative, directory ? "DeleteDirectory" : "DeleteFile");
        return 200;
    }

    void FileEdited(Client client, string drive, string relative, string type) =>
        Publish([EditEvent("system/SystemServerService/event/edit/monitoring", client, DriveCode(drive), relative,
            [new JsonObject { ["type"] = type, ["target"] = $"{drive}:/{relative}" }])]);

    /// <summary>The entries of a drive folder (searchOption File, Directory or All), paths relative to the drive.</summary>
    public JsonObject? FileList(string drive, string relative, string? searchOption, bool disableSorting)
    {
        string? local = DrivePath(drive, relative);
        if (local == null || !Directory.Exists(local))
            return null;
        string root = DrivePath(drive, "")!;
        IEnumerable<FileSystemInfo> entries = new DirectoryInfo(local).EnumerateFileSystemInfos();
        if (searchOption == "File") entries = entries.Where(e => e is FileInfo);
        if (searchOption == "Directory") entries = entries.Where(e => e is DirectoryInfo);
        if (!disableSorting) entries = entries.OrderBy(e => e.Name, StringComparer.Ordinal);
        return new JsonObject
        {
            ["files"] = new JsonArray(entries.Select(e => (JsonNode)new JsonObject
            {
                ["path"] = Path.GetRelativePath(root, e.FullName).Replace('\\', '/'),
                ["modifiedTime"] = BitConverter.DoubleToInt64Bits(e.LastWriteTime.ToOADate()),
                ["fileSize"] = e is FileInfo f ? f.Length : 0,
                ["fileType"] = e is DirectoryInfo ? "Directory" : "File",
            }).ToArray()),
        };
    }
}
