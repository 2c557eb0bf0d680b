using System;
using System.Collections.Generic;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents an instruction to publish an outbound MQTT message to a broker.
    /// </summary>
    public sealed class MqttPublishRequest
    {
        /// <summary>
        /// Gets or sets the topic string to which the message is published.
        /// </summary>
        public string Topic { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the binary content of the outbound message.
        /// </summary>
        public ReadOnlyMemory<byte> Payload { get; set; } = ReadOnlyMemory<byte>.Empty;

        /// <summary>
        /// Gets or sets the requested quality of service level for message delivery.
        /// </summary>
        public MqttQualityOfService QoS { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the broker should retain this message for future subscribers.
        /// </summary>
        public bool Retain { get; set; }

        /// <summary>
        /// Gets or sets an optional standard MIME content type description (MQTT 5 specific).
        /// </summary>
        public string? ContentType { get; set; }

        /// <summary>
        /// Gets or sets an optional binary correlation data buffer (MQTT 5 specific).
        /// </summary>
        public ReadOnlyMemory<byte>? CorrelationData { get; set; }

        /// <summary>
        /// Gets or sets the optional custom name-value user properties collection (MQTT 5 specific).
        /// </summary>
        public IReadOnlyList<MqttUserProperty>? UserProperties { get; set; }
    }
}
