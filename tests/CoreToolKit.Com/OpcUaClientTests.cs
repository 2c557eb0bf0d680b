/*
 * Tests OpcUaClient and its OpcItem bindings against an OpcAddressSpace hosted on a loopback port,
 * with a DB1 folder holding Speed and Count variables. The tests cover connect, browse and read,
 * two-way value binding, reconnection after the server stops, saving and loading settings, address
 * and name validation, and conversion errors. Items are named with dotted names such as DB1.Speed,
 * and the tests expect them to read and write the quoted node ids built here.
 */
using CoreToolKit.Com.OpcUa;
using Opc.UaFx;

namespace Program.Tests.CoreToolKitCom;

public sealed class OpcUaClientTests
{
    /// <summary>
    /// Hosts the address space at the port and adds the folder and two variables under namespace 3
    /// with quoted string identifiers. The last argument of AddVariable is the parent folder id.
    /// </summary>
    private static OpcAddressSpace Plc(int port)
    {
        var space = OpcAddressSpace.Host($"opc.tcp://127.0.0.1:{port}/");
        space.AddFolder("ns=3;s=\"DB1\"");
        space.AddVariable("ns=3;s=\"DB1\".\"Speed\"", 12.5, "ns=3;s=\"DB1\"");
        space.AddVariable("ns=3;s=\"DB1\".\"Count\"", 7, "ns=3;s=\"DB1\"");
        return space;
    }

