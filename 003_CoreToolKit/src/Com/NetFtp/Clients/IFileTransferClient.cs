/*
 * Defines one remote-store connection, two optional capabilities kept apart from it, and the
 * factory that builds a client from FtpServiceConfig. The capabilities are separate interfaces, so
 * a client may offer rename or a size-limited download without the other.
 */
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Clients
{
    /// <summary>
    /// One connection to a remote store. Remote paths are relative to the configured base folder.
    /// </summary>
    public interface IFileTransferClient : IDisposable
    {
        bool IsConnected { get; }
        Task ConnectAsync(CancellationToken ct);
        Task UploadAsync(string localPath, string remotePath, CancellationToken ct);
        Task DownloadAsync(string remotePath, string localPath, CancellationToken ct);
        Task DeleteAsync(string remotePath, CancellationToken ct);
        Task<bool> ExistsAsync(string remotePath, CancellationToken ct);
        Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken ct);
    }

    public interface IRenameCapable
    {
        Task RenameAsync(string remoteFrom, string remoteTo, CancellationToken ct);
    }

    public interface ILimitedDownloadClient
    {
        Task DownloadLimitedAsync(string remotePath, string localPath, long maximumBytes, CancellationToken ct);
    }

    public interface IClientFactory
    {
        IFileTransferClient Create(FtpServiceConfig config, ILogger logger);
    }

    /// <summary>
    /// SFTP gets the SSH.NET wrapper; FTP and FTPS get the FtpWebRequest client.
    /// </summary>
    public sealed class ClientFactory : IClientFactory
    {
        /// <summary>
        /// A null config throws ArgumentNullException, while logger is passed on unchecked. Only
        /// Sftp picks SftpClientWrapper, so Ftp, Ftps and any other value get FtpWebClient. Each
        /// call returns a new client.
        /// </summary>
        public IFileTransferClient Create(FtpServiceConfig config, ILogger logger)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            return config.Protocol == TransferProtocol.Sftp
                ? new SftpClientWrapper(config, logger)
                : new FtpWebClient(config, logger);
        }
    }
}
