using Keyence.VSSdk.Comm.Connection.Data;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection.Factory
{
    /// <summary>
    /// Fallback factory: no marshal object, and every connection is a NullConnection that fails.
    /// </summary>
    class NullConnectionFactory : IConnectionFactory
    {
        public ICommMarshalObject CreateMarshalObject(SetupParam setupParam)
        {
            return null;
        }

        public ConnectionPool CreateConnectionPool()
        {
            return new ConnectionPool(1);
        }

        public IConnection CreateConnection(ICommMarshalObject commMarshalObject)
        {
            return new NullConnection();
        }
    }
}
