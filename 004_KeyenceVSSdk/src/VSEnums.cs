namespace Keyence.VSSdk
{
    /// <summary>
    /// Result of a connect.
    /// </summary>
    public enum VSConnectStatus
    {
        Success,
        AlreadyConnected,
        AuthenticationFailed,
        UnsupportedClientVersion,
        UnsupportedServerVersion,
        ServerConnectionLimitReached,
        ClientConnectionLimitReached,
        ConnectionFailed,
    }

    /// <summary>
    /// Result of a setting made before the first connection.
    /// </summary>
    public enum VSSetupStatus
    {
        Success,
        InvalidParameter,
        AlreadyInitialized,
    }

    /// <summary>
    /// Operation mode of the device. SetUp is the same value as Setup.
    /// </summary>
    public enum VSOperationMode
    {
        Run,
        Setup,
        SetUp = Setup,
    }

    /// <summary>
    /// Result of an operation-mode change. Ok is the same value as Success.
    /// </summary>
    public enum VSOperationStatus
    {
        Success,
        Ok = Success,
        OtherClientEditing,
        Failed,
    }

    /// <summary>
    /// Who holds the edit privilege: nobody, this client, or another client.
    /// </summary>
    public enum VSEditPrivilege
    {
        Free,
        Owned,
        Busy,
    }

    /// <summary>
    /// Result of reading a value. The Cell values tell why a worksheet cell has no number.
    /// </summary>
    public enum VSGetStatus
    {
        Success,
        Failed,
        NotPermit,
        TypeError,
        ParseError,
        NotExecuted,
        NanValue,
        CellNullError,
        CellDiv0Error,
        CellValueError,
        CellRefError,
        CellNameError,
        CellNumError,
        CellNaError,
        CellGettingDataError,
        CellSpillError,
        CellConnectError,
        CellBlockedError,
        CellUnknownError,
        CellFieldError,
        CellCalcError,
        CellCodeError,
        CellInvalidError,
        CellMemoryError,
    }

    /// <summary>
    /// Result of writing a value.
    /// </summary>
    public enum VSEditStatus
    {
        Success,
        Failed,
        NotPermit,
        ParseError,
        ResourceMemoryError,
        ImageMemoryError,
        WorkMemoryError,
        ServerIsUnreachable,
    }

    /// <summary>
    /// Result of a file access.
    /// </summary>
    public enum VSFileStatus
    {
        Success,
        Error,
        NotFound,
    }

    /// <summary>
    /// Drive of the device.
    /// </summary>
    public enum VSDrive
    {
        InternalStorage,
        SDCard,
        DataStorage,
    }

    public enum VSFileType
    {
        File,
        Directory,
    }

    /// <summary>
    /// What a file list returns. The member name is sent to the device as the search option.
    /// </summary>
    public enum VSSearchTarget
    {
        All,
        File,
        Directory,
    }

    /// <summary>
    /// Trigger to issue: all, or one of ID1 to ID8.
    /// </summary>
    public enum VSTriggerId
    {
        All,
        Id1,
        Id2,
        Id3,
        Id4,
        Id5,
        Id6,
        Id7,
        Id8,
    }

    public enum VSTriggerStatus
    {
        Accepted,
        Rejected,
    }

    /// <summary>
    /// Result of a retest (simulation) operation.
    /// </summary>
    public enum VSSimulationStatus
    {
        Success,
        InvalidParameter,
        NotAvailable,
        Failed,
    }

    /// <summary>
    /// Resolution of an image read from a result.
    /// </summary>
    public enum VSImageResolution
    {
        Full,
        Half,
        Quarter,
        Eighth,
        Sixteenth,
    }

    public enum VSMnemonicType
    {
        Integer,
        Double,
        LongLong,
        String,
        Enum,
        Boolean,
        Image,
        Other,
    }

    public enum VSMnemonicPermission
    {
        ReadWrite,
        ReadOnly,
        None,
    }

    public enum VSMnemonicReferenceable
    {
        True,
        False,
    }
}
