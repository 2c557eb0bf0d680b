/*
 * Serves a small part of FTP on the loopback interface and maps every client path onto one root
 * folder on disk. StartAsync opens the control listener and runs an accept loop that starts one
 * HandleClientAsync session per connection, keeping running sessions in a list guarded by _sync.
 * Each session reads CRLF-terminated ASCII commands, keeps its own login flag, virtual current
 * directory and passive listener, and answers with numeric replies. Transfers need a PASV first,
 * and paths go through ResolveFtpPath then MapPath, which rejects anything resolving outside the
 * root. Stop cancels everything and waits briefly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Server
{
    /// <summary>
    ///  -> l'implé du server FTP simple
    /// </summary>
    public sealed class MiniFtpServer : IFtpServer, IDisposable
    {
        /// <summary>
        /// Absolute path of the served folder, set once in the constructor; MapPath checks every
        /// resolved path against it.
        /// </summary>
        private readonly String? _rootDirectory;
        private readonly String _username;
        private readonly String _password;

        /// <summary>
        /// _cts is linked to the caller's token, so either the caller or Stop can end the accept
        /// loop and every session; _acceptTask is what Stop waits on.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _acceptTask;
        /// <summary>
        /// Running sessions: the accept loop adds each task and the task's own continuation removes
        /// it, both under _sync, and Stop waits on a snapshot of the list.
        /// </summary>
        private readonly List<Task> _clients = new();
        private readonly Object _sync = new();

        /// <summary>
        ///  constructeur du serveur ftp
        /// </summary>
        public MiniFtpServer(String rootDirectory, String username, String password)
        {
            if (String.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentException("Le répertoire racine est obligatoire.", nameof(rootDirectory));

            // GetFullPath resolves a relative root against the working directory once, here, so
            // later mapping does not depend on it.
            _rootDirectory = Path.GetFullPath(rootDirectory);
            Directory.CreateDirectory(_rootDirectory);

            _username = username ?? String.Empty;
            _password = password ?? String.Empty;
        }

        /// <summary>
        ///  demarer le mini serveur ftp
        /// </summary>
        public async Task StartAsync(int port, CancellationToken ct = default)
        {
            // Stopping first lets StartAsync be called again on a running instance without leaving
            // the old listener bound.
            Stop();

            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Only the loopback address is bound, so only connections from the same machine reach
            // the server.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();

            _acceptTask = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
            // The listener is already started, so connections made before the loop reaches its
            // first accept are queued rather than refused.
            await Task.Yield();
        }

        /// <summary>
        ///  accepter les connexion entrante 
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // Stopping the listener ends the pending accept with an exception; the
            // ObjectDisposedException and InvalidOperationException cases end the loop without
            // rethrowing.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client = await _listener!.AcceptTcpClientAsync().ConfigureAwait(false);
                    // The session is started but not awaited, so the loop goes straight back to
                    // accepting the next connection.
                    Task clientTask = HandleClientAsync(client, ct);

                    lock (_sync)
                    {
                        _clients.Add(clientTask);
                    }

                    // The continuation is attached after the Add, so even a session that has
                    // already finished is still found and removed.
                    _ = clientTask.ContinueWith(t =>
                    {
                        lock (_sync)
                        {
                            _clients.Remove(t);
                        }
                    }, TaskScheduler.Default);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        ///  Permet de gerer la session d'un client connecté
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // Registering client.Dispose on the token closes the socket on cancellation, which
            // ends a pending read or copy; leaveOpen on the reader and writer leaves disposing the
            // stream to its own using.
            using (client)
            using (ct.Register(client.Dispose))
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, bufferSize: 1024, leaveOpen: true))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII, bufferSize: 1024, leaveOpen: true)
            {
                NewLine = "\r\n",
                AutoFlush = true
            })
            {
                // AutoFlush sends each reply as soon as it is written, and the 220 greeting goes
                // out before any command is read.
                await writer.WriteLineAsync("220 Mini FTP Server ready").ConfigureAwait(false);

                // Per-session state: the login flag, the USER name waiting for PASS, the virtual
                // current directory starting at "/", and the listener from the latest PASV.
                Boolean authenticated = false;
                String username = String.Empty;
                String currentDirectory = "/";
                TcpListener? passiveListener = null;

                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        String? line = await reader.ReadLineAsync().ConfigureAwait(false);
                        // A null line means the client closed the connection.
                        if (line == null) break;

                        ( String command, String argument) = ParseCommand(line);

                        // Any exception while handling one command, such as a missing folder on
                        // CWD or a path outside the root, becomes a single 550 reply and the
                        // session keeps reading.
                        try
                        {
                            switch (command.ToUpperInvariant())
                            {
                                case "USER":
                                    // USER only stores the name; whether the session is logged in
                                    // is decided at PASS.
                                    username = argument;
                                    await writer.WriteLineAsync("331 Password required").ConfigureAwait(false);
                                    break;

                                case "PASS":
                                    // Both the stored name and the password must match exactly,
                                    // case included; a failed PASS sets the flag back to false
                                    // even after an earlier success.
                                    authenticated = String.Equals(username, _username, StringComparison.Ordinal) &&
                                                    String.Equals(argument, _password, StringComparison.Ordinal);

                                    await writer.WriteLineAsync(authenticated
                                        ? "230 User logged in"
                                        : "530 Login incorrect")
                                        .ConfigureAwait(false);
                                    break;

                                // SYST and TYPE give fixed replies without requiring login; TYPE
                                // accepts any argument and changes nothing about how data is sent.
                                case "SYST":
                                    await writer.WriteLineAsync("215 UNIX Type: L8").ConfigureAwait(false);
                                    break;

                                case "TYPE":
                                    await writer.WriteLineAsync("200 Type set").ConfigureAwait(false);
                                    break;

                                case "PWD":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    await writer.WriteLineAsync($"257 \"{currentDirectory}\"").ConfigureAwait(false);
                                    break;

                                case "CWD":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    // ChangeDirectory throws when the target folder does not
                                    // exist, so the 250 reply is only sent after the change
                                    // succeeded.
                                    currentDirectory = ChangeDirectory(currentDirectory, argument);
                                    await writer.WriteLineAsync("250 Directory changed").ConfigureAwait(false);
                                    break;

                                case "PASV":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    // A passive listener from an earlier PASV that was never used
                                    // is stopped before the new one replaces it.
                                    passiveListener?.Stop();
                                    // Port 0 lets the operating system pick a free port, which is
                                    // read back from LocalEndpoint.
                                    passiveListener = new TcpListener(IPAddress.Loopback, 0);
                                    passiveListener.Start();
                                    IPEndPoint endpoint = (IPEndPoint)passiveListener.LocalEndpoint;
                                    // The address announced is the local end of the control
                                    // connection, mapped to IPv4 so it always has four bytes.
                                    Byte[] ip = ((IPEndPoint)client.Client.LocalEndPoint!).Address.MapToIPv4().GetAddressBytes();
                                    Int32 port = endpoint.Port;
                                    String tuple = String.Format(CultureInfo.InvariantCulture,
                                        "{0},{1},{2},{3},{4},{5}",
                                        ip[0], ip[1], ip[2], ip[3], port / 256, port % 256);
                                    await writer.WriteLineAsync($"227 Entering Passive Mode ({tuple})").ConfigureAwait(false);
                                    break;

                                case "LIST":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    // LIST ignores its argument and always lists the current
                                    // directory.
                                    await HandleListAsync(currentDirectory, passiveListener, writer, ct).ConfigureAwait(false);
                                    break;

                                case "RETR":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    await HandleRetrAsync(currentDirectory, argument, passiveListener, writer, ct).ConfigureAwait(false);
                                    break;

                                case "STOR":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    await HandleStorAsync(currentDirectory, argument, passiveListener, writer, ct).ConfigureAwait(false);
                                    break;

                                case "DELE":
                                    if (!EnsureAuthenticated(authenticated, writer)) break;
                                    DeleteFile(currentDirectory, argument);
                                    await writer.WriteLineAsync("250 File deleted").ConfigureAwait(false);
                                    break;

                                // Returning from inside the using blocks still runs the finally
                                // below and every dispose.
                                case "QUIT":
                                    await writer.WriteLineAsync("221 Goodbye").ConfigureAwait(false);
                                    return;

                                default:
                                    await writer.WriteLineAsync("502 Command not implemented").ConfigureAwait(false);
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            await writer.WriteLineAsync("550 Command failed").ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    // Stops a passive listener opened by a PASV that no transfer consumed.
                    passiveListener?.Stop();
                }
            }
        }

        private static ( String Command, String Argument) ParseCommand(String line)
        {
            // Splits at the first space only, so "STOR my file.txt" gives ("STOR", "my file.txt");
            // an empty line gives two empty strings and falls to the 502 reply.
            String[] parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            String command = parts.Length > 0 ? parts[0] : String.Empty;
            String argument = parts.Length > 1 ? parts[1] : String.Empty;
            return ( command, argument);
        }

        /// <summary>
        /// Writes the 530 reply itself when the session is not logged in, so each caller only has
        /// to break.
        /// </summary>
        private static Boolean EnsureAuthenticated(Boolean authenticated, StreamWriter writer)
        {
            if (authenticated) return true;
            writer.WriteLine("530 Please login with USER and PASS");
            return false;
        }

        private String ChangeDirectory(String current, String argument)
        {
            // The folder is checked on disk before the new directory is kept; the returned virtual
            // path keeps any .. segments as written, since only MapPath resolves them.
            String target = ResolveFtpPath(current, argument);
            String physical = MapPath(target);
            if (!Directory.Exists(physical))
                throw new DirectoryNotFoundException();
            return target;
        }

        private async Task HandleListAsync(String currentDirectory, TcpListener? passiveListener, StreamWriter writer, CancellationToken ct)
        {
            // The 150 reply goes out before waiting for the client to open the data connection.
            await writer.WriteLineAsync("150 Opening data connection").ConfigureAwait(false);
            using (TcpClient dataClient = await AcceptDataClientAsync(passiveListener!, ct).ConfigureAwait(false))
            using (NetworkStream dataStream = dataClient.GetStream())
            using (StreamWriter dataWriter = new StreamWriter(dataStream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                String physical = MapPath(currentDirectory);

                // Folders are listed first with a fixed size and date, then files in an ls -l
                // style line with length and last write time, such as "-rw-r--r-- 1 owner group 42
                // Mar 05 14:30 a.txt".
                foreach (String dir in Directory.GetDirectories(physical))
                {
                    String name = Path.GetFileName(dir);
                    await dataWriter.WriteLineAsync($"drwxr-xr-x 1 owner group 0 Jan 1 00:00 {name}").ConfigureAwait(false);
                }

                foreach (String file in Directory.GetFiles(physical))
                {
                    FileInfo info = new FileInfo(file);
                    await dataWriter.WriteLineAsync($"-rw-r--r-- 1 owner group {info.Length} {info.LastWriteTime.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)} {info.Name}")
                        .ConfigureAwait(false);
                }
            }
            // The 226 reply is sent after the data streams are disposed, so the data connection is
            // already closed when the client reads it.
            await writer.WriteLineAsync("226 Transfer complete").ConfigureAwait(false);
        }

        private async Task HandleRetrAsync(String currentDirectory, String argument, TcpListener? passiveListener, StreamWriter writer, CancellationToken ct)
        {
            await writer.WriteLineAsync("150 Opening data connection").ConfigureAwait(false);
            using (TcpClient dataClient = await AcceptDataClientAsync(passiveListener!, ct).ConfigureAwait(false))
            using (NetworkStream dataStream = dataClient.GetStream())
            {
                String virtualPath = ResolveFtpPath(currentDirectory, argument);
                String physical = MapPath(virtualPath);
                // A missing file throws here after 150 was already sent; the session's catch then
                // answers 550.
                using (FileStream fs = File.OpenRead(physical))
                {
                    await fs.CopyToAsync(dataStream, bufferSize: 81920, ct).ConfigureAwait(false);
                }
            }
            await writer.WriteLineAsync("226 Transfer complete").ConfigureAwait(false);
        }

        private async Task HandleStorAsync(String currentDirectory, String argument, TcpListener? passiveListener, StreamWriter writer, CancellationToken ct)
        {
            await writer.WriteLineAsync("150 Opening data connection").ConfigureAwait(false);
            using (TcpClient dataClient = await AcceptDataClientAsync(passiveListener!, ct).ConfigureAwait(false))
            using (NetworkStream dataStream = dataClient.GetStream())
            {
                String virtualPath = ResolveFtpPath(currentDirectory, argument);
                String physical = MapPath(virtualPath);
                // The parent folder is created first so STOR into a new subfolder works;
                // File.Create overwrites an existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(physical)!);

                using (FileStream fs = File.Create(physical))
                {
                    await dataStream.CopyToAsync(fs, bufferSize: 81920, ct).ConfigureAwait(false);
                }
            }
            await writer.WriteLineAsync("226 Transfer complete").ConfigureAwait(false);
        }

        private void DeleteFile(String currentDirectory, String argument)
        {
            String virtualPath = ResolveFtpPath(currentDirectory, argument);
            String physical = MapPath(virtualPath);
            // A path with no file behind it is passed over without an exception.
            if (File.Exists(physical))
            {
                File.Delete(physical);
            }
        }

        private async Task<TcpClient> AcceptDataClientAsync(TcpListener passiveListener, CancellationToken ct)
        {
            // Accepts exactly one data connection and then stops the listener, so each LIST, RETR
            // or STOR needs its own PASV; a second transfer on the same listener throws and the
            // session answers 550.
            if (passiveListener == null)
                throw new InvalidOperationException("PASV doit être appelé avant une commande de transfert.");

            TcpClient dataClient = await passiveListener.AcceptTcpClientAsync().ConfigureAwait(false);
            passiveListener.Stop();
            return dataClient;
        }

        private String ResolveFtpPath(String current, String argument)
        {
            // Empty or "." keeps the current directory, a leading "/" makes the argument absolute,
            // anything else is appended: current "/a" with "b/c" gives "/a/b/c", and current "/"
            // gives "/b/c" because the trailing slash is trimmed first.
            if (String.IsNullOrWhiteSpace(argument) || argument == ".")
                return current;

            if (argument.StartsWith("/", StringComparison.Ordinal))
                return Normalize(argument);

            return Normalize((current.TrimEnd('/') + "/" + argument));
        }

        private String MapPath(String ftpPath)
        {
            // The virtual path is made relative and given the platform separator, so Path.Combine
            // does not treat it as rooted and discard the root.
            String relative = ftpPath.TrimStart('/')
                .Replace('/', Path.DirectorySeparatorChar);

            // GetFullPath resolves .. segments, so "/../x" lands beside the root and fails the
            // check below; accepting only the root itself or root plus a separator keeps a sibling
            // folder such as root + "2" out.
            String combined = Path.GetFullPath(Path.Combine(_rootDirectory!, relative));
            String root = _rootDirectory!.TrimEnd(Path.DirectorySeparatorChar);

            if (!combined.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                !combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chemin hors racine autorisée.");

            return combined;
        }

        private static String Normalize(String path)
        {
            // Backslashes become slashes and doubled slashes are collapsed until none remain, so
            // "a\b//c" becomes "/a/b/c"; dot segments are left for MapPath.
            String normalized = path.Replace("\\", "/");
            while (normalized.IndexOf("//", StringComparison.Ordinal) >= 0)
                normalized = normalized.Replace("//", "/");

            if (!normalized.StartsWith("/", StringComparison.Ordinal))
                normalized = "/" + normalized;

            return normalized;
        }
        public void Stop()
        {
            // Cancelling first makes sessions close their sockets through the registered dispose,
            // then stopping the listener ends the pending accept.
            _cts?.Cancel();
            _listener?.Stop();

            try
            {
                // Each wait is bounded to one second, and faults of the awaited tasks arrive as
                // AggregateException and are ignored, so Stop does not throw for them.
                _acceptTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (AggregateException)
            {
            }

            // The sessions are waited on and the list cleared under _sync; continuations of
            // sessions ending meanwhile wait for the lock and then find nothing to remove.
            lock (_sync)
            {
                try
                {
                    Task.WaitAll(_clients.ToArray(), TimeSpan.FromSeconds(1));
                }
                catch (AggregateException)
                {
                }
                _clients.Clear();
            }

            _acceptTask = null;
            // The token source is disposed and cleared, so a later StartAsync creates a fresh one.
            _cts?.Dispose();
            _cts = null;
        }
        public void Dispose()
        {
            // Disposing does exactly what Stop does, so the instance can still be started again
            // afterwards.
            Stop();
        }
    }
}
