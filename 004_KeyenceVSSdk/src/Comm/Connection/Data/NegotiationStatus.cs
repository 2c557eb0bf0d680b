/*
 * Connect outcome codes, with helpers that split them into success and error.
 */
namespace Keyence.VSSdk.Comm.Connection.Data
{
    /// <summary>
    /// Outcome of a connect, cast from ConnectResult.Result: the transport returns 0 for Allowed.
    /// </summary>
    internal enum NegotiationStatus
    {
        Allowed = 0,
        /// <summary>
        /// The members after Allowed take 1, 2 and so on in order, so reordering them changes how
        /// transport codes map.
        /// </summary>
        SessionAlreadyExist,
        AuthMismatch,
        VersionMismatch,
        UnsupportedRomVersion,
        UnknownRomVersion,
        ConnectionLimitOver,
        ClientConnectionLimitOver,
        InternalError,
    }

    internal static class NegotiationStatusExtensions
    {
        public static bool IsSuccess(this NegotiationStatus status)
        {
            return status == NegotiationStatus.Allowed;
        }

        public static bool IsError(this NegotiationStatus status)
        {
            // Every value except Allowed counts as an error, including an int cast from outside
            // the named members.
            return !status.IsSuccess();
        }
    }
}
