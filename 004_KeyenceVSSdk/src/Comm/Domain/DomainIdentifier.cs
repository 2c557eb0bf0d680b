/*
 * Names a domain by kind plus index and compares by both. Vision domains carry an index, with
 * DefaultVisionDomain using 0, while the system and device domains use DomainIndex.None. Instances
 * come only from the static members and VisionDomain, since the constructor is private.
 */
using Keyence.VSSdk.Framework;
using System;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class DomainIdentifier : ValueObjectBase<DomainIdentifier>
    {
        public static DomainIdentifier DefaultVisionDomain = VisionDomain(new DomainIndex(0));
        public static DomainIdentifier SystemDomain = new DomainIdentifier(DomainKind.System, DomainIndex.None);
        public static DomainIdentifier DeviceDomain = new DomainIdentifier(DomainKind.Device, DomainIndex.None);

        /// <summary>
        /// ServiceAttribute also uses these kinds to tie each service to a domain.
        /// </summary>
        public enum DomainKind
        {
            Vision,
            System,
            Device
        }

        public static DomainIdentifier VisionDomain(DomainIndex index)
        {
            return new DomainIdentifier(DomainKind.Vision, index);
        }
        public bool IsVisionDomain()
        {
            return Kind == DomainKind.Vision;
        }

        public bool IsSystemDomain()
        {
            return Kind == DomainKind.System;
        }

        public bool IsDeviceDomain()
        {
            return Kind == DomainKind.Device;
        }

        private DomainIdentifier(DomainKind kind, DomainIndex index)
        {
            Kind = kind;
            Index = index;
        }

        /// <summary>
        /// Kind stays private, so callers test it through the IsVisionDomain, IsSystemDomain and
        /// IsDeviceDomain methods.
        /// </summary>
        DomainKind Kind { get; }
        public DomainIndex Index { get; }

        protected override bool EqualsCore(DomainIdentifier other)
        {
            return Kind == other.Kind && Index == other.Index;
        }

        protected override int GetHashCodeCore()
        {
            return CombineHashes(Kind.GetHashCode(), Index.GetHashCode());
        }
    }

}
