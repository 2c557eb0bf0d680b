using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// 
    ///  requete pour supprimer un fichiers dur clients
    /// 
    /// </summary>
    public sealed class DeleteFileRequest : TransferRequestBase
    {
        /// <summary>
        ///  Chemins distant  qui permet de localiser le fichier
        /// </summary>
        public String RemotePath { get; set; }

        public override TransferRequestKind Kind => TransferRequestKind.Delete;

        public override String Description => $"Delete {RemotePath}";

        /// <summary>
        /// A null client throws at once. A null logger only skips the log line, and Id ties that
        /// line to this request.
        /// </summary>
        public override Task ExecuteAsync(Clients.IFileTransferClient client, ILogger logger, CancellationToken ct)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            logger?.Info($"[{Id}] Suppression {RemotePath}");

            return client.DeleteAsync(RemotePath, ct);
        }
    }
}
