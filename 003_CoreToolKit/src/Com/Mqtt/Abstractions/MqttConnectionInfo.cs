using System;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents detailed metadata and diagnostic information about an MQTT client session.
    /// </summary>
    public sealed class MqttConnectionInfo
    {
        /// <summary>
        /// Gets or sets the hostname or IP address of the connected MQTT broker.
        /// </summary>
        public string? Server { get; set; }

        /// <summary>
        /// Gets or sets the client identifier associated with the session.
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the broker restored an existing persistent session state.
        /// </summary>
        public bool? SessionPresent { get; set; }

        /// <summary>
        /// Gets or sets the timestamp capturing the most recent successful connection time.
        /// </summary>
        public DateTimeOffset? LastConnectedAt { get; set; }

        /// <summary>
        /// Gets or sets a human-readable description of the reason for the most recent disconnection.
        /// </summary>
        public string? LastDisconnectReason { get; set; }
    }
}
