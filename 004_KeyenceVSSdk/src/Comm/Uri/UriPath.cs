/*
 * Holds the path segment of a URI, keeping its string unchanged.
 */
namespace Keyence.VSSdk.Comm.Uri
{
    // IC3センサVisionPro API/Lite x64（2024) 632ページ参照
    internal class UriPath : UriElement
    {
        public UriPath(string value)
            : base(value)
        {
        }
    }
}
