/*
 * Immutable record of one answering device. DeviceSearcher takes the address from the datagram's
 * sender and the other three values from the answer's JSON, and each of those three is null when
 * its field is absent.
 */
using System.Net;

namespace Keyence.VSSdk.Comm.Search.Data
{
    /// <summary>
    /// One device that answered a search.
    /// </summary>
    internal class FoundDeviceInfo
    {
        public FoundDeviceInfo(IPAddress ipAddress, string modelName, string userDefinedName, MACAddress macAddress)
        {
            IPAddress = ipAddress;
            ModelName = modelName;
            UserDefinedName = userDefinedName;
            MACAddress = macAddress;
        }

        public IPAddress IPAddress { get; }
        public string ModelName { get; }
        public string UserDefinedName { get; }
        public MACAddress MACAddress { get; }
    }
}
