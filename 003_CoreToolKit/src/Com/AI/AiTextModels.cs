using System;
using System.Text.Json;

namespace CoreToolKit.Com.AI {
    /// <summary>Wire protocols AiTextClient speaks; any other value is refused by Validate.</summary>
    public enum AiTextProtocol { OpenAIResponses, OpenAIChat, AnthropicMessages, OllamaChat, AnythingLLM }

    /// <summary>A file sent with a request: PDF, PNG, JPEG or, for the workbook call, XLSX.</summary>
    public sealed class AiInputDocument {
        public string Name { get; set; }
        public string MediaType { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>A named JSON Schema the structured reply must follow.</summary>
    public sealed class AiJsonOutputFormat {
        public string Name { get; set; }
        public string SchemaJson { get; set; }
    }

    /// <summary>Reply text with the web sources found and whether the search ran.</summary>
    public sealed class AiWebSearchReply {
        public AiWebSearchReply(string text, string[] sources, bool executed) { Text = text; Sources = sources; Executed = executed; }
        public string Text { get; }
        public string[] Sources { get; }
        public bool Executed { get; }
    }

    /// <summary>A function the model may call; Parameters is its JSON Schema.</summary>
    public sealed class AiFunctionDefinition {
        public string Name { get; set; }
        public string Description { get; set; }
        public JsonElement Parameters { get; set; }
    }

    /// <summary>One function call asked for by the model, with its JSON arguments.</summary>
    public sealed class AiFunctionCall {
        public AiFunctionCall(string callId, string name, string arguments) { CallId = callId; Name = name; Arguments = arguments; }
        public string CallId { get; }
        public string Name { get; }
        public string Arguments { get; }
    }

    /// <summary>A model turn: its text, the calls it asks for and the raw output items to send back.</summary>
    public sealed class AiFunctionTurn {
        public AiFunctionTurn(string text, AiFunctionCall[] calls, string rawOutputJson) { Text = text; Calls = calls; RawOutputJson = rawOutputJson; }
        public string Text { get; }
        public AiFunctionCall[] Calls { get; }
        public string RawOutputJson { get; }
    }
}
