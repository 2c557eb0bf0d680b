/*
 * Builds the lite-comm marshal object, the connection pool and LiteCommConnection instances, all
 * sized by one static maximum that is 5 unless changed. Calling SetMaxConnectionNum before
 * CreateMarshalObject and CreateConnectionPool gives both the same count; a later change reaches
 * only later calls.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using ControllerDotNet;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection.Factory
{
    class LiteCommConnectionFactory : IConnectionFactory
    {
        static int _maxConnectionNum = 5;

        static internal void SetMaxConnectionNum(int maxConnectionNum)
        {
            _maxConnectionNum = maxConnectionNum;
        }

        public ICommMarshalObject CreateMarshalObject(SetupParam setupParam)
        {
            // The native layer's limit is set before it is initialized, and both happen on every
            // call.
            CommMarshalImpl.SetMaxConnectionNum(_maxConnectionNum);
            CommMarshalImpl.Initialize(false, false);
            return new CommMarshalObject((ICommMarshalImpl)CommMarshalImpl.CreateLiteComm())
            {
                EnableProcessEvents = false
            };
        }

        public ConnectionPool CreateConnectionPool()
        {
            return new ConnectionPool(_maxConnectionNum);
        }

        public IConnection CreateConnection(ICommMarshalObject commMarshalObject)
        {
            return new LiteCommConnection(commMarshalObject);
        }
    }

}
