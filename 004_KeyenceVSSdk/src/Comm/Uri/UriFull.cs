/*
 * Builds a complete URI from optional scheme, domain, service and path elements, each left null
 * when the chosen constructor omits it. ToString joins the present elements in that order with
 * single slashes, and equality and hashing cover all four.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Uri
{
    // InterDomain通信を行う際には使用するURI
    internal class UriFull : ValueObjectBase<UriFull>
    {
        public UriFull(UriService uriService, UriPath uriPath)
        {
            UriService = uriService;
            UriPath = uriPath;
        }

        public UriFull(UriDomain uriDomain, UriService uriService, UriPath uriPath)
        {
            UriDomain = uriDomain;
            UriService = uriService;
            UriPath = uriPath;
        }

        public UriFull(UriScheme uriScheme, UriDomain uriDomain, UriService uriService, UriPath uriPath)
        {
            UriScheme = uriScheme;
            UriDomain = uriDomain;
            UriService = uriService;
            UriPath = uriPath;
        }

        public UriScheme UriScheme { get; private set; }
        public UriDomain UriDomain { get; private set;  }
        public UriService UriService { get; }
        public UriPath UriPath { get; }

        public override string ToString()
        {
            // Returns null when all four elements are null.
            string combined = null;
            // OptionはSchemeからの連結を止め、それ以降のdomain/service/pathは値があっても無視する
            bool option = false;

            // Leading null elements are skipped. Once something has been written, a null element
            // sets option and every later element is left out: scheme null, domain "vision/0",
            // service null and path "p" give "vision/0".
            foreach (var element in new UriElement[] { UriScheme, UriDomain, UriService, UriPath })
            {
                if (element != null)
                {
                    if (!option)
                    {
                        if (combined == null)
                        {
                            combined = element.Value;
                        }
                        else
                        {
                            combined = UriElement.Combine(combined, element.Value);
                        }
                    }
                }
                else
                {
                    option |= combined != null;
                }
            }
            return combined;
        }

        /// <summary>
        /// All four elements are compared, including those left null.
        /// </summary>
        protected override bool EqualsCore(UriFull other)
        {
            return UriScheme == other.UriScheme && UriDomain == other.UriDomain &&
                   UriService == other.UriService && UriPath == other.UriPath;
        }

        protected override int GetHashCodeCore()
        {
            // Missing elements hash as 0.
            return CombineHashes(
                UriScheme?.GetHashCode() ?? 0,
                UriDomain?.GetHashCode() ?? 0,
                UriService?.GetHashCode() ?? 0,
                UriPath?.GetHashCode() ?? 0);
        }
    }
}
