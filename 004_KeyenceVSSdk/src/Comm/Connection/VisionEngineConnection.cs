/*
 * A ConnectionBase whose requests and event subscriptions always use the InterDomain URI scheme,
 * whatever scheme the caller's URI carries.
 */
using Keyence.VSSdk.Comm.Uri;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    class VisionEngineConnection : ConnectionBase
    {
        public VisionEngineConnection(ICommMarshalObject commMarshalObject) : base(commMarshalObject)
        {
        }

        protected override UriScheme UriScheme()
        {
            return Comm.Uri.UriScheme.InterDomain;
        }
    }
}
