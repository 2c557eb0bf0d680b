// Stand-in for the Opc.UaFx OPC UA SDK (client side) and for the OPC UA server it talks to; neither
// is served here. Only the members CoreToolKit's OpcUaClient calls exist. The "server" is an
// in-memory address space (OpcAddressSpace) hosted under an endpoint URL in this process: OpcClient
// connects to it by URL, browses its node tree, reads and writes its variables, and loses the link
// when the space is stopped. Licenser takes a key but never validates one: the licence stays in
// evaluation.
using System.Collections.Concurrent;
using System.Globalization;
using Opc.UaFx.Client;

namespace Opc.UaFx
{
    /// <summary>OPC UA built-in and abstract data types, numbered as in the OPC UA specification.</summary>
    public enum OpcDataType
    {
        Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7,
        Int64 = 8, UInt64 = 9, Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14,
        ByteString = 15, XmlElement = 16, NodeId = 17, ExpandedNodeId = 18, StatusCode = 19,
        QualifiedName = 20, LocalizedText = 21, ExtensionObject = 22, DataValue = 23, Variant = 24,
        DiagnosticInfo = 25, Number = 26, Integer = 27, UInteger = 28, Enumeration = 29,
        InvalidType = -1
    }

    /// <summary>Node id in its text form "ns=N;t=value" (t is i, s, g or b; ns=0 is left out).</summary>
    public sealed class OpcNodeId : IEquatable<OpcNodeId>
    {
        private readonly string text;

        private OpcNodeId(int namespaceIndex, char type, string value)
        {
            NamespaceIndex = namespaceIndex;
            text = (namespaceIndex > 0 ? "ns=" + namespaceIndex.ToString(CultureInfo.InvariantCulture) + ";" : "") + type + "=" + value;
        }

        public int NamespaceIndex { get; }

        public static OpcNodeId Parse(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var rest = value.Trim();
            var ns = 0;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                var end = rest.IndexOf(';');
                if (end < 0 || !int.TryParse(rest.AsSpan(3, end - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                    throw new FormatException("Invalid node id: " + value);
                rest = rest.Substring(end + 1);
            }

            if (rest.Length < 2 || rest[1] != '=' || "isgb".IndexOf(rest[0]) < 0
                || rest[0] == 'i' && !uint.TryParse(rest.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out _)
                || rest[0] == 'g' && !Guid.TryParse(rest.AsSpan(2), out _))
                throw new FormatException("Invalid node id: " + value);
            return new OpcNodeId(ns, rest[0], rest.Substring(2));
        }

        public static implicit operator OpcNodeId(string value) => Parse(value);

        public override string ToString() => text;
        public bool Equals(OpcNodeId other) => other is not null && other.text == text;
        public override bool Equals(object obj) => Equals(obj as OpcNodeId);
        public override int GetHashCode() => text.GetHashCode(StringComparison.Ordinal);
    }

    public static class OpcObjectTypes
    {
        public static OpcNodeId ObjectsFolder { get; } = OpcNodeId.Parse("i=85");
    }

    /// <summary>Result of an operation: Good, or the name of the Bad code as Description.</summary>
    public sealed class OpcStatus
    {
        public OpcStatus(bool isGood, string description)
        {
            IsGood = isGood;
            Description = description;
        }

        public bool IsGood { get; }
        public string Description { get; }
        internal static OpcStatus Good { get; } = new OpcStatus(true, "Good");
    }

    public sealed class OpcValue
    {
        public OpcValue(object value, OpcStatus status)
        {
            Value = value;
            Status = status;
        }

        public object Value { get; }
        public OpcStatus Status { get; }
    }

    public sealed class OpcReadNode
    {
        public OpcReadNode(OpcNodeId nodeId) => NodeId = nodeId;
        public OpcNodeId NodeId { get; }
    }

    public sealed class OpcWriteNode
    {
        public OpcWriteNode(OpcNodeId nodeId, object value)
        {
            NodeId = nodeId;
            Value = value;
        }

        public OpcNodeId NodeId { get; }
        public object Value { get; }
    }

    /// <summary>Licence state of the SDK. No key is ever accepted: it stays in evaluation.</summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
        public static LicenseInfo LicenseInfo { get; } = new LicenseInfo();
    }

    public sealed class LicenseInfo
    {
        public bool IsEvaluation => true;
        public bool IsExpired => false;
    }

    /// <summary>
    /// The server side: an in-memory node tree under the Objects folder, reachable by the endpoint
    /// URL it is hosted under until it is stopped.
    /// </summary>
    public sealed class OpcAddressSpace
    {
        private static readonly ConcurrentDictionary<string, OpcAddressSpace> Hosted = new ConcurrentDictionary<string, OpcAddressSpace>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        private readonly Dictionary<OpcNodeId, (OpcNodeId Parent, bool IsVariable, object Value)> nodes = new Dictionary<OpcNodeId, (OpcNodeId, bool, object)>();

        private OpcAddressSpace(string url)
        {
            Url = url;
            nodes[OpcObjectTypes.ObjectsFolder] = (null, false, null);
        }

        public string Url { get; }
        public bool IsRunning { get; private set; } = true;

        /// <summary>Hosts a new, empty address space under the URL, replacing any earlier one.</summary>
        public static OpcAddressSpace Host(string url)
        {
            var space = new OpcAddressSpace(Normalize(url));
            Hosted[space.Url] = space;
            return space;
        }

