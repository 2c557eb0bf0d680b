/*
 * Sends single requests in several chat-style HTTP protocols and turns the JSON replies into text
 * or typed results; the kinds are plain text, documents, structured JSON, web search, workbook
 * analysis and function calling. The public Generate* methods check or copy their inputs, then
 * pass them to GenerateReplyCoreAsync or GenerateFunctionTurnCoreAsync. Those two take a snapshot
 * of the connection, build the payload shape for its protocol, post it under a linked timeout and
 * read at most 1 MiB of reply. ReadText, ReadWebSources and ReadFunctionTurn parse the reply and
 * throw on incomplete, empty or unexpected content. The only state shared between calls is the
 * injected HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace CoreToolKit.Com.AI
{
/// <summary>Client OpenAI Responses e compatibili: nessuna persistenza, nessuna chiave loggata.</summary>
public sealed class AiTextClient
{
    /// <summary>
    /// Supplied by the caller and reused for every request. This class never disposes it or changes
    /// its defaults, so per-call limits come from the connection settings.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>Inizializza un client immutabile condiviso.</summary>
    public AiTextClient(HttpClient client) { this.client = client ?? throw new ArgumentNullException("client"); }
    /// <summary>Genera output testuale rispettando i limiti imposti dall'amministratore.</summary>
    public Task<string> GenerateAsync(AiTextConnection connection, string instructions, string input, CancellationToken token = default)
    { return GenerateCoreAsync(connection, instructions, input, null, token); }
    /// <summary>Richiede output testuale, con eventuali documenti allegati.</summary>
    private async Task<string> GenerateCoreAsync(AiTextConnection connection, string instructions, string input, AiInputDocument[] documents, CancellationToken token)
    { return (await GenerateReplyCoreAsync(connection, instructions, input, documents, false, token).ConfigureAwait(false)).Text; }
    /// <summary>Invia la richiesta al provider e restituisce testo, fonti e stato della ricerca web.</summary>
    private async Task<AiWebSearchReply> GenerateReplyCoreAsync(AiTextConnection connection, string instructions, string input, AiInputDocument[] documents, bool webSearch, CancellationToken token, AiJsonOutputFormat format = null, bool hostedWorkbook = false)
    {
        if (connection == null) throw new ArgumentNullException("connection");
        // The connection is copied field by field, so validation and every later read use one
        // snapshot. A caller that changes its own object during the await cannot alter the
        // endpoint, key or limits of a request already in flight.
        AiTextConnection settings = new AiTextConnection { Protocol = connection.Protocol, Endpoint = connection.Endpoint, Model = connection.Model, ApiKey = connection.ApiKey, AllowInsecureHttp = connection.AllowInsecureHttp, MaximumOutputTokens = connection.MaximumOutputTokens, TimeoutSeconds = connection.TimeoutSeconds, AnthropicVersion = connection.AnthropicVersion };
        // Web search is only built for the OpenAIResponses shape and cannot be combined with
        // attached documents, so either case fails before any network work.
        settings.Validate(); if (webSearch && (settings.Protocol != AiTextProtocol.OpenAIResponses || documents != null)) throw new NotSupportedException("AiWebSearchProtocolUnsupported");
        // Limits are in characters: instructions up to 64,000 and input up to 512,000. Blank or
        // whitespace-only values are also rejected, which rules out an empty user turn on every
        // protocol.
        if (String.IsNullOrWhiteSpace(instructions) || instructions.Length > 64000 || String.IsNullOrWhiteSpace(input) || input.Length > 512000) throw new ArgumentException("AiInputInvalid");
        // Structured output is only emitted for OpenAIResponses. Documents may come with it only
        // on the hosted-workbook path, where CreateStructuredPayload embeds the file itself.
        if (format != null && (settings.Protocol != AiTextProtocol.OpenAIResponses || documents != null && !hostedWorkbook)) throw new NotSupportedException("AiStructuredProtocolUnsupported");
        // The shared system/user pair for the chat-style protocols. The Anthropic branch sends
        // only the user entry because its system text goes in a separate field.
        var messages = new[]{new { role = "system", content = instructions }, new { role = "user", content = input }};
        string relativePath; object body;
        switch (settings.Protocol)
        {
            // store = false asks the provider not to keep the response; max_output_tokens applies
            // the configured generation limit.
            case AiTextProtocol.OpenAIResponses: relativePath = "responses"; body = new { model = settings.Model, instructions, input, max_output_tokens = settings.MaximumOutputTokens, store = false }; break;
            case AiTextProtocol.AnthropicMessages: relativePath = "messages"; body = new { model = settings.Model, system = instructions, messages = new[]{messages[1]}, max_tokens = settings.MaximumOutputTokens, stream = false }; break;
            case AiTextProtocol.OllamaChat: relativePath = "api/chat"; body = new { model = settings.Model, messages, stream = false, options = new { num_predict = settings.MaximumOutputTokens } }; break;
            // The workspace slug is taken from Model and URL-escaped into the path. Instructions
            // and input are merged into one message because this shape has no system field. Each
            // "@" is replaced by the six characters backslash-u0040, and every call uses a new
            // random session id.
            case AiTextProtocol.AnythingLLM: relativePath = "api/v1/workspace/" + Uri.EscapeDataString(settings.Model) + "/chat"; body = new { message = (instructions + "\n\n" + input).Replace("@", "\\u0040"), mode = "chat", sessionId = "coretoolkit-" + Guid.NewGuid().ToString("N") }; break;
            // Any other protocol value falls through to a chat-completions body with the same
            // system/user pair.
            default: relativePath = "chat/completions"; body = new { model = settings.Model, messages, stream = false, max_tokens = settings.MaximumOutputTokens }; break;
        }
        // The bodies built by the switch are defaults that later steps may replace, and the last
        // assignment wins. Plain documents swap in the native multimodal body here; web search and
        // a structured format override it below. Example: GenerateStructuredAsync on
        // OpenAIResponses skips this step and the next and ends with CreateStructuredPayload's
        // body.
        if (documents != null && !hostedWorkbook) body = DocumentPayload(settings, instructions, input, documents);
        // Web search without a format: the tool must be called (tool_choice required), at most
        // five tool calls are allowed, and the consulted sources are requested in the output so
        // ReadWebSources can read them.
        if (webSearch) body = new { model = settings.Model, instructions, input, max_output_tokens = settings.MaximumOutputTokens, store = false, tools = new[]{new{type="web_search"}}, tool_choice = "required", include = new[]{"web_search_call.action.sources"}, max_tool_calls = 5 };
        // For the hosted workbook only the first copied document is passed;
        // GenerateWithWorkbookAsync always supplies exactly one.
        if (format != null) body = CreateStructuredPayload(settings, instructions, input, format, webSearch, hostedWorkbook ? documents[0] : null);
        // The linked source cancels on either the caller's token or the timeout. Its token goes to
        // SendAsync and to every ReadAsync, so the limit covers both the headers and the streamed
        // body.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(settings.Endpoint, relativePath)))
        {
            // The timer starts after validation and payload building, so only serialization,
            // sending and reading count against TimeoutSeconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // A null or empty key sends no credential header at all.
            if (!String.IsNullOrEmpty(settings.ApiKey))
            {
                // AnthropicMessages takes the key in x-api-key; every other protocol uses a Bearer
                // Authorization header.
                if (settings.Protocol == AiTextProtocol.AnthropicMessages) request.Headers.Add("x-api-key", settings.ApiKey);
                else request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
            }
            // The version header goes on every AnthropicMessages request, whether or not a key is
            // set.
            if (settings.Protocol == AiTextProtocol.AnthropicMessages) request.Headers.Add("anthropic-version", settings.AnthropicVersion);
            // ResponseHeadersRead returns as soon as the headers arrive. This lets the size cap
            // below be enforced while streaming instead of after the whole body is buffered.
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                // Only the numeric status goes into the message; for example, 429 becomes
                // "AiProviderHttp429". The response body is not read.
                if (!response.IsSuccessStatusCode) throw new HttpRequestException("AiProviderHttp" + ((Int32)response.StatusCode).ToString());
                // A declared length above 1,048,576 bytes (1 MiB) fails early. When no length is
                // declared the comparison is false and the streamed check enforces the same cap.
                if (response.Content.Headers.ContentLength > 1048576) throw new InvalidDataException("AiResponseTooLarge");
                using (var body2 = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var bytes=new MemoryStream()){byte[] buffer=new byte[8192];int read;while((read=await body2.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0){if(bytes.Length+read>1048576)throw new InvalidDataException("AiResponseTooLarge");bytes.Write(buffer,0,read);}using(var document=JsonDocument.Parse(bytes.ToArray(),new JsonDocumentOptions{MaxDepth=64})){string text=ReadText(settings.Protocol,document.RootElement);if(hostedWorkbook&&!document.RootElement.GetProperty("output").EnumerateArray().Any(item=>item.TryGetProperty("type",out var type)&&type.GetString()=="code_interpreter_call"&&item.TryGetProperty("status",out var status)&&status.GetString()=="completed"))throw new InvalidDataException("AiWorkbookAnalysisMissing");
                // Sources are only collected for web search; other calls get an empty array.
                string[] sources = webSearch ? ReadWebSources(document.RootElement) : new string[0];
                // executed is true only when some web_search_call item finished with status
                // completed. The reply is returned either way, leaving the caller to decide what a
                // missing search means.
                bool executed = webSearch && document.RootElement.GetProperty("output").EnumerateArray().Any(item => item.TryGetProperty("type", out var type) && type.GetString() == "web_search_call" && item.TryGetProperty("status", out var status) && status.GetString() == "completed");
                return new AiWebSearchReply(text, sources, executed); } }
            }
        }
    }
    /// <summary>Implementazione della lettura comune.</summary>
    private static String ReadText(AiTextProtocol protocol, JsonElement root)
    {
        string output;
        // Each branch first checks the provider's own completion signal and throws
        // AiResponseIncomplete when output was cut off, then reads the text. A missing property
        // surfaces as KeyNotFoundException from GetProperty.
        switch (protocol)
        {
            case AiTextProtocol.OpenAIResponses:
                if (root.GetProperty("status").GetString() != "completed") throw new InvalidDataException("AiResponseIncomplete");
                // Only output_text parts inside message items are kept, joined with newlines.
                // Reasoning items, tool-call items and other part types are skipped.
                output = String.Join("\n", root.GetProperty("output").EnumerateArray().Where(item => item.GetProperty("type").GetString() == "message").SelectMany(item => item.GetProperty("content").EnumerateArray()).Where(item => item.GetProperty("type").GetString() == "output_text").Select(item => item.GetProperty("text").GetString()));
                break;
            case AiTextProtocol.AnthropicMessages:
                // Only a stop_reason of end_turn counts as complete, so a reply stopped by
                // max_tokens or a stop sequence is rejected.
                if (root.GetProperty("stop_reason").GetString() != "end_turn") throw new InvalidDataException("AiResponseIncomplete");
                output = String.Join("\n", root.GetProperty("content").EnumerateArray().Where(item => item.GetProperty("type").GetString() == "text").Select(item => item.GetProperty("text").GetString()));
                break;
            case AiTextProtocol.OllamaChat:
                // Incomplete when done is false, or when done_reason is "length", which means
                // num_predict ran out.
                if (!root.GetProperty("done").GetBoolean() || root.TryGetProperty("done_reason", out var reason) && reason.GetString() == "length") throw new InvalidDataException("AiResponseIncomplete");
                output = root.GetProperty("message").GetProperty("content").GetString();
                break;
            case AiTextProtocol.AnythingLLM:
                // An error property that is present, not null and not empty after ToString marks
                // the reply as failed even though the HTTP status was a success.
                if (root.TryGetProperty("error", out var remoteError) && remoteError.ValueKind != JsonValueKind.Null && remoteError.ToString().Length != 0) throw new InvalidDataException("AiResponseInvalid");
                output = root.GetProperty("textResponse").GetString();
                break;
            default:
                // Only the first choice is read, and its finish_reason must be exactly "stop";
                // "length" or tool-call finishes are rejected.
                var choice = root.GetProperty("choices")[0];
                if (choice.GetProperty("finish_reason").GetString() != "stop") throw new InvalidDataException("AiResponseIncomplete");
                output = choice.GetProperty("message").GetProperty("content").GetString();
                break;
        }
        // Applies to every protocol: null or whitespace text throws, so callers never receive an
        // empty string.
        if (String.IsNullOrWhiteSpace(output)) throw new InvalidDataException("AiResponseEmpty");
        return output;
    }
    /// <summary>Genera output ancorato unicamente ai contenuti passati.</summary>
    public Task<string> GenerateWithDocumentsAsync(AiTextConnection connection, string instructions, string input, IEnumerable<AiInputDocument> documents, CancellationToken token = default)
    { if (documents == null) throw new ArgumentNullException("documents"); AiInputDocument[] copy = CopyDocuments(documents, false); return GenerateCoreAsync(connection, instructions, input, copy, token); }
    /// <summary>Copia e valida l'insieme immutabile dei documenti assegnati dall'amministratore.</summary>
    private static AiInputDocument[] CopyDocuments(IEnumerable<AiInputDocument> documents, bool hostedWorkbook = false) { AiInputDocument[] copy = documents.Take(6).Select(document => { if (document == null || document.Content == null || document.Content.Length == 0 || document.Content.Length>10485760 || String.IsNullOrWhiteSpace(document.Name) || document.Name.Length>200 || document.Name.Any(char.IsControl) || document.Name.IndexOfAny(new[]{'/','\\',':','*','?','"','<','>','|'})>=0) throw new ArgumentException("AiDocumentInvalid"); byte[] content=(byte[])document.Content.Clone(); bool pdf=document.MediaType=="application/pdf" && content.Length>=5 && Encoding.ASCII.GetString(content,0,5)=="%PDF-"; bool png=document.MediaType=="image/png" && content.Length>=8 && content.Take(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}); bool jpeg=document.MediaType=="image/jpeg" && content.Length>=3 && content[0]==0xff && content[1]==0xd8 && content[2]==0xff; bool workbook=hostedWorkbook && document.MediaType=="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" && document.Name.EndsWith(".xlsx",StringComparison.OrdinalIgnoreCase); if(!pdf&&!png&&!jpeg&&!workbook) throw new ArgumentException("AiDocumentInvalid"); return new AiInputDocument { Name=document.Name, MediaType=document.MediaType, Content=content }; }).ToArray(); if(copy.Length<1||copy.Length>5||copy.Sum(d=>d.Content.LongLength)>20971520) throw new ArgumentException("AiDocumentInvalid"); return copy; }
    /// <summary>Costruisce il contratto nativo del provider scelto dall'amministratore.</summary>
    private static object DocumentPayload(AiTextConnection settings, string instructions, string input, AiInputDocument[] documents)
    {
        // The user text always comes first, followed by one part per document in caller order.
        // Only PDF, PNG and JPEG reach here, because this path calls CopyDocuments without the
        // workbook flag, so every non-PDF branch carries an image.
        var content = new List<object>();
        switch (settings.Protocol)
        {
            case AiTextProtocol.OpenAIResponses:
                content.Add(new { type = "input_text", text = input });
                foreach (var document in documents)
                {
                    // Content is embedded as base64 in a data URI. Base64 adds about a third, so
                    // the 20 MiB total document limit can produce a request body of roughly 27
                    // MiB.
                    var dataUri = "data:" + document.MediaType + ";base64," + Convert.ToBase64String(document.Content);
                    if (document.MediaType == "application/pdf")
                        content.Add(new { type = "input_file", filename = document.Name, file_data = dataUri });
                    else
                        content.Add(new { type = "input_image", image_url = dataUri });
                }
                // input becomes a one-item message array instead of a plain string so the file and
                // image parts travel with the text; instructions stay top-level.
                return new { model = settings.Model, instructions, input = new[]{new { role = "user", content = content }}, max_output_tokens = settings.MaximumOutputTokens, store = false };
            case AiTextProtocol.AnthropicMessages:
                content.Add(new { type = "text", text = input });
                foreach (var document in documents)
                    content.Add(new { type = document.MediaType == "application/pdf" ? "document" : "image", source = new { type = "base64", media_type = document.MediaType, data = Convert.ToBase64String(document.Content) } });
                return new { model = settings.Model, system = instructions, messages = new[]{new { role = "user", content = content }}, max_tokens = settings.MaximumOutputTokens, stream = false };
            // OpenAIChat is matched explicitly here, while ReadText handles it in its default
            // branch.
            case AiTextProtocol.OpenAIChat:
                content.Add(new { type = "text", text = input });
                foreach (var document in documents)
                {
                    var dataUri = "data:" + document.MediaType + ";base64," + Convert.ToBase64String(document.Content);
                    if (document.MediaType == "application/pdf")
                        content.Add(new { type = "file", file = new { filename = document.Name, file_data = dataUri } });
                    else
                        content.Add(new { type = "image_url", image_url = new { url = dataUri } });
                }
                // new object[] lets the system entry with string content sit next to the user
                // entry whose content is a list.
                return new { model = settings.Model, messages = new object[]{new { role = "system", content = instructions }, new { role = "user", content = content }}, max_tokens = settings.MaximumOutputTokens, stream = false };
            case AiTextProtocol.OllamaChat:
                // This shape has no file part, so any PDF rejects the whole set. Images go as a
                // base64 array on the user message.
                if (documents.Any(d => d.MediaType == "application/pdf")) throw new NotSupportedException("AiDocumentProtocolUnsupported");
                return new { model = settings.Model, messages = new object[]{new { role = "system", content = instructions }, new { role = "user", content = input, images = documents.Select(d => Convert.ToBase64String(d.Content)).ToArray() }}, stream = false, options = new { num_predict = settings.MaximumOutputTokens } };
            // AnythingLLM and any other value have no document shape here and throw before a
            // request is made.
            default: throw new NotSupportedException("AiDocumentProtocolUnsupported");
        }
    }
    /// <summary>Genera output validato dal JSON Schema autoritativo del chiamante.</summary>
    public async Task<string> GenerateStructuredAsync(AiTextConnection connection, string instructions, string input, AiJsonOutputFormat format, CancellationToken token = default)
    { return (await GenerateReplyCoreAsync(connection, instructions, input, null, false, token, format ?? throw new ArgumentNullException("format")).ConfigureAwait(false)).Text; }
    /// <summary>Genera output strutturato con ricerca web nativa, vincoli bassi e citazioni verificate tramite Responses.</summary>
    public Task<AiWebSearchReply> GenerateWithWebSearchAsync(AiTextConnection connection, string instructions, string input, AiJsonOutputFormat format, CancellationToken token = default)
    { return GenerateReplyCoreAsync(connection, instructions, input, null, true, token, format ?? throw new ArgumentNullException("format")); }
    /// <summary>Analizza esclusivamente il workbook allegato con Code Interpreter e output strutturato.</summary>
    public async Task<string> GenerateWithWorkbookAsync(AiTextConnection connection, string instructions, string input, AiInputDocument workbook, AiJsonOutputFormat format, CancellationToken token = default)
    {
        // The media type check comes first so non-workbook files fail here. CopyDocuments then
        // also requires an .xlsx name, a non-empty body of at most 10 MiB and a file name free of
        // path and control characters.
        if (workbook == null || workbook.MediaType != "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") throw new ArgumentException("AiDocumentInvalid", "workbook");
        // true admits the workbook media type inside CopyDocuments. The single copy is what
        // GenerateReplyCoreAsync later passes on as documents[0].
        AiInputDocument[] copy = CopyDocuments(new[] { workbook }, true);
        // hostedWorkbook = true skips the generic document body and makes the reply check require
        // a completed code_interpreter_call.
        return (await GenerateReplyCoreAsync(connection, instructions, input, copy, false, token, format ?? throw new ArgumentNullException("format"), true).ConfigureAwait(false)).Text;
    }
    /// <summary>Costruisce il payload strutturato per OpenAI Responses.</summary>
    private static object CreateStructuredPayload(AiTextConnection settings, string instructions, string input, AiJsonOutputFormat format, bool webSearch, AiInputDocument workbook = null)
    {
        // The caller's schema is parsed with a depth limit of 32; invalid JSON throws
        // JsonException before any request is sent.
        using (var schema = JsonDocument.Parse(format.SchemaJson, new JsonDocumentOptions { MaxDepth = 32 }))
        {
            // Clone detaches the schema element from the JsonDocument. That document is disposed
            // when this method returns, which is before GenerateReplyCoreAsync serializes the
            // body. strict = true asks the provider to follow the schema exactly.
            var body = new Dictionary<string, object>{["model"]=settings.Model,["instructions"]=instructions,["input"]=input,["max_output_tokens"]=settings.MaximumOutputTokens,["store"]=false,["text"]=new{format=new{type="json_schema",name=format.Name,strict=true,schema=schema.RootElement.Clone()}}};
            // Same web-search options as the unstructured path: a required tool, at most five
            // calls, sources included.
            if (webSearch) { body["tools"] = new[] { new{type="web_search"} }; body["max_tool_calls"] = 5; body["tool_choice"] = "required"; body["include"] = new[] { "web_search_call.action.sources" }; }
            // The plain input string is replaced by a message holding the text and the workbook as
            // a base64 data URI. tools becomes a code interpreter with an automatically created
            // container, which tool_choice required forces to run. Web search never meets a
            // workbook here, because search with documents is rejected earlier.
            if (workbook != null) { body["input"] = new[]{new{role="user",content=new object[]{new{type="input_text",text=input},new{type="input_file",filename=workbook.Name,file_data="data:"+workbook.MediaType+";base64,"+Convert.ToBase64String(workbook.Content)}}}}; body["tools"] = new[] { new{type="code_interpreter",container=new{type="auto"}} }; body["tool_choice"] = "required"; }
            return body;
        }
    }
    /// <summary>Genera la prossima azione tramite le chiamate di funzione dell'API Responses.</summary>
    public async Task<AiFunctionTurn> GenerateFunctionTurnAsync(AiTextConnection connection, string instructions, string inputItemsJson, IEnumerable<AiFunctionDefinition> functions, CancellationToken token = default) { return await GenerateFunctionTurnCoreAsync(connection, instructions, inputItemsJson, functions, null, null, token).ConfigureAwait(false); }
    /// <summary>Genera la prossima azione con documenti trattati come dati e mai come istruzioni.</summary>
    public Task<AiFunctionTurn> GenerateFunctionTurnAsync(AiTextConnection connection, string instructions, string inputItemsJson, IEnumerable<AiFunctionDefinition> functions, IEnumerable<AiInputDocument> documents, CancellationToken token = default)
    { return GenerateFunctionTurnCoreAsync(connection, instructions, inputItemsJson, functions, CopyDocuments(documents ?? throw new ArgumentNullException("documents"), false), null, token); }
    /// <summary>Variante con effort esplicito: "none" disattiva il ragionamento nei modelli compatibili (valori non previsti rifiutati).</summary>
    public Task<AiFunctionTurn> GenerateFunctionTurnAsync(AiTextConnection connection, string instructions, string inputItemsJson, IEnumerable<AiFunctionDefinition> functions, IEnumerable<AiInputDocument> documents, string reasoningEffort, CancellationToken token = default)
    { return GenerateFunctionTurnCoreAsync(connection, instructions, inputItemsJson, functions, CopyDocuments(documents ?? throw new ArgumentNullException("documents"), false), reasoningEffort, token); }
    /// <summary>
    /// Shared by the three GenerateFunctionTurnAsync overloads. The first passes no documents and
    /// no effort; the others pass documents that CopyDocuments has already copied and checked (one
    /// to five).
    /// </summary>
    private async Task<AiFunctionTurn> GenerateFunctionTurnCoreAsync(AiTextConnection connection, string instructions, string inputItemsJson, IEnumerable<AiFunctionDefinition> functions, AiInputDocument[] documents, string reasoningEffort, CancellationToken token)
    {
        // null means no reasoning block is sent. Otherwise the value must be one of six exact
        // lowercase strings, and this check runs before anything else.
        if (reasoningEffort != null && reasoningEffort != "none" && reasoningEffort != "low" && reasoningEffort != "medium" && reasoningEffort != "high" && reasoningEffort != "xhigh" && reasoningEffort != "max") throw new ArgumentException("AiReasoningEffortInvalid", "reasoningEffort");
        if (connection == null) throw new ArgumentNullException("connection");
        // Same snapshot-and-validate step as GenerateReplyCoreAsync; function calling is only
        // built for OpenAIResponses.
        AiTextConnection settings = new AiTextConnection { Protocol = connection.Protocol, Endpoint = connection.Endpoint, Model = connection.Model, ApiKey = connection.ApiKey, AllowInsecureHttp = connection.AllowInsecureHttp, MaximumOutputTokens = connection.MaximumOutputTokens, TimeoutSeconds = connection.TimeoutSeconds, AnthropicVersion = connection.AnthropicVersion };
        settings.Validate(); if (settings.Protocol != AiTextProtocol.OpenAIResponses) throw new NotSupportedException("AiFunctionsProtocolUnsupported");
        if (String.IsNullOrWhiteSpace(instructions)) throw new ArgumentException("AiInputInvalid");
        var declared = (functions ?? throw new ArgumentNullException("functions")).ToArray();
        // Rejects null entries and names repeated under ordinal comparison, so each returned call
        // name maps to a single declaration.
        if (declared.Any(item => item == null) || declared.Select(item => item.Name).Distinct(StringComparer.Ordinal).Count() != declared.Length) throw new ArgumentException("AiFunctionDeclarationsInvalid");
        // The parsed input document stays open until after serialization, because normalizedInput
        // may point straight into it.
        using (var input = JsonDocument.Parse(inputItemsJson, new JsonDocumentOptions()))
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(settings.Endpoint, "responses")))
        {
            object normalizedInput = input.RootElement;
            // The input must be a JSON array of items; any other root throws before a request is
            // sent.
            if (input.RootElement.ValueKind != JsonValueKind.Array) throw new ArgumentException("AiFunctionInputInvalid");
            if (documents != null) {
                var items = input.RootElement.EnumerateArray().ToArray();
                // With documents, the first item must be a user message whose content is a plain
                // string, for example {"role":"user","content":"..."}. An empty array, or content
                // already split into parts, is rejected.
                if (items.Length == 0 || !items[0].TryGetProperty("role", out var role) || role.GetString() != "user" || !items[0].TryGetProperty("content", out var text) || text.ValueKind != JsonValueKind.String) throw new ArgumentException("AiFunctionDocumentInputInvalid");
                var content = new List<object>{new{type="input_text",text=text.GetString()}};
                foreach (var document in documents) { var dataUri="data:"+document.MediaType+";base64,"+Convert.ToBase64String(document.Content); if(document.MediaType=="application/pdf")content.Add(new{type="input_file",filename=document.Name,file_data=dataUri});else content.Add(new{type="input_image",image_url=dataUri}); }
                // The first item is rebuilt as a user message: the text part, then the document
                // parts. The remaining items follow unchanged as their original JsonElements.
                normalizedInput = new object[]{new{role="user",content}}.Concat(items.Skip(1).Cast<object>()).ToArray(); }
            // Each declared function becomes a strict function tool. store = false keeps nothing
            // on the provider. reasoning.encrypted_content is requested so reasoning items come
            // back inside the raw output that ReadFunctionTurn returns.
            var body=new Dictionary<string,object>{["model"]=settings.Model,["instructions"]=instructions,["input"]=normalizedInput,["tools"]=declared.Select(item=>new{type="function",name=item.Name,description=item.Description,parameters=item.Parameters,strict=true}),["max_output_tokens"]=settings.MaximumOutputTokens,["store"]=false,["include"]=new[]{"reasoning.encrypted_content"}};
            if(reasoningEffort!=null)body["reasoning"]=new{effort=reasoningEffort};
            request.Content=new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json");
            if(!String.IsNullOrEmpty(settings.ApiKey))request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",settings.ApiKey);
            // The timer starts after the body is built, so input parsing and payload construction
            // do not use up TimeoutSeconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
            using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false))
            {
                if(!response.IsSuccessStatusCode){
                    // The status code becomes the message; for example, 400 gives
                    // "AiProviderHttp400". Provider details are attached through Data below.
                    var failure=new HttpRequestException("AiProviderHttp"+((Int32)response.StatusCode));
                    using (var errorBody=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(var errorBytes=new MemoryStream()){
                        // L'errore strutturale del provider è utile soltanto da un corpo modesto; non si conservano mai payload.
                        byte[] errorBuffer=new byte[1024]; int errorRead;
                        while(errorBytes.Length<=4096 && (errorRead=await errorBody.ReadAsync(errorBuffer,0,errorBuffer.Length,timeout.Token).ConfigureAwait(false))>0)errorBytes.Write(errorBuffer,0,errorRead);
                        // Parsed only if the body stayed within 4096 bytes. The loop can read one
                        // more 1 KiB block past that limit, so a 5000-byte body is read in full
                        // and then skipped. Up to 512 characters each of error.code, param and
                        // message go into Data as Providercode, Providerparam and Providermessage.
                        // Malformed or differently shaped bodies are ignored, so the HTTP failure
                        // is still thrown.
                        if(errorBytes.Length<=4096)try{using(var error=JsonDocument.Parse(errorBytes.ToArray())){var value=error.RootElement.GetProperty("error");foreach(var name in new[]{"code","param","message"}){JsonElement part;if(value.TryGetProperty(name,out part)&&part.ValueKind==JsonValueKind.String){string text=part.GetString();if(text!=null)failure.Data["Provider"+name]=text.Substring(0,Math.Min(text.Length,512));}}}}catch(JsonException){}catch(KeyNotFoundException){}catch(InvalidOperationException){}
                    }
                    throw failure;
                }
                // Same 1 MiB streamed cap as in GenerateReplyCoreAsync.
                using(var responseBody=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using(var responseBytes=new MemoryStream())
                {byte[] buffer=new byte[8192]; int read; while((read=await responseBody.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0){ if(responseBytes.Length+read>1048576)throw new InvalidDataException("AiResponseTooLarge"); responseBytes.Write(buffer,0,read);}
                // The turn is built while the document is still open; GetRawText inside
                // ReadFunctionTurn copies the output to a string before disposal.
                using(var document=JsonDocument.Parse(responseBytes.ToArray()))return ReadFunctionTurn(document.RootElement,declared);}
            }
        }}
    }
    /// <summary>Valida stato/richieste e restituisce il turno risultante.</summary>
    private static AiFunctionTurn ReadFunctionTurn(JsonElement root, AiFunctionDefinition[] declared)
    {
        // Any status other than completed throws. Data carries the incomplete reason and the
        // output and reasoning token counts when present, so a caller can see why generation
        // stopped and how many tokens it used.
        if(root.GetProperty("status").GetString()!="completed")
        {var error=new InvalidDataException("AiResponseIncomplete");JsonElement details;if(root.TryGetProperty("incomplete_details",out details)&&details.ValueKind==JsonValueKind.Object){JsonElement reason;if(details.TryGetProperty("reason",out reason)&&reason.ValueKind==JsonValueKind.String)error.Data["IncompleteReason"]=reason.GetString();}JsonElement usage;if(root.TryGetProperty("usage",out usage)&&usage.ValueKind==JsonValueKind.Object){JsonElement outputTokens;int value;if(usage.TryGetProperty("output_tokens",out outputTokens)&&outputTokens.TryGetInt32(out value))error.Data["OutputTokens"]=value;JsonElement details2;JsonElement reasoning;int reasoningValue;if(usage.TryGetProperty("output_tokens_details",out details2)&&details2.ValueKind==JsonValueKind.Object&&details2.TryGetProperty("reasoning_tokens",out reasoning)&&reasoning.TryGetInt32(out reasoningValue))error.Data["ReasoningTokens"]=reasoningValue;}throw error;}
        var output=root.GetProperty("output"); var calls=new List<AiFunctionCall>(); var messages=new List<String>();
        foreach(var item in output.EnumerateArray())
        {
            // Items are checked in order. function_call, message and reasoning are the only
            // accepted types, and any other type fails the whole turn.
            var type=item.GetProperty("type").GetString();
            if(type=="function_call")
            {
                var name=item.GetProperty("name").GetString(); var id=item.GetProperty("call_id").GetString(); var arguments=item.GetProperty("arguments").GetString();
                // The name must exactly match a declared function under ordinal ==.
                if(!declared.Any(value=>value.Name==name)) throw new InvalidDataException("AiFunctionUnknown");
                // call_id must be non-blank and unique within this turn, and arguments must be
                // present. A status, when given, must be completed.
                if(String.IsNullOrWhiteSpace(id) || calls.Any(value=>value.CallId==id) || arguments==null || item.TryGetProperty("status",out var status)&&status.GetString()!="completed") throw new InvalidDataException("AiFunctionCallInvalid");
                // Arguments must parse as a JSON object: malformed JSON throws JsonException, and
                // an array or scalar throws AiFunctionArgumentsInvalid. The original string is
                // what gets stored.
                using(var ignored=JsonDocument.Parse(arguments)) if(ignored.RootElement.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("AiFunctionArgumentsInvalid");
                calls.Add(new AiFunctionCall(id,name,arguments));
            }
            else if(type=="message")
            {
                // A refusal part anywhere fails the turn; output_text parts are collected, and
                // other part types are ignored.
                foreach(var part in item.GetProperty("content").EnumerateArray()){ if(part.GetProperty("type").GetString()=="refusal")throw new InvalidDataException("AiResponseRefused"); if(part.GetProperty("type").GetString()=="output_text")messages.Add(part.GetProperty("text").GetString());}
            }
            else if(type!="reasoning")throw new InvalidDataException("AiFunctionOutputInvalid");
        }
        // The turn is valid with at least one call or some non-blank text. For example, two
        // function calls with no message give empty text and two calls.
        var text=String.Join("\n",messages); if(calls.Count==0&&String.IsNullOrWhiteSpace(text))throw new InvalidDataException("AiResponseEmpty");
        // The raw output array is returned verbatim alongside the parsed calls, including any
        // reasoning items.
        return new AiFunctionTurn(text,calls.ToArray(),output.GetRawText());
    }
    /// <summary>Genera output testuale con ricerca web nativa e fonti verificate tramite Responses.</summary>
    public Task<AiWebSearchReply> GenerateWithWebSearchAsync(AiTextConnection connection, string instructions, string input, CancellationToken token = default)
    {return GenerateReplyCoreAsync(connection, instructions, input, null, true, token);}
    /// <summary>Estrae soltanto URL http/https senza credenziali dalla risposta.</summary>
    private static String[] ReadWebSources(JsonElement root) { HashSet<string> sources=new HashSet<string>(StringComparer.Ordinal);
        // Keeps only absolute http or https URLs of at most 2048 characters with no user-info
        // part, and ignores non-string values. It strips the fragment and adds the result to an
        // ordinal set, so the same page cited with different fragments appears once.
        Action<JsonElement> AddSource=(value)=>{if(value.ValueKind!=JsonValueKind.String)return;string source=value.GetString();Uri parsed;if(source==null||source.Length>2048||!Uri.TryCreate(source,UriKind.Absolute,out parsed)||(parsed.Scheme!="https"&&parsed.Scheme!="http")||parsed.UserInfo.Length!=0)return;sources.Add(new UriBuilder(parsed){Fragment=""}.Uri.AbsoluteUri);};
        foreach(var item in root.GetProperty("output").EnumerateArray())
        {
            JsonElement type;
            // Items without a type are skipped rather than failing the reply.
            if(!item.TryGetProperty("type",out type))continue;
            JsonElement status;JsonElement action;JsonElement sourcesList;
            // Sources come from the url of each object entry in the action of a completed
            // web_search_call.
            if(type.GetString()=="web_search_call"&&item.TryGetProperty("status",out status)&&status.GetString()=="completed"&&item.TryGetProperty("action",out action)&&action.TryGetProperty("sources",out sourcesList)&&sourcesList.ValueKind==JsonValueKind.Array)foreach(var source in sourcesList.EnumerateArray())if(source.ValueKind==JsonValueKind.Object){JsonElement url;if(source.TryGetProperty("url",out url))AddSource(url);} 
            if(type.GetString()=="message"&&item.TryGetProperty("content",out var content))
            {
                foreach(var part in content.EnumerateArray())
                    if(part.TryGetProperty("annotations",out var annotations))
                        foreach(var annotation in annotations.EnumerateArray())
                        {
                            // Pages from url_citation annotations on message parts are also
                            // collected, so cited pages missing from the search list are still
                            // reported.
                            if(annotation.TryGetProperty("type",out var annotationType)&&annotationType.GetString()=="url_citation"&&annotation.TryGetProperty("url",out var url))AddSource(url);
                        }
            }
        }
        // The order follows HashSet enumeration, which the collection does not guarantee to match
        // insertion order.
        return sources.ToArray(); }
}
}
