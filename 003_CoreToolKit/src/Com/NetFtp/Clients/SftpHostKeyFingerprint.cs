/*
 * Checks that a configured SSH host-key fingerprint is well formed and compares it with the key a
 * server presents. A SHA-256 form, either "SHA256:" plus base64 or 64 hex digits, is compared with
 * the SHA-256 hash of the raw host key bytes. A legacy form, a key name, a length and 16
 * colon-separated hex bytes, is compared as text with the event's own fingerprint.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Renci.SshNet.Common;

namespace CoreToolKit.Com.NetFtp.Clients
{
    internal static class SftpHostKeyFingerprint
    {
        /// <summary>
        /// Key name, a decimal number and 16 colon-separated hex byte pairs, with single spaces
        /// between the three parts.
        /// </summary>
        private static readonly Regex LegacyPattern = new Regex(
            @"^[a-zA-Z0-9@._+\-]+ [0-9]+ (?:[0-9a-fA-F]{2}:){15}[0-9a-fA-F]{2}$",
            RegexOptions.CultureInvariant);

        internal static bool IsValid(string fingerprint)
        {
            return TryReadSha256(fingerprint, out _) ||
                (fingerprint != null && LegacyPattern.IsMatch(fingerprint));
        }

        internal static bool Matches(HostKeyEventArgs hostKey, string expected)
        {
            if (hostKey == null)
            {
                return false;
            }

            if (TryReadSha256(expected, out byte[] expectedHash))
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    return sha256.ComputeHash(hostKey.HostKey).AsSpan()
                        .SequenceEqual(expectedHash);
                }
            }

            // Anything else must be the legacy form; the string is rebuilt from key name, length
            // and fingerprint bytes as lowercase hex pairs and compared ignoring case.
            if (!IsValid(expected))
            {
                return false;
            }

            string actual = hostKey.HostKeyName + " " + hostKey.KeyLength + " " +
                String.Join(":", hostKey.FingerPrint.Select(
                    value => value.ToString("x2")));
            return String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadSha256(string fingerprint, out byte[] hash)
        {
            hash = null;
            if (fingerprint == null)
            {
                return false;
            }

            if (fingerprint.StartsWith("SHA256:", StringComparison.Ordinal))
            {
                string value = fingerprint.Substring(7);
                // 32 bytes encode to 44 base64 characters ending in one "=", so 43 characters is
                // the unpadded form and gets the "=" back; re-encoding and comparing rejects text
                // that decodes but is not the canonical encoding.
                if (value.Length != 43 && value.Length != 44)
                {
                    return false;
                }
                try
                {
                    hash = Convert.FromBase64String(
                        value.Length == 43 ? value + "=" : value);
                    return hash.Length == 32 &&
                        String.Equals(
                            Convert.ToBase64String(hash).TrimEnd('='),
                            value.TrimEnd('='),
                            StringComparison.Ordinal);
                }
                catch (FormatException)
                {
                    return false;
                }
            }

            // Otherwise exactly 64 hex digits are read two at a time into the 32 bytes.
            if (fingerprint.Length != 64 ||
                fingerprint.Any(character => !Uri.IsHexDigit(character)))
            {
                return false;
            }
            hash = new byte[32];
            for (int i = 0; i < hash.Length; i++)
            {
                hash[i] = Convert.ToByte(fingerprint.Substring(i * 2, 2), 16);
            }
            return true;
        }
    }
}
