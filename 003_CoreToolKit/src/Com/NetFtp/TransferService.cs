/*
 * Runs a background file-transfer service. Start loads or takes a config, fills secrets from the
 * delegates, and builds a rolling file logger, a client from the factory, a store of failed
 * requests and a blocking queue. It then starts a worker that drains the queue. Callers add
 * requests with EnqueueAsync, and the worker reports each outcome through HandleCompleted or
 * HandleFailed. Failed requests land in the store, where RetryFailedAsync can queue them again.
 * State changes are made under _sync, collected into a list and raised only after the lock is
 * released, and Stop detaches every per-run resource under the lock before tearing it down outside
 * it.
 */
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Events;
using CoreToolKit.Com.NetFtp.Internals;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using CoreToolKit.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp {
    public sealed class TransferService : ITransferService, IDisposable, ILoggers {
        /// <summary>
        /// Returns a secret for StartInternal to use; a null result keeps the value already in the
        /// config.
        /// </summary>
        public delegate string PasswordProviderDelegate();
        private readonly IClientFactory _clientFactory;

        private readonly IConfigStore _configStore;

        private readonly IRequestRegistry _registry;

        /// <summary>
        /// Guards _state and the swap of every per-run field in StartInternal and Stop.
        /// </summary>
        private readonly object _sync = new object();

        public PasswordProviderDelegate Password;

        public PasswordProviderDelegate SSHPassword;

        private string _configDirectory;

        private FtpServiceConfig _config;

        private CancellationTokenSource _cts;

        private IFileTransferClient _client;

        /// <summary>
        /// Shared with the worker and null while stopped, which is how EnqueueAsync tells that the
        /// service is not started.
        /// </summary>
        private BlockingCollection<ITransferRequest> _queue;

        private ILogger _logger;

        private FailedRequestStore _failedStore;

        private RequestWorker _worker;

        private ServiceState _state;

        public TransferService() : this(new ClientFactory(), new JsonConfigStore(), CreateDefaultRegistry()) { }

        public TransferService(IClientFactory clientFactory, IConfigStore configStore, IRequestRegistry registry) {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));

            // The default providers return null, so the config's own secrets are kept unless
            // callers assign other delegates.
            Password = PasswordNull;
            SSHPassword = PasswordNull;

            // The service handles its own log event, so output relayed from the rolling logger
            // also reaches EventLogger or ExceptionLogger.
            LogProduced += TransferService_LogProduced;
        }

        private void TransferService_LogProduced(object sender, LogEventArgs e) {
            // An error logged without an exception, such as a host key mismatch, is an event.
            if (e.Level == LogLevel.Error && e.Exception != null) {
                ExceptionLogger.LogException(e.Exception, 0, e.Message);
            }
            else {
                EventLogger.LogEvent(e.Message, e.Level);
            }
        }

        public event EventHandler<ServiceStateChangedEventArgs> StateChanged;

        public event EventHandler<RequestCompletedEventArgs> RequestCompleted;

        public event EventHandler<RequestFailedEventArgs> RequestFailed;

        public event EventHandler<LogEventArgs> LogProduced;
        public ServiceState State {
            get {
                lock (_sync) {
                    return _state;
                }
            }
            // Assigned only after a failed first connect in StartInternal; the handler is invoked
            // outside the lock, so subscribers never run while _sync is held, and setting the same
            // value raises nothing.
            private set {
                ServiceState previous;
                lock (_sync) {
                    if (_state == value) {
                        return;
                    }

                    previous = _state;
                    _state = value;
                }

                EventHandler<ServiceStateChangedEventArgs> handler = StateChanged;
                handler?.Invoke(this, new ServiceStateChangedEventArgs(previous, value));
            }
        }

        #region Logger

        /// <summary>
        /// One logger of each kind for the service's lifetime; the relayed logs stay in them.
        /// </summary>
        public EventLogger EventLogger { get; } = new EventLogger();
        public ExceptionLogger ExceptionLogger { get; } = new ExceptionLogger();

        #endregion

        public void Start(string configPath) {
            if (configPath == null) {
                throw new ArgumentNullException(nameof(configPath));
            }

            // Relative config paths are resolved against the config file's folder, e.g.
            // C:\svc\ftp.json gives C:\svc; GetDirectoryName returns null for a root, and then the
            // current directory is used.
            string resolvedPath = System.IO.Path.GetFullPath(configPath);
            string baseDirectory = System.IO.Path.GetDirectoryName(resolvedPath) ?? Directory.GetCurrentDirectory();
            FtpServiceConfig config = _configStore.Load(resolvedPath);
            Start(config, baseDirectory);
        }

        /// <summary>
        /// With a null baseDirectory, ResolvePath leaves relative paths as they are.
        /// </summary>
        public void Start(FtpServiceConfig config, string baseDirectory = null) {
            if (config == null) {
                throw new ArgumentNullException(nameof(config));
            }

            StartInternal(config, baseDirectory);
        }

        public void Stop() {
            RequestWorker workerToStop;
            ILogger loggerToDispose;
            IFileTransferClient clientToDispose;
            BlockingCollection<ITransferRequest> queueToDispose;
            CancellationTokenSource ctsToDispose;
            List<ServiceStateChangedEventArgs> pendingStateChanges = null;

            // Every per-run field is detached and set to null under the lock, so a following Start
            // sees Stopped and empty fields.
            lock (_sync) {
                if (_state == ServiceState.Stopped) {
                    return;
                }

                workerToStop = _worker;
                loggerToDispose = _logger;
                clientToDispose = _client;
                queueToDispose = _queue;
                ctsToDispose = _cts;

                _worker = null;
                _logger = null;
                _client = null;
                _queue = null;
                _cts = null;
                _failedStore = null;
                _config = null;

                pendingStateChanges = QueueStateChange(pendingStateChanges, ServiceState.Stopped);
            }

            // Stopped is raised before teardown, so subscribers learn of it while the worker may
            // still be finishing.
            RaiseStateChanges(pendingStateChanges);

            // Cancel first and wait synchronously for the worker to stop, and only then dispose
            // the queue and client it uses.
            ctsToDispose?.Cancel();
            if (workerToStop != null) {
                workerToStop.StopAsync().GetAwaiter().GetResult();
                workerToStop.Dispose();
            }

            queueToDispose?.Dispose();
            clientToDispose?.Dispose();
            loggerToDispose?.Dispose();
        }

        public Task<string> EnqueueAsync(ITransferRequest request, CancellationToken ct = default) {
            if (request == null) {
                throw new ArgumentNullException(nameof(request));
            }

            // A blank Id gets a 32-hex-digit GUID only for TransferRequestBase; other types keep
            // the blank Id, and that is what the task returns.
            if (string.IsNullOrWhiteSpace(request.Id)) {
                if (request is TransferRequestBase baseRequest) {
                    baseRequest.Id = Guid.NewGuid().ToString("N");
                }
            }

            // The field is read once, so the null check and Add use the same queue even if Stop
            // clears the field meanwhile.
            BlockingCollection<ITransferRequest> queue = _queue;
            if (queue == null) {
                throw new InvalidOperationException("Le service n'est pas démarré.");
            }

            ct.ThrowIfCancellationRequested();
            queue.Add(request, ct);
            // Completes once the request is queued, not when it is transferred.
            return Task.FromResult(request.Id);
        }

        public IReadOnlyCollection<ITransferRequest> GetFailedRequestsSnapshot() {
            // Empty while stopped, since Stop drops the store.
            return _failedStore?.Snapshot() ?? Array.Empty<ITransferRequest>();
        }

        public async Task RetryFailedAsync(Func<ITransferRequest, bool> filter = null, CancellationToken ct = default) {
            IReadOnlyCollection<ITransferRequest> snapshot = GetFailedRequestsSnapshot();
            if (snapshot.Count == 0) {
                return;
            }

            // A null filter selects every failed request.
            List<ITransferRequest> filtered = snapshot.Where(filter ?? (_ => true)).ToList();

            if (filtered.Count == 0) {
                return;
            }

            FailedRequestStore store = _failedStore;
            store.Remove(r => filtered.Contains(r));

            for (int i = 0; i < filtered.Count; i++) {
                ITransferRequest request = filtered[i];
                if (request is TransferRequestBase baseRequest) {
                    // Each request gets at least one retry and a default delay, e.g. MaxRetryCount
                    // 0 becomes 1 and an unset RetryDelay becomes two seconds.
                    baseRequest.MaxRetryCount = Math.Max(1, baseRequest.MaxRetryCount);
                    baseRequest.RetryDelay = baseRequest.RetryDelay ?? TimeSpan.FromSeconds(2);
                }

                try {
                    await EnqueueAsync(request, ct).ConfigureAwait(false);
                }
                catch (Exception) {
                    // If enqueueing fails at index i, requests i onward go back into the store,
                    // and those already queued stay queued.
                    for (int j = i; j < filtered.Count; j++) {
                        store.Add(filtered[j]);
                    }

                    throw;
                }
            }
        }

        public void ClearFailedRequests(Func<ITransferRequest, bool> filter = null) {
            FailedRequestStore store = _failedStore;
            store?.Remove(filter ?? (_ => true));
        }

        /// <summary>
        /// Serves as the worker's connect callback and is called once by StartInternal; reports
        /// Connected when the client is or becomes connected, and Disconnected when connecting
        /// throws before rethrowing.
        /// </summary>
        private async Task EnsureConnectedAsync(CancellationToken ct) {
            if (_client == null) {
                throw new InvalidOperationException("Client non initialisé.");
            }

            if (_client.IsConnected) {
                SetStateUnlessStopped(ServiceState.Connected);
                return;
            }

            try {
                await _client.ConnectAsync(ct).ConfigureAwait(false);
                SetStateUnlessStopped(ServiceState.Connected);
            }
            catch (Exception) {
                SetStateUnlessStopped(ServiceState.Disconnected);
                throw;
            }
        }

        /// <summary>
        /// A late connect result must not move a stopped service back to Connected or Disconnected.
        /// </summary>
        private void SetStateUnlessStopped(ServiceState targetState) {
            List<ServiceStateChangedEventArgs> pendingStateChanges;
            lock (_sync) {
                if (_state == ServiceState.Stopped) {
                    return;
                }

                pendingStateChanges = QueueStateChange(null, targetState);
            }

            RaiseStateChanges(pendingStateChanges);
        }

        private void HandleCompleted(ITransferRequest request, TimeSpan duration) {
            RequestCompleted?.Invoke(this, new RequestCompletedEventArgs(request, duration));
        }

        private void HandleFailed(ITransferRequest request, Exception exception) {
            // The store is null after Stop, and then the request is only reported through the
            // event.
            _failedStore?.Add(request);
            RequestFailed?.Invoke(this, new RequestFailedEventArgs(request, exception));
        }

        private void StartInternal(FtpServiceConfig config, string configDirectory) {
            List<ServiceStateChangedEventArgs> pendingStateChanges = null;

            // The providers run before the lock and before validation, and they write into the
            // caller's config object.
            config.Password = Password() ?? config.Password;
            config.SshPrivateKeyPassphrase = SSHPassword() ?? config.SshPrivateKeyPassphrase;

            lock (_sync) {
                if (_state != ServiceState.Stopped) {
                    throw new InvalidOperationException("Le service est déjà démarré.");
                }

                // Starting is queued now but raised only after the lock is released, together with
                // Active.
                pendingStateChanges = QueueStateChange(pendingStateChanges, ServiceState.Starting);

                try {
                    config.Validate();
                    _config = config;
                    _configDirectory = configDirectory;

                    string logsPath = ResolvePath(_config.LogsPath);
                    string failedPath = ResolvePath(_config.FailedQueuePath);

                    _logger = new RollingFileLogger(logsPath);
                    // Records from the file logger are relayed through LogProduced, which the
                    // service itself also handles.
                    _logger.LogProduced += (_, args) => LogProduced?.Invoke(this, args);

                    _client = _clientFactory.Create(_config, _logger);
                    _failedStore = new FailedRequestStore(failedPath, _registry, _logger);
                    _queue = new BlockingCollection<ITransferRequest>(new ConcurrentQueue<ITransferRequest>());
                    _cts = new CancellationTokenSource();

                    _worker = new RequestWorker(_queue, _client, _logger, EnsureConnectedAsync, HandleCompleted, HandleFailed);
                    _worker.Start();
                }
                catch (Exception) {
                    _worker?.Dispose();
                    _queue?.Dispose();
                    _client?.Dispose();
                    _logger?.Dispose();
                    _cts?.Dispose();
                    _worker = null;
                    _queue = null;
                    _client = null;
                    _logger = null;
                    _cts = null;
                    _failedStore = null;
                    _config = null;
                    _state = ServiceState.Stopped;
                    throw;
                }

                pendingStateChanges = QueueStateChange(pendingStateChanges, ServiceState.Active);
            }

            RaiseStateChanges(pendingStateChanges);

            try {
                // The first connection is made synchronously after Starting and Active have been
                // raised. On failure, Stop tears everything down and raises Stopped, and State
                // then moves to Error, raising one more event before the exception is rethrown.
                EnsureConnectedAsync(_cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) {
                _logger.Error("Erreur lors de la connexion initiale", ex);
                Stop();
                State = ServiceState.Error;
                throw;
            }
        }
        private string PasswordNull() {
            return null;
        }

        /// <summary>
        /// Rooted paths are kept, and relative ones are joined to the config folder when one is
        /// known, e.g. logs with C:\svc gives C:\svc\logs.
        /// </summary>
        private string ResolvePath(string path) {
            if (Path.IsPathRooted(path)) {
                return path;
            }

            if (string.IsNullOrWhiteSpace(_configDirectory)) {
                return path;
            }

            return Path.Combine(_configDirectory, path);
        }

        private void RaiseStateChanges(List<ServiceStateChangedEventArgs> pendingStateChanges) {
            if (pendingStateChanges == null || pendingStateChanges.Count == 0) {
                return;
            }

            foreach (ServiceStateChangedEventArgs stateChange in pendingStateChanges) {
                StateChanged?.Invoke(this, stateChange);
            }
        }

        /// <summary>
        /// Must run inside _sync. It changes _state at once and records the transition; the list is
        /// created only when needed, so an unchanged state returns null or the list passed in.
        /// </summary>
        private List<ServiceStateChangedEventArgs> QueueStateChange(List<ServiceStateChangedEventArgs> pendingStateChanges, ServiceState targetState) {
            if (_state == targetState) {
                return pendingStateChanges;
            }

            ServiceState previous = _state;
            _state = targetState;

            pendingStateChanges = pendingStateChanges ?? new List<ServiceStateChangedEventArgs>();
            pendingStateChanges.Add(new ServiceStateChangedEventArgs(previous, targetState));
            return pendingStateChanges;
        }

        /// <summary>
        /// Registers the five request types under names; this registry is handed to
        /// FailedRequestStore.
        /// </summary>
        private static IRequestRegistry CreateDefaultRegistry() {
            RequestRegistry registry = new RequestRegistry();
            registry.Register<UploadFileRequest>("upload");
            registry.Register<DownloadFileRequest>("download");
            registry.Register<DeleteFileRequest>("delete");
            registry.Register<EnsureDirectoryRequest>("ensureDirectory");
            registry.Register<RenameRequest>("rename");
            return registry;
        }

        /// <summary>
        /// Disposing is stopping, so disposing a stopped service does nothing.
        /// </summary>
        public void Dispose() {
            Stop();
        }

    }
}
