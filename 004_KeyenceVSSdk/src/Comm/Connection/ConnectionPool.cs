/*
 * Hands out connection ids from the fixed range 0 to max-1 and tracks the open connection under
 * each id. Connect takes the lowest free id, runs the handshake and stores the connection.
 * Disconnect and a reported session loss both remove the connection and return its id. All state
 * shares one lock, and each id sits in exactly one of the free and assigned sets.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using System;
using System.Collections.Generic;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    class ConnectionPool
    {
        private readonly int _maxConnectionNum;
        private readonly Dictionary<ConnectionId, IConnection> _connectionSet = new Dictionary<ConnectionId, IConnection>();
        private readonly SortedSet<ConnectionId> _availableIds = new SortedSet<ConnectionId>();
        private readonly HashSet<ConnectionId> _assignedIds = new HashSet<ConnectionId>();
        private readonly object _lockObj = new object();

        internal ConnectionPool(int maxConnectionNum)
        {
            // A max below 1 is raised to 1, so the pool always has at least id 0.
            maxConnectionNum = Math.Max(maxConnectionNum, 1);
            _maxConnectionNum = maxConnectionNum;

            for (var i = 0; i < _maxConnectionNum; i++)
            {
                var connectionId = new ConnectionId(i);
                _availableIds.Add(connectionId);
            }
        }

        internal NegotiationStatus Connect(IConnection connection, ConnectRequest request, out ConnectionId connectionId, Action<ConnectionId> onSessionLost = null)
        {
            // The handshake runs inside the lock, so connects are serialized and no id is handed
            // out twice.
            lock (_lockObj)
            {
                connectionId = AssignConnectionId();
                if (connectionId.IsInvalid())
                {
                    // Every id is in use, for example on a sixth connect when the max is 5.
                    return NegotiationStatus.ClientConnectionLimitOver;
                }

                var result = connection.Connect(request, connectionId);
                if (result.IsError())
                {
                    // A failed handshake returns its id at once, so failures do not use up the
                    // pool.
                    ReleaseConnectionId(connectionId);
                    return result;
                }

                // An out parameter cannot be captured by a lambda, hence the local copy. The
                // wrapper first frees the pool entry and then calls the caller's callback, and
                // only ConnectionBase instances receive it.
                var connId = connectionId;
                Action<ConnectionId> sessionLostHandler = (id) =>
                {
                    OnSessionLost(connId);
                    onSessionLost?.Invoke(id);
                };
                (connection as ConnectionBase)?.SetSessionLostHandler(sessionLostHandler);

                _connectionSet.Add(connectionId, connection);

                return result;
            }
        }

        internal void Disconnect(ConnectionId connectionId)
        {
            IConnection connection;
            lock (_lockObj)
            {
                connection = Find(connectionId);
                if (connection == null)
                {
                    return;
                }
                // The entry is removed under the lock, but the connection's own Disconnect runs
                // after the lock is released.
                ReleaseConnectionId(connectionId);
                _connectionSet.Remove(connectionId);
            }
            connection.Disconnect();
        }

        internal IConnection Find(ConnectionId connectionId)
        {
            lock (_lockObj)
            {
                if (!_connectionSet.ContainsKey(connectionId))
                {
                    return null;
                }
                return _connectionSet[connectionId];
            }
        }

        private void OnSessionLost(ConnectionId connectionId)
        {
            lock (_lockObj)
            {
                // An id already removed by Disconnect is ignored here, so it is not released
                // twice.
                if (!_connectionSet.ContainsKey(connectionId))
                {
                    return;
                }

                _connectionSet.Remove(connectionId);
                ReleaseConnectionId(connectionId);
            }
        }

        private ConnectionId AssignConnectionId()
        {
            lock (_lockObj)
            {
                if (_availableIds.Count == 0)
                {
                    return ConnectionId.Invalid;
                }

                // The lowest free id is chosen. With ids 0 to 2, if 0 and 1 are taken and 0 is
                // then released, the next connect gets 0 again.
                var firstId = _availableIds.Min;
                _availableIds.Remove(firstId);
                _assignedIds.Add(firstId);
                return firstId;
            }
        }

        private bool ReleaseConnectionId(ConnectionId connectionId)
        {
            lock (_lockObj)
            {
                // Invalid or unassigned ids return false and change nothing.
                if (!connectionId.IsValid() || !_assignedIds.Contains(connectionId))
                {
                    return false;
                }

                _assignedIds.Remove(connectionId);
                _availableIds.Add(connectionId);
                return true;
            }
        }
    }
}
