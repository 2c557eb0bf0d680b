namespace Keyence.VSSdk.Comm.Data
{
    /// <summary>
    /// Cast from the response header's ResponseStatus, so the values are HTTP codes.
    /// </summary>
    internal enum CommResponseCode
    {
        Ok = 200,
        BadRequest = 400,
        Forbidden = 403,
        NotFound = 404,
        NotAcceptable = 406,
        ServiceUnavailable = 503,
    }
}
