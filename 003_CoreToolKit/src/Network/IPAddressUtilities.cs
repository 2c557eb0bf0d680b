using CoreToolKit.Network;

namespace CoreToolKit.Networking.Utilities
{
    /// <summary>
    /// Name under which the OPC UA client checks an address; the check is NetworkTools.IsIP.
    /// </summary>
    public static class IPAddressUtilities
    {
        public static bool IsValidIPv4(string ip) => NetworkTools.IsIP(ip);
    }
}