    [Fact]
    public async Task ConnectsBrowsesAndBindsItemsToServerVariables()
    {
        int port = Loopback.FreePort();
        var space = Plc(port);
        // The client name must be unique, ignoring case, among live clients, so the port is
        // appended to it.
        using var client = new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = port }, "plc-" + port, 1000);
        var speed = new OpcUaClient.OpcItem<double>(client.DefaultBinding, true) { Name = "DB1.Speed" };
        var count = new OpcUaClient.OpcItem<int>(client.DefaultBinding, true) { Name = "DB1.Count" };
        // shownCount binds the same node read-only. Writing its Value must not end up on the
        // server, and it later picks up the value written through count.
        using var shownCount = new OpcUaClient.OpcItem<int>(client.DefaultBinding, true) { Name = "DB1.Count", IsReadOnly = true };
        client.Connect();
        Assert.Equal(ConnectionState.Connected, client.State);

        var nodes = await client.ExploreAsync();
        Assert.Contains("ns=3;s=\"DB1\".\"Speed\"", nodes);
        // The browsed tree is expected to have one root whose only child holds the two variables
        // as children.
        Assert.Equal(2, client.NodeList.Single().Children.Single().Children.Count);
        Assert.Equal(7, client.ReadNode("ns=3;s=\"DB1\".\"Count\"").Value);

        // The default binding reads items in the background once Connect runs, so the test waits
        // for each item's first read before checking values.
        await Loopback.Until(() => speed.FirstReadExecuted && count.FirstReadExecuted && shownCount.FirstReadExecuted);
        Assert.Equal(12.5, speed.Value);

        // Writing 100 through the read-only item and 8 through count must leave the server at 8.
        // The read-only item must then show 8, read back from the server.
        shownCount.Value = 100;
        count.Value = 8;
        await Loopback.Until(() => Equals(space.GetValue("ns=3;s=\"DB1\".\"Count\""), 8));
        await Loopback.Until(() => shownCount.Value == 8);
        // Re-adding Speed with 30.0 is expected to change the server value, which the binding
        // picks up on a later read cycle.
        space.AddVariable("ns=3;s=\"DB1\".\"Speed\"", 30.0, "ns=3;s=\"DB1\"");
        await Loopback.Until(() => speed.Value == 30.0);
        speed.Dispose();
        count.Dispose();
        client.Disconnect();
        Assert.Equal(ConnectionState.Disconnected, client.State);
    }

    [Fact]
    public async Task LostServerIsReconnectedByTheBinding()
    {
        int port = Loopback.FreePort();
        var space = Plc(port);
        using var client = new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = port }, "plc-" + port, 1000);
        var states = new List<ConnectionState>();
        client.ConnectionStateChanged += (_, s) => { lock (states) states.Add(s); };
        using var item = new OpcUaClient.OpcItem<double>(client.DefaultBinding, true) { Name = "DB1.Speed" };
        // A second binding with its own 100 ms cycle and unique name. Unlike the default binding,
        // it is started explicitly with StartBinding after Connect.
        using var binding = new OpcUaClient.OpcBinding(client, 100, "watched-" + port);
        using var watched = new OpcUaClient.OpcItem<double>(binding, true) { Name = "DB1.Speed" };
        client.Connect();
        binding.StartBinding();
        await Loopback.Until(() => item.FirstReadExecuted && watched.FirstReadExecuted);

        // Stopping the hosted space drops the session, so the client must report ConnectionLost.
        // It must then reconnect by itself after Start, within the longer 15 second limit.
        space.Stop();
        await Loopback.Until(() => { lock (states) return states.Contains(ConnectionState.ConnectionLost); });
        space.Start();
        await Loopback.Until(() => client.State == ConnectionState.Connected && client.IsConnected, 15000);
        space.AddVariable("ns=3;s=\"DB1\".\"Speed\"", 99.0, "ns=3;s=\"DB1\"");
        // Both the default binding and the extra one must resume reading after reconnection to see
        // the new value.
        await Loopback.Until(() => item.Value == 99.0 && watched.Value == 99.0, 15000);
    }

    [Fact]
    public void SavedSettingsAreLoadedBack()
    {
        int port = Loopback.FreePort();
        Plc(port);
        string path = Path.Combine(Path.GetTempPath(), "cc-opc-" + Guid.NewGuid().ToString("N")); // saved as path + ".xml"
        try
        {
            // AutomaticConnectRetry is set before saving so it can be checked after loading.
            // Disposing the client at the end of the block frees its name before the next client
            // is made.
            using (var client = new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = port }, "save-" + port, 4000))
            {
                client.AutomaticConnectRetry = false;
                client.SaveSettings(path);
            }

            var loaded = OpcUaClient.LoadConnectionSettings(path);
            Assert.Equal($"opc.tcp://127.0.0.1:{port}/", loaded.Url);
            // other starts with a different URL, so the later assertion shows that LoadSettings
            // replaced it with the saved one.
            using var other = new OpcUaClient(new ConnectionSettings { Url = "opc.tcp://127.0.0.1:1/" }, "load-" + port);
            other.LoadSettings(path);
            Assert.Equal(loaded.Url, other.Address.Url);
            Assert.False(other.AutomaticConnectRetry);
            Assert.Equal(4000, other.IntervalConnection);
        }
        finally
        {
            File.Delete(path + ".xml");
        }
    }

    [Fact]
    public void InvalidAddressAndDuplicateNameAreRefused()
    {
        // 300 is outside the 0 to 255 range of an IPv4 octet, so construction throws
        // OpcUaClientException.
        Assert.Throws<OpcUaClientException>(() => new OpcUaClient(new ConnectionSettings { Ip = "300.1.1.1", Port = 4840 }, "bad-ip"));
        using var first = new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = 4840 }, "twice");
        // While first is alive, TWICE collides with twice because names are compared without
        // regard to case.
        Assert.Throws<InvalidOperationException>(() => new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = 4840 }, "TWICE"));
    }

    [Fact]
    public void UnconvertibleValueRaisesInvalidCast()
    {
        int port = Loopback.FreePort();
        var space = Plc(port);
        space.AddVariable("ns=3;s=\"DB1\".\"Label\"", "abc", "ns=3;s=\"DB1\"");
        using var client = new OpcUaClient(new ConnectionSettings { Ip = "127.0.0.1", Port = port }, "cast-" + port, 1000);
        // Made before Connect starts the binding: an item read before its Name is set gets an error and is never read again.
        using var item = new OpcUaClient.OpcItem<int>(client.DefaultBinding, true) { Name = "DB1.Label" };
        client.Connect();
        // The test method is synchronous, so it blocks on the polling task.
        Loopback.Until(() => item.FirstReadExecuted).GetAwaiter().GetResult();

        // The string "abc" cannot be converted to int, so reading Value throws
        // InvalidCastException with the raw value in its message.
        var error = Assert.Throws<InvalidCastException>(() => item.Value);
        Assert.Contains("abc", error.Message);
    }
}
