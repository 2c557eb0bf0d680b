namespace Keyence.VSSdk.Infrastructure
{
    /// <summary>
    /// Parsed by name from the device's "result" text.
    /// </summary>
    internal enum EditStatus
    {
        Success,
        TransactionReserved,
        Clipped,
        EqualValue,
        NotFound,
        DataPrivilegeError,
        NotPermit,
        ResourceMemoryError,
        ImageMemoryError,
        WorkMemoryError,
        OperationFailed,
    }
}
