using System.Net;

using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Parameter object for device identification information.
    /// </summary>
    public class VSDeviceParam : ValueObjectBase<VSDeviceParam>
    {
        /// <summary>
        /// Initializes this class.
        /// </summary>
        public VSDeviceParam(IPAddress ipAddress)
        {
            IPAddress = ipAddress;
        }

        /// <summary>
        /// IP Address of the device.
        /// </summary>
        public IPAddress IPAddress { get; }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSDeviceParam other)
        {
            // IPAddress.Equals also compares the address family, so an IPv4 address and its
            // IPv4-mapped IPv6 form are not equal.
            return IPAddress.Equals(other.IPAddress);
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Hashes the address that EqualsCore compares.
            return IPAddress.GetHashCode();
        }
    }
}
