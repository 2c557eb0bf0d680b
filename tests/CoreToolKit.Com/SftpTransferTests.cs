/*
 * Generates host and user ed25519 keys with ssh-keygen, then writes an sshd_config allowing only
 * key login and serving SFTP in-process. It starts sshd and waits until the port accepts
 * connections. Four queued requests then create a directory, upload under a temp name, rename, and
 * download back, each awaited through the RequestCompleted or RequestFailed event. A second
 * service with a different pinned fingerprint must refuse to start. The temp directory is created
 * per test instance and deleted in Dispose.
 */
using System.Diagnostics;
using System.Net.Sockets;
using CoreToolKit.Com.NetFtp;
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Events;
using CoreToolKit.Com.NetFtp.Requests;

namespace Program.Tests.CoreToolKitCom;

/// <summary>Runs the transfer service over SFTP against Debian's sshd, started here on a loopback port.</summary>
public sealed class SftpTransferTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-sftp-" + Guid.NewGuid().ToString("N"));

    public SftpTransferTests() => Directory.CreateDirectory(Path.Combine(_dir, "remote"));

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Runs a tool to completion, returns its standard output, and fails the test on a nonzero exit
    /// code.
    /// </summary>
    private static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public async Task QueuedTransfersRunOverSftpWithPinnedHostKey()
    {
        string hostKey = Path.Combine(_dir, "host"), userKey = Path.Combine(_dir, "user");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {hostKey}");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {userKey}");
        File.Copy(userKey + ".pub", Path.Combine(_dir, "authorized_keys"));
        // ssh-keygen -l prints fields separated by spaces with the fingerprint second, so this
        // yields the SHA256: string that is pinned below.
        string fingerprint = Run("ssh-keygen", $"-l -E sha256 -f {hostKey}.pub").Split(' ')[1];
        int port = Loopback.FreePort();
        // StrictModes no makes sshd skip its ownership and permission checks on files under the
        // temp directory. UsePAM no and the disabled password methods leave public-key login as
        // the only way in.
        File.WriteAllText(Path.Combine(_dir, "sshd_config"), $"""
            ListenAddress 127.0.0.1
            Port {port}
            HostKey {hostKey}
            AuthorizedKeysFile {_dir}/authorized_keys
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            PermitRootLogin prohibit-password
            StrictModes no
            UsePAM no
            PidFile {_dir}/sshd.pid
            Subsystem sftp internal-sftp
            """);
        // sshd refuses to start unless its privilege separation directory exists.
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground as this child process, so Kill can stop it, and -e sends
        // its log to stderr.
        using var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {_dir}/sshd_config") { RedirectStandardError = true })!;
        try
        {
            // A successful TCP connect shows that sshd is listening. Each probe connection is
            // closed right away by the using.
            await Loopback.Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            // Username is the account running the test, whose authorized key is the generated user
            // key. RemoteBasePath is a local directory because the server runs on this machine.
            var config = new FtpServiceConfig
            {
                Protocol = TransferProtocol.Sftp, Host = "127.0.0.1", Port = port, Username = Environment.UserName,
                SshPrivateKeyPath = userKey, HostKeyFingerprint = fingerprint, RequireHostKeyFingerprint = true,
                RemoteBasePath = Path.Combine(_dir, "remote"), LogsPath = "logs", FailedQueuePath = "failed.json", RequestTimeoutMs = 10000
            };
            using var service = new TransferService();
            service.Start(config, _dir);
            Assert.Equal(ServiceState.Connected, service.State);
            string local = Path.Combine(_dir, "a.txt");
            File.WriteAllText(local, "sftp");

            // Each request depends on the previous one, so the next is enqueued only after the
            // last has completed.
            foreach (ITransferRequest request in new ITransferRequest[]
            {
                new EnsureDirectoryRequest { RemoteDirectory = "in/day" },
                new UploadFileRequest { LocalPath = local, RemotePath = "in/day/a.tmp" },
                new RenameRequest { RemoteSourcePath = "in/day/a.tmp", RemoteDestinationPath = "in/day/a.txt" },
                new DownloadFileRequest { RemotePath = "in/day/a.txt", LocalPath = Path.Combine(_dir, "back.txt") }
            })
            {
                var done = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Handlers are added per request and never removed. The reference check on
                // e.Request keeps handlers from earlier iterations from completing this task.
                service.RequestCompleted += (_, e) => { if (e.Request == request) done.TrySetResult(null); };
                service.RequestFailed += (_, e) => { if (e.Request == request) done.TrySetResult(e.Exception); };
                await service.EnqueueAsync(request);
                // A null result means completion, while a failure puts its exception into the
                // assertion message.
                Assert.Null(await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            }

            Assert.Equal("sftp", File.ReadAllText(Path.Combine(_dir, "remote", "in", "day", "a.txt")));
            Assert.Equal("sftp", File.ReadAllText(Path.Combine(_dir, "back.txt")));

            // The fingerprint is replaced with a value not read from the host key. Start must then
            // throw something other than NullReferenceException, log HostKeyMismatch as an error,
            // and leave the service in Error.
            config.HostKeyFingerprint = "SHA256:" + Convert.ToBase64String(new byte[32]);
            using var pinned = new TransferService();
            var errors = new List<string>();
            pinned.LogProduced += (_, e) => { if (e.Level == global::CoreToolKit.Logging.LogLevel.Error) errors.Add(e.Message); };
            var refused = Assert.ThrowsAny<Exception>(() => pinned.Start(config, _dir));
            Assert.IsNotType<NullReferenceException>(refused);
            Assert.Contains(global::CoreToolKit.Resources.ResNetFtp.HostKeyMismatch, errors);
            Assert.Equal(ServiceState.Error, pinned.State);
        }
        finally
        {
            // Kill and WaitForExit run before Dispose deletes the directory holding sshd's keys,
            // config and pid file.
            sshd.Kill();
            sshd.WaitForExit();
        }
    }
}
