using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    public enum TransferRequestKind
    {
        Upload,
        Download,
        Delete,
        EnsureDirectory,
        Rename
    }

    /// <summary>
    /// A unit of work the TransferService queues and runs against its client.
    /// </summary>
    public interface ITransferRequest
    {
        String? Id { get; }
        String Description { get; }
        TransferRequestKind Kind { get; }
        Task ExecuteAsync(IFileTransferClient client, ILogger logger, CancellationToken ct);
    }

    /// <summary>
    /// Maps keys to request types so that stored requests can be rebuilt.
    /// </summary>
    public interface IRequestRegistry
    {
        void Register<T>(String key) where T : ITransferRequest;
        ITransferRequest Create(String key, IDictionary<String, Object?>? args);
        Boolean TryGetKey(Type type, out String key);
    }
}
