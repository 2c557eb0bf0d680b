/*
 * Maps the status of a mnemonic value read onto the SDK's VSGetStatus. Besides success, lookup and
 * acceptance outcomes, most members are cell error values that each map to a like-named Cell
 * status.
 */
namespace Keyence.VSSdk.Infrastructure
{
    internal static class MnemonicStatusExtensions
    {
        /// <summary>
        /// Pure switch with no side effects; a status without its own case is reported as Failed.
        /// </summary>
        internal static VSGetStatus ToGetStatus(this MnemonicStatus status)
        {
            switch (status)
            {
                case MnemonicStatus.Success:
                    return VSGetStatus.Success;
                // A mnemonic that cannot be found is reported to callers as a parse error, and one
                // the device does not accept as not executed.
                case MnemonicStatus.NotFound:
                    return VSGetStatus.ParseError;
                case MnemonicStatus.NotAcceptable:
                    return VSGetStatus.NotExecuted;
                // NaN is kept apart from the cell error codes so callers can tell a NaN result
                // from a failed evaluation.
                case MnemonicStatus.NanValue:
                    return VSGetStatus.NanValue;
                // From here each cell error value becomes the Cell-prefixed status of the same
                // name, e.g. Div0ErrorValue becomes CellDiv0Error.
                case MnemonicStatus.NullErrorValue:
                    return VSGetStatus.CellNullError;
                case MnemonicStatus.Div0ErrorValue:
                    return VSGetStatus.CellDiv0Error;
                case MnemonicStatus.ValueErrorValue:
                    return VSGetStatus.CellValueError;
                case MnemonicStatus.RefErrorValue:
                    return VSGetStatus.CellRefError;
                case MnemonicStatus.NameErrorValue:
                    return VSGetStatus.CellNameError;
                case MnemonicStatus.NumErrorValue:
                    return VSGetStatus.CellNumError;
                case MnemonicStatus.NaErrorValue:
                    return VSGetStatus.CellNaError;
                case MnemonicStatus.GettingDataErrorValue:
                    return VSGetStatus.CellGettingDataError;
                case MnemonicStatus.SpillErrorValue:
                    return VSGetStatus.CellSpillError;
                case MnemonicStatus.ConnectErrorValue:
                    return VSGetStatus.CellConnectError;
                case MnemonicStatus.BlockedErrorValue:
                    return VSGetStatus.CellBlockedError;
                case MnemonicStatus.UnknownErrorValue:
                    return VSGetStatus.CellUnknownError;
                case MnemonicStatus.FieldErrorValue:
                    return VSGetStatus.CellFieldError;
                case MnemonicStatus.CalcErrorValue:
                    return VSGetStatus.CellCalcError;
                case MnemonicStatus.CodeErrorValue:
                    return VSGetStatus.CellCodeError;
                case MnemonicStatus.InvalidErrorValue:
                    return VSGetStatus.CellInvalidError;
                case MnemonicStatus.MemoryErrorValue:
                    return VSGetStatus.CellMemoryError;
                // A MnemonicStatus member without a case here becomes Failed, so reporting it
                // distinctly needs its own case.
                default:
                    return VSGetStatus.Failed;
            }
        }
    }
}
