/*
 * Wraps an OPC UA client connection with connect retry, reconnect and node browsing, and adds a
 * polling layer that batches reads and writes for registered items. OpcUaClient owns the library
 * client and runs its connect loop and disconnect step under one lock. Each OpcBinding runs a
 * background thread that, every RefreshRate milliseconds, asks its OpcItem instances whether they
 * need a read or a write, sends one batched read and one batched write, and feeds the results back
 * into the items. After a failure, a binding or item calls ReconnectAsync, which stops the
 * client's running cyclic bindings, disconnects and, when retry is on, connects again after the
 * interval; the Connected state change then restarts the watching bindings. OpcItem<T> adds typed
 * access and detects in-place edits through cloned snapshots. Clients, bindings and items each
 * stay in a static list until disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opc.UaFx;
using Opc.UaFx.Client;
using CoreToolKit.Logging;
using CoreToolKit.Networking.Utilities;
using CoreToolKit.IO;
using CoreToolKit.Extensions;
using CoreToolKit.Utilities;

namespace CoreToolKit.Com.OpcUa
{
    /// <summary>
    /// Each instance owns one library OpcClient and a DefaultBinding, and its lifetime is tied to
    /// the static ServerList through the constructor and Dispose.
    /// </summary>
    public sealed class OpcUaClient : IDisposable, ILoggers
    {
        /// <summary>
        /// Static registry of live clients. The constructor checks names against it and adds the
        /// instance only after the library client is created, and Dispose removes it, so a name
        /// becomes free again after disposal.
        /// </summary>
        private static readonly List<OpcUaClient> ServerList = new List<OpcUaClient>();
        /// <summary>
        /// Connect, disconnect and reconnect each replace their own token source on every call
        /// after cancelling the previous one, so a new call stops an older loop's wait.
        /// </summary>
        private CancellationTokenSource connectCancellation;
        private CancellationTokenSource disconnectCancellation;
        /// <summary>
        /// Ids found by the current Explore call. The list is cleared at each call and is also used
        /// to skip nodes already reached through another reference.
        /// </summary>
        private readonly List<string> discoveredNodes = new List<string>();
        private readonly SemaphoreSlim connectionGate = new SemaphoreSlim(1, 1);
        private CancellationTokenSource reconnectCancellation;

        private ConnectionSettings serverAddress;
        private OpcClient client;
        private bool isConnected;
        private bool connectionLost;
        /// <summary>
        /// Checked by the connect loop. DisconnectInternalAsync sets it, and
        /// InternalDisconnectAsync clears it again under the lock.
        /// </summary>
        private bool stopConnection;
        /// <summary>
        /// Counts attempts since the last success and is reset to 0 when a connection succeeds.
        /// </summary>
        private int attemptCounter;
        private int connectionInterval;
        /// <summary>
        /// Milliseconds left in the current cooldown, updated about every 100 ms by the connect
        /// loop. It keeps its last value after the wait ends.
        /// </summary>
        private int timeRemainingBeforeConnect;
        /// <summary>
        /// Browse limit and recursion level used by BrowseAsync. A limit of 0 or less means no
        /// limit.
        /// </summary>
        private int maximumBrowseDepth;
        private int currentBrowseDepth;
        private string instanceName;
        private ConnectionState state;
        /// <summary>
        /// The public entry points set these guard flags before their task starts, so a second call
        /// returns at once. The internal methods clear them.
        /// </summary>
        private bool connecting;
        private bool disconnecting;
        private bool reconnecting;

        private bool retryConnect = true;
        /// <summary>
        /// Serializes the connect loop and the disconnect step. A disconnect requested during
        /// connection attempts therefore waits until the loop leaves after its token is cancelled.
        /// </summary>
        private object lockAction = new object();

        /// <summary>
        /// Cyclic binding with a 100 ms refresh. The connect loop starts it explicitly after each
        /// successful connect, which is why it does not also watch state changes.
        /// </summary>
        public readonly OpcBinding DefaultBinding;

        public OpcUaClient(ConnectionSettings address, string name, int reconnectInterval = 10000)
        {
            // Names are compared ignoring case, so "Line1" and "line1" collide.
            if (ServerList.Any(existing => string.Equals(existing.instanceName, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The server name already exists.");

            instanceName = name;
            serverAddress = SanitizeAddress(address);
            // Intervals below one second are raised to 1000 ms, so 500 becomes 1000.
            connectionInterval = Math.Max(reconnectInterval, 1000);
            DefaultBinding = new OpcBinding(this, 100, "DefaultBinding") { WatchConnection = false };

            // The license key is set on Licenser before the library client is created.
            var resolvedLicense = OpcUaLicenseProvider.GetSanitizedLicenseKey();

            try
            {
                Licenser.LicenseKey = resolvedLicense;
                // The bindings compare this client's State with OpcClientState.Connected on each
                // cycle to decide when to request a reconnect.
                client = new OpcClient(serverAddress.Url)
                {
                    UseBreakDetection = true
                };

                var licenseInfo = Licenser.LicenseInfo;
                if (licenseInfo.IsEvaluation)
                {
                    EventLogger.LogEvent($"The OPC UA SDK license is in evaluation mode");
                }
                else if (licenseInfo.IsExpired)
                {
                    EventLogger.LogEvent($"The OPC UA SDK license is expired!");
                }
            }
            catch (Exception exception)
            {
                // The loggers are property initializers, so they already exist when this catch
                // runs. The failure is logged and rethrown wrapped, and the instance is never
                // added to ServerList.
                ExceptionLogger.LogException(exception);
                throw new OpcUaClientException(Com.OpcUa.Resources.OpcUaClientResources.ErrorInitializationFailure, exception);
            }

            ServerList.Add(this);
        }

        public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionState state);

        /// <summary>
        /// Filled by Explore. It holds only the browse root, and the nodes found hang below it
        /// through each NodeDetails.Children.
        /// </summary>
        public IList<NodeDetails> NodeList { get; } = new List<NodeDetails>();

        public event ConnectionStateChangedEventHandler ConnectionStateChanged;

        public EventLogger EventLogger { get; } = new(string.Empty, 1000);

        public ExceptionLogger ExceptionLogger { get; } = new(string.Empty, 1000);

        /// <summary>
        /// A read-only view over the live registry, not a copy, so it reflects clients created or
        /// disposed later.
        /// </summary>
        public static IReadOnlyCollection<OpcUaClient> Instances => ServerList.AsReadOnly();

        public ConnectionSettings Address
        {
            get => serverAddress;
            set
            {
                // SanitizeAddress runs before the field is assigned, so an invalid Ip or Port
                // throws and leaves the current address in place.
                serverAddress = SanitizeAddress(value);

                if (client is not null && !string.Equals(client.ServerAddress.Query, serverAddress.Url, StringComparison.OrdinalIgnoreCase))
                    client.ServerAddress = new Uri(serverAddress.Url);
            }
        }

        public ConnectionState State
        {
            get => state;
            private set 
            {
                // The event fires on every assignment, even when the value does not change. It
                // runs on whatever thread performs the connect or disconnect step, and bindings
                // use it to restart.
                state = value;
                ConnectionStateChanged?.Invoke(this, value);
            }
        }

        public bool IsConnected => isConnected;

        public bool AutomaticConnectRetry
        {
            get => retryConnect;
            set => retryConnect = value;
        }

        public int IntervalConnection
        {
            get => connectionInterval;
            // Applies the same one-second floor as the constructor.
            set => connectionInterval = Math.Max(value, 1000);
        }

        public int AttemptCount => attemptCounter;

        public int TimeRemainingBeforeConnect => timeRemainingBeforeConnect;

        /// <summary>
        /// Lists the bindings of every client, not only this one; filter by Parent to get this
        /// client's bindings.
        /// </summary>
        public IReadOnlyList<OpcBinding> OpcBindings => OpcBinding.BindingList;

        public string InstanceName => instanceName;

        /// <summary>
        /// Bindings and items use this to issue reads and writes. It is null after Dispose.
        /// </summary>
        internal OpcClient RawClient => client;

        public event EventHandler Connecting;
        /// <summary>
        /// Returns a completed task when already connected, connecting or reconnecting. Otherwise
        /// the flag is set before the task starts, so a second quick call is also ignored. The
        /// returned task ends when the connect loop ends: after success, after one failed attempt
        /// with retry off, or after cancellation.
        /// </summary>
        public Task ConnectAsync()
        {
            if (isConnected || connecting || reconnecting)
                return Task.CompletedTask;

            connecting = true;

            // Cancelling the previous source wakes any older loop still waiting in its cooldown.
            connectCancellation?.Cancel();
            connectCancellation?.Dispose();
            connectCancellation = new CancellationTokenSource();

            return Task.Run(() => ConnectInternalAsync(connectCancellation.Token));
        }

        /// <summary>
        /// Blocks the caller until the loop ends. With retry on, that lasts as long as the server
        /// stays unreachable and nothing cancels the loop.
        /// </summary>
        public void Connect() => ConnectAsync().GetAwaiter().GetResult();

        public Task DisconnectAsync()
        {
            if (disconnecting)
                return Task.CompletedTask;

            disconnecting = true;

            // Cancelling the connect and reconnect tokens ends their waits so they release
            // lockAction, which the disconnect step then takes.
            connectCancellation?.Cancel();
            reconnectCancellation?.Cancel();

            disconnectCancellation?.Cancel();
            disconnectCancellation?.Dispose();
            disconnectCancellation = new CancellationTokenSource();

            return Task.Run(() => DisconnectInternalAsync(disconnectCancellation.Token));
        }

        public void Disconnect() => DisconnectAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Used by bindings and items after a failure. It marks the loss so the disconnect step
        /// reports ConnectionLost, disconnects, then waits connectionInterval and runs the connect
        /// loop on the same token. A DisconnectAsync call cancels that token and ends the wait
        /// early.
        /// </summary>
        internal Task ReconnectAsync()
        {
            if (reconnecting)
                return Task.CompletedTask;

            connectionLost = true;
            reconnecting = true;

            reconnectCancellation?.Cancel();
            reconnectCancellation?.Dispose();
            reconnectCancellation = new CancellationTokenSource();

            return Task.Run(async () =>
            {
                var cancelationToken = reconnectCancellation.Token;

                // This disconnect also stops this client's running cyclic bindings, including the
                // binding that may have requested the reconnect.
                await Task.Run(() => InternalDisconnectAsync(cancelationToken)).ConfigureAwait(false);

                if (retryConnect)
                {
                    // WaitOne returns early if the token is cancelled. With the default 10000 ms
                    // interval, the next attempt starts about ten seconds after the disconnect
                    // step.
                    await Task.Run(() => cancelationToken.WaitHandle.WaitOne(connectionInterval)).ConfigureAwait(false);
                    await Task.Run(() => ConnectInternalAsync(cancelationToken)).ConfigureAwait(false);
                }

                reconnecting = false;
            }, reconnectCancellation.Token);
        }

        public void SaveSettings(string path)
        {
            // Only the address, the retry flag and the interval are stored; bindings and items are
            // not.
            var settings = new Settings
            {
                Address = serverAddress,
                TryReconnect = retryConnect,
                IntervalConnection = connectionInterval,
            };

            // GetDirectoryName gives an empty result for a bare file name, and then no directory
            // is created.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            Serializer.SerializeXml(settings, path);
        }

        public void LoadSettings(string path)
        {
            // A missing file leaves the current settings unchanged. SaveSettings wrote it with ".xml".
            if (!File.Exists(path.EndsWith(".xml") ? path : path + ".xml"))
                return;

            var settings = Serializer.DeserializeXmlFromFile<Settings>(path);
            // Goes through the Address setter, so the loaded address is validated before it
            // replaces the current one.
            Address = settings.Address;
            retryConnect = settings.TryReconnect;
            connectionInterval = (int)settings.IntervalConnection;
        }

        public static ConnectionSettings LoadConnectionSettings(string path)
        {
            // Returns the default value when the file does not exist. SaveSettings wrote it with ".xml".
            if (!File.Exists(path.EndsWith(".xml") ? path : path + ".xml"))
                return default;

            var settings = Serializer.DeserializeXmlFromFile<Settings>(path);
            return settings.Address;
        }

        public IReadOnlyCollection<string> Explore() => ExploreAsync().GetAwaiter().GetResult();

        public IReadOnlyCollection<string> Explore(string nodePath, int depth = 0)
            => ExploreAsync(nodePath, depth, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// Starts at the standard Objects folder with depth 0, which browses without a depth limit.
        /// </summary>
        public async Task<IReadOnlyCollection<string>> ExploreAsync() => await ExploreAsync(OpcObjectTypes.ObjectsFolder.ToString(), 0, CancellationToken.None).ConfigureAwait(false);

        /// <summary>
        /// Returns an empty list when not connected. Otherwise it resets discoveredNodes, NodeList
        /// and the depth counters, browses the root and recurses through BrowseAsync. The result is
        /// a read-only view over discoveredNodes, so a later Explore call changes a list already
        /// returned.
        /// </summary>
        public async Task<IReadOnlyCollection<string>> ExploreAsync(string nodePath, int depth, CancellationToken cancellationToken)
        {
            if (!IsConnected || client is null)
                return Array.Empty<string>();

            discoveredNodes.Clear();
            NodeList.Clear();
            currentBrowseDepth = 0;
            // Depth 1 yields the root and its direct children, depth 2 adds grandchildren, and 0
            // or less follows every level.
            maximumBrowseDepth = depth;

            OpcNodeInfo rootNode;
            try
            {
                // A failure to browse the root is logged and rethrown as OpcUaClientException,
                // whereas failures on child levels are only logged.
                rootNode = await Task.Run(() => client.BrowseNode(nodePath), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ExceptionLogger.LogException(exception);
                throw new OpcUaClientException(Com.OpcUa.Resources.OpcUaClientResources.ErrorBrowseFailure, exception);
            }

            discoveredNodes.Add(rootNode.NodeId.ToString());
            var rootDetails = new NodeDetails(rootNode.NodeId.ToString(), rootNode);
            NodeList.Add(rootDetails);

            await BrowseAsync(rootDetails, cancellationToken).ConfigureAwait(false);

            return discoveredNodes.AsReadOnly();
        }

        /// <summary>
        /// Returns null both when not connected and when the browse throws; the exception is only
        /// logged.
        /// </summary>
        public OpcNodeInfo GetNodeInfo(string nodeId)
        {
            if (!IsConnected || client is null)
                return null;

            try
            {
                return client.BrowseNode(nodeId);
            }
            catch (Exception exception)
            {
                ExceptionLogger.LogException(exception);
                return null;
            }
        }

        /// <summary>
        /// Unlike GetNodeInfo, this performs no connection or null check and calls the client
        /// directly.
        /// </summary>
        public OpcValue ReadNode(string nodeId) => client.ReadNode(nodeId);

        private static ConnectionSettings SanitizeAddress(ConnectionSettings value)
        {
            if (string.IsNullOrWhiteSpace(value.Url))
            {
                if (!IPAddressUtilities.IsValidIPv4(value.Ip))
                    throw new OpcUaClientException(Com.OpcUa.Resources.OpcUaClientResources.ErrorInvalidIpFormat);

                if (value.Port <= 0 || value.Port > 65535)
                    throw new OpcUaClientException(Com.OpcUa.Resources.OpcUaClientResources.ErrorInvalidPortFormat);

                value = new ConnectionSettings
                {
                    Ip = value.Ip,
                    Port = value.Port,
                    Url = $"opc.tcp://{value.Ip}:{value.Port}/"
                };
            }

            return value;
        }

        /// <summary>
        /// Runs synchronously despite its name, and its callers wrap it in Task.Run. Under
        /// lockAction it loops until connected, stopped or cancelled. Each attempt raises
        /// Connecting, connects the library client and starts DefaultBinding before setting
        /// Connected, and that state change restarts the watching bindings.
        /// </summary>
        private void ConnectInternalAsync(CancellationToken cancellationToken)
        {
            lock (lockAction)
            {
                stopConnection = false;

                // If State is still Connecting, the call logs that a connection is already running
                // and leaves without making an attempt.
                if (State == ConnectionState.Connecting)
                {
                    DefaultBinding.Logs.LogEvent($"{instanceName}\r\n" + Com.OpcUa.Resources.OpcUaClientResources.InfoConnectionAlreadyRunning, LogLevel.Information, 1);
                    return;
                }

                while (isConnected is false && !stopConnection)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    State = ConnectionState.Connecting;
                    Connecting?.Invoke(this, EventArgs.Empty);
                    // attemptCounter keeps growing across failed attempts and is exposed through
                    // AttemptCount.
                    attemptCounter++;
                    EventLogger.LogEvent(CreateConnectionLog(2, Com.OpcUa.Resources.OpcUaClientResources.InfoConnecting));

                    try
                    {
                        // Cleared on each attempt, so a later disconnect reports Disconnected
                        // unless ReconnectAsync marks a new loss.
                        connectionLost = false;
                        cancellationToken.ThrowIfCancellationRequested();

                        client?.Connect();

                        // DefaultBinding starts before isConnected becomes true, so its first
                        // cycle may see IsConnected false and skip the update.
                        DefaultBinding.StartBinding();

                        isConnected = true;
                        EventLogger.LogEvent(CreateConnectionLog(3, Com.OpcUa.Resources.OpcUaClientResources.InfoConnectionSuccess));
                        attemptCounter = 0;
                        State = ConnectionState.Connected;
                    }
                    catch (Exception exception)
                    {
                        isConnected = false;
                        State = ConnectionState.ConnectingFail;
                        EventLogger.LogEvent(CreateConnectionLog(4, Com.OpcUa.Resources.OpcUaClientResources.ErrorConnectionFailure));
                        ExceptionLogger.LogException(exception);

                        // With retry off, one failed attempt ends the loop and the task.
                        if (retryConnect is not true)
                            break;

                        var cooldown = new Stopwatch();
                        cooldown.Start();

                        // Waits in 100 ms steps so cancellation is seen quickly and
                        // timeRemainingBeforeConnect stays current. With a 10000 ms interval, the
                        // value reads 7500 after 2500 ms.
                        while (cooldown.ElapsedMilliseconds < connectionInterval)
                        {
                            cancellationToken.WaitHandle.WaitOne(100);
                            if (cancellationToken.IsCancellationRequested)
                                break;

                            timeRemainingBeforeConnect = Math.Max(connectionInterval - (int)cooldown.ElapsedMilliseconds, 0);
                        }
                        cooldown.Stop();
                    }
                }

                connecting = false;
            }
        }

        /// <summary>
        /// Public disconnect path. stopConnection tells a running connect loop to stop, and
        /// connectionLost is cleared so the outcome is reported as Disconnected rather than
        /// ConnectionLost.
        /// </summary>
        private void DisconnectInternalAsync(CancellationToken cancellationToken)
        {
            stopConnection = true;
            connectionLost = false;
            State = ConnectionState.Disconnecting;

            InternalDisconnectAsync(cancellationToken);
        }

        /// <summary>
        /// Shared by DisconnectAsync and ReconnectAsync. Under lockAction it stops every running
        /// cyclic binding of this client and disconnects the library client. It sets isConnected to
        /// false even if that throws, then sets State to ConnectionLost or Disconnected according
        /// to connectionLost.
        /// </summary>
        private void InternalDisconnectAsync(CancellationToken cancellationToken)
        {
            lock (lockAction)
            {
                // The shared registry is copied with ToList. StopBinding joins each binding
                // thread, so this step waits until every refresh loop of this client has ended.
                foreach (var binding in OpcBinding.BindingList.Where(binding => ReferenceEquals(binding.Parent, this)).ToList())
                {
                    if (binding.IsCyclic && binding.IsRunning)
                        binding.StopBinding();
                }

                stopConnection = false;

                try
                {
                    client?.Disconnect();
                }
                catch (Exception exception)
                {
                    ExceptionLogger.LogException(exception);
                }
                finally
                {
                    isConnected = false;
                }

                // Log event id 6 marks a lost connection, and id 5 marks a normal disconnect.
                State = connectionLost ? ConnectionState.ConnectionLost : ConnectionState.Disconnected;
                EventLogger.LogEvent(CreateConnectionLog(connectionLost ? 6 : 5, connectionLost ? Com.OpcUa.Resources.OpcUaClientResources.WarningConnectionLost : Com.OpcUa.Resources.OpcUaClientResources.InfoDisconnected));
                disconnecting = false;
            }
        }

        /// <summary>
        /// Depth-first walk in which currentBrowseDepth counts the levels entered. A child is added
        /// to its parent's Children and recursed into only the first time its id is seen, so a node
        /// reachable through two references appears once, under the first parent reached.
        /// Cancellation stops the walk at the next child.
        /// </summary>
        private async Task BrowseAsync(NodeDetails node, CancellationToken cancellationToken)
        {
            if (client is null)
                return;

            // With maximumBrowseDepth 1, the root call raises the level to 1 and lists the
            // children; each child call then finds 1 >= 1 and returns.
            if (maximumBrowseDepth > 0 && currentBrowseDepth >= maximumBrowseDepth)
                return;

            currentBrowseDepth++;

            IEnumerable<OpcNodeInfo> children;
            try
            {
                // The node is browsed again by id to get its children, and the call runs on the
                // thread pool so the caller is not blocked while it waits.
                children = await Task.Run(() => client.BrowseNode(node.Info.NodeId).Children(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ExceptionLogger.LogException(exception);
                return;
            }

            foreach (var child in children)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (!discoveredNodes.Contains(child.NodeId.ToString()))
                {
                    discoveredNodes.Add(child.NodeId.ToString());
                    var childDetails = new NodeDetails(child.NodeId.ToString(), child);
                    node.Children.Add(childDetails);

                    await BrowseAsync(childDetails, cancellationToken).ConfigureAwait(false);
                }
            }

            currentBrowseDepth--;
        }

        /// <summary>
        /// Only when the message contains {0} is it formatted, with {0} as the Ip, {1} as the Port
        /// and {2} as the Url. The result is prefixed with the instance name and a blank line.
        /// </summary>
        private string CreateConnectionLog(int id, string message)
        {
            var formatted = message;

            if (message.Contains("{0}"))
            {
                formatted = string.Format(
                CultureInfo.CurrentCulture,
                message,
                serverAddress.Ip,
                serverAddress.Port,
                serverAddress.Url);
            }

            return $"{instanceName}\r\n\r\n{formatted}";
        }
        /// <summary>
        /// Cancels all three tokens, disposes this client's bindings (DefaultBinding included),
        /// disconnects if connected, disposes the library client and removes the instance from
        /// ServerList. Afterwards client is null, so Explore and GetNodeInfo return empty results.
        /// </summary>
        public void Dispose()
        {
            connectCancellation?.Cancel();
            connectCancellation?.Dispose();

            disconnectCancellation?.Cancel();
            disconnectCancellation?.Dispose();

            reconnectCancellation?.Cancel();
            reconnectCancellation?.Dispose();

            // Disposing a binding removes it from the shared registry, which is why the loop works
            // on a ToList copy.
            foreach (var binding in OpcBinding.BindingList.Where(binding => ReferenceEquals(binding.Parent, this)).ToList())
                binding.Dispose();

            if (client is not null)
            {
                if (IsConnected)
                    client.Disconnect();

                client.Dispose();
                client = null;
            }

            ServerList.Remove(this);
            connectionGate.Dispose();
        }

        
        /// <summary>
        /// Represents an OPC UA binding channel allowing cyclic data exchange for registered items.
        /// </summary>
        public sealed class OpcBinding : IDisposable
        {
            /// <summary>
            /// Shared by all clients; OpcUaClient filters it by Parent.
            /// </summary>
            private static readonly List<OpcBinding> BindingRegistry = new List<OpcBinding>();
            /// <summary>
            /// Items registered with this binding. The refresh thread works on a ToList copy of it
            /// on each cycle.
            /// </summary>
            private readonly List<OpcItem> items = new List<OpcItem>();
            /// <summary>
            /// Reused for every cycle. It times one full cycle, including any wait during a
            /// reconnect.
            /// </summary>
            private readonly Stopwatch scanStopwatch = new Stopwatch();

            private CancellationTokenSource bindingCancellation;
            private Thread bindingThread;
            private bool disposed;
            private bool isCyclic;
            private bool isRunning;
            private uint refreshRate;
            private bool watchConnection = true;
            public EventLogger Logs { get; } = new EventLogger(string.Empty, 1000);

            /// <summary>
            /// A refresh of 0 makes the binding non-cyclic, so StartBinding only logs and returns;
            /// any positive value is the cycle time in milliseconds. A blank name is replaced by a
            /// 32-character GUID string.
            /// </summary>
            public OpcBinding(OpcUaClient parent, uint refresh = 0, string name = "")
            {
                Parent = parent;
                Name = string.IsNullOrWhiteSpace(name) ? Guid.NewGuid().ToString("N") : name;
                BindingRegistry.Add(this);

                if (refresh > 0)
                {
                    refreshRate = refresh;
                    isCyclic = true;
                }
            }

            /// <summary>
            /// Gets the list of all OPC UA bindings.
            /// </summary>
            public static IReadOnlyList<OpcBinding> BindingList => BindingRegistry.AsReadOnly();

            /// <summary>
            /// Gets the parent <see cref="OpcUaClient"/> instance responsible for the connection.
            /// </summary>
            public OpcUaClient Parent { get; }

            /// <summary>
            /// Gets a value indicating whether the binding performs cyclic refresh.
            /// </summary>
            public bool IsCyclic => isCyclic;

            /// <summary>
            /// Gets a value indicating whether the binding thread is currently running.
            /// </summary>
            public bool IsRunning => isRunning;

            /// <summary>
            /// Gets the refresh rate expressed in milliseconds.
            /// </summary>
            public uint RefreshRate
            {
                get => refreshRate;
                // Setting the rate does not make a non-cyclic binding cyclic. A running loop uses
                // the new rate on its next delay.
                set => refreshRate = value;
            }

            /// <summary>
            /// Occurs after each refresh cycle.
            /// </summary>
            public event EventHandler Update;
                       
            /// <summary>
            /// Forwards subscriptions to the Logs logger, so handlers see the binding and item
            /// errors logged there.
            /// </summary>
            public event EventLogger.EventLoggedHandler NewLogEvent
            {
                add => Logs.NewEventLogged += value;
                remove => Logs.NewEventLogged -= value;
            }

            /// <summary>
            /// Gets the unique identifier of the binding.
            /// </summary>
            public string Name { get; }

            /// <summary>
            /// Gets or sets a value indicating whether the binding should restart when the parent client connects.
            /// </summary>
            public bool WatchConnection
            {
                get => watchConnection;
                set => watchConnection = value;
            }

            /// <summary>
            /// Gets the maximum observed scan time for the binding cycle.
            /// </summary>
            public TimeSpan MaxScanTime { get; private set; }

            /// <summary>
            /// Gets the rolling average scan time expressed in milliseconds.
            /// </summary>
            public long AverageScanTime { get; private set; }

            /// <summary>
            /// Gets the duration of the most recent scan cycle.
            /// </summary>
            public TimeSpan CurrentScanTime { get; private set; }

            /// <summary>
            /// Gets the number of items scheduled for read operations in the last cycle.
            /// </summary>
            public int ObjectsToRead { get; private set; }

            /// <summary>
            /// Gets the number of items scheduled for write operations in the last cycle.
            /// </summary>
            public int ObjectsToWrite { get; private set; }

            /// <summary>
            /// Occurs at the start of a binding cycle, before items are sorted into reads and writes.
            /// </summary>
            public event EventHandler PrepareUpdating;

            /// <summary>
            /// Occurs before read operations start in a binding cycle.
            /// </summary>
            public event EventHandler PreNodeReading;

            /// <summary>
            /// Occurs once all node reads have been processed.
            /// </summary>
            public event EventHandler NodesReaded;

            /// <summary>
            /// Occurs before write operations start in a binding cycle.
            /// </summary>
            public event EventHandler PreNodeWriting;

            /// <summary>
            /// Occurs once all node writes have completed.
            /// </summary>
            public event EventHandler NodesWritten;

            /// <summary>
            /// Registers a new <see cref="OpcItem"/> for refresh.
            /// </summary>
            /// <param name="item">Instance to add.</param>
            public void Register(OpcItem item)
            {
                // Registering the same item twice keeps a single entry.
                if (!items.Contains(item))
                    items.Add(item);
            }

            /// <summary>
            /// Removes <see cref="OpcItem"/> instance from active items.
            /// </summary>
            /// <param name="item">Instance to remove.</param>
            public void Unregister(OpcItem item) => items.Remove(item);

            /// <summary>
            /// Starts refreshing loop for all registered items.
            /// </summary>
            public void StartBinding()
            {
                // Each start gets a fresh token source and a new background thread at highest
                // priority, so a stopped binding can be started again.
                if (isRunning)
                    return;

                if (!isCyclic)
                {
                    // Event id 7 records the attempt to start a binding created with refresh 0.
                    Logs.LogEvent(Com.OpcUa.Resources.OpcUaClientResources.InfoBindingNotCyclic, LogLevel.Information, 7);
                    return;
                }

                bindingCancellation?.Cancel();
                bindingCancellation?.Dispose();
                bindingCancellation = new CancellationTokenSource();

                bindingThread = new Thread(() => RefreshLoop(bindingCancellation.Token))
                {
                    IsBackground = true,
                    Name = "OpcBinding-" + Name,
                    Priority = ThreadPriority.Highest
                };

                bindingThread.Start();
                isRunning = true;

                // Removing the handler before adding it keeps exactly one subscription across
                // repeated starts, so one Connected event restarts this binding only once.
                if (watchConnection)
                {
                    Parent.ConnectionStateChanged -= ParentOnConnectionStateChanged;
                    Parent.ConnectionStateChanged += ParentOnConnectionStateChanged;
                }
            }

            /// <summary>
            /// Requests cancellation of the binding loop.
            /// </summary>
            public void StopBinding()
            {
                // Join waits until RefreshLoop returns, so calling this from a handler that runs
                // on the binding thread, such as Update, would make the thread wait on itself.
                bindingCancellation?.Cancel();

                if (bindingThread is not null)
                {
                    if (bindingThread.IsAlive)
                        bindingThread.Join();

                    bindingThread = null;
                }

                isRunning = false;
            }

            /// <summary>
            /// Releases binding resources and detaches it from the registry.
            /// </summary>
            public void Dispose()
            {
                // Only the first call has any effect.
                if (disposed)
                    return;

                disposed = true;
                StopBinding();
                Parent.ConnectionStateChanged -= ParentOnConnectionStateChanged;
                BindingRegistry.Remove(this);
                bindingCancellation?.Dispose();
            }

            /// <summary>
            /// Runs on the binding thread until its token is cancelled. Each cycle checks the
            /// library client's state, lets UpdateItemsAsync perform the batched reads and writes,
            /// raises Update, records scan times and waits out the rest of the refresh period.
            /// </summary>
            private void RefreshLoop(CancellationToken cancellationToken)
            {
                var scanDurationHistory = new Queue<long>();

                // ShouldRead and ShouldWrite skip items with an error, so clearing errors at each
                // start gives every item another try after a reconnect.
                foreach (var item in items.ToList())
                    item.ClearError();

                while (cancellationToken.IsCancellationRequested is false)
                {
                    scanStopwatch.Restart();

                    // When the library client is not Connected, a reconnect is requested without
                    // awaiting it, and the thread blocks on the token with no timeout. The
                    // reconnect's disconnect step stops this binding, which cancels the token and
                    // ends the loop. A Connected state change, or the connect loop for
                    // DefaultBinding, then starts a new thread.
                    if(Parent.client.State != OpcClientState.Connected)
                    {
                        Parent.ReconnectAsync().ConfigureAwait(false);
                        cancellationToken.WaitHandle.WaitOne();
                    }

                    try
                    {
                        if (Parent.IsConnected)
                        {
                            UpdateItemsAsync(cancellationToken);
                            Update?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop at once and skips the timing update.
                        break;
                    }
                    catch (Exception exception)
                    {
                        // Any other failure is logged with id 20 and handled like a lost
                        // connection.
                        Logs.LogEvent($"{Parent.InstanceName} : {Name}\r\n{exception.Message}", LogLevel.Error, 20);

                        Parent.ReconnectAsync().ConfigureAwait(false);
                        cancellationToken.WaitHandle.WaitOne();
                    }

                    scanStopwatch.Stop();
                    CurrentScanTime = scanStopwatch.Elapsed;

                    // Keeps the last 100 durations, and AverageScanTime is their mean in whole
                    // milliseconds.
                    scanDurationHistory.Enqueue(scanStopwatch.ElapsedMilliseconds);
                    if (scanDurationHistory.Count > 100)
                        scanDurationHistory.Dequeue();

                    AverageScanTime = scanDurationHistory.Count == 0 ? 0 : (long)scanDurationHistory.Average();

                    if (scanStopwatch.Elapsed > MaxScanTime)
                        MaxScanTime = scanStopwatch.Elapsed;

                    // With a 100 ms rate and a 30 ms scan, the wait is 70 ms. A 150 ms scan gives
                    // the 1 ms minimum, so a slow cycle is followed almost at once by the next.
                    var delay = TimeSpan.FromMilliseconds(Math.Max(1, refreshRate - CurrentScanTime.TotalMilliseconds));

                    // WaitOne returns true when the token is cancelled during the wait, and that
                    // ends the loop.
                    if (cancellationToken.WaitHandle.WaitOne(delay))
                        break;
                }

                isRunning = false;
            }

            /// <summary>
            /// Executes a single updating operation by performing batched read and write requests for all registered items.
            /// </summary>
            /// <param name="cancellationToken">Token used to cancel the operation.</param>
            /// <remarks>
            /// Values are read and written using batched OPC UA requests to minimize communication round trips with the server.
            /// </remarks>
            private void UpdateItemsAsync(CancellationToken cancellationToken)
            {
                var client = Parent.RawClient;
                if (client is null)
                    return;

                var itemsSnapshot = items.ToList();
                if (itemsSnapshot.Count == 0)
                    return;

                var readItems = new List<OpcItem>();
                var readNodes = new List<OpcReadNode>();

                var writeItems = new List<(OpcItem Item, object ConvertedValue)>();
                var writeNodes = new List<OpcWriteNode>();

                PrepareUpdating?.Invoke(this, EventArgs.Empty);

                // Each item goes to reads or to writes, never both in one cycle, and ShouldRead is
                // checked first. For OpcItem<T>, these checks call WaitingToWrite, which also runs
                // queued sync actions and may queue a write, so the checks have side effects on
                // this thread.
                foreach (var item in itemsSnapshot)
                {
                    if (item.ShouldRead())
                    {
                        readItems.Add(item);
                        readNodes.Add(item.CreateReadNode());
                    }
                    else if (item.ShouldWrite())
                    {
                        // Peeking leaves the value queued and records which object was taken.
                        // ApplyWriteSuccess removes it only if it is still that same object.
                        var pending = item.PeekPendingWrite();

                        // Null is the marker for no pending write.
                        if (pending is null)
                            continue;

                        try
                        {
                            var converted = item.ConvertForServer(pending);
                            writeItems.Add((item, converted));
                            writeNodes.Add(item.CreateWriteNode(converted));
                        }
                        catch (Exception exception)
                        {
                            // A value that cannot be converted to the server type is dropped with
                            // id 32. The item error then keeps the item out of later cycles until
                            // it is cleared.
                            item.RegisterError(OpcItem.ItemError.WriteError, 32, exception.Message);
                            item.ClearPendingWrite();
                        }
                    }
                }

                // These counts describe the last cycle that reached this point; they are not
                // updated when the item list is empty and the method returns early.
                ObjectsToRead = readItems.Count;
                ObjectsToWrite = writeItems.Count;

                if (readNodes.Count>0)
                {
                    PreNodeReading?.Invoke(this, EventArgs.Empty);

                    try
                    {
                        // Result i is matched to readItems[i], in the order the nodes were added.
                        var readResults = client.ReadNodes(readNodes.ToArray()).ToArray();
                        
                        for (var i = 0; i < readResults.Length; i++)
                        {
                            var result = readResults[i];
                            var item = readItems[i];

                            if (result.Status.IsGood)
                                item.ApplyReadValue(result);
                            else
                                item.RegisterError(OpcItem.ItemError.ReadError, 30, result.Status.Description);
                        }
                    }
                    catch(OperationCanceledException)
                    {
                    }
                    catch (Exception exception)
                    {
                        // Any other failure marks every item in the batch ConnectionLost with id
                        // 31. If the link is down, the state check in the loop then requests the
                        // reconnect.
                        foreach (var item in readItems)
                            item.RegisterError(OpcItem.ItemError.ConnectionLost, 31, exception.Message);
                    }
                    finally
                    {
                        // NodesReaded fires even when the batch failed.
                        NodesReaded?.Invoke(this, EventArgs.Empty);
                    }
                }

                if (writeNodes.Count > 0)
                {
                    PreNodeWriting?.Invoke(this, EventArgs.Empty);
                    try
                    {
                        // As with reads, status i belongs to writeItems[i].
                        var writeResults = client.WriteNodes(writeNodes.ToArray());

                        for (var i = 0; i < writeResults.Count; i++)
                        {
                            var status = writeResults[i];
                            var (item, converted) = writeItems[i];

                            if (status.IsGood)
                                item.ApplyWriteSuccess(converted);
                            else
                                item.RegisterError(OpcItem.ItemError.WriteError, 32, status.Description);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the method returns, and the finally block still raises
                        // NodesWritten.
                        return;
                    }
                    catch (Exception exception)
                    {
                        foreach (var (item, _) in writeItems)
                            item.RegisterError(OpcItem.ItemError.WriteError, 33, exception.Message);
                    }
                    finally
                    {
                        NodesWritten?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Runs on the thread that changed the parent's State. It restarts the binding after a
            /// reconnect when the binding is not already running.
            /// </summary>
            private void ParentOnConnectionStateChanged(object sender, ConnectionState state)
            {
                if(state == ConnectionState.Connected && !isRunning)
                    StartBinding();
            }
        }

        /// <summary>
        /// Non generic item wrapper dedicated to node reading and writing.
        /// </summary>
        public class OpcItem : IDisposable
        {
            public enum FormatAddress
            { 
                None = 0,
                SiemensStep7 = 1
            }
            
            public enum ItemError
            {
                None,
                ConnectionLost,
                ReadError,
                WriteError,
                ItemIsReadOnly,
            }
            /// <summary>
            /// Identifier letters of the OPC UA node id text form: string, numeric, GUID and
            /// opaque.
            /// </summary>
            public static class OpcIdentifier
            {
                public const string String = "s";
                public const string Integer = "i";
                public const string Guid = "g";
                public const string ByteString = "b";
            }

            /// <summary>
            /// Every constructed item stays here until Dispose.
            /// </summary>
            private static readonly List<OpcItem> ItemRegistry = new List<OpcItem>();
            private Type serverType;
            /// <summary>
            /// Holds the value waiting to be written, or null when there is none. The binding peeks
            /// it into peekedWriteValue, so a success clears it only if no newer value has replaced
            /// it.
            /// </summary>
            private object pendingWriteValue;
            private object peekedWriteValue;
            private bool disposed;
            private bool forceUpdate;
            private bool isDisplayed;
            private bool isReadOnly;
            private bool continuousRefresh;
            /// <summary>
            /// The defaults, namespace 3 and string identifiers, give ids of the form ns=3;s=....
            /// </summary>
            private int namespaceIndex = 3;
            private string identifierType = "s";
            private ItemError lastError = ItemError.None;
            private object currentValue;
            /// <summary>
            /// Deep copy of the last value read or written. It is compared with currentValue to
            /// tell whether the caller changed the value locally.
            /// </summary>
            private object lastReadValue;
            private bool firstReadExecuted;
            /// <summary>
            /// Protects only pendingWriteValue and peekedWriteValue; the other fields are written
            /// without it.
            /// </summary>
            protected readonly object syncRoot = new object();
            /// <summary>
            /// Gets or sets the display name of the item.
            /// </summary>
            public string Name { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the addressing format.
            /// </summary>
            public FormatAddress FormatAddressItem { get; set; } = FormatAddress.SiemensStep7;

            /// <summary>
            /// The item registers itself with its binding, so it is polled from the next cycle.
            /// permanentRefresh makes it read on every cycle even when it is not displayed.
            /// </summary>
            public OpcItem(OpcBinding binding, bool permanentRefresh = false)
            {
                Binding = binding;
                continuousRefresh = permanentRefresh;
                Binding.Register(this);
                ItemRegistry.Add(this);
            }

            public event ValueEventHandler ValueChanged;

            public event ValueEventHandler ValueRead;

            public event ValueEventHandler ValueWritten;

            public event ItemErrorEventHandler AccessError;

            public delegate void ValueEventHandler(object sender, object value);

            public delegate void ValueEventHandler<TValue>(object sender, TValue value);

            public delegate void ItemErrorEventHandler(object sender, ItemError error);

            /// <summary>
            /// Gets all registered items across all instances.
            /// </summary>
            public static IReadOnlyList<OpcItem> OpcItemList => ItemRegistry.AsReadOnly();

            public OpcNodeId NodeId => GetNodeId();

            /// <summary>
            /// Gets or sets the value; setting it queues a write to the server.
            /// </summary>
            public object Value
            {
                get => currentValue;
                set
                {
                    // A read-only item raises AccessError and leaves its current value and pending
                    // write unchanged.
                    if (IsReadOnly)
                    {
                        AccessError?.Invoke(this, ItemError.ItemIsReadOnly);
                        return;
                    }

                    // The local value changes at once, before the server sees it. ApplyReadValue
                    // then ignores reads while the local value differs from the last read value,
                    // so the server does not overwrite this edit.
                    currentValue = value;

                    lock (syncRoot)
                    {
                        // Only the latest value is kept: setting 1 and then 2 before a cycle
                        // writes only 2.
                        pendingWriteValue = value;
                    }
                }
            }

            /// <summary>
            /// Gets whether the item is configured as read-only.
            /// </summary>
            public bool IsReadOnly
            {
                get => isReadOnly;
                set => isReadOnly = value;
            }

            public DateTime LastUpdate { get; private set; } = DateTime.MinValue;

            public bool ContinousRefresh
            {
                get => continuousRefresh;
                set => continuousRefresh = value;
            }

            public Type ServerValueType => serverType;

            public OpcBinding Binding { get; }

            /// <summary>
            /// Virtual so that OpcItem&lt;T&gt; can also report in-place edits detected through its
            /// snapshot.
            /// </summary>
            public virtual bool WaitingToWrite
            {
                get{
                    lock (syncRoot)
                    {
                        return pendingWriteValue != null;
                    }
                }
            }
            /// <summary>
            /// True if the item is marked as displayed or a forced update is pending.
            /// </summary>
            public bool IsDisplayed => isDisplayed || forceUpdate;

            public void SetDisplayed(bool displayed) => isDisplayed = displayed;
            public ItemError LastError => lastError;
            public bool ForceUpdate { get => forceUpdate; set => forceUpdate = value; }
            /// <summary>
            /// Values of 0 or below become 0, and an index of 0 leaves the ns= prefix out of the
            /// node id.
            /// </summary>
            public int NamespaceIndex
            {
                get => namespaceIndex;
                set => namespaceIndex = value <= 0 ? 0 : value;
            }

            /// <summary>
            /// A blank value resets the identifier to "s". Other input is lower-cased and must be
            /// one of s, i, g or b, so "I" becomes "i" and "x" throws ArgumentException.
            /// </summary>
            public string Identifier
            {
                get => identifierType;
                set
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        identifierType = OpcIdentifier.String;
                        return;
                    }

                    var normalized = value.ToLower(CultureInfo.InvariantCulture);

                    if (normalized is not (OpcIdentifier.String or OpcIdentifier.Integer or OpcIdentifier.Guid or OpcIdentifier.ByteString))
                        throw new ArgumentException("Invalid OPC identifier type.");

                    identifierType = normalized;
                }
            }
            internal bool HasError => lastError != ItemError.None;

            internal bool HasServerType => serverType is not null;

            public bool FirstReadExecuted => firstReadExecuted;

            /// <summary>
            /// Refreshes the item using the connected client of the parent binding.
            /// </summary>
            public async Task RefreshAsync()
            {
                if (!Binding.Parent.IsConnected)
                    return;

                var client = Binding.Parent.RawClient;
                if (client is null)
                    return;

                var nodeId = GetNodeId();

                try
                {

                    // Unlike the binding, this path removes the pending value before writing, so a
                    // failed write is not queued again. The value is then read back.
                    var (hasValue, valueToWrite) = DequeuePendingWriteValue();
                    if (hasValue)
                    {
                        await WriteInternalAsync(client, valueToWrite!, nodeId).ConfigureAwait(false);
                    }

                    var valueRead = client.ReadNode(nodeId);
                    if (valueRead.Status.IsGood is false)
                    {
                        RegisterError(ItemError.ReadError, 30, valueRead.Status.Description);
                        return;
                    }

                    ApplyReadValue(valueRead);
                }
                catch (Exception exception)
                {
                    // An exception from the read marks the item ConnectionLost with id 31 and
                    // waits for the parent client to reconnect.
                    RegisterError(ItemError.ConnectionLost, 31, exception.Message);
                    await Binding.Parent.ReconnectAsync().ConfigureAwait(false);
                }
            }

            public event EventHandler Disposing;

            /// <summary>
            /// Raises Disposing first, then removes the item from its binding and from the global
            /// registry. A second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                    return;

                disposed = true;
                Disposing?.Invoke(this, EventArgs.Empty);

                Binding.Unregister(this);
                ItemRegistry.Remove(this);
            }

            /// <summary>
            /// The binding skips items with an error, so this is what lets an item take part in
            /// cycles again.
            /// </summary>
            public void ClearError() => lastError = ItemError.None;

            /// <summary>
            /// Builds the node id text: ns=N; when N is at least 1, then the identifier letter and
            /// =, then the name. With the default format, each dotted segment is quoted and indexes
            /// stay outside the quotes, so Motor.Values[2].Speed becomes
            /// "Motor"."Values"[2]."Speed" and the id is ns=3;s="Motor"."Values"[2]."Speed". With
            /// None, the name stays as written.
            /// </summary>
            internal OpcNodeId GetNodeId()
            {
                var nodeAddress = string.Empty;

                if (NamespaceIndex >= 1)
                    nodeAddress = $"ns={NamespaceIndex};";

                nodeAddress += Identifier + "=";

                var name = Name;
                if (FormatAddressItem == FormatAddress.SiemensStep7)
                {
                    name = "\"" + name.Replace(".", "\".\"") + "\"";
                    name = name.Replace("]\"", "]");
                    name = name.Replace("[", "\"[");
                }

                nodeAddress += name;

                return OpcNodeId.Parse(nodeAddress);
            }
            /// <summary>
            /// Converts the value, writes one node and applies the success. A bad status is logged
            /// with id 32, while an exception is logged with id 33 and waits for a parent
            /// reconnect.
            /// </summary>
            private async Task WriteInternalAsync(OpcClient client, object value, OpcNodeId nodeId)
            {
                try
                {
                    var payload = ConvertForServer(value);
                    var status = client.WriteNode(nodeId, payload);

                    if (status.IsGood)
                    {
                        ApplyWriteSuccess(payload);
                    }
                    else
                    {
                        RegisterError(ItemError.WriteError, 32, status.Description);
                    }
                }
                catch (Exception exception)
                {
                    RegisterError(ItemError.WriteError, 33, exception.Message);
                    await Binding.Parent.ReconnectAsync().ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Takes and clears the pending value in one locked step.
            /// </summary>
            private (bool HasValue, object Value) DequeuePendingWriteValue()
            {
                lock (syncRoot)
                {
                    if (pendingWriteValue is null)
                        return (false, null);

                    var value = pendingWriteValue;
                    pendingWriteValue = null;
                    return (true, value);
                }
            }

            internal object PeekPendingWrite()
            {
                lock (syncRoot)
                {
                    peekedWriteValue = pendingWriteValue;
                    return pendingWriteValue;
                }
            }

            internal void ClearPendingWrite()
            {
                lock (syncRoot)
                {
                    pendingWriteValue = null;
                }
            }

            /// <summary>
            /// Queues a value without the read-only check of the Value setter; ShouldWrite still
            /// excludes read-only items.
            /// </summary>
            public void EnqueuePendingWriteValue(object value)
            {
                lock (syncRoot)
                {
                    pendingWriteValue = value;
                }
            }

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so the rule is: no error, and either the server
            /// type is still unknown or the item is displayed, continuous or forced with no write
            /// waiting. Until the first good read, an item is read on every cycle even with a write
            /// queued. After that, an item with a queued write is written instead of read.
            /// </summary>
            internal bool ShouldRead()
            {
                var isWaitingToWrite = WaitingToWrite;

                return !HasError && (!HasServerType || (IsDisplayed || ContinousRefresh || ForceUpdate) && !isWaitingToWrite);
            }

            internal bool ShouldWrite()
            {
                // Read-only items never write, and an error blocks writes until ClearError.
                return WaitingToWrite && !HasError && !IsReadOnly;
            }

            /// <summary>
            /// Before the first read, the server type is unknown and the value is sent unchanged.
            /// Afterwards it is converted with the invariant culture: with an Int16 server type,
            /// the string "12" becomes 12, while "abc" throws, and the callers turn that into a
            /// write error.
            /// </summary>
            internal object ConvertForServer(object value)
            {
                if (serverType is null || value is null)
                    return value;

                return Convert.ChangeType(value, serverType, CultureInfo.InvariantCulture);
            }

            internal OpcReadNode CreateReadNode() => new OpcReadNode(GetNodeId());

            internal OpcWriteNode CreateWriteNode(object convertedValue) => new OpcWriteNode(GetNodeId(), convertedValue);

            internal void ApplyReadValue(OpcValue valueRead)
            {
                // The type is learned once, from the first read that returns a non-null value.
                if (serverType is null)
                    serverType = valueRead.Value?.GetType();

                // While the caller's value differs from the last read value, reads are ignored
                // entirely: no events fire, and LastUpdate, the error and ForceUpdate stay as they
                // were.
                if (firstReadExecuted && localModificationFlag())
                    return;

                // A null on either side counts as a change.
                if (currentValue is null || valueRead.Value is null)
                {
                    currentValue = valueRead.Value;
                    ValueChanged?.Invoke(this, valueRead.Value);

                }
                else if (valueRead.Value.GetType().IsArray)
                {
                    // Arrays are compared with MultidimensionalArraysEqual rather than by
                    // reference.
                    if (!((Array)valueRead.Value).MultidimensionalArraysEqual((Array)currentValue))
                    {
                        currentValue = valueRead.Value;
                        ValueChanged?.Invoke(this, valueRead.Value);
                    }
                }
                else
                {
                    if (!valueRead.Value.Equals(currentValue))
                    {
                        currentValue = valueRead.Value;
                        ValueChanged?.Invoke(this, valueRead.Value);
                    }
                }

                // A deep copy, so in-place edits to the current value, such as changing an array
                // element, later show up as a local modification.
                lastReadValue = ObjectDeepCloner.DeepClone(currentValue);

                // ValueRead fires on every applied read, and ValueChanged only when the value
                // differed.
                ValueRead?.Invoke(this, currentValue);
                LastUpdate = DateTime.UtcNow;
                lastError = ItemError.None;
                forceUpdate = false;
                firstReadExecuted = true;
            }

            /// <summary>
            /// Before the first read, a successful write raises no events and leaves the current
            /// value alone. After it, the written, converted value becomes both the current and the
            /// last read value, which clears the local modification.
            /// </summary>
            internal void ApplyWriteSuccess(object valueWritten)
            {
                if (firstReadExecuted)
                {
                    currentValue = valueWritten;
                    lastReadValue = currentValue;
                    ValueWritten?.Invoke(this, currentValue);
                    ValueChanged?.Invoke(this, currentValue);
                    lastError = ItemError.None;
                }

                lock (syncRoot)
                {
                    // If Value was set again during the round trip, the pending object is a
                    // different reference and stays queued for the next cycle. Setting the same
                    // number again boxes a new object, so that value is also kept.
                    if (ReferenceEquals(pendingWriteValue, peekedWriteValue))
                        pendingWriteValue = null;
                }
            }

            /// <summary>
            /// Both null means no change, and one null means a change. Arrays are compared element
            /// by element, and other values with Equals.
            /// </summary>
            private bool localModificationFlag()
            {
                if (currentValue is null && lastReadValue is null)
                    return false;

                if (currentValue is null || lastReadValue is null)
                    return true;

                if (currentValue.GetType().IsArray && lastReadValue.GetType().IsArray)
                {
                    var currentArray = (Array)currentValue;
                    var referenceArray = (Array)lastReadValue;
                    return !currentArray.MultidimensionalArraysEqual(referenceArray);
                }

                return !currentValue.Equals(lastReadValue);
            }


            /// <summary>
            /// Logs to the binding's log under the given event id, prefixed by the client and item
            /// names, then raises AccessError. The error stays until ClearError is called or a
            /// later read is applied.
            /// </summary>
            internal void RegisterError(ItemError error, int eventId, string message)
            {               
                lastError = error;

                Binding.Logs.LogEvent($"{Binding.Parent.InstanceName} : {Name}\r\n{message}", LogLevel.Error, eventId);
                AccessError?.Invoke(this, error);
            }
        }

        /// <summary>
        /// Generic wrapper around a strongly typed OPC item.
        /// </summary>
        /// <typeparam name="T">Expected type for exposed value.</typeparam>
        public sealed class OpcItem<T> : OpcItem
        {
            /// <summary>
            /// Cloned copy of the value at the last sync point. Comparing it with the current value
            /// reveals edits made in place on a mutable value.
            /// </summary>
            private object lastValueSnapshot;
            private bool actionExecuted;

            private readonly List<Action> synchronizedActions = new List<Action>();
            /// <summary>
            /// Subscribes to the base events to raise the typed ones and keep the snapshot current.
            /// The initial snapshot comes from the base value, which is still null here.
            /// </summary>
            public OpcItem(OpcBinding binding, bool permanentRefresh = false) : base(binding, permanentRefresh)
            {
                base.ValueChanged += OnBaseValueChanged;
                base.ValueRead += OnBaseValueRead;
                base.ValueWritten += OnBaseValueWritten;
                UpdateSnapshot();
            }

            /// <summary>
            /// These hide the base events of the same name; handlers on the base type and on this
            /// type are kept in separate lists.
            /// </summary>
            public event ValueEventHandler<T> ValueChanged;

            public event ValueEventHandler<T> ValueRead;

            public event ValueEventHandler<T> ValueWritten;

            /// <summary>
            /// Hides the base Value. Reading converts through ConvertFromObject, which throws
            /// InvalidCastException when no conversion works.
            /// </summary>
            public T Value
            {
                get
                {
                    return ConvertFromObject(base.Value);
                }

                set
                {
                    // The snapshot is taken from the stored value so that WaitingToWrite does not
                    // queue it a second time.
                    base.Value = value;
                    UpdateSnapshot();
                    // ActionIsExecuted reads false again until the next queued actions run.
                    actionExecuted = false;
                }
            }

            public bool ActionIsExecuted => actionExecuted;

            /// <summary>
            /// This getter has side effects. It runs queued sync actions, then reports a write if
            /// one is queued or if the value has changed in place since the snapshot; in that case
            /// it queues the current value and takes a new snapshot. The binding calls it from
            /// ShouldRead and ShouldWrite on its own thread.
            /// </summary>
            public override bool WaitingToWrite
            {
                get
                {
                    ExecuteSynchronizedActions();

                    if (base.WaitingToWrite)
                        return true;

                    if (HasValueChangedSinceSnapshot())
                    {
                        EnqueuePendingWriteValue(base.Value);
                        UpdateSnapshot();
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// The action runs on the binding thread at the next WaitingToWrite call, and the
            /// current value is then queued for writing.
            /// </summary>
            public void AddSyncAction(Action action)
            {
                if (action == null)
                    throw new ArgumentNullException(nameof(action));

                lock (synchronizedActions)
                {
                    synchronizedActions.Add(action);
                }
                actionExecuted = false;
            }

            private void OnBaseValueChanged(object sender, object value)
            {
                // The snapshot follows values that come from the server, so reads never count as
                // local edits.
                UpdateSnapshot(value);
                ValueChanged?.Invoke(this, ConvertFromObject(value));
            }

            private void OnBaseValueRead(object sender, object value)
            {
                ValueRead?.Invoke(this, ConvertFromObject(value));
            }

            private void OnBaseValueWritten(object sender, object value)
            {
                UpdateSnapshot(value);
                ValueWritten?.Invoke(this, ConvertFromObject(value));
            }

            /// <summary>
            /// Null gives default(T). A value already of type T, or of the underlying type for a
            /// nullable T, is cast directly. Enums convert through their underlying type, and
            /// everything else goes through Convert.ChangeType with the invariant culture. With T
            /// int?, an Int16 3 becomes 3; with T double, the string "1.5" becomes 1.5 whatever the
            /// current culture.
            /// </summary>
            private static T ConvertFromObject(object value)
            {
                if (value is null)
                    return default;

                var targetType = typeof(T);
                var underlyingType = Nullable.GetUnderlyingType(targetType);
                var effectiveType = underlyingType ?? targetType;
                var valueType = value.GetType();

                if (underlyingType is not null)
                {
                    if (effectiveType.IsAssignableFrom(valueType))
                        return (T)value;
                }
                else if (targetType.IsAssignableFrom(valueType))
                {
                    return (T)value;
                }

                try
                {
                    if (effectiveType.IsEnum)
                    {
                        // A byte-based enum read as Int32 2 is first changed to byte 2 and then
                        // turned into the enum value 2.
                        var underlying = Enum.GetUnderlyingType(effectiveType);
                        var converted = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);

                        if (converted is null)
                            return default;

                        var enumValue = Enum.ToObject(effectiveType, converted);
                        return underlyingType is not null ? (T)enumValue : (T)enumValue;
                    }

                    var changed = Convert.ChangeType(value, effectiveType, CultureInfo.InvariantCulture);
                    if (changed is null)
                        return default;

                    return underlyingType is not null ? (T)changed : (T)changed;
                }
                catch (Exception exception)
                {
                    // Any conversion failure is rethrown as InvalidCastException carrying the
                    // value, the target type name and the inner message.
                    throw new InvalidCastException(string.Format(CultureInfo.CurrentCulture, Com.OpcUa.Resources.OpcUaClientResources.ErrorCannotConvertValue, value, targetType.FullName ?? targetType.Name, exception.Message), exception);
                }
            }

            /// <summary>
            /// Copies the queue under the lock and runs the actions outside it, so an action may
            /// add another one. Only the actions that ran are removed, because new ones are
            /// appended after them.
            /// </summary>
            private void ExecuteSynchronizedActions()
            {
                List<Action> actions;
                lock (synchronizedActions)
                {
                    if (synchronizedActions.Count == 0)
                        return;

                    actions = synchronizedActions.ToList();
                }

                foreach (var a in actions)
                    a();
                    

                lock (synchronizedActions)
                {
                    synchronizedActions.RemoveRange(0, actions.Count);
                }
                actionExecuted = true;
                // The value is queued even when the actions changed nothing, so each batch of
                // actions leads to one write.
                EnqueuePendingWriteValue(base.Value);
                
            }

            /// <summary>
            /// Array values are compared element by element, and everything else with
            /// object.Equals, which also treats a null on only one side as a change.
            /// </summary>
            private bool HasValueChangedSinceSnapshot()
            {
                var current = base.Value;
                if (current is null && lastValueSnapshot is null)
                    return false;

                if (current is Array currentArray && lastValueSnapshot is Array referenceArray)
                    return !currentArray.MultidimensionalArraysEqual(referenceArray);

                return !Equals(current, lastValueSnapshot);
            }

            private void UpdateSnapshot()
            {
                lastValueSnapshot = CloneValue(base.Value);
            }

            private void UpdateSnapshot(object value)
            {
                lastValueSnapshot = CloneValue(value);
            }

            /// <summary>
            /// Deep clones the value. If that throws, it falls back to a JSON round trip as T; if
            /// serialization fails, it logs an error and returns the source itself, so the snapshot
            /// then shares the object.
            /// </summary>
            private object CloneValue(object source)
            {
                if (source is null)
                    return null;

                try
                {
                    return ObjectDeepCloner.DeepClone(source);
                }
                catch
                {
                    var json = Serializer.SerializeJson(source);
                    if (Serializer.LastOperationSucceeded is false)
                    {
                        Binding.Logs.LogEvent("Impossible de cloner l'objet : " + this.Name, LogLevel.Error, 0);
                        return source;
                    }

                    var clone = Serializer.DeserializeJson<T>(json);
                    Binding.Logs.LogEvent("Fallback de clonage pour l'objet : " + this.Name, LogLevel.Warning, 0);
                    return clone;
                }
            }
        }
    }
}
