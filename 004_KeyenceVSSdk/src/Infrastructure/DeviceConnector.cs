/*
 * Opens a connection to a real device through CommunicationService, keeps the resulting connection
 * id, and passes that id to the domain factory calls and to Disconnect. An instance gets its id
 * either from a successful ConnectDevice or from FromExistingConnection; until then the id is
 * ConnectionId.Invalid. ConnectDevice reports every failure as a NegotiationStatus rather than
 * throwing.
 */
using Keyence.VSSdk.Comm;
using Keyence.VSSdk.Comm.Auth;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;


namespace Keyence.VSSdk.Infrastructure
{
    internal class DeviceConnector : IDeviceConnector
    {
        /// <summary>
        /// Wraps an id obtained elsewhere without calling Connect, so Disconnect on this instance
        /// also closes that connection when the id is valid.
        /// </summary>
        internal static DeviceConnector FromExistingConnection(ConnectionId connectionId)
        {
            return new DeviceConnector()
            {
                _connectionId = connectionId
            };
        }

        /// <summary>
        /// Returns the service's error status unchanged, InternalError when the returned id is
        /// invalid or an exception occurs, and Allowed only after the id is stored.
        /// </summary>
        public NegotiationStatus ConnectDevice(VSDeviceParam deviceParam, System.Action? onSessionLost = null, VSLoginParam? credential = null)
        {
            try
            {
                CommunicationService.Initialize(
                    new SetupParam(SetupParam.SetupMode.LiteComm, SetupParam.SetupPurpose.ForRelease));

                // Stays null when no credential is passed, so the request is built without
                // authentication.
                AuthRequest? authRequest = null;

                if (credential is not null)
                {
                    authRequest = new AuthRequest(
                        new Account(credential.UserName),
                        new Password(credential.Password));
                }

                var request = ConnectRequest.ForRealDevice(deviceParam.IPAddress, authRequest);

                // Adapts the parameterless callback to the service's ConnectionId delegate and
                // discards the id; a null callback passes null through.
                var sessionLostAction = onSessionLost is null
                    ? null
                    : new System.Action<ConnectionId>(_ => onSessionLost());

                var status = CommunicationService.Connect(request, out var connectionId, sessionLostAction);
                if (status.IsError())
                {
                    return status;
                }

                // A non-error status can still come with an unusable id; in that case
                // _connectionId is left as it was.
                if (connectionId.IsInvalid())
                {
                    return NegotiationStatus.InternalError;
                }

                _connectionId = connectionId;
                return NegotiationStatus.Allowed;
            }
            catch
            {
                // Any exception, including one from Initialize, becomes InternalError, so callers
                // only see status values.
                return NegotiationStatus.InternalError;
            }
        }

        /// <summary>
        /// Passes the stored id as is; before a successful connect or after Disconnect it is
        /// ConnectionId.Invalid.
        /// </summary>
        public VisionDomain CreateVisionDomain()
        {
            return CommunicationService.CreateVisionDomain(_connectionId);
        }

        public SystemDomain CreateSystemDomain()
        {
            return CommunicationService.CreateSystemDomain(_connectionId);
        }

        public DeviceDomain CreateDeviceDomain()
        {
            return CommunicationService.CreateDeviceDomain(_connectionId);
        }

        /// <summary>
        /// Only a valid id is disconnected and then reset, so a second call does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (_connectionId.IsValid())
            {
                CommunicationService.Disconnect(_connectionId);
                _connectionId = ConnectionId.Invalid;
            }
        }

        /// <summary>
        /// Invalid until ConnectDevice succeeds or FromExistingConnection sets it; Disconnect
        /// resets it.
        /// </summary>
        private ConnectionId _connectionId = ConnectionId.Invalid;
    }
}
