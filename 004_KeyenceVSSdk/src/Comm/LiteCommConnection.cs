/*
 * Supplies a connection whose URI scheme is the interNode form, built from the stored connect
 * request's address, port and process number; everything else comes from ConnectionBase.
 */
using VisionApiDotNet;
using Keyence.VSSdk.Comm.Uri;
using System.Net;
using Keyence.VSSdk.Comm.Connection;

namespace Keyence.VSSdk.Comm
{
    internal class LiteCommConnection : ConnectionBase
    {
        public LiteCommConnection(ICommMarshalObject commMarshalObject)
            : base(commMarshalObject)
        {
        }

        protected override UriScheme UriScheme()
        {
            return Keyence.VSSdk.Comm.Uri.UriScheme.InterNode(_connectRequest.IPAddress, _connectRequest.PortNo, _connectRequest.ProcessNo);
        }
    }
}
