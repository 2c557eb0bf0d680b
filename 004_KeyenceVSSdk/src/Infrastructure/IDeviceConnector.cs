/*
 * Creates the vision, system and device domain objects for a device, and ends the connection.
 */
using Keyence.VSSdk.Comm.Domain;

namespace Keyence.VSSdk.Infrastructure
{
    internal interface IDeviceConnector
    {
        VisionDomain CreateVisionDomain();
        SystemDomain CreateSystemDomain();
        DeviceDomain CreateDeviceDomain();
        void Disconnect();
    }
}
