using Keyence.VSSdk.Comm.Connection.Data;
using ControllerDotNet;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection.Factory
{
    /// <summary>
    /// Builds VisionEngineConnection (InterDomain URIs) over the controller library's marshal
    /// object. Nothing selects this mode yet, so the pool holds one connection.
    /// </summary>
    class VisionEngineConnectionFactory : IConnectionFactory
    {
        public ICommMarshalObject CreateMarshalObject(SetupParam setupParam)
        {
            return new CommMarshalObject((ICommMarshalImpl)CommMarshalImpl.CreateLiteComm());
        }

        public ConnectionPool CreateConnectionPool()
        {
            return new ConnectionPool(1);
        }

        public IConnection CreateConnection(ICommMarshalObject commMarshalObject)
        {
            return new VisionEngineConnection(commMarshalObject);
        }
    }
}
