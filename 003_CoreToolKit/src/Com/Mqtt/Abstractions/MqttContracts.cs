/*
 * Declares the MQTT client contracts: option enums, a clock and reconnect-delay abstraction, a
 * router from topic filters to async handlers, and IMqttService, which exposes connection state,
 * four events and async connect, disconnect, publish, subscribe and unsubscribe calls. Only types
 * are declared here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Declaration order gives AtMostOnce, AtLeastOnce and ExactlyOnce the values 0, 1 and 2, the
    /// QoS numbers of the MQTT standard, so reordering them changes any cast between the two.
    /// </summary>
    public enum MqttQualityOfService
    {
        AtMostOnce,
        AtLeastOnce,
        ExactlyOnce
    }

    public enum MqttProtocolVersion
    {
        V311,
        V500
    }

    /// <summary>
    /// Retain handling is an MQTT 5 subscription option; its three members likewise take 0, 1 and 2
    /// in declaration order.
    /// </summary>
    public enum MqttRetainHandling
    {
        SendAtSubscribe,
        SendAtSubscribeIfNew,
        DoNotSend
    }

    public enum MqttSslProtocol
    {
        None,
        Tls12,
        Tls13
    }

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting,
        Faulted
    }

    public interface ITimeProvider
    {
        DateTimeOffset UtcNow { get; }

        Task Delay(TimeSpan delay, CancellationToken ct);
    }

    public interface IReconnectPolicy
    {
        TimeSpan GetNextDelay();

        void Reset();
    }

    public interface IMqttMessageRouter
    {
        void Register(string topicFilter, Func<MqttReceivedMessage, CancellationToken, Task> handler);

        void Unregister(string topicFilter, Func<MqttReceivedMessage, CancellationToken, Task> handler);

        Task RouteAsync(MqttReceivedMessage message, CancellationToken ct);
    }

    public interface IMqttService
    {
        event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;
        event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
        event EventHandler<MqttErrorEventArgs>? ErrorOccurred;
        event EventHandler<MqttLogEventArgs>? LogEmitted;

        ConnectionState State { get; }
        bool IsConnected { get; }
        MqttConnectionInfo Info { get; }

        Task ConnectAsync(MqttConnectionOptions options, CancellationToken ct);
        Task DisconnectAsync(CancellationToken ct);
        Task PublishAsync(MqttPublishRequest request, CancellationToken ct);
        Task SubscribeAsync(MqttSubscriptionRequest request, CancellationToken ct);
        Task UnsubscribeAsync(string topicFilter, CancellationToken ct);
    }
}
