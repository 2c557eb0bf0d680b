/*
 * Maps the SDK's request method to the marshal layer's method one to one; any value outside the
 * five listed becomes GET.
 */
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Data
{
    internal static class MethodExtensions
    {
        internal static CommMethod ToCommMethod(this Method method)
        {
            switch (method)
            {
                case Method.GET:
                    return CommMethod.GET;
                case Method.POST:
                    return CommMethod.POST;
                case Method.PUT:
                    return CommMethod.PUT;
                case Method.PATCH:
                    return CommMethod.PATCH;
                case Method.DELETE:
                    return CommMethod.DELETE;
                // An unlisted value, such as a cast integer, is sent as GET instead of failing.
                default:
                    return CommMethod.GET;
            }
        }
    }
}
