/*
 * Drives the AI text client and the French business registry client against local servers. A
 * Provider wraps an HttpListener on a free loopback port under /v1/. It answers each request with
 * a scripted JSON reply and status, and records the last path, body and Authorization header. Each
 * test sets Reply before a call and inspects the recorded fields after it. The registry test
 * instead runs a one-shot TLS server on a raw TcpListener with a self-signed certificate, which
 * the client accepts by thumbprint.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CoreToolKit.Com.AI;
using CoreToolKit.Com.BusinessRegistry;

namespace Program.Tests.CoreToolKitCom;

public sealed class HttpClientsTests
{
    /// <summary>Answers each POST on the prefix with the reply for its path, and keeps the last request.</summary>
    private sealed class Provider : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Uri Endpoint;
        /// <summary>
        /// The listener loop writes these before it sends the reply, and each request overwrites
        /// them, so after an awaited call they describe that call.
        /// </summary>
        public string Path = "", Body = "", Authorization = "";
        public int Status = 200;
        public Func<string, string> Reply = _ => "{}";

        public Provider()
        {
            int port = Loopback.FreePort();
            Endpoint = new Uri($"http://127.0.0.1:{port}/v1/");
            _listener.Prefixes.Add(Endpoint.AbsoluteUri);
            _listener.Start();
            // Serves requests one after another until Close makes GetContextAsync throw, which
            // ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    Path = context.Request.Url!.AbsolutePath;
                    Authorization = context.Request.Headers["Authorization"] ?? "";
                    using (var reader = new StreamReader(context.Request.InputStream)) Body = await reader.ReadToEndAsync();
                    // The reply is computed from the request body and sent with the current
                    // Status, so a test can change either one between calls.
                    byte[] bytes = Encoding.UTF8.GetBytes(Reply(Body));
                    context.Response.StatusCode = Status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// AllowInsecureHttp is set because the endpoint is plain http; the model name is checked
        /// in the request body, and for AnythingLLM in the path.
        /// </summary>
        public AiTextConnection Connection(AiTextProtocol protocol) => new AiTextConnection
        {
            Protocol = protocol, Endpoint = Endpoint, Model = "local-model", ApiKey = "k-test", AllowInsecureHttp = true, TimeoutSeconds = 10
        };

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task AiClientSpeaksEachProtocolToTheProvider()
    {
        using var provider = new Provider();
        using var http = new HttpClient();
        var client = new AiTextClient(http);

        provider.Reply = _ => """{"status":"completed","output":[{"type":"message","content":[{"type":"output_text","text":"Bonjour"}]}]}""";
        Assert.Equal("Bonjour", await client.GenerateAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "Réponds en français", "Salut"));
        // Paths are resolved under the /v1/ endpoint, and the key travels as a Bearer
        // Authorization header.
        Assert.Equal("/v1/responses", provider.Path);
        Assert.Equal("Bearer k-test", provider.Authorization);
        Assert.Equal("local-model", JsonDocument.Parse(provider.Body).RootElement.GetProperty("model").GetString());

        provider.Reply = _ => """{"choices":[{"finish_reason":"stop","message":{"content":"Salut"}}]}""";
        Assert.Equal("Salut", await client.GenerateAsync(provider.Connection(AiTextProtocol.OpenAIChat), "i", "x"));
        Assert.Equal("/v1/chat/completions", provider.Path);

        provider.Reply = _ => """{"done":true,"message":{"content":"Ollama"}}""";
        var png = new AiInputDocument { Name = "p.png", MediaType = "image/png", Content = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0 } };
        // The Ollama route is api/chat under the endpoint, and the document bytes go into the body
        // as Base64.
        Assert.Equal("Ollama", await client.GenerateWithDocumentsAsync(provider.Connection(AiTextProtocol.OllamaChat), "i", "x", new[] { png }));
        Assert.Equal("/v1/api/chat", provider.Path);
        Assert.Contains(Convert.ToBase64String(png.Content), provider.Body);

        provider.Reply = _ => """{"status":"completed","output":[{"type":"message","content":[{"type":"output_text","text":"{\"lot\":42}"}]}]}""";
        // The structured call asks for a json_schema text format and returns the model's JSON
        // text, here {"lot":42}.
        string json = await client.GenerateStructuredAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "i", "x",
            new AiJsonOutputFormat { Name = "lot", SchemaJson = """{"type":"object","properties":{"lot":{"type":"integer"}}}""" });
        Assert.Equal(42, JsonDocument.Parse(json).RootElement.GetProperty("lot").GetInt32());
        Assert.Equal("json_schema", JsonDocument.Parse(provider.Body).RootElement.GetProperty("text").GetProperty("format").GetProperty("type").GetString());

        provider.Reply = _ => """{"status":"completed","output":[{"type":"web_search_call","status":"completed","action":{"sources":[{"url":"https://example.org/a#x"}]}},{"type":"message","content":[{"type":"output_text","text":"Trouvé"}]}]}""";
        // A completed web_search_call comes before the message, so Executed is set, and the cited
        // URL is returned without its #x fragment.
        var reply = await client.GenerateWithWebSearchAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "i", "x");
        Assert.True(reply.Executed);
        Assert.Equal(new[] { "https://example.org/a" }, reply.Sources);

        provider.Reply = _ => """{"status":"completed","output":[{"type":"code_interpreter_call","status":"completed"},{"type":"message","content":[{"type":"output_text","text":"{\"lot\":7}"}]}]}""";
        var xlsx = new AiInputDocument { Name = "lots.xlsx", MediaType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Content = new byte[] { 80, 75, 3, 4 } };
        // A workbook is sent with code_interpreter as the first tool, and the JSON answer is taken
        // from the message that follows the code_interpreter_call item.
        json = await client.GenerateWithWorkbookAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "i", "x", xlsx, new AiJsonOutputFormat { Name = "lot", SchemaJson = """{"type":"object"}""" });
        Assert.Equal(7, JsonDocument.Parse(json).RootElement.GetProperty("lot").GetInt32());
        Assert.Equal("code_interpreter", JsonDocument.Parse(provider.Body).RootElement.GetProperty("tools")[0].GetProperty("type").GetString());

        provider.Reply = _ => """{"textResponse":"Anything"}""";
        Assert.Equal("Anything", await client.GenerateAsync(provider.Connection(AiTextProtocol.AnythingLLM), "i", "x"));
        // For AnythingLLM the Model value becomes the workspace segment of the path.
        Assert.Equal("/v1/api/v1/workspace/local-model/chat", provider.Path);

        provider.Reply = _ => """{"status":"completed","output":[{"type":"function_call","call_id":"c1","name":"read_counter","arguments":"{\"line\":1}"}]}""";
        var function = new AiFunctionDefinition { Name = "read_counter", Description = "d", Parameters = JsonDocument.Parse("""{"type":"object"}""").RootElement };
        // The conversation is passed as a JSON array of messages, and a function_call item comes
        // back as one call with its call_id.
        var turn = await client.GenerateFunctionTurnAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "i", """[{"role":"user","content":"Compteur ?"}]""", new[] { function });
        Assert.Equal("c1", Assert.Single(turn.Calls).CallId);
        Assert.Equal("read_counter", JsonDocument.Parse(provider.Body).RootElement.GetProperty("tools")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task AiClientRejectsFailedAndIncompleteReplies()
    {
        using var provider = new Provider();
        var client = new AiTextClient(new HttpClient());
        // An Anthropic reply stopped by max_tokens counts as incomplete and is rejected even
        // though it carries text.
        provider.Reply = _ => """{"stop_reason":"max_tokens","content":[{"type":"text","text":"cut"}]}""";
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GenerateAsync(provider.Connection(AiTextProtocol.AnthropicMessages), "i", "x"));
        Assert.Equal("/v1/messages", provider.Path);

        provider.Status = 500;
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GenerateAsync(provider.Connection(AiTextProtocol.OpenAIResponses), "i", "x"));
        // A 500 status becomes an HttpRequestException whose message is a fixed code followed by
        // the status number.
        Assert.Equal("AiProviderHttp500", error.Message);
        var insecure = provider.Connection(AiTextProtocol.OpenAIResponses);
        insecure.AllowInsecureHttp = false;
        // Turning AllowInsecureHttp off for the same http endpoint makes the call fail with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GenerateAsync(insecure, "i", "x"));
    }

    [Fact]
    public async Task RegistryFindsEstablishmentOverHttps()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from a PFX export gives the server a certificate object with its private key
        // attached for SslStream.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string query = "";
        string body = """{"results":[{"nom_complet":"ACME","tva":["FR12345678901"],"siege":{"siret":"12345678900012","adresse":"1 RUE DU PORT 13002 MARSEILLE","numero_voie":"1","type_voie":"RUE","libelle_voie":"DU PORT","code_postal":"13002","libelle_commune":"MARSEILLE","etat_administratif":"A"}}]}""";
        // The server accepts a single connection, completes the TLS handshake and keeps the
        // request line. It skips the headers up to the blank line, then sends a fixed JSON body
        // with Content-Length and Connection: close.
        var server = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var reader = new StreamReader(tls);
            query = (await reader.ReadLineAsync())!;
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(bytes);
        });
        // Only the test certificate is trusted: the callback compares thumbprints and ignores the
        // policy errors reported for the self-signed chain.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert!.Thumbprint == certificate.Thumbprint };
        using var http = new HttpClient(handler);
        var registry = new FrenchBusinessRegistryClient(http, new Uri($"https://127.0.0.1:{port}/"));

        // Spaces are stripped from the SIRET, giving the 14 digits 12345678900012 seen in the
        // query.
        var found = await registry.FindBySiretAsync("123 456 789 00012");
        // Awaiting the server ensures the request line was captured before it is checked.
        await server;
        listener.Stop();

        Assert.Equal("GET /search?q=12345678900012&per_page=1 HTTP/1.1", query);
        Assert.Equal("ACME", found!.Name);
        Assert.Equal("13002", found.PostalAddress.PostalCode);
        Assert.Equal(new[] { "FR12345678901" }, found.VatNumbers);
        // An etat_administratif of "A" maps to an establishment that is not closed.
        Assert.False(found.IsClosed);
        // The registry refuses a base address that is not https, and NormalizeSiret refuses a
        // four-digit number.
        Assert.Throws<ArgumentException>(() => new FrenchBusinessRegistryClient(http, new Uri("http://127.0.0.1/")));
        Assert.Throws<ArgumentException>(() => FrenchBusinessRegistryClient.NormalizeSiret("1234"));
    }
}
