/*
 * Checks a set of settings for a text-generation service before use: an endpoint, a model name, an
 * optional key, an output-token cap, a timeout and a version string. Validate throws one
 * ArgumentException for any bad field, so callers should run it after filling in the properties
 * and before connecting.
 */
using System;
using System.Linq;
using System.Net.Http;

namespace CoreToolKit.Com.AI {
    public sealed class AiTextConnection {
        public AiTextProtocol Protocol { get; set; }
        public Uri Endpoint { get; set; }
        public string Model { get; set; }
        public string ApiKey { get; set; }
        public int MaximumOutputTokens { get; set; } = 4096;
        public int TimeoutSeconds { get; set; } = 120;
        public bool AllowInsecureHttp { get; set; }
        public string AnthropicVersion { get; set; } = "2023-06-01";
        /// <summary>
        /// Accepts only an absolute endpoint with no user info, query or fragment whose path ends
        /// in "/"; a model of 1 to 200 characters with no control characters; 64 to 32768 output
        /// tokens; and 1 to 600 seconds. The key may be null.
        /// </summary>
        public void Validate() {
            if (!Enum.IsDefined(typeof(AiTextProtocol), Protocol) || Endpoint == null
                || !Endpoint.IsAbsoluteUri || Endpoint.UserInfo.Length != 0
                || Endpoint.Query.Length != 0 || Endpoint.Fragment.Length != 0
                || !Endpoint.AbsolutePath.EndsWith("/", StringComparison.Ordinal)
                || Endpoint.Scheme != "https" && (!AllowInsecureHttp || Endpoint.Scheme != "http")
                || string.IsNullOrWhiteSpace(Model) || Model.Length > 200
                || Model.Any(char.IsControl)
                || MaximumOutputTokens < 64 || MaximumOutputTokens > 32768
                || TimeoutSeconds < 1 || TimeoutSeconds > 600
                || ApiKey != null && (ApiKey.Length > 8192 || ApiKey.Any(char.IsControl))
                || string.IsNullOrWhiteSpace(AnthropicVersion) || AnthropicVersion.Length > 40
                || AnthropicVersion.Any(char.IsControl))
                throw new ArgumentException("AiConnectionInvalid");
        }
    }
}
