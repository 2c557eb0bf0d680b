/*
 * Search result: Failed when the search throws, otherwise Success, even when no device answered.
 */
namespace Keyence.VSSdk.Comm.Search.Data
{
    internal enum SearchDeviceStatus
    {
        Success,
        Failed,
    }
}
