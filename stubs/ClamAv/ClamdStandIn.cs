// Stand-in for the ClamAV daemon (clamd), which can't serve signatures offline here.
// A loopback TCP listener for the null-terminated commands CoreToolKit's ClamAvStreamScanner sends:
// zVERSION (version/daily number/signature date), zRELOAD and zINSTREAM (4-byte big-endian chunks,
// ended by a zero-length chunk). Its only signature is the EICAR test string.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ClamAvStandIn;

public sealed class ClamdStandIn : IDisposable
{
    private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(
        @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Daily database number, raised by each reload.</summary>
    public long Daily { get; private set; }

    /// <summary>UTC time of the loaded signatures.</summary>
    public DateTime SignaturesTime { get; set; }

    /// <summary>Largest stream accepted by INSTREAM.</summary>
    public long StreamMaxLength { get; set; } = 25 * 1024 * 1024;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ClamdStandIn(int port, long daily, DateTime signaturesTime)
    {
        Daily = daily;
        SignaturesTime = signaturesTime;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var command = await ReadCommandAsync(stream);
                var reply = command switch
                {
                    "zVERSION" => "ClamAV 1.4.6/" + Daily + "/"
                        + SignaturesTime.ToString("ddd MMM d HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    "zRELOAD" => Reload(),
                    "zINSTREAM" => await ScanAsync(stream),
                    _ => "UNKNOWN COMMAND"
                };
                var bytes = Encoding.ASCII.GetBytes(reply + "\0");
                await stream.WriteAsync(bytes, _stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested) { }
            catch (IOException) { }
        }
    }

    private string Reload()
    {
        Daily++;
        return "RELOADING";
    }

    private static async Task<string> ReadCommandAsync(NetworkStream stream)
    {
        var text = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != 0 && one[0] != (byte)'\n')
            text.Append((char)one[0]);
        return text.ToString();
    }

    private async Task<string> ScanAsync(NetworkStream stream)
    {
        var content = new MemoryStream();
        var header = new byte[4];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            if (length == 0) break;
            if (content.Length + length > StreamMaxLength) return "INSTREAM size limit exceeded. ERROR";
            var chunk = new byte[length];
            await stream.ReadExactlyAsync(chunk);
            content.Write(chunk);
        }
        return content.ToArray().AsSpan().IndexOf(Eicar) >= 0 ? "stream: Eicar-Test-Signature FOUND" : "stream: OK";
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    /// <summary>Runs the stand-in: ClamAv [port] (default 3310), signatures dated now.</summary>
    public static void Main(string[] args)
    {
        using var daemon = new ClamdStandIn(args.Length > 0 ? int.Parse(args[0]) : 3310, 1, DateTime.UtcNow);
        Console.WriteLine("clamd stand-in on 127.0.0.1:" + daemon.Port);
        Thread.Sleep(Timeout.Infinite);
    }
}
