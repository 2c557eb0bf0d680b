/*
 * Contract for one device connection: connect into a pool slot, build requests from a method and a
 * URI, process them into responses, and add or remove event handlers for a URI.
 */
using System;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    internal interface IConnection
    {
        NegotiationStatus Connect(ConnectRequest connectRequest, ConnectionId connectionId);
        void Disconnect();
        CommRequestObject CreateRequest(Method method, UriFull uri);
        CommStatus Process(CommRequestObject request, out CommResponseObject response);
        CommStatus Subscribe(UriFull uri, Action<object, EventData> handler);
        CommStatus Unsubscribe(Action<object, EventData> handler);
    }
}
