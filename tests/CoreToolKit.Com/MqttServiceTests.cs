/*
 * Tests MqttService against MQTTnet brokers started in-process on loopback ports. The tests cover
 * publish and subscribe through both the MessageReceived event and a topic router, and
 * reconnection that replays subscriptions after the broker restarts. They also cover a failed
 * first connect that faults without entering the reconnect loop, and a TLS connection validated
 * against a CA generated in the test. Each test connects, waits on a TaskCompletionSource or on
 * polled state with a time limit, then disconnects.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CoreToolKit.Com.Mqtt.Abstractions;
using CoreToolKit.Com.Mqtt.MqttNet;
using CoreToolKit.Com.Mqtt.Runtime;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace Program.Tests.CoreToolKitCom;

public sealed class MqttServiceTests
{
    /// <summary>
    /// Starts a broker with only its plain endpoint, bound to loopback on the given port, and
    /// returns it already running.
    /// </summary>
    private static async Task<MqttServer> StartBroker(int port)
    {
        var factory = new MqttServerFactory();
        var options = factory.CreateServerOptionsBuilder().WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build();
        var server = factory.CreateMqttServer(options);
        await server.StartAsync();
        return server;
    }

    /// <summary>
    /// All clients share the host and a 15 second timeout. Each connection gets its own client id,
    /// since an MQTT broker drops an existing session when another client connects with the same
    /// id.
    /// </summary>
    private static MqttConnectionOptions Options(int port, string id) =>
        new MqttConnectionOptions { Host = "127.0.0.1", Port = port, ClientId = id, Timeout = TimeSpan.FromSeconds(15) };

    [Fact]
    public async Task PublishedMessageReachesSubscriberAndRouter()
    {
        int port = Loopback.FreePort();
        using var broker = await StartBroker(port);
        var router = new MqttMessageRouter();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that delivers the message.
        var routed = new TaskCompletionSource<MqttReceivedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The single-level wildcard + matches exactly one topic level, so plant/l1/temp matches
        // this filter and reaches the router handler.
        router.Register("plant/+/temp", (m, _) => { routed.TrySetResult(m); return Task.CompletedTask; });
        var subscriber = new MqttService(router: router);
        var received = new TaskCompletionSource<MqttReceivedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult is used because AtLeastOnce may deliver a message more than once; later
        // deliveries are then ignored instead of throwing.
        subscriber.MessageReceived += (_, e) => received.TrySetResult(e.Message);
        var publisher = new MqttService();

        await subscriber.ConnectAsync(Options(port, "sub"), CancellationToken.None);
        // Subscribing completes before the publisher connects and publishes, because a broker does
        // not hold a non-retained message for a filter nobody has subscribed to yet.
        await subscriber.SubscribeAsync(new MqttSubscriptionRequest { TopicFilter = "plant/+/temp", QoS = MqttQualityOfService.AtLeastOnce }, CancellationToken.None);
        await publisher.ConnectAsync(Options(port, "pub"), CancellationToken.None);
        await publisher.PublishAsync(new MqttPublishRequest { Topic = "plant/l1/temp", Payload = Encoding.UTF8.GetBytes("21.5"), QoS = MqttQualityOfService.AtLeastOnce }, CancellationToken.None);

        // The same message must arrive both through the MessageReceived event and through the
        // router, each within 10 seconds.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("21.5", Encoding.UTF8.GetString(message.Payload.Span));
        Assert.Equal(MqttQualityOfService.AtLeastOnce, message.QoS);
        Assert.Equal("plant/l1/temp", (await routed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Topic);
        Assert.Equal(ConnectionState.Connected, subscriber.State);
        Assert.Equal(false, subscriber.Info.SessionPresent);
        Assert.Equal("127.0.0.1", subscriber.Info.Server);

        await subscriber.DisconnectAsync(CancellationToken.None);
        await publisher.DisconnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Disconnected, subscriber.State);
    }

    [Fact]
    public async Task DroppedLinkReconnectsAndReplaysSubscriptions()
    {
        int port = Loopback.FreePort();
        var broker = await StartBroker(port);
        // Short backoff values keep reconnect attempts frequent, so the service reconnects soon
        // after the broker comes back.
        var service = new MqttService(reconnectPolicy: new ExponentialBackoffReconnectPolicy(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(300)));
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.MessageReceived += (_, e) => received.TrySetResult(e.Message.Topic);
        await service.ConnectAsync(Options(port, "drop"), CancellationToken.None);
        await service.SubscribeAsync(new MqttSubscriptionRequest { TopicFilter = "line/state" }, CancellationToken.None);

        // Stopping and disposing the broker drops the link. Because the first connect had
        // succeeded, the service is expected to move to Reconnecting rather than Faulted.
        await broker.StopAsync();
        broker.Dispose();
        await Loopback.Until(() => service.State == ConnectionState.Reconnecting);
        // A new broker on the same port knows nothing of the old subscription, so the later
        // message can only arrive if the service subscribes again after reconnecting.
        using var restarted = await StartBroker(port);
        await Loopback.Until(() => service.State == ConnectionState.Connected);

        var publisher = new MqttService();
        await publisher.ConnectAsync(Options(port, "pub2"), CancellationToken.None);
        // The pause leaves time after connecting before publishing, so the publish does not race
        // the resubscription.
        await Task.Delay(200);
        await publisher.PublishAsync(new MqttPublishRequest { Topic = "line/state", Payload = new byte[] { 1 } }, CancellationToken.None);
        Assert.Equal("line/state", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await service.DisconnectAsync(CancellationToken.None);
        await publisher.DisconnectAsync(CancellationToken.None);
    }

    [Fact]
    public async Task FailedFirstConnectFaultsWithoutReconnecting()
    {
        // With 10 ms delays, any reconnect attempt would repeat many times during the one second
        // wait. A single error count therefore shows that none was made.
        var service = new MqttService(reconnectPolicy: new ExponentialBackoffReconnectPolicy(TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10)));
        int errors = 0;
        service.ErrorOccurred += (_, _) => Interlocked.Increment(ref errors);

        // Nothing listens on a freshly freed port, so the first connect throws
        // MqttServiceException.
        await Assert.ThrowsAsync<MqttServiceException>(() => service.ConnectAsync(Options(Loopback.FreePort(), "none"), CancellationToken.None));
        await Task.Delay(1000);

        Assert.Equal(ConnectionState.Faulted, service.State);
        Assert.Equal(1, Volatile.Read(ref errors));

        // A broker that refuses the login answers instead of dropping the link: the same way.
        int port = Loopback.FreePort();
        using var broker = await StartBroker(port);
        // The handler refuses any password other than "right" with a connect reason code, so the
        // broker answers with a refusal instead of closing the socket.
        broker.ValidatingConnectionAsync += e =>
        {
            if (e.Password != "right")
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        var refused = Options(port, "refused");
        refused.Username = "user";
        refused.Password = "wrong";
        // The same service instance is reused. The refused login must also throw, leave the
        // service Faulted, and raise exactly one more error, bringing the count to two.
        await Assert.ThrowsAsync<MqttServiceException>(() => service.ConnectAsync(refused, CancellationToken.None));
        Assert.Equal(ConnectionState.Faulted, service.State);
        Assert.Equal(2, Volatile.Read(ref errors));
    }

    [Fact]
    public async Task TlsConnectsOnTheConfiguredPortTrustingTheGivenCa()
    {
        // The CA is a self-signed certificate marked as an authority allowed to sign certificates,
        // valid from a day ago for two days.
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Plant CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // The leaf is signed by the CA and its validity lies inside the CA's. CopyWithPrivateKey
        // attaches the key so the broker can use the certificate in the TLS handshake.
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1, 2, 3, 4 });
        using var certificate = issued.CopyWithPrivateKey(key);
        int port = Loopback.FreePort();
        var factory = new MqttServerFactory();
        // WithoutDefaultEndpoint leaves only the encrypted endpoint open, so the client can
        // succeed only through TLS on this port. The certificate is passed as PFX bytes that
        // include its private key.
        var options = factory.CreateServerOptionsBuilder().WithoutDefaultEndpoint().WithEncryptedEndpoint()
            .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback).WithEncryptedEndpointPort(port)
            .WithEncryptionCertificate(certificate.Export(X509ContentType.Pfx)).Build();
        using var broker = factory.CreateMqttServer(options);
        await broker.StartAsync();

        var service = new MqttService();
        var connection = Options(port, "tls");
        // The client trusts the generated CA through CaCert, since that CA is in no system store,
        // and requests TLS 1.2.
        connection.TlsOptions = new MqttTlsOptions { UseTls = true, CaCert = ca.Export(X509ContentType.Cert), SslProtocol = MqttSslProtocol.Tls12 };
        await service.ConnectAsync(connection, CancellationToken.None);

        Assert.True(service.IsConnected);
        await service.DisconnectAsync(CancellationToken.None);
    }
}
