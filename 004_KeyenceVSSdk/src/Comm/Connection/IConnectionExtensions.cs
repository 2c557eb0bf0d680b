/*
 * Lets callers send a request when only the status matters; the response is discarded.
 */
using Keyence.VSSdk.Comm.Data;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    static class IConnectionExtensions
    {
        public static CommStatus Process(this IConnection connection, CommRequestObject request)
        {
            return connection.Process(request, out CommResponseObject response);
        }
    }
}
