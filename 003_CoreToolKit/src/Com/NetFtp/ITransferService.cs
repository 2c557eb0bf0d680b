/*
 * Contract of the transfer service: start from a config file or a config object, queue requests,
 * raise state, completion, failure and log events, and inspect, retry or clear failed requests.
 */
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Events;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp {
    public interface ITransferService {
        event EventHandler<ServiceStateChangedEventArgs> StateChanged;
        event EventHandler<RequestCompletedEventArgs> RequestCompleted;
        event EventHandler<RequestFailedEventArgs> RequestFailed;
        event EventHandler<LogEventArgs> LogProduced;
        ServiceState State { get; }
        void Start(string configPath);
        void Start(FtpServiceConfig config, string baseDirectory = null);
        void Stop();
        Task<string> EnqueueAsync(ITransferRequest request, CancellationToken ct = default);
        IReadOnlyCollection<ITransferRequest> GetFailedRequestsSnapshot();
        /// <summary>
        /// Retry is asynchronous and cancellable, while clearing is synchronous.
        /// </summary>
        Task RetryFailedAsync(Func<ITransferRequest, bool> filter = null, CancellationToken ct = default);
        void ClearFailedRequests(Func<ITransferRequest, bool> filter = null);
    }
}
