/*
 * Tests the local command protocol over a loopback TCP connection and over in-memory streams. It
 * also tests the process runner with real /bin/sh and /bin/sleep processes, so those tests need a
 * Unix-like system.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CoreToolKit.Com;
using CoreToolKit.Com.Local;

namespace Program.Tests.CoreToolKitCom;

public sealed class LocalTests
{
    [Fact]
    public async Task CommandRoundTripsOverLoopbackTcp()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The server task handles one connection; its handler succeeds only for the echo command
        // and returns the payload in upper case.
        var server = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            await LocalCommandProtocol.ServeAsync(tcp.GetStream(), (request, _) => Task.FromResult(new LocalCommandResponse
            {
                Success = request.Command == "echo", Payload = request.Payload.ToUpperInvariant()
            }), CancellationToken.None);
        });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);

        var response = await LocalCommandProtocol.InvokeAsync(client.GetStream(), new LocalCommandRequest { Command = "echo", Payload = "lot 42" }, CancellationToken.None);
        // Awaiting the server lets its task raise any exception before the listener stops.
        await server;
        listener.Stop();

        Assert.True(response.Success);
        Assert.Equal("LOT 42", response.Payload);
        // A whitespace-only command is refused with InvalidDataException, and the stream is empty,
        // so no reply could be read from it.
        await Assert.ThrowsAsync<InvalidDataException>(() => LocalCommandProtocol.InvokeAsync(new MemoryStream(), new LocalCommandRequest { Command = " ", Payload = "" }, CancellationToken.None));
    }

    [Fact]
    public async Task OversizedFrameIsRefused()
    {
        // The stream holds only these four header bytes and no body, and the frame must be
        // refused.
        var frame = new MemoryStream(new byte[] { 0x7f, 0xff, 0xff, 0xff });
        await Assert.ThrowsAsync<InvalidDataException>(() => LocalCommandProtocol.ServeAsync(frame, (_, _) => Task.FromResult(new LocalCommandResponse()), CancellationToken.None));
    }

    [Fact]
    public async Task ProcessRunnerCollectsExitCodeAndStreams()
    {
        // The script writes to both streams and exits with 3, so the exit code, stdout and stderr
        // can each be checked.
        var start = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "echo out; echo err >&2; exit 3" } };

        var result = await ProcessOperation.RunAsync(start, TimeSpan.FromSeconds(10));

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("out", result.Output.Trim());
        Assert.Equal("err", result.Error.Trim());
    }

    [Fact]
    public async Task ProcessRunnerKillsAtTimeout()
    {
        var watch = Stopwatch.StartNew();
        // The 300 ms timeout cancels the 30-second sleep, and finishing well under ten seconds
        // shows the runner did not wait for the process.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessOperation.RunAsync(new ProcessStartInfo("/bin/sleep", "30"), TimeSpan.FromMilliseconds(300)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
