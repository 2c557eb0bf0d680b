/*
 * Carries out FTP operations (a connection probe, upload, download, delete, existence test,
 * directory creation and rename). Each call builds a fresh FtpWebRequest through CreateRequest and
 * runs it synchronously inside Task.Run. Every request joins its path to the configured remote
 * base path, transfers in binary and has keep-alive off, so each operation opens and closes its
 * own control connection and nothing is held between calls. A cancellation token registered on
 * each request aborts it while it is in flight. Apart from the configuration, the only state is
 * the connected flag: ConnectAsync sets it, and a failed connect or Dispose clears it; the other
 * operations neither read it nor need ConnectAsync to run first.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Internals;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;

namespace CoreToolKit.Com.NetFtp.Clients
{
    /// <summary>
    /// Client FTP fondé sur FtpWebRequest. Aucun appel auprès d'une usine singleton.
    /// </summary>
    internal sealed class FtpWebClient : IFileTransferClient, IRenameCapable
    {
        /// <summary>
        /// Holds what CreateSnapshot returned, not the caller's object; CreateRequest and the path
        /// joins read host, credentials, base path and timeouts from it on every call.
        /// </summary>
        private readonly FtpServiceConfig _config;
        /// <summary>
        /// Volatile because it is written on thread-pool threads inside ConnectAsync and read
        /// through IsConnected from whatever thread asks.
        /// </summary>
        private volatile bool _isConnected;

        public FtpWebClient(
            FtpServiceConfig config,
            ILogger logger)
        {
            _config = (config ?? throw new ArgumentNullException(nameof(config))).CreateSnapshot();
            if (logger == null) throw new ArgumentNullException(nameof(logger));
        }

        public bool IsConnected => _isConnected;

        /// <summary>
        /// Sends PWD on the root, joined to the base path, only as a probe: getting a reply shows
        /// that login, TLS setting and path work. Passing ct to Task.Run means a token canceled
        /// before the task starts yields a canceled task with no request sent.
        /// </summary>
        public Task ConnectAsync(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                FtpWebRequest request = CreateRequest("/", "PWD");
                // The registration is disposed once the reply is handled, so a later cancellation
                // cannot abort a finished request; every operation below follows the same pattern.
                using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                {
                    try
                    {
                        using (request.GetResponse())
                        {
                            _isConnected = true;
                        }
                    }
                    catch (WebException ex)
                    {
                        // A WebException is rethrown as InvalidOperationException with a readable
                        // message and the original as inner exception; other exception types pass
                        // through and leave the flag as it was.
                        _isConnected = false;
                        throw new InvalidOperationException(BuildConnectionErrorMessage(ex), ex);
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Builds the message from the FTP reply when there is one: a 550 reply described as "File
        /// unavailable" gives "Connexion FTP impossible : 550 File unavailable.", and the Trim on
        /// the joined status drops the trailing space when the description is empty, giving
        /// "Connexion FTP impossible : 550.".
        /// </summary>
        private static string BuildConnectionErrorMessage(WebException ex)
        {
            FtpWebResponse response = ex.Response as FtpWebResponse;

            if (response != null)
            {
                string description = (response.StatusDescription ?? String.Empty).Trim();
                string status = $"{(int)response.StatusCode} {description}".Trim();

                // A 503 BadCommandSequence reply gets an extra sentence pointing at the explicit
                // TLS setting, the only case where the message suggests a cause.
                if (response.StatusCode == FtpStatusCode.BadCommandSequence)
                {
                    return "Connexion FTP impossible : " + status +
                        ". Vérifiez notamment que le paramètre TLS explicite correspond aux exigences du serveur.";
                }

                return "Connexion FTP impossible : " + status + ".";
            }

            // With no FTP reply attached to the exception, only its own message is available.
            return "Connexion FTP impossible : " + ex.Message;
        }

        public Task UploadAsync(string localPath, string remotePath, CancellationToken ct)
        {
            // Only localPath is checked up front, so a null one throws synchronously from this
            // call instead of faulting the returned task; remotePath gets no check here.
            if (localPath == null) throw new ArgumentNullException(nameof(localPath));

            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.UploadFile);
                using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                {
                    // The server's final reply can only be read after the data stream is closed,
                    // so the copy block must finish before GetResponse below.
                    using (var source = File.OpenRead(localPath))
                    using (Stream destination = request.GetRequestStream())
                    {
                        source.CopyTo(destination);
                    }

                    // The empty using reads the final reply and releases it; an error reply makes
                    // GetResponse throw WebException, which faults the task.
                    using (request.GetResponse())
                    {
                    }
                }
            }, ct);
        }

        public Task DownloadAsync(string remotePath, string localPath, CancellationToken ct)
        {
            if (localPath == null) throw new ArgumentNullException(nameof(localPath));

            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                // The reply is obtained before the local file is created, so a refused download
                // leaves no local file; File.Create replaces any existing file at localPath.
                FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.DownloadFile);
                using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                using (WebResponse response = request.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (var destination = File.Create(localPath))
                {
                    try
                    {
                        source.CopyTo(destination);
                    }
                    catch
                    {
                        // The file created here is removed so that no partial copy remains.
                        destination.Dispose();
                        // The stream is disposed first because the file cannot be deleted while
                        // this handle is open; the outer using disposes it again, which FileStream
                        // allows, and throw; keeps the original stack.
                        File.Delete(localPath);
                        throw;
                    }
                }
            }, ct);
        }

        public Task DeleteAsync(string remotePath, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.DeleteFile);
                // The empty using reads the server's reply, so a refused delete faults the task
                // with WebException.
                using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                using (request.GetResponse())
                {
                }
            }, ct);
        }

        public Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Cancellation is tested inside the try, but only WebException is caught, so
                    // OperationCanceledException escapes unchanged.
                    ct.ThrowIfCancellationRequested();

                    // Existence is tested with MDTM, which servers answer in any transfer type
                    // (SIZE is refused in ASCII mode, and FtpWebRequest sends no TYPE before it).
                    // A 550 reply means absent, and any other failure, including an abort, is
                    // rethrown.
                    FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.GetDateTimestamp);
                    using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                    using (request.GetResponse())
                    {
                        return true;
                    }
                }
                catch (WebException ex)
                {
                    FtpWebResponse response = ex.Response as FtpWebResponse;

                    if (response != null &&
                        response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                    {
                        return false;
                    }

                    throw;
                }
            }, ct);
        }

        public Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // A blank or whitespace-only directory does nothing and opens no connection.
                if (String.IsNullOrWhiteSpace(remoteDirectory))
                    return;

                string path = PathUtils.CombineRemotePath(_config.RemoteBasePath, remoteDirectory);
                // If the joined path is "/data/in/batch", the parts are "data", "in" and "batch",
                // and MKD is requested for "/data", "/data/in" and "/data/in/batch" in that order,
                // each through CreateRequest.
                string[] parts = path.Trim('/').Split(
                    new[] { '/' },
                    StringSplitOptions.RemoveEmptyEntries);

                var builder = new StringBuilder();

                foreach (string part in parts)
                {
                    builder.Append('/').Append(part);
                    string current = builder.ToString();

                    try
                    {
                        ct.ThrowIfCancellationRequested();

                        FtpWebRequest request = CreateRequest(current, WebRequestMethods.Ftp.MakeDirectory);
                        using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                        using (request.GetResponse())
                        {
                        }
                    }
                    catch (WebException ex)
                    {
                        FtpWebResponse response = ex.Response as FtpWebResponse;

                        // A 550 or 450 reply is taken to mean that level already exists, and the
                        // loop moves on to the next one; any other failure stops the walk and
                        // faults the task.
                        if (response != null &&
                            (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable ||
                             response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy))
                        {
                            continue;
                        }

                        throw;
                    }
                }
            }, ct);
        }

        public Task RenameAsync(string remoteFrom, string remoteTo, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                FtpWebRequest request = CreateRequest(remoteFrom, WebRequestMethods.Ftp.Rename);
                // The target is placed under the same base folder as the source and sent as an
                // absolute path; .NET prefixes a relative RenameTo with the source's folder.
                string target = PathUtils.CombineRemotePath(_config.RemoteBasePath, remoteTo);
                request.RenameTo = target;

                using (CancellationTokenRegistration registration = ct.Register(request.Abort))
                using (request.GetResponse())
                {
                }
            }, ct);
        }

        /// <summary>
        /// Every request gets new credentials and the same settings: binary transfer type, passive
        /// mode as configured, TLS when the protocol is Ftps or explicit TLS is set,
        /// RequestTimeoutMs for both the response wait and each stream read or write, and
        /// keep-alive off so the control connection closes after the reply.
        /// </summary>
        private FtpWebRequest CreateRequest(string path, string method)
        {
            string fullRemotePath = PathUtils.CombineRemotePath(_config.RemoteBasePath, path);

            // The scheme stays "ftp" even with TLS, because FtpWebRequest switches to TLS through
            // EnableSsl.
            var uriBuilder = new UriBuilder
            {
                Scheme = "ftp",
                Host = _config.Host,
                Port = _config.Port,
                Path = fullRemotePath
            };

            var request = (FtpWebRequest)WebRequest.Create(uriBuilder.Uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(_config.Username, _config.Password);
            request.UsePassive = _config.UsePassive;
            request.UseBinary = true;
            request.EnableSsl = _config.Protocol == TransferProtocol.Ftps || _config.UseExplicitTls;
            request.ReadWriteTimeout = _config.RequestTimeoutMs;
            request.Timeout = _config.RequestTimeoutMs;
            request.KeepAlive = false;

            return request;
        }

        /// <summary>
        /// Only clears the flag; with keep-alive off there is no open connection to close.
        /// </summary>
        public void Dispose()
        {
            _isConnected = false;
        }
    }
}
