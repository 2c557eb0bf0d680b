/*
 * Runs SFTP operations over one SSH.NET SftpClient, which is created and connected on first use
 * and rebuilt after the link drops. Every operation goes through ExecuteWithClient: it serializes
 * calls with a one-slot semaphore, runs the action on the thread pool and turns failures during
 * cancellation into OperationCanceledException. Remote paths go through Resolve. When
 * ConfineToRemoteBasePath is set, Resolve validates relative paths and rejects symbolic links
 * along them, downloads refuse to overwrite local files and renames refuse existing targets.
 * Transfers in both directions are bounded by MaxTransferBytes. Dispose takes the same semaphore,
 * so it waits for a running operation, and any call that acquires the semaphore after it fails
 * with ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Internals;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using CoreToolKit.IO;
using CoreToolKit.Resources;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CoreToolKit.Com.NetFtp.Clients
{
    internal sealed class SftpClientWrapper : IFileTransferClient, IRenameCapable, ILimitedDownloadClient
    {
        private readonly FtpServiceConfig _config;
        private readonly ILogger _logger;
        /// <summary>
        /// One slot: ExecuteWithClient and Dispose both take it, so at most one operation touches
        /// _client at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set and replaced only inside ExecuteWithClient; IsConnected reads it without taking the
        /// gate.
        /// </summary>
        private SftpClient _client;
        /// <summary>
        /// Kept so the key file can be disposed together with the client it was loaded for.
        /// </summary>
        private PrivateKeyFile _keyFile;
        private bool _disposed;

        public SftpClientWrapper(FtpServiceConfig config, ILogger logger)
        {
            _config = (config ?? throw new ArgumentNullException(nameof(config))).CreateSnapshot();
            // Validate runs on the snapshot, so an invalid configuration fails at construction
            // rather than at the first operation.
            _config.Validate();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool IsConnected
        {
            get
            {
                // The catch covers the client being disposed by a reconnect or by Dispose while
                // this getter runs.
                if (_disposed || _client == null)
                {
                    return false;
                }

                try
                {
                    return _client.IsConnected;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public Task ConnectAsync(CancellationToken ct)
        {
            // The action does nothing: ExecuteWithClient creates and connects the client when
            // needed, so this call only forces the connection and surfaces its errors.
            return ExecuteWithClient(ct, _ => true);
        }

        private SftpClient CreateClient()
        {
            // A password enables both password and keyboard-interactive login, and a key path adds
            // key login; with neither configured, no client is built and the call fails.
            var methods = new List<AuthenticationMethod>();
            if (!String.IsNullOrEmpty(_config.Password))
            {
                methods.Add(new PasswordAuthenticationMethod(_config.Username, _config.Password));
                methods.Add(CreateKeyboardInteractiveMethod());
            }

            if (!String.IsNullOrEmpty(_config.SshPrivateKeyPath))
            {
                // Overwrites _keyFile; ExecuteWithClient disposes the previous one before calling
                // CreateClient.
                _keyFile = String.IsNullOrEmpty(_config.SshPrivateKeyPassphrase)
                    ? new PrivateKeyFile(_config.SshPrivateKeyPath)
                    : new PrivateKeyFile(_config.SshPrivateKeyPath, _config.SshPrivateKeyPassphrase);
                methods.Add(new PrivateKeyAuthenticationMethod(_config.Username, _keyFile));
            }

            if (methods.Count == 0)
            {
                throw new InvalidOperationException("SftpAuthenticationRequired");
            }

            // RequestTimeoutMs becomes the connection timeout.
            var info = new ConnectionInfo(
                _config.Host,
                _config.Port,
                _config.Username,
                methods.ToArray())
            {
                Timeout = TimeSpan.FromMilliseconds(_config.RequestTimeoutMs)
            };

            return new SftpClient(info);
        }

        private AuthenticationMethod CreateKeyboardInteractiveMethod()
        {
            var method = new KeyboardInteractiveAuthenticationMethod(_config.Username);
            // Answers only hidden prompts whose text contains "password" in any case; other
            // prompts get no response from this handler.
            method.AuthenticationPrompt += (_, args) =>
            {
                foreach (AuthenticationPrompt prompt in args.Prompts)
                {
                    if (!prompt.IsEchoed &&
                        prompt.Request.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        prompt.Response = _config.Password;
                    }
                }
            };
            return method;
        }

        private void AttachHostKeyValidation(SftpClient client)
        {
            client.HostKeyReceived += (_, args) =>
            {
                // With no fingerprint configured, the key is accepted only when
                // RequireHostKeyFingerprint is false; otherwise it must pass
                // SftpHostKeyFingerprint.Matches. A rejected key is logged, and SSH.NET then
                // refuses the connection.
                args.CanTrust = String.IsNullOrEmpty(_config.HostKeyFingerprint)
                    ? !_config.RequireHostKeyFingerprint
                    : SftpHostKeyFingerprint.Matches(args, _config.HostKeyFingerprint);
                if (!args.CanTrust)
                {
                    _logger.Error(ResNetFtp.HostKeyMismatch, null);
                }
            };
        }

        public Task UploadAsync(string localPath, string remotePath, CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                using (var source = new FileStream(
                    localPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    // The size is checked before any byte is sent; canOverride lets the upload
                    // replace an existing remote file.
                    if (source.Length > _config.MaxTransferBytes)
                        throw new InvalidDataException("TransferLimitExceeded");

                    client.UploadFile(
                        source,
                        Resolve(client, remotePath),
                        canOverride: true);
                }
                return true;
            });
        }

        /// <summary>
        /// Plain downloads use the limited path with MaxTransferBytes as the bound.
        /// </summary>
        public Task DownloadAsync(string remotePath, string localPath, CancellationToken ct) =>
            DownloadLimitedAsync(
                remotePath,
                localPath,
                _config.MaxTransferBytes,
                ct);

        public Task DownloadLimitedAsync(
            string remotePath,
            string localPath,
            long maximumBytes,
            CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                // The negative check runs inside the action, so the gate is already held and the
                // task faults instead of the call throwing.
                if (maximumBytes < 0)
                    throw new ArgumentOutOfRangeException(nameof(maximumBytes));

                // The caller can only lower the bound: maximumBytes 10,000,000 with
                // MaxTransferBytes 5,000,000 gives a limit of 5,000,000.
                long limit = Math.Min(maximumBytes, _config.MaxTransferBytes);
                string resolved = Resolve(client, remotePath);

                // The attribute size rejects an oversized file before opening it; the count in the
                // loop still enforces the limit if the file grows after this check.
                if (client.GetAttributes(resolved).Size > limit)
                    throw new InvalidDataException("TransferLimitExceeded");

                // With confinement, CreateNew makes the open fail when localPath exists, so an
                // existing file is never overwritten; otherwise it is replaced. This open is
                // outside the try, so that failure deletes nothing.
                using (Renci.SshNet.Sftp.SftpFileStream source = client.OpenRead(resolved))
                using (var destination = new FileStream(
                    localPath,
                    _config.ConfineToRemoteBasePath
                        ? FileMode.CreateNew
                        : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    try
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;

                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            // checked turns an overflow of the total into OverflowException; the
                            // total is compared before each write, so the file never holds more
                            // than limit bytes.
                            checked { received += read; }

                            if (received > limit)
                                throw new InvalidDataException("TransferLimitExceeded");

                            destination.Write(buffer, 0, read);
                        }

                        // Durable (fsync) rather than merely flushing handle-buffered bytes.
                        destination.Flush(flushToDisk: true);
                    }
                    catch
                    {
                        // The file created here is removed so that no partial copy remains.
                        destination.Dispose();
                        File.Delete(localPath);
                        throw;
                    }
                }

                return true;
            });
        }

        public Task DeleteAsync(string remotePath, CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                client.DeleteFile(Resolve(client, remotePath));
                return true;
            });
        }

        public Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                string resolved = Resolve(client, remotePath);
                try
                {
                    // Only a not-found error means false; other SFTP errors, and rejections from
                    // Resolve above, propagate.
                    client.GetAttributes(resolved);
                    return true;
                }
                catch (Renci.SshNet.Common.SftpPathNotFoundException)
                {
                    return false;
                }
            });
        }

        public Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                string resolved = Resolve(client, remoteDirectory);
                string accumulated = string.Empty;

                foreach (string part in resolved.Trim('/').Split(
                    new[] { '/' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    ct.ThrowIfCancellationRequested();
                    accumulated += "/" + part;

                    // For "/data/in/batch" each prefix, "/data", "/data/in" and "/data/in/batch",
                    // is created when missing.
                    if (!client.Exists(accumulated))
                    {
                        client.CreateDirectory(accumulated);
                    }

                    // Resolve checked only components that already existed; a level created just
                    // now is checked for links once it exists.
                    if (_config.ConfineToRemoteBasePath)
                    {
                        RejectRemoteLinks(client, accumulated);
                    }
                }

                return true;
            });
        }

        public Task RenameAsync(string remoteFrom, string remoteTo, CancellationToken ct)
        {
            return ExecuteWithClient(ct, client =>
            {
                string from = Resolve(client, remoteFrom);
                string to = Resolve(client, remoteTo);
                // In confined mode a rename never replaces an existing file.
                if (_config.ConfineToRemoteBasePath && client.Exists(to))
                    throw new IOException("ImmutableDestinationExists");
                client.RenameFile(from, to);
                return true;
            });
        }

        private string Resolve(SftpClient client, string relative)
        {
            // Without confinement the path is joined through CombineRemotePath; with it, the
            // relative path is validated, appended after one slash (base "/data/" and "in/a.txt"
            // give "/data/in/a.txt"), and each existing component is checked for links.
            if (!_config.ConfineToRemoteBasePath)
                return PathUtils.CombineRemotePath(_config.RemoteBasePath, relative);

            StoragePathPolicy.ValidateRelativePath(relative);
            string resolved = _config.RemoteBasePath.TrimEnd('/') + "/" + relative;
            RejectRemoteLinks(client, resolved);
            return resolved;
        }

        /// <summary>
        /// Walks from the root, listing each directory to find the next segment by exact name: for
        /// "/data/in/a.txt" it lists "/" for "data", "/data" for "in", then "/data/in" for "a.txt".
        /// A matching symbolic link throws; a segment not found ends the walk, since nothing below
        /// it exists yet.
        /// </summary>
        private static void RejectRemoteLinks(SftpClient client, string path)
        {
            string current = "/";
            foreach (string segment in path.Trim('/').Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                bool found = false;
                int entries = 0;
                var enumerator = client
                    .ListDirectoryAsync(current, CancellationToken.None)
                    .GetAsyncEnumerator();
                try
                {
                    // The listing is consumed synchronously on the thread-pool thread
                    // ExecuteWithClient started, and with CancellationToken.None the operation's
                    // token does not interrupt it.
                    while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                    {
                        // The count restarts for each directory; reading more than 10,000 entries
                        // before finding the segment throws.
                        if (++entries > 10000)
                            throw new InvalidDataException("RemoteDirectoryLimitExceeded");
                        if (enumerator.Current.Name != segment) continue;
                        if (enumerator.Current.IsSymbolicLink)
                            throw new InvalidDataException("StorageLinkDenied");
                        found = true;
                        break;
                    }
                }
                finally
                {
                    // Disposal sits in finally so the listing is closed when a check throws or the
                    // loop breaks early.
                    enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }

                if (!found) break;
                current = current.TrimEnd('/') + "/" + segment;
            }
        }

        private async Task<T> ExecuteWithClient<T>(
            CancellationToken ct,
            Func<SftpClient, T> action)
        {
            // WaitAsync comes before the try: if the token cancels the wait, no slot was taken,
            // and finally must not release one.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked under the gate, so an operation queued behind Dispose fails instead of
                // using a disposed client.
                if (_disposed)
                    throw new ObjectDisposedException(nameof(SftpClientWrapper));
                return await Task.Run(() =>
                {
                    // The client is built and connected on first use, and again after the link
                    // dropped.
                    if (_client == null || !_client.IsConnected)
                    {
                        // The old client and key file are disposed before CreateClient replaces
                        // them.
                        _client?.Dispose();
                        _keyFile?.Dispose();
                        _client = CreateClient();
                        AttachHostKeyValidation(_client);
                        _client.Connect();
                    }
                    return action(_client);
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OperationCanceledException))
            {
                // Any other exception raised while the token is canceled is reported as
                // OperationCanceledException with the original as inner exception; without
                // cancellation, exceptions pass through unchanged.
                throw new OperationCanceledException("TransferCanceled", ex, ct);
            }
            finally
            {
                _gate.Release();
            }
        }

        public void Dispose()
        {
            // Blocks until any running operation finishes, then sets the flag under the gate so
            // operations waiting on it see it.
            _gate.Wait();
            try
            {
                _disposed = true;
                _client?.Dispose();
                _keyFile?.Dispose();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
