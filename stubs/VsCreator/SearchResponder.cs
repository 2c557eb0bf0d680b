// Stand-in for VS Creator's answer to device search (UDP, protocol of Keyence.VSSdk's DeviceSearcher):
// a datagram {"command":"search"} gets back {"model","name","mac"} from the simulator's state.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VsCreator;

internal sealed class SearchResponder : IDisposable
{
    readonly Simulator _sim;
    readonly UdpClient _udp;

    public SearchResponder(Simulator sim, int port)
    {
        _sim = sim;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(Answer) { IsBackground = true, Name = "Search responder" }.Start();
    }

    void Answer()
    {
        while (true)
        {
            try
            {
                IPEndPoint? from = null;
                var datagram = _udp.Receive(ref from);
                JsonNode? request;
                try { request = JsonNode.Parse(Encoding.UTF8.GetString(datagram)); }
                catch (System.Text.Json.JsonException) { continue; }
                if (request is not JsonObject o || o["command"] is not JsonValue c || !c.TryGetValue<string>(out var command) || command != "search")
                    continue;
                var answer = new JsonObject { ["model"] = _sim.ModelName, ["name"] = _sim.UserDefinedName, ["mac"] = _sim.MacAddress };
                _udp.Send(Encoding.UTF8.GetBytes(answer.ToJsonString()), from);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    public void Dispose() => _udp.Dispose();
}
