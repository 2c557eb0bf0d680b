using System;
using System.Collections.Generic;
using Opc.UaFx;
using Opc.UaFx.Client;

namespace CoreToolKit.Com.OpcUa
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        ConnectingFail,
        Disconnecting,
        ConnectionLost
    }

    /// <summary>
    /// Server address. When Url is blank, it is built from Ip and Port as opc.tcp://ip:port/.
    /// </summary>
    public struct ConnectionSettings
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// What SaveSettings writes and LoadSettings reads, as XML.
    /// </summary>
    public sealed class Settings
    {
        public ConnectionSettings Address { get; set; }
        public bool TryReconnect { get; set; } = true;
        public int IntervalConnection { get; set; } = 10000;
    }

    /// <summary>
    /// A browsed node and the children found under it.
    /// </summary>
    public sealed class NodeDetails
    {
        public NodeDetails(string id, OpcNodeInfo info)
        {
            Id = id;
            Info = info;
        }

        public string Id { get; }
        public OpcNodeInfo Info { get; }
        public IList<NodeDetails> Children { get; } = new List<NodeDetails>();
    }

    public sealed class OpcUaClientException : Exception
    {
        public OpcUaClientException(string message) : base(message) { }

        public OpcUaClientException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The SDK licence key the user configured in the OPCUA_LICENSE_KEY environment variable,
    /// trimmed, or null when none is set.
    /// </summary>
    public static class OpcUaLicenseProvider
    {
        public static string GetSanitizedLicenseKey()
        {
            var key = Environment.GetEnvironmentVariable("OPCUA_LICENSE_KEY")?.Trim();
            return string.IsNullOrEmpty(key) ? null : key;
        }
    }
}
