/*
 * Describes a download of one remote file to a local path. ExecuteAsync logs the start, creates
 * the local parent folder when the path has one, then returns the client's DownloadAsync task
 * without awaiting it, so transfer errors surface to whoever awaits the result.
 */
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// 
    /// requete pour telecharger les fichiers
    /// 
    /// </summary>
    public sealed class DownloadFileRequest : TransferRequestBase
    {
        /// <summary>
        /// chemins distant qui permet de localiser le fichier
        /// </summary>
        public String RemotePath { get; set; }

        public String LocalPath { get; set; }

        public override TransferRequestKind Kind => TransferRequestKind.Download;

        public override String Description => $"Download {RemotePath} vers {LocalPath}";

        public override Task ExecuteAsync(Clients.IFileTransferClient client, ILogger logger, CancellationToken ct)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            logger?.Info($"[{Id}] Début download {RemotePath} -> {LocalPath}");

            // For a bare file name such as "a.txt" the directory part is empty, so nothing is
            // created and the file lands in the working directory.
            String? dir = Path.GetDirectoryName(LocalPath);

            if (!String.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            return client.DownloadAsync(RemotePath, LocalPath, ct);
        }
    }
}
