/*
 * Runs one background loop that takes queued requests in order, makes sure of a connection and
 * executes each request against the shared client. The outcome is reported through the completed
 * or failed callback, and cancelling the worker's own token ends the loop.
 */
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Internals
{
    /// <summary>
    /// Takes requests from the queue one at a time. A TransferRequestBase is tried again up to
    /// MaxRetryCount times, RetryDelay apart; then it is reported failed.
    /// </summary>
    internal sealed class RequestWorker : IDisposable
    {
        private readonly BlockingCollection<ITransferRequest> _queue;
        private readonly IFileTransferClient _client;
        private readonly ILogger _logger;
        private readonly Func<CancellationToken, Task> _ensureConnected;
        private readonly Action<ITransferRequest, TimeSpan> _completed;
        private readonly Action<ITransferRequest, Exception> _failed;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _loop;

        public RequestWorker(BlockingCollection<ITransferRequest> queue, IFileTransferClient client, ILogger logger,
            Func<CancellationToken, Task> ensureConnected, Action<ITransferRequest, TimeSpan> completed, Action<ITransferRequest, Exception> failed)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger;
            _ensureConnected = ensureConnected;
            _completed = completed;
            _failed = failed;
        }

        public void Start()
        {
            // The ??= keeps a second Start from creating a second loop. _loop is never cleared, so
            // calling Start after StopAsync does not restart it.
            _loop ??= Task.Run(() => RunAsync(_cts.Token));
        }

        public async Task StopAsync()
        {
            _cts.Cancel();
            if (_loop == null)
                return;

            try
            {
                // Cancellation ends the loop either by a return or by OperationCanceledException
                // from the queue or the retry delay. That exception is swallowed here, while other
                // exceptions reach the caller.
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            foreach (ITransferRequest request in _queue.GetConsumingEnumerable(ct))
            {
                int attempt = 0;
                while (true)
                {
                    // The stopwatch restarts per attempt, so the reported duration covers only the
                    // successful attempt, connection check included.
                    Stopwatch watch = Stopwatch.StartNew();
                    try
                    {
                        await _ensureConnected(ct).ConfigureAwait(false);
                        await request.ExecuteAsync(_client, _logger, ct).ConfigureAwait(false);
                        // An exception thrown by _completed is caught below like a failed
                        // execution, so the request can run again.
                        _completed?.Invoke(request, watch.Elapsed);
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        TransferRequestBase retryable = request as TransferRequestBase;
                        // Other request types fail on the first error. With MaxRetryCount 2, a
                        // request runs at most three times, logging 1/2 and 2/2 before it is
                        // reported failed.
                        if (retryable != null && attempt < retryable.MaxRetryCount)
                        {
                            attempt++;
                            _logger?.Warn($"[{request.Id}] Tentative {attempt}/{retryable.MaxRetryCount} : {ex.Message}");
                            // A null RetryDelay retries at once. This await sits outside the try,
                            // so cancellation here leaves RunAsync with
                            // OperationCanceledException.
                            await Task.Delay(retryable.RetryDelay ?? TimeSpan.Zero, ct).ConfigureAwait(false);
                            continue;
                        }

                        _logger?.Error($"[{request.Id}] Échec {request.Description}", ex);
                        _failed?.Invoke(request, ex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels without waiting for the loop, so await StopAsync first to let it finish. The
        /// queue and client are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
