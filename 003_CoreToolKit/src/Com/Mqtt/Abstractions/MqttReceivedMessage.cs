using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents an inbound MQTT message payload received from a broker.
    /// </summary>
    public sealed class MqttReceivedMessage
    {
        /// <summary>
        /// Gets or sets the topic string under which the message was published.
        /// </summary>
        public string Topic { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the binary message payload.
        /// </summary>
        public ReadOnlyMemory<byte> Payload { get; set; } = ReadOnlyMemory<byte>.Empty;

        /// <summary>
        /// Gets or sets the quality of service setting applied to this message.
        /// </summary>
        public MqttQualityOfService QoS { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is a retained message returned by the broker upon subscription.
        /// </summary>
        public bool Retain { get; set; }

        /// <summary>
        /// Gets or sets the timestamp capturing when the message was received.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the optional network packet identifier, typically populated only for QoS 1+ messages.
        /// </summary>
        public int? PacketId { get; set; }

        /// <summary>
        /// Gets or sets the optional custom name-value user properties received from the broker (MQTT 5 specific).
        /// </summary>
        public IReadOnlyList<MqttUserProperty>? UserProperties { get; set; }
    }
}
