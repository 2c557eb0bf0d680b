/*
 * Wraps a single MQTTnet client behind IMqttService and adds a connection state machine, a store
 * of wanted subscriptions and automatic reconnection. ConnectAsync and DisconnectAsync run one at
 * a time under a lifecycle gate. The client's callbacks move the state when the link drops or
 * returns, and they start a background loop that retries with delays taken from the reconnect
 * policy. Subscriptions are recorded before they are sent, so each connect, whether first or
 * repeated, replays them. Incoming messages are converted to the toolkit's own types and handed to
 * listeners and the optional router on the thread pool. Errors and log lines go both to the
 * injected loggers and to events.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using CoreToolKit.Com.Mqtt.Abstractions;
using CoreToolKit.Logging;
using MQTTnet;
using MQTTnet.Adapter;
using CoreToolKit.Com.Mqtt.Runtime;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace CoreToolKit.Com.Mqtt.MqttNet
{
    public sealed class MqttService : IMqttService
    {
        private readonly ITimeProvider _timeProvider;
        private readonly IReconnectPolicy _reconnectPolicy;
        private readonly IMqttMessageRouter _router;
        private readonly EventLogger _eventLogger;
        private readonly ExceptionLogger _exceptionLogger;

        /// <summary>
        /// Serializes ConnectAsync and DisconnectAsync against each other. The client callbacks and
        /// the reconnect loop do not take this gate.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Allows only one publish at a time on the shared client.
        /// </summary>
        private readonly SemaphoreSlim _publishGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the wanted subscriptions keyed by topic filter, kept across disconnects so
        /// ResubscribeAsync can replay them. Keys compare case-insensitively, so a request for
        /// "a/B" after one for "a/b" replaces the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, MqttSubscriptionRequest> _subscriptions = new ConcurrentDictionary<string, MqttSubscriptionRequest>(StringComparer.OrdinalIgnoreCase);
        private readonly MqttClientFactory _factory = new MqttClientFactory();

        /// <summary>
        /// Created once by EnsureClient and reused for every connect and reconnect, so its
        /// callbacks are attached only once.
        /// </summary>
        private IMqttClient? _client;
        private CancellationTokenSource? _reconnectCts;
        private Task? _reconnectTask;
        /// <summary>
        /// Options from the latest ConnectAsync, reused by the reconnect loop and by the callbacks
        /// that rebuild Info. While this is null, no reconnect loop starts.
        /// </summary>
        private MqttConnectionOptions? _currentOptions;
        /// <summary>
        /// Set by DisconnectAsync and cleared by ConnectAsync. It tells OnDisconnectedAsync whether
        /// a lost link was asked for or must be re-established.
        /// </summary>
        private bool _disconnectRequested;
        private ConnectionState _state;

        public MqttService(
            EventLogger? eventLogger = null,
            ExceptionLogger? exceptionLogger = null,
            ITimeProvider? timeProvider = null,
            IReconnectPolicy? reconnectPolicy = null,
            IMqttMessageRouter? router = null)
        {
            // Each dependency left null gets a default, except the router. The router stays null
            // and is then skipped when messages arrive.
            _timeProvider = timeProvider ?? new SystemTimeProvider();
            _reconnectPolicy = reconnectPolicy ?? new ExponentialBackoffReconnectPolicy();
            _router = router;
            _eventLogger = eventLogger ?? new EventLogger("");
            _exceptionLogger = exceptionLogger ?? new ExceptionLogger("");
            Info = new MqttConnectionInfo();
        }

        public event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;
        public event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
        public event EventHandler<MqttErrorEventArgs>? ErrorOccurred;
        public event EventHandler<MqttLogEventArgs>? LogEmitted;

        public ConnectionState State => _state;
        public bool IsConnected => _client?.IsConnected == true;
        public MqttConnectionInfo Info { get; private set; }

        public async Task ConnectAsync(MqttConnectionOptions options, CancellationToken ct)
        {
            if (options is null)
                throw new ArgumentNullException(nameof(options));

            // Invalid options throw before the gate is awaited, so a bad call fails without
            // waiting behind another lifecycle call.
            ValidateOptions(options);
            await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _disconnectRequested = false;
                _currentOptions = options;
                // Stops any running reconnect loop first, so it cannot race this connect on the
                // same client.
                CancelReconnectLoop();
                UpdateState(ConnectionState.Connecting);

                EnsureClient();
                var clientOptions = BuildClientOptions(options);
                MqttClientConnectResult connectResult;

                try
                {
                    // On failure, a refused connect included, the state stays Faulted and no
                    // reconnect loop is started. The caller gets the error wrapped in MqttServiceException.
                    connectResult = await _client!.ConnectAsync(clientOptions, ct).ConfigureAwait(false);
                    ThrowIfRefused(connectResult);
                }
                catch (Exception ex)
                {
                    UpdateState(ConnectionState.Faulted);
                    RaiseError(ex, nameof(ConnectAsync));
                    throw new MqttServiceException("Failed to connect to MQTT broker.", ex);
                }

                // Reached only after a connect that was neither thrown nor refused. The policy
                // reset makes the next outage start again from its first delay.
                UpdateInfo(options, connectResult.IsSessionPresent);
                UpdateState(ConnectionState.Connected);
                _reconnectPolicy.Reset();

                // Replays every stored subscription. An error here is neither caught nor wrapped,
                // so it reaches the caller while the state is already Connected.
                await ResubscribeAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        public async Task DisconnectAsync(CancellationToken ct)
        {
            await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The flag and the Disconnecting state are set before the client disconnects. The
                // DisconnectedAsync callback this triggers therefore sees the request and does not
                // start a reconnect loop, and a running loop stops at its next condition check.
                _disconnectRequested = true;
                UpdateState(ConnectionState.Disconnecting);
                CancelReconnectLoop();

                // When the client is missing or already down, nothing is sent, and the state still
                // ends at Disconnected.
                if (_client?.IsConnected == true)
                {
                    var disconnectOptions = new MqttClientDisconnectOptions
                    {
                        Reason = MqttClientDisconnectOptionsReason.NormalDisconnection
                    };
                    await _client.DisconnectAsync(disconnectOptions, ct).ConfigureAwait(false);
                }

                UpdateState(ConnectionState.Disconnected);
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        public async Task PublishAsync(MqttPublishRequest request, CancellationToken ct)
        {
            if (request is null)
                throw new ArgumentNullException(nameof(request));

            // Fails at once when offline, before waiting on the publish gate, and raises no
            // ErrorOccurred event in that case.
            if (_client?.IsConnected != true)
                throw new MqttServiceException("MQTT client is not connected.");

            await _publishGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Errors while building the message, not only while sending it, reach the catch
                // below, are raised as events and are wrapped.
                var message = new MqttApplicationMessage
                {
                    Topic = request.Topic,
                    PayloadSegment = new ArraySegment<byte>(request.Payload.ToArray()),
                    QualityOfServiceLevel = MapQoS(request.QoS),
                    Retain = request.Retain,
                    ContentType = request.ContentType,
                    CorrelationData = request.CorrelationData?.ToArray(),
                    UserProperties = MapUserPropertiesToMqttNet(request.UserProperties)
                };

                await _client.PublishAsync(message, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RaiseError(ex, nameof(PublishAsync));
                throw new MqttServiceException("Failed to publish MQTT message.", ex);
            }
            finally
            {
                _publishGate.Release();
            }
        }

        public async Task SubscribeAsync(MqttSubscriptionRequest request, CancellationToken ct)
        {
            if (request is null)
                throw new ArgumentNullException(nameof(request));

            if (string.IsNullOrWhiteSpace(request.TopicFilter))
                throw new MqttServiceException("Topic filter is required.");

            // Stored before the broker is contacted. A request made while offline, or one whose
            // subscribe call fails, is therefore still replayed on the next connect.
            _subscriptions[request.TopicFilter] = request;

            // While offline the method returns without error, and the subscription takes effect on
            // the next connect.
            if (_client?.IsConnected == true)
            {
                try
                {
                    var subscribeOptions = BuildSubscriptionOptions(request);
                    await _client.SubscribeAsync(subscribeOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RaiseError(ex, nameof(SubscribeAsync));
                    throw new MqttServiceException("Failed to subscribe to MQTT topic.", ex);
                }
            }
        }

        public async Task UnsubscribeAsync(string topicFilter, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(topicFilter))
                throw new MqttServiceException("Topic filter is required.");

            // Removed locally first, so the filter is no longer replayed even if the broker call
            // below fails.
            _subscriptions.TryRemove(topicFilter, out _);

            if (_client?.IsConnected == true)
            {
                try
                {
                    await _client.UnsubscribeAsync(topicFilter, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RaiseError(ex, nameof(UnsubscribeAsync));
                    throw new MqttServiceException("Failed to unsubscribe from MQTT topic.", ex);
                }
            }
        }

        private void EnsureClient()
        {
            if (_client != null)
                return;

            // This is the only place handlers are attached, which keeps them from being added
            // twice when ConnectAsync runs again.
            _client = _factory.CreateMqttClient();
            _client.ConnectedAsync += OnConnectedAsync;
            _client.DisconnectedAsync += OnDisconnectedAsync;
            _client.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
        }

        /// <summary>
        /// Runs for each successful connect, whether started by ConnectAsync or by the reconnect
        /// loop. Both of those also set Connected, but UpdateState ignores repeats, so listeners
        /// see the transition once.
        /// </summary>
        private Task OnConnectedAsync(MqttClientConnectedEventArgs args)
        {
            if (_currentOptions != null)
                UpdateInfo(_currentOptions, args.ConnectResult.IsSessionPresent);

            UpdateState(ConnectionState.Connected);
            _reconnectPolicy.Reset();
            RaiseLog(LogLevel.Information, "MQTT connected.");
            return Task.CompletedTask;
        }

        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs args)
        {
            // A connect attempt that failed is not a dropped link: ConnectAsync and the running
            // loop handle it.
            if (!args.ClientWasConnected)
                return Task.CompletedTask;

            // Info is rebuilt with the broker's reason string, or with the exception message when
            // there is none. LastConnectedAt keeps its previous value unless the client still
            // reports itself connected.
            if (_currentOptions != null)
                UpdateInfo(_currentOptions, null, args.ReasonString ?? args.Exception?.Message);

            RaiseLog(LogLevel.Warning, "MQTT disconnected.", args.Exception);

            // A requested disconnect ends here. Any other loss moves to Reconnecting and starts
            // the background loop.
            if (_disconnectRequested)
            {
                UpdateState(ConnectionState.Disconnected);
                return Task.CompletedTask;
            }

            UpdateState(ConnectionState.Reconnecting);
            StartReconnectLoop();
            return Task.CompletedTask;
        }

        private Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
        {
            // The message is copied into the toolkit type here, while the MQTTnet arguments are
            // still in hand. A null topic becomes an empty string, a packet identifier of 0
            // becomes a null PacketId, and Timestamp comes from the injected time provider.
            var message = new MqttReceivedMessage
            {
                Topic = args.ApplicationMessage.Topic ?? string.Empty,
                Payload = args.ApplicationMessage.Payload.ToArray(),
                QoS = MapQoS(args.ApplicationMessage.QualityOfServiceLevel),
                Retain = args.ApplicationMessage.Retain,
                PacketId = args.PacketIdentifier != 0 ? (int?)args.PacketIdentifier : null,
                UserProperties = MapUserPropertiesFromMqttNet(args.ApplicationMessage.UserProperties),
                Timestamp = _timeProvider.UtcNow
            };

            // Listeners and the router run on the thread pool and are not awaited, so the callback
            // returns at once and a slow handler does not hold up the client. Within that task,
            // MessageReceived fires before routing starts.
            _ = Task.Run(async () =>
            {
                MessageReceived?.Invoke(this, new MqttMessageReceivedEventArgs(message));
                if (_router != null)
                    await _router.RouteAsync(message, CancellationToken.None).ConfigureAwait(false);
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends one SUBSCRIBE per stored filter. The first failure stops the rest and propagates
        /// to the caller. Does nothing while disconnected or when no subscriptions are stored.
        /// </summary>
        private async Task ResubscribeAsync(CancellationToken ct)
        {
            if (_client?.IsConnected != true || _subscriptions.IsEmpty)
                return;

            foreach (var subscription in _subscriptions.Values)
            {
                var options = BuildSubscriptionOptions(subscription);
                await _client.SubscribeAsync(options, ct).ConfigureAwait(false);
            }
        }

        private void StartReconnectLoop()
        {
            // Cancelling first keeps at most one loop running at a time.
            CancelReconnectLoop();
            if (_currentOptions == null)
                return;

            _reconnectCts = new CancellationTokenSource();
            var token = _reconnectCts.Token;

            _reconnectTask = Task.Run(async () =>
            {
                // The loop ends on cancellation, when DisconnectAsync has set Disconnecting, or
                // after the first attempt where both connect and resubscribe succeed.
                while (!token.IsCancellationRequested && State != ConnectionState.Disconnecting)
                {
                    try
                    {
                        var options = BuildClientOptions(_currentOptions);
                        // A refused connect throws through ThrowIfRefused, so it is retried the
                        // same way as a network error.
                        ThrowIfRefused(await _client!.ConnectAsync(options, token).ConfigureAwait(false));
                        UpdateState(ConnectionState.Connected);
                        _reconnectPolicy.Reset();
                        // A resubscribe failure falls into the catch below and counts as a failed
                        // attempt.
                        await ResubscribeAsync(token).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception ex)
                    {
                        RaiseError(ex, "ReconnectLoop");
                        // Each failure raises an error and a warning, then waits for the policy's
                        // next delay before trying again. The wait receives the loop's token.
                        var delay = _reconnectPolicy.GetNextDelay();
                        RaiseLog(LogLevel.Warning, $"Reconnect attempt failed. Retrying in {delay}.", ex);
                        await _timeProvider.Delay(delay, token).ConfigureAwait(false);
                    }
                }
            }, token);
        }

        /// <summary>
        /// MQTTnet hands a refused connect back as a result code; it goes the way a thrown connect goes.
        /// </summary>
        private static void ThrowIfRefused(MqttClientConnectResult result)
        {
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                throw new MqttConnectingFailedException($"Connect refused: {result.ResultCode} {result.ReasonString}", null);
        }

        private void CancelReconnectLoop()
        {
            // Nothing to do when no loop was started.
            if (_reconnectCts == null)
                return;

            _reconnectCts.Cancel();
            _reconnectCts.Dispose();
            _reconnectCts = null;
            // The task is not awaited, only forgotten. The cancelled token makes the loop's
            // condition false at its next check.
            _reconnectTask = null;
        }

        private MqttClientOptions BuildClientOptions(MqttConnectionOptions options)
        {
            // The default channel is plain TCP to Host:Port. When TLS is enabled, the block below
            // replaces it.
            var clientOptions = new MqttClientOptions
            {
                ClientId = options.ClientId,
                ProtocolVersion = MapProtocolVersion(options.ProtocolVersion),
                CleanSession = options.CleanSession,
                KeepAlivePeriod = options.KeepAlive,
                Timeout = options.Timeout,
                ChannelOptions = new MqttClientTcpOptions
                {
                    RemoteEndpoint = new DnsEndPoint(options.Host, options.Port)
                }
            };

            // Credentials are sent only when a username is set, and a null password becomes an
            // empty byte array.
            if (!string.IsNullOrWhiteSpace(options.Username))
            {
                var passwordBytes = System.Text.Encoding.UTF8.GetBytes(options.Password ?? string.Empty);
                clientOptions.Credentials = new MqttClientCredentials(options.Username, passwordBytes);
            }

            // The will message reuses the publish request shape, so the broker gets the same
            // topic, payload, QoS, retain flag and properties a normal publish would carry.
            if (options.WillMessage != null)
                ConfigureWillMessage(clientOptions, options.WillMessage);

            if (options.TlsOptions?.UseTls == true)
            {
                // The TLS endpoint uses TargetHost when it is set, otherwise Host. For example,
                // Host "h1" with TargetHost "h2" on port 8883 connects to h2:8883.
                var tlsOptions = BuildTlsOptions(options.TlsOptions, options.Host, options.Port);
                clientOptions.ChannelOptions = tlsOptions;
            }

            return clientOptions;
        }

        private static void ConfigureWillMessage(MqttClientOptions clientOptions, MqttPublishRequest request)
        {
            clientOptions.WillTopic = request.Topic;
            clientOptions.WillPayload = request.Payload.ToArray();
            clientOptions.WillRetain = request.Retain;
            clientOptions.WillQualityOfServiceLevel = MapQoS(request.QoS);
            clientOptions.WillContentType = request.ContentType;
            clientOptions.WillCorrelationData = request.CorrelationData?.ToArray();

            // MapUserPropertiesToMqttNet never returns null, so this count check is what keeps an
            // empty list from being set.
            var properties = MapUserPropertiesToMqttNet(request.UserProperties);
            if (properties.Count > 0)
                clientOptions.WillUserProperties = properties;
        }

        private static MqttClientTcpOptions BuildTlsOptions(MqttTlsOptions options, string host, int port)
        {
            var tlsOptions = new MqttClientTcpOptions
            {
                RemoteEndpoint = new DnsEndPoint(string.IsNullOrWhiteSpace(options.TargetHost) ? host : options.TargetHost, port)
            };

            // Without UseTls only the endpoint is set. BuildClientOptions calls this method only
            // when UseTls is true.
            if (!options.UseTls)
                return tlsOptions;

            // The single AllowUntrusted switch turns on all three certificate relaxations
            // together.
            tlsOptions.TlsOptions = new MqttClientTlsOptions
            {
                UseTls = true,
                AllowUntrustedCertificates = options.AllowUntrusted,
                IgnoreCertificateChainErrors = options.AllowUntrusted,
                IgnoreCertificateRevocationErrors = options.AllowUntrusted,
                TargetHost = options.TargetHost,
                SslProtocol = MapSslProtocol(options.SslProtocol),
                // The CA certificate is what the broker's certificate is checked against.
                TrustChain = options.CaCert == null ? null : new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(options.CaCert))
            };

            var certificates = BuildCertificates(options);
            if (certificates != null)
                tlsOptions.TlsOptions.ClientCertificatesProvider = new DefaultMqttCertificatesProvider(certificates);

            if (options.ValidationCallback != null)
            {
                // The lambda forwards each check to the caller's callback, whose result MQTTnet
                // uses to accept or reject the broker certificate.
                tlsOptions.TlsOptions.CertificateValidationHandler = context => options.ValidationCallback(context);
            }

            return tlsOptions;
        }

        /// <summary>
        /// Returns null rather than an empty list, so no certificate provider is set when no client
        /// certificate is given.
        /// </summary>
        private static IList<System.Security.Cryptography.X509Certificates.X509Certificate>? BuildCertificates(MqttTlsOptions options)
        {
            var certificates = new List<System.Security.Cryptography.X509Certificates.X509Certificate>();

            if (options.ClientCert != null)
                certificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(options.ClientCert));

            return certificates.Count == 0 ? null : certificates;
        }

        /// <summary>
        /// Each call produces options with exactly one topic filter, which is why ResubscribeAsync
        /// sends one request per stored subscription.
        /// </summary>
        private static MqttClientSubscribeOptions BuildSubscriptionOptions(MqttSubscriptionRequest request)
        {
            var filter = new MqttTopicFilter
            {
                Topic = request.TopicFilter,
                QualityOfServiceLevel = MapQoS(request.QoS),
                NoLocal = request.NoLocal,
                RetainAsPublished = request.RetainAsPublished,
                RetainHandling = MapRetainHandling(request.RetainHandling)
            };

            return new MqttClientSubscribeOptions
            {
                TopicFilters = new List<MqttTopicFilter> { filter }
            };
        }

        private void UpdateState(ConnectionState newState)
        {
            // Repeated transitions are dropped. For example, Connected set by both
            // OnConnectedAsync and the reconnect loop raises only one StateChanged. Handlers run
            // synchronously on whichever thread calls this method, which may be a client callback
            // thread or the reconnect task.
            if (_state == newState)
                return;

            var previous = _state;
            _state = newState;
            StateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(previous, newState));
        }

        private void UpdateInfo(MqttConnectionOptions options, bool? sessionPresent = null, string? disconnectReason = null)
        {
            if (options == null)
                return;

            // A new Info object replaces the old one rather than changing it. The disconnect
            // reason resets to null on every update that passes none, such as each connect.
            Info = new MqttConnectionInfo
            {
                LastConnectedAt = IsConnected ? _timeProvider.UtcNow : Info.LastConnectedAt,
                LastDisconnectReason = disconnectReason,
                Server = options.Host,
                ClientId = options.ClientId,
                SessionPresent = sessionPresent
            };
        }

        private void RaiseError(Exception exception, string context)
        {
            // Each error is raised as ErrorOccurred and is also logged at Error level.
            ErrorOccurred?.Invoke(this, new MqttErrorEventArgs(exception, context));
            RaiseLog(LogLevel.Error, $"MQTT error in {context}.", exception);
        }

        private void RaiseLog(LogLevel level, string message, Exception? exception = null)
        {
            // With an exception, the exception logger receives the message, and the level reaches
            // only LogEmitted. Without one, the event logger gets both the message and the level.
            if (exception == null)
                _eventLogger.LogEvent(message, level);
            else
                _exceptionLogger.LogException(exception, 0, message);

            LogEmitted?.Invoke(this, new MqttLogEventArgs(level, message, exception));
        }

        private static void ValidateOptions(MqttConnectionOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.Host))
                throw new MqttServiceException("Host is required.");

            // Only a non-positive port is rejected; no upper bound is checked.
            if (options.Port <= 0)
                throw new MqttServiceException("Port must be greater than zero.");

            if (string.IsNullOrWhiteSpace(options.ClientId))
                throw new MqttServiceException("ClientId is required.");
        }

        /// <summary>
        /// Values outside the three known levels fall back to AtMostOnce.
        /// </summary>
        private static MqttQualityOfServiceLevel MapQoS(MqttQualityOfService qos) => qos switch
        {
            MqttQualityOfService.AtMostOnce => MqttQualityOfServiceLevel.AtMostOnce,
            MqttQualityOfService.AtLeastOnce => MqttQualityOfServiceLevel.AtLeastOnce,
            MqttQualityOfService.ExactlyOnce => MqttQualityOfServiceLevel.ExactlyOnce,
            _ => MqttQualityOfServiceLevel.AtMostOnce
        };

        /// <summary>
        /// Converts incoming levels; anything other than AtLeastOnce or ExactlyOnce becomes
        /// AtMostOnce.
        /// </summary>
        private static MqttQualityOfService MapQoS(MqttQualityOfServiceLevel qos) => qos switch
        {
            MqttQualityOfServiceLevel.AtLeastOnce => MqttQualityOfService.AtLeastOnce,
            MqttQualityOfServiceLevel.ExactlyOnce => MqttQualityOfService.ExactlyOnce,
            _ => MqttQualityOfService.AtMostOnce
        };

        /// <summary>
        /// Any value other than V500 selects MQTT 3.1.1.
        /// </summary>
        private static MQTTnet.Formatter.MqttProtocolVersion MapProtocolVersion(CoreToolKit.Com.Mqtt.Abstractions.MqttProtocolVersion protocol) => protocol switch
        {
            CoreToolKit.Com.Mqtt.Abstractions.MqttProtocolVersion.V500 => MQTTnet.Formatter.MqttProtocolVersion.V500,
            _ => MQTTnet.Formatter.MqttProtocolVersion.V311
        };

        /// <summary>
        /// Values not named here map to SendAtSubscribe.
        /// </summary>
        private static MQTTnet.Protocol.MqttRetainHandling MapRetainHandling(CoreToolKit.Com.Mqtt.Abstractions.MqttRetainHandling handling) => handling switch
        {
            CoreToolKit.Com.Mqtt.Abstractions.MqttRetainHandling.SendAtSubscribeIfNew => MQTTnet.Protocol.MqttRetainHandling.SendAtSubscribeIfNewSubscriptionOnly,
            CoreToolKit.Com.Mqtt.Abstractions.MqttRetainHandling.DoNotSend => MQTTnet.Protocol.MqttRetainHandling.DoNotSendOnSubscribe,
            _ => MQTTnet.Protocol.MqttRetainHandling.SendAtSubscribe
        };

        /// <summary>
        /// Incoming properties that are missing or empty become null, so consumers see null rather
        /// than an empty list.
        /// </summary>
        private static IReadOnlyList<CoreToolKit.Com.Mqtt.Abstractions.MqttUserProperty>? MapUserPropertiesFromMqttNet(IReadOnlyList<MQTTnet.Packets.MqttUserProperty>? properties)
        {
            if (properties == null || properties.Count == 0)
                return null;

            return properties.Select(p => new CoreToolKit.Com.Mqtt.Abstractions.MqttUserProperty(p.Name, p.Value)).ToList();
        }

        /// <summary>
        /// Outgoing properties always come back as a list, empty when none are given, so the result
        /// can be assigned directly to the message.
        /// </summary>
        private static List<MQTTnet.Packets.MqttUserProperty> MapUserPropertiesToMqttNet(IReadOnlyList<CoreToolKit.Com.Mqtt.Abstractions.MqttUserProperty>? properties)
        {
            if (properties == null || properties.Count == 0)
                return new List<MQTTnet.Packets.MqttUserProperty>();

            return properties.Select(p => new MQTTnet.Packets.MqttUserProperty(p.Name, p.Value)).ToList();
        }

        /// <summary>
        /// Only Tls12 is pinned. Any other value, Tls13 included, maps to SslProtocols.None, which
        /// leaves the protocol choice to the operating system.
        /// </summary>
        private static System.Security.Authentication.SslProtocols MapSslProtocol(MqttSslProtocol protocol) => protocol switch
        {
            MqttSslProtocol.Tls12 => System.Security.Authentication.SslProtocols.Tls12,
            MqttSslProtocol.Tls13 => System.Security.Authentication.SslProtocols.None,
            _ => System.Security.Authentication.SslProtocols.None
        };

        private static ReadOnlyMemory<byte> ToReadOnlyMemory(ArraySegment<byte> segment)
        {
            if (segment.Array == null)
                return ReadOnlyMemory<byte>.Empty;

            return new ReadOnlyMemory<byte>(segment.Array, segment.Offset, segment.Count);
        }
    }
}
