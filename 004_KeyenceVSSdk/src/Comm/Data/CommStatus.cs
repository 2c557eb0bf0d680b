namespace Keyence.VSSdk.Comm.Data
{
    /// <summary>
    /// Cast from the int the transport returns for Process and Subscribe: 0 is success.
    /// </summary>
    internal enum CommStatus
    {
        Success = 0,
        Ok = Success,
        Fail,
        InvalidParam,
        NotFound,
        Disconnected,
    }
}
