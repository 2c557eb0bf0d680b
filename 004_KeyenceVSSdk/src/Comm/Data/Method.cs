/*
 * Request verbs for building requests, named after the matching HTTP methods.
 */
namespace Keyence.VSSdk.Comm.Data
{
    internal enum Method
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE,
    }
}
