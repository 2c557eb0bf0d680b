/*
 * Runs one device search, returning its status and passing the found devices out as a list.
 */
using System.Collections.Generic;
using Keyence.VSSdk.Comm.Search.Data;

namespace Keyence.VSSdk.Comm.Search
{
    internal interface IDeviceSearcher
    {
        SearchDeviceStatus Search(DeviceSearchCondition condition, out List<FoundDeviceInfo> foundDevices);
    }
}
