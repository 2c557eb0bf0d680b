using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// 
    /// requete qui permet de garantir l existence d'un répertoire sur le serveur ftp
    /// 
    /// </summary>
    public sealed class EnsureDirectoryRequest : TransferRequestBase
    {
        /// <summary>
        /// chemin des dossiers demandé afin de garantir son existance sur le serveur
        /// </summary>
        public String RemoteDirectory { get; set; }

        public override TransferRequestKind Kind => TransferRequestKind.EnsureDirectory;

        public override String Description => $"Ensure directory {RemoteDirectory}";

        /// <summary>
        /// A null client throws before logging, and a null logger is allowed. The client decides
        /// what happens when the folder already exists.
        /// </summary>
        public override Task ExecuteAsync(Clients.IFileTransferClient client, ILogger logger, CancellationToken ct)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            logger?.Info($"[{Id}] Création répertoire {RemoteDirectory}");

            return client.EnsureDirectoryAsync(RemoteDirectory, ct);
        }
    }
}
