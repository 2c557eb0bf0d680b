using System;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents the configuration options for an MQTT client connection.
    /// </summary>
    public sealed class MqttConnectionOptions
    {
        /// <summary>
        /// Gets or sets the hostname or IP address of the MQTT broker.
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the network port of the MQTT broker.
        /// Defaults to 1883 for unencrypted connections.
        /// </summary>
        public int Port { get; set; } = 1883;

        /// <summary>
        /// Gets or sets the unique client identifier for the connection.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the optional username for authentication.
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// Gets or sets the optional password for authentication.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the client should discard any previous session state upon connection.
        /// </summary>
        public bool CleanSession { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum time interval between control packets sent by the client.
        /// </summary>
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Gets or sets the timeout duration for socket connection operations.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gets or sets the optional Last Will and Testament message published by the broker if the connection drops unexpectedly.
        /// </summary>
        public MqttPublishRequest? WillMessage { get; set; }

        /// <summary>
        /// Gets or sets the optional Transport Layer Security (TLS) configuration.
        /// </summary>
        public MqttTlsOptions? TlsOptions { get; set; }

        /// <summary>
        /// Gets or sets the MQTT protocol version to negotiate.
        /// </summary>
        public MqttProtocolVersion ProtocolVersion { get; set; }
    }
}
