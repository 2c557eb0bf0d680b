/*
 * Serves as the process-wide entry point for device communication. A single eagerly created
 * instance holds the connection factory, marshal object, connection pool and auto-connector, which
 * Initialize builds once from SetupParam. Every public method except SearchDevices locks on that
 * instance and then runs a Body method that assumes the lock is held. Connections made directly
 * and those made by the auto-connector land in the same pool, so their ConnectionId works with
 * Disconnect and the Create...Domain methods. Before Initialize, Connect returns InternalError,
 * the domain factories return null and auto-connect calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Factory;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;
using Keyence.VSSdk.Comm.Search;
using Keyence.VSSdk.Comm.Search.Data;
using ControllerDotNet;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm
{
    // SDKの通信機能入口
    internal class CommunicationService
    {
        /// <summary>
        /// Set once and never reset, so setup happens only for the first Initialize call.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Also used as the lock object for all the locking public static methods.
        /// </summary>
        private static CommunicationService _instance = new CommunicationService();
        /// <summary>
        /// These give the delay between auto-connect attempts and the ping timeout used before each
        /// attempt.
        /// </summary>
        private static readonly TimeSpan DefaultAutoConnectInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DefaultAutoConnectPingTimeout = TimeSpan.FromSeconds(3);

        private SetupParam _setupParam;
        private IConnectionFactory _connectionFactory;
        private ICommMarshalObject _commMarshalObject;
        private ConnectionPool _connectionPool;
        private AutoConnector _autoConnector;

        private CommunicationService() { }

        #region Public interface

        public static void Initialize(SetupParam setupParam)
        {
            lock (_instance)
            {
                // Later calls are ignored even when setupParam differs.
                if (_initialized)
                {
                    return;
                }

                _initialized = true;

                _instance._setupParam = setupParam;

                // Test setup prepares the marshal layer before any factory object is created.
                if (setupParam.Purpose == SetupParam.SetupPurpose.ForTest)
                {
                    CommMarshalImpl.TestInitialize();
                }

                IConnectionFactory connectionFactory = null;
                // Unrecognised modes fall back to NullConnectionFactory.
                switch (setupParam.Mode)
                {
                    case SetupParam.SetupMode.VisionEngine:
                        connectionFactory = new VisionEngineConnectionFactory();
                        break;

                    case SetupParam.SetupMode.LiteComm:
                        connectionFactory = new LiteCommConnectionFactory();
                        break;

                    default:
                        connectionFactory = new NullConnectionFactory();
                        break;
                }

                _instance._connectionFactory = connectionFactory;
                _instance._commMarshalObject = connectionFactory.CreateMarshalObject(setupParam);
                _instance._connectionPool = connectionFactory.CreateConnectionPool();
                // The auto-connector shares this marshal object and pool, so connections it opens
                // are visible to Disconnect and the domain factories.
                _instance._autoConnector = new AutoConnector(
                    new ConnectAction(connectionFactory, _instance._commMarshalObject, _instance._connectionPool),
                    DefaultAutoConnectInterval,
                    DefaultAutoConnectPingTimeout);
            }
        }

        /// <summary>
        /// Has effect only before Initialize; true means the value was passed on.
        /// </summary>
        public static bool SetMaxConnectionCount(int maxConnectionNum)
        {
            lock (_instance)
            {
                if (_initialized)
                {    // Set up済みの場合は変更不可
                    return false;
                }

                // LiteComm固有の方式で設定する
                LiteCommConnectionFactory.SetMaxConnectionNum(maxConnectionNum);
                return true;
            }
        }

        /// <summary>
        /// The lock is held for the whole connect attempt, so direct connects run one at a time.
        /// </summary>
        public static NegotiationStatus Connect(ConnectRequest request, out ConnectionId connectionId,
                                                Action<ConnectionId> onSessionLost = null)
        {
            lock (_instance)
            {
                return _instance.ConnectBody(request, out connectionId, onSessionLost);
            }
        }

        public static void Disconnect(ConnectionId connectionId)
        {
            lock (_instance)
            {
                _instance.DisconnectBody(connectionId);
            }
        }

        public static void RegisterAutoConnect(ConnectRequest request,
                                               Action<NegotiationStatus, ConnectionId> onFound,
                                               Action<ConnectionId> onSessionLost = null,
                                               bool autoReconnect = false)
        {
            lock (_instance)
            {
                // Before Initialize the auto-connector is null and the registration is dropped
                // without error, so onFound is never called.
                _instance._autoConnector?.Register(request, onFound, onSessionLost, autoReconnect);
            }
        }

        public static void CancelAutoConnect(IPAddress ipAddress)
        {
            lock (_instance)
            {
                if (!_initialized)
                {
                    return;
                }

                // Stops retries and reconnection for the address; connections already open stay in
                // the pool.
                _instance._autoConnector?.Unregister(ipAddress);
            }
        }

        /// <summary>
        /// Runs without the lock and without needing Initialize, and a new searcher is made for
        /// every call.
        /// </summary>
        public static SearchDeviceStatus SearchDevices(DeviceSearchCondition condition, out List<FoundDeviceInfo> foundDevices)
        {
            IDeviceSearcher searcher = new DeviceSearcher();
            return searcher.Search(condition, out foundDevices);
        }

        public static VisionDomain CreateVisionDomain(ConnectionId connectionId, DomainIndex domainIndex)
        {
            lock (_instance)
            {
                return _instance.CreateVisionDomainBody(connectionId, domainIndex);
            }
        }

        public static VisionDomain CreateVisionDomain(ConnectionId connectionId)
        {
            lock (_instance)
            {
                // Behaves as the overload above with DomainIndex.Zero.
                return _instance.CreateVisionDomainBody(connectionId, DomainIndex.Zero);
            }
        }

        public static SystemDomain CreateSystemDomain(ConnectionId connectionId)
        {
            lock (_instance)
            {
                return _instance.CreateSystemDomainBody(connectionId);
            }
        }

        public static DeviceDomain CreateDeviceDomain(ConnectionId connectionId)
        {
            lock (_instance)
            {
                return _instance.CreateDeviceDomainBody(connectionId);
            }
        }

        #endregion

        #region Body of public interface

        private NegotiationStatus ConnectBody(ConnectRequest request, out ConnectionId connectionId,
                                              Action<ConnectionId> onSessionLost = null)
        {
            if (!_initialized)
            {
                connectionId = ConnectionId.Invalid;
                return NegotiationStatus.InternalError;
            }

            // A fresh ConnectAction is built for each call over the shared factory, marshal object
            // and pool.
            var connectAction = new ConnectAction(
                _connectionFactory,
                _commMarshalObject,
                _connectionPool);

            return connectAction.Execute(request, out connectionId, onSessionLost);
        }

        private void DisconnectBody(ConnectionId connectionId)
        {
            if (!_initialized)
            {
                return;
            }

            _connectionPool.Disconnect(connectionId);
        }

        private VisionDomain CreateVisionDomainBody(ConnectionId connectionId, DomainIndex domainIndex)
        {
            if (!_initialized)
            {
                return null;
            }

            // Null either before Initialize or when the id is not found in the pool.
            var conn = _connectionPool.Find(connectionId);
            if (conn == null)
            {
                return null;
            }

            return new VisionDomain(conn, domainIndex);
        }

        private SystemDomain CreateSystemDomainBody(ConnectionId connectionId)
        {
            if (!_initialized)
            {
                return null;
            }

            var conn = _connectionPool.Find(connectionId);
            if (conn == null)
            {
                return null;
            }

            return new SystemDomain(conn);
        }

        private DeviceDomain CreateDeviceDomainBody(ConnectionId connectionId)
        {
            if (!_initialized)
            {
                return null;
            }

            var conn = _connectionPool.Find(connectionId);
            if (conn == null)
            {
                return null;
            }

            return new DeviceDomain(conn);
        }

        #endregion Body of public interface
    }
}
