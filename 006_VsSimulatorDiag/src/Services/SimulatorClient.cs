using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using VsSimulatorDiag.Domain;

namespace VsSimulatorDiag.Services;

internal sealed class SimulatorClient : IAsyncDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Group number from the last Login; it stays 0 until then and is placed in every group-scoped
    /// path as "g{group}/".
    /// </summary>
    private int group;
    /// <summary>
    /// Set only after Login stores the token, so DisposeAsync sends logout only for a session that
    /// exists.
    /// </summary>
    private bool loggedIn;

    /// <summary>
    /// With no transport given, the default handler bypasses any proxy and rejects redirects, and
    /// every request is limited to five seconds; the relative paths used below have no leading
    /// slash, so they append to the /api/v1/ base.
    /// </summary>
    internal SimulatorClient(IPAddress address, HttpMessageHandler? transport = null)
    {
        transport ??= new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
        http = new HttpClient(transport)
        {
            BaseAddress = new UriBuilder("http", address.ToString(), 80, "/api/v1/").Uri,
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    /// <summary>
    /// Maps a tool type to its catalogued output field names, read once from an embedded JSON
    /// resource on first use; a missing resource throws at that first access, and Lazy keeps
    /// rethrowing that exception on later accesses.
    /// </summary>
    static readonly Lazy<Dictionary<string, string[]>> OutputCatalog = new(() =>
    {
        using var s = typeof(SimulatorClient).Assembly.GetManifestResourceStream("VsDiag.ToolOutputs")
                      ?? throw new InvalidDataException(Resources.ResDiagnostic.Get("OutputCatalogMissing"));
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s)!;
    });

    /// <summary>
    /// For example package "Tool[0001]" and field "General.Pass" give
    /// "Tool[0001].Output.General.Pass".
    /// </summary>
    internal static string OutputPath(ToolSpec t, string field) => t.Package + ".Output." + field;

    private async Task<HttpResponseMessage> Post(string path, object? body, CancellationToken token)
    {
        using HttpContent content = body is null ? new ByteArrayContent([]) : JsonContent.Create(body);
        // The header is set on the empty body as well, so body-less posts such as the trigger
        // still send a JSON content type.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var response = await http.PostAsync($"g{group}/{path}", content, token);
        if (!response.IsSuccessStatusCode)
        {
            var code = response.StatusCode;
            response.Dispose();
            // A 403 maps to the read-denied message and any other failure to a message carrying
            // the numeric code; the status code also travels in the exception, and the failed
            // response is disposed before the throw.
            throw new HttpRequestException(code == HttpStatusCode.Forbidden ? Resources.ResDiagnostic.Get("ReadDenied") : Resources.ResDiagnostic.Format("CreatorHttpStatus", (int)code), null, code);
        }
        return response;
    }

    private async Task<JsonElement> Query(string path, object body, CancellationToken token)
    {
        using var response = await Post(path, body, token);
        // The response is disposed as soon as its JSON body has been read, so the returned element
        // holds no connection.
        return await response.Content.ReadFromJsonAsync<JsonElement>(token);
    }

    internal async Task Login(CancellationToken token)
    {
        var login = await Query("login", new { userId = "", password = "" }, token);
        // ToString accepts groupNo whether the JSON holds it as a number or a string.
        group = int.Parse(login.GetProperty("groupNo").ToString(), CultureInfo.InvariantCulture);
        // The token is sent raw in the Authorization header, without a scheme, on every later
        // request through this client.
        http.DefaultRequestHeaders.Add("Authorization", login.GetProperty("accessToken").GetString());
        // Identification is required for logout.
        loggedIn = true;
    }

    internal async Task<string> ReadProgram(CancellationToken token)
    {
        string[] names = ["SystemProperty.Output.ProgramNumber", "SystemProperty.Output.ProgramName"];
        var values = await Query("vision/mnemonic/values/query", new { array = names.Select(path => new { path }), max = -1 }, token);
        var array = values.GetProperty("values").EnumerateArray().ToArray();
        // Both values must be present with status 0 and a non-blank value, otherwise the active
        // program counts as unavailable.
        if (array.Length != 2 || array.Any(v => v.GetProperty("status").GetInt32() != 0 || !v.TryGetProperty("value", out var value) || string.IsNullOrWhiteSpace(value.ToString())))
            throw new InvalidDataException(Resources.ResDiagnostic.Get("ActiveProgramUnavailable"));
        return $"{array[0].GetProperty("value")} · {array[1].GetProperty("value")}";
    }

    internal async Task<string> ReadMode(CancellationToken token)
    {
        // Uses GET directly rather than Post, so a failure surfaces as the standard
        // EnsureSuccessStatusCode exception.
        using var r = await http.GetAsync($"g{group}/vision/operation_mode", token);
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<JsonElement>(token)).GetProperty("mode").GetString()!;
    }

    /// <summary>
    /// RunMode returns at once, SetupMode is switched to Run, and any other mode throws.
    /// </summary>
    internal async Task EnsureRun(CancellationToken token)
    {
        var mode = await ReadMode(token);
        if (mode == "RunMode")
            return;
        if (mode != "SetupMode")
            throw new InvalidDataException(Resources.ResDiagnostic.Format("UnknownSimulatorMode", mode));
        using var command = await Post("vision/mnemonic/action", new { action = "ScmActionNoParameterOperationDefinition", scm = "Misc.Input.OperationMode.Run" }, token);
        // Up to 25 checks with 200 ms pauses give the simulator about five seconds to report
        // RunMode; the first check follows the command with no pause.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            if (await ReadMode(token) == "RunMode")
                return;
            await Task.Delay(200, token);
        }
        throw new IOException(Resources.ResDiagnostic.ModeNotConfirmed);
    }

    /// <summary>
    /// Revision holds the original revision of the locked result, used as the "previous" value of
    /// the next Read; Hash is null unless an image was captured.
    /// </summary>
    internal sealed record Snapshot(long Revision, long Count, string Program, string? Verdict, Dictionary<string, Measure> Tools, string? Hash);

    internal async Task<Snapshot?> Read(List<ToolSpec> tools, long? previous, bool capture, CancellationToken token, Dictionary<string, string[]>? detailFields = null)
    {
        var target = new { enable = true, path = "", group = 0, revision = -1 };
        // The lock request asks the simulator to wait for a result and freezes it, so all values
        // read below come from the same revision.
        var locked = await Query("vision/lock_results", new { array = new[] { target }, path = "", wait = true }, token);
        try
        {
            var result = locked.GetProperty("results")[0];
            var revision = result.GetProperty("lockedRevision").GetInt64();
            // A negative locked revision or an unfinished result yields null; the return sits
            // inside try, so the unlock in finally is still sent.
            if (revision < 0 || !result.GetProperty("isCompleted").GetBoolean())
                return null;
            var original = result.GetProperty("originalRevision").GetInt64();
            // An unchanged original revision means no new inspection since the caller's last
            // snapshot, so null tells the caller to keep polling.
            if (original == previous)
                return null;
            string[] standard =
            [
                "SystemProperty.Output.ProgramNumber",
                "SystemProperty.Output.ProgramName",
                "SystemProperty.Output.TotalCount",
                "SystemProperty.Output.TotalPass"
            ];
            // Per tool number, the measure fields plus any requested detail fields, without empty
            // names or duplicates; two tools with the same number make ToDictionary throw.
            var outputs = tools.ToDictionary(t => t.Number, t =>
                t.MeasureFields.Concat(detailFields?.GetValueOrDefault(t.Number) ?? []).Where(f => f.Length > 0).Distinct().ToArray());
            // The four standard paths come first, so standard[i] indexes into fields below; for
            // example 4 standard and 70 tool paths give chunks of 64 and 10.
            var paths = standard.Concat(tools.SelectMany(t => new[] { t.VerdictField }.Concat(outputs[t.Number]).Where(f => f.Length > 0).Select(f => OutputPath(t, f)))).Distinct().ToArray();
            // The simulator caps an array at 64 operands.
            var fields = new Dictionary<string, string?>();
            foreach (var chunk in paths.Chunk(64))
            {
                // max = revision reads values as of the locked revision.
                var values = await Query("vision/mnemonic/values/query", new { array = chunk.Select(p => new { path = p }), max = revision }, token);
                var array = values.GetProperty("values").EnumerateArray().ToArray();
                if (array.Length != chunk.Length) throw new InvalidDataException(Resources.ResDiagnostic.LeReleveDesSortiesEstIncomplet);
                for (var i = 0; i < chunk.Length; i++)
                    fields[chunk[i]] = array[i].GetProperty("status").GetInt32() == 0 && array[i].TryGetProperty("value", out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;
            }
            // Program number and name must be non-empty and TotalCount must parse as an integer,
            // otherwise the snapshot is rejected.
            if (string.IsNullOrEmpty(fields[standard[0]]) || string.IsNullOrEmpty(fields[standard[1]]) || !long.TryParse(fields[standard[2]], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                throw new InvalidDataException(Resources.ResDiagnostic.ProgrammeOuCompteurIndisponibleVerifieLeModeRun);
            var validated = new Dictionary<string, Measure>();
            foreach (var t in tools)
            {
                // GetValueOrDefault returns null for a path that was never queried, which leaves
                // the score null.
                var scoreText = fields.GetValueOrDefault(OutputPath(t, t.ScoreField));
                // A score that is unparsable, NaN or infinite becomes null; output values use the
                // indexer because every output field was queried, though the stored value may
                // still be null.
                validated[t.Number] = new Measure(
                    Verdict(fields.GetValueOrDefault(OutputPath(t, t.VerdictField))),
                    double.TryParse(scoreText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) ? parsed : null,
                    outputs[t.Number].ToDictionary(f => f, f => fields[OutputPath(t, f)]!));
            }
            string? hash = null;
            if (capture)
            {
                // Always the first camera's normal image of Tool[0000][0000], taken at the locked
                // revision so it matches the values read.
                var image = new { path = "Tool[0000][0000].Output.Camera[0].Normal.Image", revision, format = "RATIO_1_1" };
                using var response = await Post("vision/mnemonic/image/query", image, token);
                await using var s = await response.Content.ReadAsStreamAsync(token);
                hash = ImageLot.Digest(s);
            }
            return new Snapshot(original, count, $"{fields[standard[0]]} · {fields[standard[1]]}", Verdict(fields[standard[3]]), validated, hash);
        }
        finally
        {
            // Sent with no cancellation token so the unlock goes out even when the caller's token
            // has fired or an earlier step threw.
            using (await Post("vision/unlock_results", new { }, CancellationToken.None)) { }
        }

        static string? Verdict(string? value)
        {
            // A missing or non-Boolean result is unconfirmed data, never a NG.
            return bool.TryParse(value, out var ok) ? ok ? "OK" : "NG" : null;
        }
    }

    /// <summary>Follows the inspection counter and records each new passage; as a pilot, triggers one cycle per prepared image.</summary>
    internal async Task Follow(Journal journal, string name, string folder, string expected, List<SourceImage> images, List<ToolSpec> tools, Action<Trial> ready, Action<Passage> received, CancellationToken token, bool pilot = false, bool includeDetails = false)
    {
        // In pilot mode the lock is held for the whole follow and released when this method exits.
        using var pilotLock = pilot ? AcquireTriggerLock() : null;
        await Login(token);
        Dictionary<string, string[]>? detailFields = null;
        // Detail fields are each selected tool's discovered verdicts plus either all discovered
        // scores, when the profile sets no additional scores, or the profile's measure fields.
        if (includeDetails && tools.Count > 0)
        {
            var selected = tools.ToDictionary(t => t.Number);
            var choices = await DiscoverTools(tools, [], token);
            detailFields = choices.Where(t => selected.ContainsKey(t.Number)).ToDictionary(t => t.Number, t => (t.Verdicts.Concat(selected[t.Number].AdditionalScores == null ? t.Scores : selected[t.Number].MeasureFields)).Distinct().Where(f => f.Length > 0).ToArray());
        }
        // The baseline reads without a previous revision or image; a null result is accepted only
        // when the simulator is already in RunMode.
        var baseline = await Read(tools, null, false, token);
        if (baseline is null && await ReadMode(token) != "RunMode")
            throw new InvalidDataException(Resources.ResDiagnostic.Get("RunBeforeMonitoring"));
        // With no baseline, the program comes from a direct read, so the expected-program check
        // always runs.
        var program = baseline?.Program ?? await ReadProgram(token);
        if (!string.Equals(expected, program, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Resources.ResDiagnostic.Format("SelectMatchingProfile", program));
        // Prepared images grouped by digest, compared case-insensitively, to match each captured
        // image hash.
        var known = images.ToLookup(i => i.Hash, StringComparer.OrdinalIgnoreCase);

        using var trialLease = journal.StartFollow(name, folder, expected, images, tools, out var trial);
        ready(trial);
        var last = baseline;
        // Pilot: count of prepared images per digest, consumed by each matched passage.
        var remaining = known.ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        if (pilot) await Task.Delay(TimeSpan.FromSeconds(2), token);
        // Without pilot the loop runs until cancellation; with pilot it ends after one iteration
        // per prepared image, and each iteration either records exactly one passage or throws.
        for (var recorded = 0; !pilot || recorded < images.Count; recorded++)
        {
            using var timeout = new CancellationTokenSource();
            if (pilot)
            {
                // Pilot (§6.4): one cycle = one prepared image. The client issues the trigger itself.
                // Before that, verify the programme and counter did not change: acknowledging a
                // change would make the association below untrustworthy for the entire Trial.
                var current = await Read([], null, false, token);
                // Reading with no tools returns only the standard fields; the counter must equal
                // the last snapshot's and the program must match, with the direct read also
                // covering a null snapshot.
                if (current?.Count != last?.Count || current is not null && current.Program != program || await ReadProgram(token) != program)
                    throw new InvalidDataException(Resources.ResDiagnostic.Get("CounterOrProgramChanged"));
                token.ThrowIfCancellationRequested();
                // Cancellation is checked just before, and the trigger and its reply then ignore
                // the token so a sent trigger's confirmation is always read.
                using var trigger = await Post("vision/trigger", null, CancellationToken.None);
                var triggered = await trigger.Content.ReadFromJsonAsync<JsonElement>(CancellationToken.None);
                var results = triggered.GetProperty("results").EnumerateArray().ToArray();
                if (results.Length == 0 || results.Any(r => !r.GetProperty("success").GetBoolean()))
                    throw new IOException(Resources.ResDiagnostic.Get("TriggerNotConfirmed"));
                // The 30-second limit starts only after the trigger is confirmed.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
            }
            var wait = pilot ? timeout.Token : token;
            Snapshot? s;
            // Each poll passes the last revision so unchanged results come back as null, and the
            // loop continues while the counter is unchanged under the same program.
            try { do { await Task.Delay(100, wait); s = await Read(tools, last?.Revision, true, wait, detailFields); } while (s is null || last != null && s.Count == last.Count && s.Program == program); }
            catch (OperationCanceledException) when (pilot && timeout.IsCancellationRequested) { throw new TimeoutException(Resources.ResDiagnostic.Get("TriggerResultTimeout")); }
            if (s.Program != program || last != null && s.Count < last.Count)
                throw new InvalidDataException(Resources.ResDiagnostic.ProgrammeChangeOuCompteurRemisAZeroDemarre);
            // A first snapshot with no baseline is always recorded; otherwise only a higher
            // counter is.
            if (last is null || s.Count > last.Count)
            {
                // Taking two distinguishes one match from several: the image path is recorded only
                // when exactly one prepared image has the captured digest.
                var found = known[s.Hash ?? ""].Take(2).ToList();
                // Missed counts skipped inspections, for example last count 10 and new count 13
                // give 2; the timestamp is local time in round-trip format.
                var passage = new Passage(s.Count, s.Revision, found.Count == 1 ? found[0].Path : null, s.Verdict, s.Tools, last is null ? 0 : s.Count - last.Count - 1, DateTime.Now.ToString("O"));
                // The passage is written to the journal before the callback sees it, so it is
                // recorded even when the pilot checks below then throw.
                journal.Append(trial.Id, passage);
                received(passage);
                if (pilot)
                {
                    // A missed cycle, an unknown or already consumed image, or a missing
                    // decision stops the pilot.
                    if (passage.Missed != 0 || s.Hash is null || remaining.GetValueOrDefault(s.Hash) <= 0 || s.Verdict is null)
                        throw new InvalidDataException(Resources.ResDiagnostic.Get("UnexpectedInspection"));
                    // Decrements the matched digest so the same prepared image cannot be accepted
                    // more times than it was prepared.
                    remaining[s.Hash]--;
                }
            }
            last = s; token.ThrowIfCancellationRequested();
        }
    }

    // The trigger lock is an exclusive file in the temporary directory, one per
    // simulator host: a concurrent pilot on the same simulator aborts immediately (§6.4).
    private FileStream AcquireTriggerLock()
    {
        // Colons are replaced because an IPv6 host contains them and they cannot appear in a file
        // name.
        var host = http.BaseAddress!.Host.Replace(':', '_');
        var path = Path.Combine(Path.GetTempPath(), "VsDiagSimulator-" + host + ".trigger.lock");
        // FileShare.None makes a second open of the same path fail with IOException while this
        // stream is open.
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException failure) { throw new IOException(Resources.ResDiagnostic.Get("TriggerLockInUse"), failure); }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Logout uses no cancellation token, and the finally disposes the client, and with it
            // the handler, even when logout fails.
            if (loggedIn)
                using (await Post("logout", new { }, CancellationToken.None)) { }
        }
        finally
        {
            http.Dispose();
        }
    }

    internal async Task<List<ToolChoice>> DiscoverTools(List<ToolSpec> profile, Dictionary<string, SavedToolChoice> saved, CancellationToken token)
    {
        // Catalog of members: keep the tool packages, numbered from their array indices.
        using var response = await http.GetAsync($"g{group}/vision/package_members", token);
        response.EnsureSuccessStatusCode();
        var catalog = await response.Content.ReadFromJsonAsync<JsonElement>(token);
        var tools = new List<ToolChoice>();
        foreach (var m in catalog.GetProperty("array").EnumerateArray())
        {
            var pkg = m.GetProperty("package").GetString()!;
            // For example Tool[0003] gives number "0003" and Tool[0003][0001] gives "0003/0001";
            // other packages are ignored.
            var match = Regex.Match(pkg, @"^Tool\[(\d{4})\](?:\[(\d{4})\])?$");
            if (match.Success)
                tools.Add(new ToolChoice(pkg, match.Groups[1].Value + (match.Groups[2].Success ? "/" + match.Groups[2].Value : ""), m.GetProperty("type").GetString()!));
        }
        var profileTools = profile.ToDictionary(t => t.Number);
        foreach (var chunk in tools.Chunk(32))
        {
            // Printed name in French and English, bounded chunk (§7.10).
            var values = await Query("vision/mnemonic/values/query", new { array = chunk.SelectMany(t => new[] { "fr", "en" }.Select(lang => new { path = t.Package + ".Input.General.Name." + lang })), max = -1 }, token);
            var array = values.GetProperty("values").EnumerateArray().ToArray();
            if (array.Length != chunk.Length * 2) throw new InvalidDataException(Resources.ResDiagnostic.Get("NameListIncomplete"));
            for (var i = 0; i < chunk.Length; i++)
                for (var k = 0; k < 2; k++)
                {
                    var p = array[i * 2 + k];
                    if (p.GetProperty("status").GetInt32() == 0 && p.GetProperty("value").GetString() is { Length: > 0 } n) { chunk[i].Name = n; break; }
                }
        }
        // Output attributes (§16.3): classify each field by its reported type.
        var all = new List<(ToolChoice t, string field)>();
        foreach (var t in tools)
        {
            var known = profileTools.GetValueOrDefault(t.Number);
            var previous = saved.GetValueOrDefault(t.Number);
            // Types absent from the catalog fall back to the Pass and Fail fields; fields named by
            // the profile and by the saved choice are added so they get classified too.
            var fields = OutputCatalog.Value.GetValueOrDefault(t.Type) ?? ["General.Pass", "General.Fail"];
            fields = [.. fields, known?.VerdictField ?? "", known?.ScoreField ?? "", previous?.Verdict ?? "", previous?.Score ?? "", .. known?.AdditionalScores ?? []];
            fields = [.. fields, .. previous?.AdditionalScores ?? []];
            if (t.Type == "CalcProgram")
            {
                var calc = await CalculationFields(t.Package, token);
                // Catalogued Answer entries are replaced by the Answer fields actually enabled on
                // this calculation tool.
                fields = [.. fields.Where(f => !f.StartsWith("Answer[", StringComparison.Ordinal)), "Condition1.Pass", "Condition1.Fail", .. calc];
            }
            all.AddRange(fields.Where(f => f.Length > 0).Distinct().Select(f => (t, f)));
        }
        foreach (var chunk in all.Chunk(64))
        {
            var attrs = await Query("vision/mnemonic/attributes/query", new { array = chunk.Select(x => new { path = x.t.Package + ".Output." + x.field }) }, token);
            var array = attrs.GetProperty("attributes").EnumerateArray().ToArray();
            if (array.Length != chunk.Length)
                throw new InvalidDataException(Resources.ResDiagnostic.Get("OutputAttributesIncomplete"));
            for (var i = 0; i < chunk.Length; i++)
            {
                var answer = array[i];
                // A field whose attribute query fails is left out of every class.
                if (answer.GetProperty("status").GetInt32() != 0) continue;
                var attribute = answer.GetProperty("attribute");
                var (t, field) = chunk[i];
                switch (attribute.GetProperty("type").GetString())
                {
                    // A boolType, or an enumType whose enum body declares type Boolean, counts as
                    // a verdict; any other enumType reaches the default case.
                    case "boolType" or "enumType" when attribute.GetProperty("type").GetString() == "boolType" || attribute.GetProperty("body").GetProperty("enumType").TryGetProperty("type", out var eType) && eType.GetString() == "Boolean":
                        t.Verdicts.Add(field);
                        break;
                    case "intType" or "decimalType" or "floatType" or "doubleType" or "integerType" or "longType":
                        t.Scores.Add(field); break;
                    default: t.Others.Add(field); break;
                }
            }
        }
        // Restore each tool's selection from the profile and the saved choice.
        foreach (var t in tools)
            t.Restore(profileTools.GetValueOrDefault(t.Number), saved.GetValueOrDefault(t.Number));
        return tools;
    }

    private async Task<List<string>> CalculationFields(string package, CancellationToken token)
    {
        // Enable and Elements of 32 indices are read per query.
        var fields = new List<string>();
        for (var first = 0; ; first += 32)
        {
            var values = await Query("vision/mnemonic/values/query", new
            {
                array = Enumerable.Range(first, 32).SelectMany(i =>
                    new[] { "Enable", "Elements" }.Select(key => new { path = $"{package}.Input.Calculation.Answer[{i}].{key}" })),
                max = -1
            }, token);
            var array = values.GetProperty("values").EnumerateArray().ToArray();
            // Each block must return exactly 64 values, an Enable then an Elements entry for each
            // of its 32 indices.
            if (array.Length != 64) throw new InvalidDataException(Resources.ResDiagnostic.Get("CalculationVariablesIncomplete"));
            for (var i = 0; i < 32; i++)
            {
                var enable = array[i * 2];
                // An Enable status of 2 ends the scan and returns the fields gathered so far; the
                // loop has no other normal exit.
                if (enable.GetProperty("status").GetInt32() == 2)
                    return fields;
                var index = $"Answer[{first + i}]";
                if (enable.GetProperty("status").GetInt32() != 0 || !bool.TryParse(enable.GetProperty("value").ToString(), out var enabled))
                    throw new InvalidDataException(Resources.ResDiagnostic.Format("CalculationActivationUnreadable", package, index));
                if (!enabled)
                    continue;
                var elements = array[i * 2 + 1];
                if (elements.GetProperty("status").GetInt32() != 0 || !int.TryParse(elements.GetProperty("value").ToString(), out var size) || size < 0)
                    throw new InvalidDataException(Resources.ResDiagnostic.Format("CalculationSizeUnreadable", package, index));
                // For example an enabled Answer[3] with size 2 adds Answer[3].Type,
                // Answer[3].Elements, Answer[3].Index[0] and Answer[3].Index[1].
                fields.Add(index + ".Type");
                fields.Add(index + ".Elements");
                for (var k = 0; k < size; k++)
                    fields.Add($"{index}.Index[{k}]");
            }
        }
    }
}
