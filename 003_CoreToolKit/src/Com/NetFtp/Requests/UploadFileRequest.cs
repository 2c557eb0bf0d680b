using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// request pour le mecanisme d'import des fichiers
    /// </summary>
    public sealed class UploadFileRequest : TransferRequestBase
    {
        /// <summary>
        /// chemins local du fichier a transmetre
        /// </summary>
        public String LocalPath { get; set; }

        /// <summary>
        ///  chemins distant qui permet de localiser le fichier
        /// </summary>
        public String RemotePath { get; set; }

        public override TransferRequestKind Kind => TransferRequestKind.Upload;

        /// <summary>
        /// Shows only the file name of LocalPath: "in/a.csv" to "/out" reads "Upload a.csv vers
        /// /out".
        /// </summary>
        public override String Description => $"Upload {System.IO.Path.GetFileName(LocalPath)} vers {RemotePath}";

        /// <summary>
        /// A null client throws, and a null logger is allowed. The local file is not checked here;
        /// the client handles it.
        /// </summary>
        public override Task ExecuteAsync(Clients.IFileTransferClient client, ILogger logger, CancellationToken ct)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            logger?.Info($"[{Id}] Début upload {LocalPath} -> {RemotePath}");

            return client.UploadAsync(LocalPath, RemotePath, ct);
        }
    }
}
