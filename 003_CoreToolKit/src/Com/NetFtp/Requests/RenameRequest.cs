using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// 
    /// requete générique pour renommer un élement qui est défini sur le serveur
    /// 
    /// </summary>
    public sealed class RenameRequest : TransferRequestBase
    {
        /// <summary>
        /// Chemins source distant du serveur qui permet de localiser l element 
        /// </summary>
        public String RemoteSourcePath { get; set; }

        /// <summary>
        /// Chemins de destination du serveur afin de renommer l'élement demandé
        /// </summary>
        public String RemoteDestinationPath { get; set; }

        public override TransferRequestKind Kind => TransferRequestKind.Rename;

        public override String Description => $"Rename {RemoteSourcePath} -> {RemoteDestinationPath}";

        public override async Task ExecuteAsync(Clients.IFileTransferClient client, ILogger logger, CancellationToken ct)
        {
            // A null client throws before anything on the server is touched.
            if (client == null) throw new ArgumentNullException(nameof(client));
            logger?.Info($"[{Id}] Renommage {RemoteSourcePath} -> {RemoteDestinationPath}");
            // Only clients that implement IRenameCapable can rename; any other client gets
            // NotSupportedException, before anything on the server is deleted.
            if (client is IRenameCapable renameable)
            {
                // An existing destination is deleted first, so the rename replaces it.
                if ((await client.ExistsAsync(RemoteDestinationPath, ct).ConfigureAwait(false)))
                    await client.DeleteAsync(RemoteDestinationPath, ct).ConfigureAwait(false);
                await renameable.RenameAsync(RemoteSourcePath, RemoteDestinationPath, ct).ConfigureAwait(false);
            }
            else
            {
                throw new NotSupportedException("Le client ne supporte pas le renommage natif.");
            }
        }
    }
}
