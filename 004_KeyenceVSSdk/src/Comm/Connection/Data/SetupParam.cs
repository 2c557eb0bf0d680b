namespace Keyence.VSSdk.Comm.Connection.Data
{
    /// <summary>
    /// How CommunicationService is set up: which transport, and for release or test.
    /// </summary>
    internal class SetupParam
    {
        internal enum SetupMode
        {
            VisionEngine,
            LiteComm,
        }

        internal enum SetupPurpose
        {
            ForRelease,
            ForTest,
        }

        public SetupParam(SetupMode mode, SetupPurpose purpose)
        {
            Mode = mode;
            Purpose = purpose;
        }

        public SetupMode Mode { get; }
        public SetupPurpose Purpose { get; }
    }
}
