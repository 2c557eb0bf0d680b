/*
 * Represents the domain segment of a URI and converts between DomainIdentifier and text such as
 * "vision/0", "system" or "device". Vision domains carry their index after a slash, while system
 * and device are fixed shared instances.
 */
namespace Keyence.VSSdk.Comm.Uri
{
    // IC3センサVisionPro API/Lite x64（2024) 640ページ参照
    internal class UriDomain : UriElement
    {
        public static UriDomain From(Comm.Domain.DomainIdentifier domainId)
        {
            // Returns null for an identifier that is none of the three kinds.
            if (domainId.IsVisionDomain())
            {
                return Vision(domainId.Index);
            }
            if (domainId.IsSystemDomain())
            {
                return System;
            }
            if (domainId.IsDeviceDomain())
            {
                return Device;
            }
            return null;
        }

        public Comm.Domain.DomainIdentifier ToDomainIdentifier()
        {
            try
            {
                // For "vision/3" the parts are "vision" and "3", which gives vision domain index
                // 3. A vision value without a numeric index throws inside the try and yields null,
                // and so does any unknown first segment.
                var parts = Value.Split('/');
                switch (parts[0])
                {
                    case VisionDomainString:
                        return Domain.DomainIdentifier.VisionDomain(new Comm.Domain.DomainIndex(int.Parse(parts[1])));
                    case SystemDomainString:
                        return Domain.DomainIdentifier.SystemDomain;
                    case DeviceDomainString:
                        return Domain.DomainIdentifier.DeviceDomain;
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Index 0, so the value is "vision/0".
        /// </summary>
        public static readonly UriDomain DefaultVision = Vision(new Comm.Domain.DomainIndex(0));
        public static readonly UriDomain System = new UriDomain(SystemDomainString);
        public static readonly UriDomain Device = new UriDomain(DeviceDomainString);

        private const string VisionDomainString = "vision";
        private const string SystemDomainString = "system";
        private const string DeviceDomainString = "device";

        public static UriDomain Vision(Comm.Domain.DomainIndex index)
        {
            return new UriDomain($"{VisionDomainString}/{index.Value}");
        }

        private UriDomain(string value)
            : base(value)
        {
        }
    }
}
