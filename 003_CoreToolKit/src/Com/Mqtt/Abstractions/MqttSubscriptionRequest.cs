namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents a request to subscribe to a specific MQTT topic filter.
    /// </summary>
    public sealed class MqttSubscriptionRequest
    {
        /// <summary>
        /// Gets or sets the wildcard-capable topic filter for subscription.
        /// </summary>
        public string TopicFilter { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the maximum quality of service level for message delivery to the client.
        /// </summary>
        public MqttQualityOfService QoS { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether messages published by the client on the matching topic 
        /// should be delivered back to it.
        /// </summary>
        public bool NoLocal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the original retain flag from publishers should be preserved on incoming messages.
        /// </summary>
        public bool RetainAsPublished { get; set; }

        /// <summary>
        /// Gets or sets the strategy for delivering retained messages matching this subscription.
        /// </summary>
        public MqttRetainHandling RetainHandling { get; set; }
    }
}
