/*
 * Opens one connection: a factory builds a connection around the shared marshal object, and the
 * pool then assigns it an id and runs the handshake. The factory, marshal object and pool are
 * supplied once and reused for every call.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Connection.Factory;
using Keyence.VSSdk.Comm.Data;
using System;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    class ConnectAction
    {
        private readonly IConnectionFactory _connectionFactory;
        private readonly ICommMarshalObject _commMarshalObject;
        private readonly ConnectionPool _connectionPool;

        internal ConnectAction(IConnectionFactory connectionFactory, ICommMarshalObject commMarshalObject, ConnectionPool connectionPool)
        {
            _connectionFactory = connectionFactory;
            _commMarshalObject = commMarshalObject;
            _connectionPool = connectionPool;
        }

        internal NegotiationStatus Execute(ConnectRequest request, out ConnectionId connectionId, Action<ConnectionId> onSessionLost = null)
        {
            var connection = _connectionFactory.CreateConnection(_commMarshalObject);
            // A null connection from the factory ends the call before any pool id is taken, so it
            // returns InternalError with an invalid id.
            if (connection == null)
            {
                connectionId = ConnectionId.Invalid;
                return NegotiationStatus.InternalError;
            }

            return _connectionPool.Connect(connection, request, out connectionId, onSessionLost);
        }
    }
}
