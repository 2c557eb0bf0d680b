/*
 * Helpers for loopback network tests: FreePort asks the operating system for an unused TCP port,
 * and Until polls a condition every 20 ms until it holds, throwing TimeoutException once the
 * deadline has passed.
 */
using System.Net;
using System.Net.Sockets;

namespace Program.Tests.CoreToolKitCom;

internal static class Loopback
{
    /// <summary>A loopback port free at the time of the call.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system choose an unused port, and stopping the listener
        // releases that port for the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }
}
