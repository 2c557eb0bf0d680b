/*
 * Identifies a service by kind plus index and carries the ServiceAttribute that describes the
 * kind. The seven kinds are private enum members whose attributes hold the URI name, domain kind
 * and node kind. The constructor reads the attribute by reflection from the member's name, and
 * Parse goes the other way, from a URI name to an identifier. Equality and hash use only kind and
 * index, since the attribute follows from the kind.
 */
using Keyence.VSSdk.Framework;
using System;
using System.Reflection;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class ServiceIdentifier : ValueObjectBase<ServiceIdentifier>
    {
        private enum ServiceKind
        {
            [Service(DomainIdentifier.DomainKind.Vision, NodeType.Kind.Any, "VisionApiService")]
            VisionApi,
            [Service(DomainIdentifier.DomainKind.System, NodeType.Kind.Any, "SystemApiService")]
            SystemApi,
            [Service(DomainIdentifier.DomainKind.Device, NodeType.Kind.Any, "DeviceApiService")]
            DeviceApi,
            [Service(DomainIdentifier.DomainKind.Vision, NodeType.Kind.Client, "VisionClientService")]
            VisionClient,
            [Service(DomainIdentifier.DomainKind.Vision, NodeType.Kind.Server, "SystemServerService")]
            SystemServer,
            [Service(DomainIdentifier.DomainKind.Vision, NodeType.Kind.Server, "VisionServerService")]
            VisionServer,
            [Service(DomainIdentifier.DomainKind.Vision, NodeType.Kind.Server, "inspection")]
            Inspection,
        }

        public static readonly ServiceIdentifier VisionApi = new ServiceIdentifier(ServiceKind.VisionApi);
        public static readonly ServiceIdentifier SystemApi = new ServiceIdentifier(ServiceKind.SystemApi);
        public static readonly ServiceIdentifier DeviceApi = new ServiceIdentifier(ServiceKind.DeviceApi);
        public static readonly ServiceIdentifier VisionClient = new ServiceIdentifier(ServiceKind.VisionClient);
        public static readonly ServiceIdentifier SystemServer = new ServiceIdentifier(ServiceKind.SystemServer);
        public static readonly ServiceIdentifier VisionServer = new ServiceIdentifier(ServiceKind.VisionServer);
        public static readonly ServiceIdentifier Inspection = new ServiceIdentifier(ServiceKind.Inspection);

        private ServiceIdentifier(ServiceKind kind, ServiceIndex index)
        {
            Kind = kind;
            Index = index;
            // Enum ToString gives the member name, such as "Inspection", and GetField finds that
            // member so its attribute can be read.
            FieldInfo fieldInfo = Kind.GetType().GetField(Kind.ToString());
            Attribute = fieldInfo.GetCustomAttribute<ServiceAttribute>();
        }

        /// <summary>
        /// Kinds without an index get ServiceIndex.None.
        /// </summary>
        private ServiceIdentifier(ServiceKind kind) : this(kind, ServiceIndex.None) { }

        public static ServiceIdentifier Parse(string name, string index = null)
        {
            try
            {
                // Names are matched exactly and case-sensitively, so "inspection" gives Inspection
                // with no index while "Inspection" gives null.
                foreach (FieldInfo fieldInfo in typeof(ServiceKind).GetFields())
                {
                    ServiceAttribute attribute = fieldInfo.GetCustomAttribute<ServiceAttribute>();
                    if (attribute != null && attribute.Uri == name)
                    {
                        ServiceKind kind = (ServiceKind)fieldInfo.GetValue(null);
                        // For a kind that needs an index, the index text must parse as an int;
                        // null or non-numeric text throws, and the catch turns that into null.
                        if (attribute.NeedsIndex)
                        {
                            int idx = int.Parse(index);
                            return new ServiceIdentifier(kind, new ServiceIndex(idx));
                        }
                        else
                        {
                            return new ServiceIdentifier(kind);
                        }
                    }
                }
                // An unknown name returns null, as does any exception.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Kind stays private, so outside code reads a kind's details through Attribute.
        /// </summary>
        private ServiceKind Kind { get; }
        public ServiceIndex Index { get; }
        public ServiceAttribute Attribute { get; }

        protected override bool EqualsCore(ServiceIdentifier other)
        {
            return Kind == other.Kind && Index == other.Index;
        }

        protected override int GetHashCodeCore()
        {
            return CombineHashes(Kind.GetHashCode(), Index.GetHashCode());
        }
    }
}
