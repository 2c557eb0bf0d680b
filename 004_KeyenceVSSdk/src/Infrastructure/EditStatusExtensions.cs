/*
 * Translates the communication layer's EditStatus into the SDK's public status enums, and turns a
 * result string into an EditStatus. ToEditStatus is lenient, counting several non-exact outcomes
 * as success, while ToOperationStatus distinguishes only success and another client editing.
 */
using System;

namespace Keyence.VSSdk.Infrastructure
{
    internal static class EditStatusExtensions
    {
        /// <summary>
        /// Success, TransactionReserved, Clipped and EqualValue all become Success, so a caller
        /// cannot tell a clipped or unchanged value from an exact write; NotFound is reported as
        /// ParseError and any unlisted value as Failed.
        /// </summary>
        internal static VSEditStatus ToEditStatus(this EditStatus status)
        {
            switch (status)
            {
                case EditStatus.Success:
                case EditStatus.TransactionReserved:
                case EditStatus.Clipped:
                case EditStatus.EqualValue:
                    return VSEditStatus.Success;
                case EditStatus.NotFound:
                    return VSEditStatus.ParseError;
                case EditStatus.DataPrivilegeError:
                case EditStatus.NotPermit:
                    return VSEditStatus.NotPermit;
                case EditStatus.ResourceMemoryError:
                    return VSEditStatus.ResourceMemoryError;
                case EditStatus.ImageMemoryError:
                    return VSEditStatus.ImageMemoryError;
                case EditStatus.WorkMemoryError:
                    return VSEditStatus.WorkMemoryError;
                case EditStatus.OperationFailed:
                    return VSEditStatus.Failed;
                default:
                    return VSEditStatus.Failed;
            }
        }

        /// <summary>
        /// Coarser than ToEditStatus: DataPrivilegeError becomes OtherClientEditing, and NotPermit,
        /// the memory errors and every other non-success value become Failed.
        /// </summary>
        internal static VSOperationStatus ToOperationStatus(this EditStatus status)
        {
            switch (status)
            {
                case EditStatus.Success:
                    return VSOperationStatus.Success;
                case EditStatus.DataPrivilegeError:
                    return VSOperationStatus.OtherClientEditing;
                default:
                    return VSOperationStatus.Failed;
            }
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive, so "Clipped" gives EditStatus.Clipped while
        /// "clipped", an empty string or null give OperationFailed; a numeric string parses to that
        /// underlying value.
        /// </summary>
        internal static EditStatus Parse(this string result)
        {
            if (result != null && Enum.TryParse(result, out EditStatus resultValue))
            {
                return resultValue;
            }

            return EditStatus.OperationFailed;
        }
    }
}
