/*
 * Builds the transport pieces: a marshal object for a setup, a connection pool, and connections
 * over that marshal object.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection.Factory
{
    interface IConnectionFactory
    {
        ICommMarshalObject CreateMarshalObject(SetupParam setupParam);
        ConnectionPool CreateConnectionPool();
        IConnection CreateConnection(ICommMarshalObject commMarshalObject);
    }
}
