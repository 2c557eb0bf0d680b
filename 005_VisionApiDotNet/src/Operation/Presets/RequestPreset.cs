using System;

namespace VisionApiDotNet.Operation.Presets
{
    /// <summary>
    /// Holds either a full request definition or a group title, and IsGroup tells which constructor
    /// built it.
    /// </summary>
    public class RequestPreset
    {
        /// <summary>
        /// Left null by the header-only constructor, which is what IsGroup tests.
        /// </summary>
        private readonly RequestUriUtility requestUriUtility;

        public string Header { get; }

        /// <summary>
        /// True only for presets built with the header-only constructor.
        /// </summary>
        public bool IsGroup { get => requestUriUtility == null; }

        public ClientType ClientType { get; }

        public CommMethod Method { get; }

        #region RequestUriUtility

        /// <summary>
        /// These getters read from requestUriUtility, so on a group preset they throw
        /// NullReferenceException; check IsGroup before reading them.
        /// </summary>
        public string Uri { get => requestUriUtility.Uri; }

        public string NodeId { get => requestUriUtility.NodeId; }

        public string Scheme { get => requestUriUtility.Scheme; }

        public string Domain { get => requestUriUtility.Domain; }

        public string Service { get => requestUriUtility.Service; }

        public string Api { get => requestUriUtility.Api; }

        #endregion

        public ContentType ContentType { get; }

        public string Agent { get; }

        public string BodyText { get; }

        /// <summary>
        /// Null unless the caller passes image bytes to the full constructor.
        /// </summary>
        public byte[] BodyBitmapImage { get; }

        /// <summary>
        /// Constructor for command (value)
        /// </summary>
        public RequestPreset(
            string header,
            ClientType clientType,
            CommMethod method,
            string scheme,
            string nodeId,
            string domain,
            string service,
            string api,
            ContentType contentType,
            string agent,
            string bodyText,
            byte[] bodyBitmapImage = null)
        {
            Header = header;
            ClientType = clientType;
            Method = method;

            // The URI parts are kept only inside this helper, which the getters in the
            // RequestUriUtility region read from.
            requestUriUtility = new RequestUriUtility(scheme, nodeId, domain, service, api);

            ContentType = contentType;
            Agent = agent;
            BodyText = bodyText;
            BodyBitmapImage = bodyBitmapImage;
        }

        /// <summary>
        /// Constructor for group (title)
        /// </summary>
        public RequestPreset(string header)
        {
            // Only Header is set, so the other properties keep their defaults: null for references
            // and the zero value for the enums.
            Header = header;
        }
    }
}
