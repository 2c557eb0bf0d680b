/*
 * An IConnection that does nothing. Connect returns InternalError, Process returns Fail with a
 * null response, Subscribe and Unsubscribe return Fail, Disconnect does nothing, and CreateRequest
 * returns an empty request object.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using System;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    class NullConnection : IConnection
    {
        public NegotiationStatus Connect(ConnectRequest connectRequest, ConnectionId connectionId)
        {
            return NegotiationStatus.InternalError;
        }

        public CommRequestObject CreateRequest(Method method, UriFull uri)
        {
            return new CommRequestObject();
        }

        public void Disconnect()
        {
        }

        public CommStatus Process(CommRequestObject request, out CommResponseObject response)
        {
            // The response is null here, so callers must check the status before using it.
            response = null;
            return CommStatus.Fail;
        }

        public CommStatus Subscribe(UriFull uri, Action<Object, EventData> handler)
        {
            return CommStatus.Fail;
        }

        public CommStatus Unsubscribe(Action<Object, EventData> handler)
        {
            return CommStatus.Fail;
        }
    }
}
