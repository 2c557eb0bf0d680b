// Stand-in for VS Creator (the vendor's vision simulator program): starts the one shared state and
// its doors, in a test's process (VsCreatorHost.Start) or as a program (Program.cs).
namespace VsCreator;

public static class VsCreatorHost
{
    /// <summary>Starts the simulator on loopback: TCP door (8502 for the SDK), HTTP door (80 for 006), device search (UDP 8503).
    /// Drives live in a new temporary folder unless one is given. Dispose stops everything.</summary>
    public static Host Start(int tcpPort, int httpPort, string imageFolder, int searchPort = 8503, string? drivesFolder = null)
    {
        string? temporary = drivesFolder == null ? Directory.CreateTempSubdirectory("VsCreator-drives-").FullName : null;
        return new Host(new Simulator(imageFolder, drivesFolder ?? temporary!), tcpPort, httpPort, searchPort) { TemporaryDrives = temporary };
    }

    public sealed class Host : IDisposable
    {
        readonly LiteCommDoor _tcp;
        readonly HttpDoor _http;
        readonly SearchResponder _search;

        internal Host(Simulator sim, int tcpPort, int httpPort, int searchPort)
        {
            Simulator = sim;
            _tcp = new LiteCommDoor(sim, tcpPort);
            try
            {
                _http = new HttpDoor(sim, httpPort);
                _search = new SearchResponder(sim, searchPort);
            }
            catch
            {
                _tcp.Dispose();
                _http?.Dispose();
                throw;
            }
        }

        public Simulator Simulator { get; }
        public int TcpPort => _tcp.Port;
        public int HttpPort => _http.Port;
        internal string? TemporaryDrives { get; init; }

        public void Dispose()
        {
            _search.Dispose();
            _http.Dispose();
            _tcp.Dispose();
            if (TemporaryDrives != null)
                Directory.Delete(TemporaryDrives, true);
        }
    }
}
