/*
 * Checks ConnectionPool's slot handling with a fake connection that records the id it is given and
 * returns a fixed negotiation answer. The pool must hand out the lowest free id and free the slot
 * of a refused or disconnected connection. It must also turn away a connection beyond its capacity
 * without calling it.
 */
using System;
using System.Net;
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using VisionApiDotNet;

namespace Program.Tests.KeyenceVSSdk;

// The slot rules that Connect and the connection limit rest on.
public class ConnectionPoolTests
{
    /// <summary>
    /// Only Connect and Disconnect matter to the pool here; the request and subscription calls just
    /// answer Fail.
    /// </summary>
    sealed class Answering(NegotiationStatus answer) : IConnection
    {
        public ConnectionId? Id;
        public bool Disconnected;
        public NegotiationStatus Connect(ConnectRequest connectRequest, ConnectionId connectionId) { Id = connectionId; return answer; }
        public void Disconnect() => Disconnected = true;
        public CommRequestObject CreateRequest(Method method, UriFull uri) => new();
        public CommStatus Process(CommRequestObject request, out CommResponseObject response) { response = null!; return CommStatus.Fail; }
        public CommStatus Subscribe(UriFull uri, Action<object, EventData> handler) => CommStatus.Fail;
        public CommStatus Unsubscribe(Action<object, EventData> handler) => CommStatus.Fail;
    }

    [Fact]
    public void LowestFreeSlotIsUsedAndRefusalsGiveTheirSlotBack()
    {
        // Capacity 2, so only ids 0 and 1 exist.
        var pool = new ConnectionPool(2);
        var request = ConnectRequest.ForRealDevice(IPAddress.Loopback);

        // A refused connect keeps no slot: the next connect gets the same id 0.
        Assert.Equal(NegotiationStatus.AuthMismatch, pool.Connect(new Answering(NegotiationStatus.AuthMismatch), request, out var refused));
        Assert.Null(pool.Find(refused));
        var first = new Answering(NegotiationStatus.Allowed);
        Assert.Equal(NegotiationStatus.Allowed, pool.Connect(first, request, out var id0));
        Assert.Equal(0, id0.Value);
        Assert.Equal(NegotiationStatus.Allowed, pool.Connect(new Answering(NegotiationStatus.Allowed), request, out var id1));
        Assert.Equal(1, id1.Value);

        var third = new Answering(NegotiationStatus.Allowed);
        Assert.Equal(NegotiationStatus.ClientConnectionLimitOver, pool.Connect(third, request, out var none));
        // The out id is invalid when the pool is full.
        Assert.True(none.IsInvalid());
        Assert.Null(third.Id);   // the device was never asked

        // Disconnect calls the connection's own Disconnect and frees slot 0, which the next
        // connect receives as the lowest free slot.
        pool.Disconnect(id0);
        Assert.True(first.Disconnected);
        Assert.Null(pool.Find(id0));
        Assert.Equal(NegotiationStatus.Allowed, pool.Connect(third, request, out var reused));
        Assert.Equal(id0, reused);
        Assert.Same(third, pool.Find(reused));
    }
}
