/*
 * Status codes for a value read from the device: 0 to 3 for lookup results, and spreadsheet-style
 * cell errors from 10 upward.
 */
namespace Keyence.VSSdk.Infrastructure
{
    /// <summary>
    /// Cast from the device's "status" number; 0 is success.
    /// </summary>
    internal enum MnemonicStatus
    {
        Success = 0,
        NotFound = 1,
        NotAcceptable = 2,
        NanValue = 3,
        /// <summary>
        /// The members after this one count up by one, so MemoryErrorValue is 26, and codes 4 to 9
        /// have no name.
        /// </summary>
        NullErrorValue = 10,
        Div0ErrorValue,
        ValueErrorValue,
        RefErrorValue,
        NameErrorValue,
        NumErrorValue,
        NaErrorValue,
        GettingDataErrorValue,
        SpillErrorValue,
        ConnectErrorValue,
        BlockedErrorValue,
        UnknownErrorValue,
        FieldErrorValue,
        CalcErrorValue,
        CodeErrorValue,
        InvalidErrorValue,
        MemoryErrorValue,
    }
}
