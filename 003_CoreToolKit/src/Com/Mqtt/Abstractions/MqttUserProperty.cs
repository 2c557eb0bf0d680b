namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents a custom name-value string metadata pair (User Property) within MQTT 5 packets.
    /// </summary>
    public readonly record struct MqttUserProperty(string Name, string Value);
}