        /// <summary>Hosts this space again, with its nodes, after Stop.</summary>
        public void Start()
        {
            Hosted[Url] = this;
            IsRunning = true;
        }

        /// <summary>Makes the server unreachable; connected clients see the link drop.</summary>
        public void Stop()
        {
            IsRunning = false;
            Hosted.TryRemove(new KeyValuePair<string, OpcAddressSpace>(Url, this));
        }

        public void AddFolder(string nodeId, string parentId = null) => Add(nodeId, parentId, false, null);

        public void AddVariable(string nodeId, object value, string parentId = null) => Add(nodeId, parentId, true, value);

        public object GetValue(string nodeId)
        {
            lock (sync)
                return nodes[OpcNodeId.Parse(nodeId)].Value;
        }

        internal static OpcAddressSpace Find(Uri url) => Hosted.TryGetValue(Normalize(url.ToString()), out var space) ? space : null;

        internal IReadOnlyList<OpcNodeId> ChildrenOf(OpcNodeId nodeId)
        {
            lock (sync)
            {
                if (!nodes.ContainsKey(nodeId))
                    throw new InvalidOperationException("BadNodeIdUnknown");
                return nodes.Where(n => Equals(n.Value.Parent, nodeId)).Select(n => n.Key).ToList();
            }
        }

        internal OpcValue Read(OpcNodeId nodeId)
        {
            lock (sync)
            {
                if (!nodes.TryGetValue(nodeId, out var node))
                    return new OpcValue(null, new OpcStatus(false, "BadNodeIdUnknown"));
                if (!node.IsVariable)
                    return new OpcValue(null, new OpcStatus(false, "BadAttributeIdInvalid"));
                return new OpcValue(node.Value, OpcStatus.Good);
            }
        }

        internal OpcStatus Write(OpcNodeId nodeId, object value)
        {
            lock (sync)
            {
                if (!nodes.TryGetValue(nodeId, out var node))
                    return new OpcStatus(false, "BadNodeIdUnknown");
                if (!node.IsVariable)
                    return new OpcStatus(false, "BadNotWritable");
                // A variable keeps the data type it was created with.
                if (node.Value != null && (value == null || value.GetType() != node.Value.GetType()))
                    return new OpcStatus(false, "BadTypeMismatch");
                nodes[nodeId] = (node.Parent, true, value);
                return OpcStatus.Good;
            }
        }

        private void Add(string nodeId, string parentId, bool isVariable, object value)
        {
            var parent = parentId == null ? OpcObjectTypes.ObjectsFolder : OpcNodeId.Parse(parentId);
            lock (sync)
            {
                if (!nodes.ContainsKey(parent))
                    throw new ArgumentException("Unknown parent node " + parent, nameof(parentId));
                nodes[OpcNodeId.Parse(nodeId)] = (parent, isVariable, value);
            }
        }

        private static string Normalize(string url) => new Uri(url).GetLeftPart(UriPartial.Authority) + "/";
    }
}

namespace Opc.UaFx.Client
{
    public enum OpcClientState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting
    }

    /// <summary>A browsed node; Children() browses one level further on the server.</summary>
    public sealed class OpcNodeInfo
    {
        private readonly OpcClient client;

        internal OpcNodeInfo(OpcClient client, OpcNodeId nodeId)
        {
            this.client = client;
            NodeId = nodeId;
        }

        public OpcNodeId NodeId { get; }

        public IEnumerable<OpcNodeInfo> Children() => client.Session().ChildrenOf(NodeId).Select(id => new OpcNodeInfo(client, id)).ToList();
    }

    public sealed class OpcClient : IDisposable
    {
        private OpcAddressSpace session;
        private bool disposed;

        public OpcClient(string serverAddress) => ServerAddress = new Uri(serverAddress);

        public Uri ServerAddress { get; set; }
        public bool UseBreakDetection { get; set; }

        /// <summary>Connected only while the session's server is still running.</summary>
        public OpcClientState State => session == null ? OpcClientState.Disconnected
            : session.IsRunning ? OpcClientState.Connected
            : OpcClientState.Reconnecting;

        public void Connect()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            session = OpcAddressSpace.Find(ServerAddress)
                ?? throw new InvalidOperationException("BadNotConnected: no server at " + ServerAddress);
        }

        public void Disconnect() => session = null;

        public OpcNodeInfo BrowseNode(OpcNodeId nodeId)
        {
            Session().ChildrenOf(nodeId);
            return new OpcNodeInfo(this, nodeId);
        }

        public OpcValue ReadNode(OpcNodeId nodeId) => Session().Read(nodeId);

        public IEnumerable<OpcValue> ReadNodes(OpcReadNode[] nodes)
        {
            var space = Session();
            return nodes.Select(node => space.Read(node.NodeId)).ToList();
        }

        public OpcStatus WriteNode(OpcNodeId nodeId, object value) => Session().Write(nodeId, value);

        public IReadOnlyList<OpcStatus> WriteNodes(OpcWriteNode[] nodes)
        {
            var space = Session();
            return nodes.Select(node => space.Write(node.NodeId, node.Value)).ToList();
        }

        public void Dispose()
        {
            session = null;
            disposed = true;
        }

        internal OpcAddressSpace Session()
        {
            var space = session;
            if (space == null || !space.IsRunning)
                throw new InvalidOperationException("BadNotConnected");
            return space;
        }
    }
}
