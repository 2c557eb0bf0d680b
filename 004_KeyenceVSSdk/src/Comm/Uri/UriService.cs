/*
 * Represents the service segment of a URI; it is created from a ServiceIdentifier's attribute URI
 * and can be parsed back into an identifier.
 */
using System;

namespace Keyence.VSSdk.Comm.Uri
{
    // IC3センサVisionPro API/Lite x64（2024) 632ページ参照
    internal class UriService : UriElement
    {
        public static UriService From(Domain.ServiceIdentifier serviceId)
        {
            var attribute = serviceId.Attribute;
            // Null when the identifier carries no attribute.
            if (attribute != null)
            {
                return new UriService(attribute.Uri);
            }
            return null;
        }

        public Domain.ServiceIdentifier ToServiceIdentifier()
        {
            // A single segment is parsed on its own and two segments as a pair, while three or
            // more give null.
            var parts = Value.Split('/');
            if (parts.Length == 1)
            {
                return Domain.ServiceIdentifier.Parse(parts[0]);
            }
            else if (parts.Length == 2)
            {
                return Domain.ServiceIdentifier.Parse(parts[0], parts[1]);
            }
            else
            {
                return null;
            }
        }

        private UriService(string value)
            : base(value)
        {
        }
    }
}
