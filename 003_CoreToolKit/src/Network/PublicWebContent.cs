using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CoreToolKit.Network
{
    /// <summary>Règles de sécurité pour la récupération de contenu public distant.</summary>
    public static class PublicWebContent
    {
        /// <summary>Valide une adresse HTTPS sur le port standard sans second appel DNS.</summary>
        public static bool IsAllowedUri(Uri uri)
        {
            // Only absolute HTTPS on port 443 passes. Credentials, a fragment, more than 2048
            // characters, an unparseable host, localhost or a .local name are refused.
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
                uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.AbsoluteUri.Length > 2048 ||
                uri.HostNameType == UriHostNameType.Unknown || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                return false;

            // A host name that is not an IP literal passes without any DNS lookup; only literal
            // addresses are checked against public ranges.
            return !IPAddress.TryParse(uri.Host, out IPAddress ip) || IsPublicAddress(ip);
        }

        /// <summary>Détermine si une adresse IP appartient à l’Internet public routable.</summary>
        public static bool IsPublicAddress(IPAddress address)
        {
            if (address == null || IPAddress.IsLoopback(address))
                return false;

            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                    (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
                    (b[0] == 169 && b[1] == 254) ||
                    (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                    (b[0] == 192 && (b[1] == 168 || b[1] == 0 || (b[1] == 88 && b[2] == 99))) ||
                    (b[0] == 198 && (b[1] == 18 || b[1] == 19 || (b[1] == 51 && b[2] == 100))) ||
                    (b[0] == 203 && b[1] == 0 && b[2] == 113))
                    return false;
                return true;
            }

            // Only global unicast 2000::/3 is accepted, and a nonzero ScopeId marks a scoped
            // address.
            if (address.AddressFamily != AddressFamily.InterNetworkV6 || address.ScopeId != 0 || (b[0] & 0xe0) != 0x20)
                return false;
            if (b[0] == 0x20 && b[1] == 0x02) return false; // 6to4 can map private or local IPv4 space.
            // Rejects 2001:0::/32 (Teredo) and the 2001:db8::/32 documentation block.
            if (b[0] == 0x20 && b[1] == 0x01 && ((b[2] == 0 && b[3] == 0) || (b[2] == 0x0d && b[3] == 0xb8))) return false;
            return true;
        }

        /// <summary>Extrait le texte lisible d’une page HTML publique.</summary>
        public static string ExtractText(string html, int maximumCharacters = 100000)
        {
            if (html == null || html.Length > 2_000_000 || maximumCharacters < 1 || maximumCharacters > 200_000)
                throw new ArgumentException("PublicWebContentInvalid");

            TimeSpan timeout = TimeSpan.FromSeconds(2);
            // Comments, scripts, styles and noscript blocks must go with their content before tags
            // are stripped, or their inner text would survive. Each regex throws
            // RegexMatchTimeoutException after two seconds.
            string withoutCode = Regex.Replace(html, @"<!--.*?-->|<(script|style|noscript)\b[^>]*>.*?</\1\s*>",
                " ", RegexOptions.Singleline | RegexOptions.IgnoreCase, timeout);
            // Entities are decoded after tag removal, so an encoded &lt;b&gt; stays as text
            // instead of being removed as a tag.
            string text = Regex.Replace(System.Net.WebUtility.HtmlDecode(
                Regex.Replace(withoutCode, @"<[^>]*>", " ", RegexOptions.Singleline, timeout)), @"\s+", " ", RegexOptions.None, timeout).Trim();
            // The limit applies to the cleaned text and throws rather than truncating.
            if (text.Length > maximumCharacters)
                throw new ArgumentException("PublicWebTextTooLarge");
            return text;
        }
    }
}
