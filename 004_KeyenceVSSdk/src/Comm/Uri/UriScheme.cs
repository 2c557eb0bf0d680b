/*
 * Builds the scheme segment of a URI: either the fixed interDomain scheme or an interNode scheme
 * for a device address.
 */
using System.Net;

namespace Keyence.VSSdk.Comm.Uri
{
    // IC3センサVisionPro API/Lite x64（2024) 631ページ参照
    internal class UriScheme : UriElement
    {
        public static readonly UriScheme InterDomain = new UriScheme("interDomain://");

        public static UriScheme InterNode(IPAddress address, Data.PortNo portNo, int processNo = 0)
        {
            // IC3センサ 取扱説明書 通則編(1260ページ)によると、ローカルホストの場合は接続プロセス番号（})を付けるとのこと
            if (IPAddress.IsLoopback(address))
            {
                return new UriScheme($"interNode://{address}_{processNo}/");
            }
            else
            {
                // A non-loopback address puts portNo.Value after the underscore instead.
                return new UriScheme($"interNode://{address}_{portNo.Value}/");
            }
        }

        protected UriScheme(string value)
            : base(value)
        {
        }
    }
}
