using System.Net;

using Keyence.VSSdk.Comm.Search.Data;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Information of the detected device.
    /// </summary>
    public class VSDeviceInfo
    {
        /// <summary>
        /// Initializes this class.
        /// </summary>
        internal VSDeviceInfo(FoundDeviceInfo info)
        {
            IPAddress = info.IPAddress;
            // The model name goes through VSDeviceModel, which turns underscores into hyphens.
            ModelName = new VSDeviceModel(info.ModelName);
            UserDefinedName = info.UserDefinedName ?? string.Empty;
            // A missing MAC address or user name becomes an empty string rather than null.
            MacAddress = info.MACAddress?.Value ?? string.Empty;
        }

        /// <summary>
        /// IP Address of the detected device.
        /// </summary>
        public IPAddress IPAddress { get; }

        /// <summary>
        /// Model name of the detected device.
        /// </summary>
        public VSDeviceModel ModelName { get; }

        /// <summary>
        /// User defined name of the detected device.
        /// </summary>
        public string UserDefinedName { get; }

        /// <summary>
        /// MAC Address of the detected device.
        /// </summary>
        public string MacAddress { get; }
    }
}
