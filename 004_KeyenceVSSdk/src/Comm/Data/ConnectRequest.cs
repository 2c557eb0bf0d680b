/*
 * Immutable, value-compared description of a device connection: address, port, process number,
 * keep-alive and optional credentials. It is turned into the marshal layer's ConnectParam once the
 * pool has assigned a connection id.
 */
using Keyence.VSSdk.Comm.Auth;
using VisionApiDotNet;
using Keyence.VSSdk.Framework;
using System;
using System.Net;

namespace Keyence.VSSdk.Comm.Data
{

    internal class ConnectRequest : ValueObjectBase<ConnectRequest>
    {
        public static readonly TimeSpan DefaultKeepAliveTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Uses the default client port 8502, process 0 and the 5-second keep-alive.
        /// </summary>
        public static ConnectRequest ForRealDevice(IPAddress ipAddress, AuthRequest authRequest = null)
        {
            return new ConnectRequest(ipAddress, PortNo.ClientDefault, 0, DefaultKeepAliveTimeout, authRequest);
        }

        public static ConnectRequest ForRealDevice(IPAddress ipAddress, TimeSpan keepAliveTimout, AuthRequest authRequest = null)
        {
            return new ConnectRequest(ipAddress, PortNo.ClientDefault, 0, keepAliveTimout, authRequest);
        }

        protected ConnectRequest(IPAddress ipAddress, PortNo portNo, int processNo, TimeSpan keepAliveTimeout, AuthRequest authRequest)
        {
            IPAddress = ipAddress;
            PortNo = portNo;
            ProcessNo = processNo;
            KeepAliveTimeout = keepAliveTimeout;
            AuthRequest = authRequest;
        }

        /// <summary>
        /// Builds a new param on each call from the stored values plus the given id. IPAddress must
        /// not be null, since it is formatted here and hashed in GetHashCodeCore.
        /// </summary>
        public ConnectParam ToConnectParam(Connection.Data.ConnectionId connectionId)
        {
            // KeepAliveTimeout is cut to whole seconds, so 2.9 s gives 2 and 0.5 s gives 0, and
            // login authentication is always requested.
            var commParam = new ConnectParam
            {
                IPAddr = IPAddress.ToString(),
                PortNo = PortNo.ToString(),
                MACAddr = "FF:FF:FF:FF:FF:FF",
                ProcessNo = ProcessNo.ToString(),
                KeepAliveTimeout = (int)KeepAliveTimeout.TotalSeconds,
                ConnectionIndex = connectionId.Value,
                LoginAuth = true
            };

            // Without credentials, AuthRequest.Default supplies the account and password.
            var authRequest = AuthRequest ?? AuthRequest.Default;
            commParam.UserId = authRequest.Account.Name;
            commParam.Password = authRequest.Password.Value;
            return commParam;
        }

        public IPAddress IPAddress { get; }
        public PortNo PortNo { get; }
        public int ProcessNo { get; }
        public TimeSpan KeepAliveTimeout { get; }
        public AuthRequest AuthRequest { get; }

        /// <summary>
        /// Two requests are equal only when all five fields match.
        /// </summary>
        protected override bool EqualsCore(ConnectRequest other)
        {
            return Equals(IPAddress, other.IPAddress) &&
                PortNo == other.PortNo &&
                ProcessNo == other.ProcessNo &&
                KeepAliveTimeout == other.KeepAliveTimeout &&
                AuthRequest == other.AuthRequest;
        }

        protected override int GetHashCodeCore()
        {
            // A missing AuthRequest hashes as 0.
            return CombineHashes(
                IPAddress.GetHashCode(),
                PortNo.GetHashCode(),
                ProcessNo.GetHashCode(),
                KeepAliveTimeout.GetHashCode(),
                AuthRequest?.GetHashCode() ?? 0);
        }
    }
}
