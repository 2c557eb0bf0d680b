using System;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents the TLS/SSL configuration settings for a secure MQTT connection.
    /// </summary>
    public sealed class MqttTlsOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether TLS/SSL encryption should be enabled for the connection.
        /// </summary>
        public bool UseTls { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to bypass certificate validation errors (insecure).
        /// </summary>
        public bool AllowUntrusted { get; set; }

        /// <summary>
        /// Gets or sets the raw binary data of the custom Certificate Authority (CA) certificate.
        /// </summary>
        public byte[]? CaCert { get; set; }

        /// <summary>
        /// Gets or sets the raw binary data of the client authentication certificate.
        /// </summary>
        public byte[]? ClientCert { get; set; }

        /// <summary>
        /// Gets or sets the specific SSL protocol to use during the handshake.
        /// </summary>
        public MqttSslProtocol SslProtocol { get; set; }

        /// <summary>
        /// Gets or sets the target host name used for secure certificate matching.
        /// </summary>
        public string? TargetHost { get; set; }

        /// <summary>
        /// Gets or sets a custom function to handle user-defined certificate validation logic.
        /// </summary>
        public Func<object, bool>? ValidationCallback { get; set; }
    }
}
