/*
 * xUnit tests that drive TransferService's request queue against an in-process MiniFtpServer and,
 * in one test, a pyftpdlib server started through python3. Each test instance gets its own
 * temporary folder, created by the constructor and deleted by Dispose, and that folder is passed
 * to Start as the service's working folder. The Run helper enqueues one request and turns its
 * completion or failure event into an awaited result or a thrown exception. Together the tests
 * cover upload, download and delete round trips, the StateChanged sequence, refused SFTP and
 * password configurations, retries, and the failed-request store kept across Stop and Start. They
 * also cover verified transfers that check length and SHA-256, and a rename on a client that
 * cannot rename.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using CoreToolKit.Com.NetFtp;
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Config;
using CoreToolKit.Com.NetFtp.Events;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using CoreToolKit.Com.NetFtp.Server;

namespace Program.Tests.CoreToolKitCom;

public sealed class TransferServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a distinct folder and parallel
    /// tests share no files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-ftp-" + Guid.NewGuid().ToString("N"));

    public TransferServiceTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The delete is recursive and throws if a file in the folder is still open. The test would
    /// then fail in cleanup.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The credentials match the MiniFtpServer instances the tests start. The logs and failed-queue
    /// paths are relative: the first test finds log files under the test folder's "logs", the
    /// folder given to Start.
    /// </summary>
    private FtpServiceConfig Config(int port) => new FtpServiceConfig
    {
        Protocol = TransferProtocol.Ftp, Host = "127.0.0.1", Port = port, Username = "plc", Password = "pw",
        RequestTimeoutMs = 10000, LogsPath = "logs", FailedQueuePath = "failed.json"
    };

    private static async Task Run(TransferService service, ITransferRequest request)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the service's events.
        var done = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each handler sees the events of every request, so it compares by reference and reacts
        // only to the request passed in.
        EventHandler<RequestCompletedEventArgs> ok = (_, e) => { if (e.Request == request) done.TrySetResult(null); };
        EventHandler<RequestFailedEventArgs> ko = (_, e) => { if (e.Request == request) done.TrySetResult(e.Exception); };
        // The handlers are attached before EnqueueAsync, so an event raised before EnqueueAsync
        // returns is not missed.
        service.RequestCompleted += ok;
        service.RequestFailed += ko;
        await service.EnqueueAsync(request);
        // WaitAsync throws TimeoutException if neither event arrives within 30 seconds.
        var error = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        service.RequestCompleted -= ok;
        service.RequestFailed -= ko;
        // The failure's own exception is rethrown, so callers can assert on it with
        // ThrowsAnyAsync.
        if (error != null) throw error;
    }

    [Fact]
    public async Task QueuedTransfersRunAgainstMiniFtpServer()
    {
        string root = Path.Combine(_dir, "root");
        int port = Loopback.FreePort();
        using var server = new MiniFtpServer(root, "plc", "pw");
        await server.StartAsync(port);
        string local = Path.Combine(_dir, "report.csv");
        File.WriteAllText(local, "lot;result\n42;OK\n");
        using var service = new TransferService();
        var states = new List<ServiceState>();
        // This handler is attached before the refused SFTP start. The exact three-state list
        // checked at the end therefore also requires that refusal to raise no StateChanged event.
        service.StateChanged += (_, e) => states.Add(e.Current);
        var sftp = Config(port);
        sftp.Protocol = TransferProtocol.Sftp;
        sftp.RequireHostKeyFingerprint = true;
        Assert.Throws<InvalidOperationException>(() => service.Start(sftp, _dir));

        service.Start(Config(port), _dir);
        await Run(service, new UploadFileRequest { LocalPath = local, RemotePath = "report.csv" });
        Assert.Equal(File.ReadAllText(local), File.ReadAllText(Path.Combine(root, "report.csv")));
        // The "in" folder does not exist yet, so the download must create the local parent folder.
        string back = Path.Combine(_dir, "in", "copy.csv");
        await Run(service, new DownloadFileRequest { RemotePath = "report.csv", LocalPath = back });
        Assert.Equal(File.ReadAllText(local), File.ReadAllText(back));
        await Run(service, new DeleteFileRequest { RemotePath = "report.csv" });

        Assert.False(File.Exists(Path.Combine(root, "report.csv")));
        Assert.Equal(new[] { ServiceState.Starting, ServiceState.Active, ServiceState.Connected }, states);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_dir, "logs")));
        Assert.NotEmpty(service.EventLogger.GetDataLogsSnapshot());
    }

    [Fact]
    public async Task StoppingMiniFtpServerClosesOpenSessions()
    {
        int port = Loopback.FreePort();
        // The server is not in a using block because the test disposes it itself while a client is
        // still connected.
        var server = new MiniFtpServer(Path.Combine(_dir, "root"), "plc", "pw");
        await server.StartAsync(port);
        using var client = new TcpClient("127.0.0.1", port);
        using var reader = new StreamReader(client.GetStream());
        Assert.StartsWith("220", await reader.ReadLineAsync());

        server.Dispose();
        // A null line means the server closed the socket. The ten-second limit turns a session
        // left open into a failure instead of a hang.
        Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task FailedRequestIsRetriedThenStoredAndSurvivesRestart()
    {
        int port = Loopback.FreePort();
        using var server = new MiniFtpServer(Path.Combine(_dir, "root"), "plc", "pw");
        await server.StartAsync(port);
        var service = new TransferService();
        int warnings = 0;
        service.LogProduced += (_, e) => { if (e.Level == global::CoreToolKit.Logging.LogLevel.Warning) warnings++; };
        service.Start(Config(port), _dir);
        // One retry with a 10 ms delay keeps the test short. The test then expects exactly one
        // Warning-level log for this request.
        var missing = new DownloadFileRequest { RemotePath = "missing.bin", LocalPath = Path.Combine(_dir, "missing.bin"), MaxRetryCount = 1, RetryDelay = TimeSpan.FromMilliseconds(10) };

        await Assert.ThrowsAnyAsync<Exception>(() => Run(service, missing));
        Assert.Equal(1, warnings);
        // Before any restart, the stored failed request is the very instance that was enqueued.
        Assert.Same(missing, Assert.Single(service.GetFailedRequestsSnapshot()));
        service.Stop();

        service.Start(Config(port), _dir);
        // After Stop and Start it is read back from the failed-queue file, as a new
        // DownloadFileRequest object with the same Id and RemotePath.
        var reloaded = Assert.IsType<DownloadFileRequest>(Assert.Single(service.GetFailedRequestsSnapshot()));
        // With a token that is already cancelled, RetryFailedAsync throws
        // OperationCanceledException and leaves the stored request where it was.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.RetryFailedAsync(null, new CancellationToken(true)));
        Assert.Same(reloaded, Assert.Single(service.GetFailedRequestsSnapshot()));
        Assert.Equal("missing.bin", reloaded.RemotePath);
        Assert.Equal(missing.Id, reloaded.Id);
        // Clearing also empties the stored file, since the next Start finds no failed request.
        service.ClearFailedRequests();
        service.Stop();
        service.Start(Config(port), _dir);
        Assert.Empty(service.GetFailedRequestsSnapshot());
        service.Dispose();
    }

    [Fact]
    public async Task WrongPasswordFailsTheStart()
    {
        int port = Loopback.FreePort();
        using var server = new MiniFtpServer(Path.Combine(_dir, "root"), "plc", "pw");
        await server.StartAsync(port);
        using var service = new TransferService();
        var config = Config(port);
        config.Password = "wrong";

        var error = Assert.Throws<InvalidOperationException>(() => service.Start(config, _dir));
        // 530 is the FTP reply for a refused login, and it must appear in the exception message.
        Assert.Contains("530", error.Message);
        Assert.Equal(ServiceState.Error, service.State);
    }

    [Fact]
    public void SftpConfigWithoutRequiredFingerprintIsRefused()
    {
        // The port is never served in this test. Only the messages for a missing fingerprint and
        // then an invalid one are checked against the resource strings.
        var config = Config(22);
        config.Protocol = TransferProtocol.Sftp;
        config.RequireHostKeyFingerprint = true;

        var error = Assert.Throws<InvalidOperationException>(() => new TransferService().Start(config, _dir));
        Assert.Equal(global::CoreToolKit.Resources.ResNetFtp.HostKeyRequired, error.Message);
        config.HostKeyFingerprint = "not a fingerprint";
        error = Assert.Throws<InvalidOperationException>(() => new TransferService().Start(config, _dir));
        Assert.Equal(global::CoreToolKit.Resources.ResNetFtp.HostKeyInvalid, error.Message);
    }

    [Fact]
    public async Task DirectoriesRenamesAndVerifiedUploadOnFullFtpServer()
    {
        string root = Path.Combine(_dir, "pyroot");
        Directory.CreateDirectory(Path.Combine(root, "base"));
        int port = Loopback.FreePort();
        // This needs python3 with the pyftpdlib module at that path. "-w" gives the user write
        // access and "-d" serves the folder as the FTP root.
        using var ftpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {root} -u plc -P pw")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            // The test waits until the port accepts a TCP connection, so the first request does
            // not race the server's start-up.
            await Loopback.Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
            var config = Config(port);
            // Remote paths are relative to "/base", which is why the checks look under the root's
            // "base" folder.
            config.RemoteBasePath = "/base";
            using var service = new TransferService();
            service.Start(config, _dir);
            string local = Path.Combine(_dir, "a.txt");
            File.WriteAllText(local, "first");

            await Run(service, new EnsureDirectoryRequest { RemoteDirectory = "out/day" });
            Assert.True(Directory.Exists(Path.Combine(root, "base", "out", "day")));
            await Run(service, new UploadFileRequest { LocalPath = local, RemotePath = "out/day/a.tmp" });
            await Run(service, new UploadFileRequest { LocalPath = local, RemotePath = "out/day/a.txt" });
            File.WriteAllText(local, "second");
            await Run(service, new UploadFileRequest { LocalPath = local, RemotePath = "out/day/a.tmp" });
            // The destination already holds "first", so the rename must replace it with "second"
            // and remove the source.
            await Run(service, new RenameRequest { RemoteSourcePath = "out/day/a.tmp", RemoteDestinationPath = "out/day/a.txt" });
            Assert.Equal("second", File.ReadAllText(Path.Combine(root, "base", "out", "day", "a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "base", "out", "day", "a.tmp")));

            // This client is built directly through ClientFactory to call VerifiedFileTransfer and
            // the client methods without the queue. The logger is given an empty path.
            using var client = new ClientFactory().Create(config, new RollingFileLogger(""));
            byte[] content = File.ReadAllBytes(local);
            // Convert.ToHexString gives the digest as 64 uppercase hex characters.
            string hash = Convert.ToHexString(SHA256.HashData(content));
            await VerifiedFileTransfer.UploadAsync(client, local, "out/day/v.txt", content.Length, hash);
            Assert.Equal("second", File.ReadAllText(Path.Combine(root, "base", "out", "day", "v.txt")));
            Assert.True(await client.ExistsAsync("out/day/v.txt", CancellationToken.None));
            // Uploading a local file that does not exist must throw FileNotFoundException and
            // leave the remote file unchanged, as the next check shows.
            await Assert.ThrowsAsync<FileNotFoundException>(() => client.UploadAsync(Path.Combine(_dir, "none.txt"), "out/day/v.txt", CancellationToken.None));
            Assert.Equal("second", File.ReadAllText(Path.Combine(root, "base", "out", "day", "v.txt")));
            // With an expected hash of 64 zeros, the verified download must throw
            // InvalidDataException and leave no file at the local path.
            await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedFileTransfer.DownloadAsync(client, "out/day/v.txt", Path.Combine(_dir, "v.txt"), content.Length, new string('0', 64)));
            Assert.False(File.Exists(Path.Combine(_dir, "v.txt")));
        }
        finally
        {
            // The python server is killed and awaited in finally, so it does not outlive a failed
            // test.
            ftpd.Kill();
            ftpd.WaitForExit();
        }
    }

    /// <summary>
    /// A client whose interface offers no rename member. Deleted records whether DeleteAsync was
    /// ever called.
    /// </summary>
    private sealed class NoRenameClient : IFileTransferClient
    {
        public bool Deleted;
        public bool IsConnected => true;
        public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
        public Task UploadAsync(string localPath, string remotePath, CancellationToken ct) => Task.CompletedTask;
        public Task DownloadAsync(string remotePath, string localPath, CancellationToken ct) => Task.CompletedTask;
        public Task DeleteAsync(string remotePath, CancellationToken ct) { Deleted = true; return Task.CompletedTask; }
        public Task<bool> ExistsAsync(string remotePath, CancellationToken ct) => Task.FromResult(true);
        public Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken ct) => Task.CompletedTask;
        public void Dispose() { }
    }

    [Fact]
    public async Task RenameOnClientWithoutRenameKeepsTheDestination()
    {
        var client = new NoRenameClient();
        var request = new RenameRequest { RemoteSourcePath = "a.tmp", RemoteDestinationPath = "a.txt" };
        // The rename must fail with NotSupportedException without deleting anything. A destination
        // removed first would be lost with no rename to replace it.
        await Assert.ThrowsAsync<NotSupportedException>(() => request.ExecuteAsync(client, null!, CancellationToken.None));
        Assert.False(client.Deleted);
    }
}
