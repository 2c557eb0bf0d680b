/*
 * Validates phone numbers and normalizes them to E.164 with the PhoneNumbers library. Input must
 * first pass a 100-character limit and a permissive regex. A region is then required unless the
 * text starts with '+'. Last, the number is parsed, checked for validity and formatted, with any
 * extension added.
 */
using PhoneNumbers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CoreToolKit.Validation
{
    public static class PhoneNumberService
    {
        private static readonly PhoneNumberUtil Utility = PhoneNumberUtil.GetInstance();
        private static readonly Regex Input = new(@"^\+?[0-9\s().\-]+(?:\s*(?:ext\.?|x|;ext=)\s*[0-9]{1,8})?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        public static IReadOnlyList<string> Regions { get; } = Array.AsReadOnly(
            Utility.GetSupportedRegions().OrderBy(code => code, StringComparer.Ordinal).ToArray());

        public static int GetCallingCode(string regionCode)
        {
            // A null region becomes "", and the library returns 0 for a region it does not know.
            return Utility.GetCountryCodeForRegion(regionCode ?? "");
        }

        public static bool TryNormalize(string text, string regionCode, out string normalized, out string resolvedRegion)
        {
            normalized = "";
            resolvedRegion = "";
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank input succeeds with both outputs empty, so an optional field can pass
                // through as valid.
                return true;
            }

            text = text.Trim();
            if (text.Length > 100 || !Input.IsMatch(text))
            {
                return false;
            }

            var inputRegion = (regionCode ?? "").ToUpperInvariant();
            // Without a leading '+', the region must be one of the supported codes after
            // uppercasing, so "fr" is accepted as "FR".
            if (!text.StartsWith("+", StringComparison.Ordinal) && !Regions.Contains(inputRegion))
            {
                return false;
            }

            try
            {
                // An empty region is passed as null, which leaves only '+'-prefixed numbers
                // parseable.
                var number = Utility.Parse(text, inputRegion.Length == 0 ? null : inputRegion);
                if (!Utility.IsValidNumber(number))
                {
                    return false;
                }

                normalized = Utility.Format(number, PhoneNumberFormat.E164);
                if (number.HasExtension)
                {
                    // Extensions are kept after the E.164 digits, giving the form
                    // "+<digits>;ext=<digits>".
                    normalized += ";ext=" + number.Extension;
                }

                resolvedRegion = Utility.GetRegionCodeForNumber(number) ?? "";
                return true;
            }
            catch (NumberParseException)
            {
                return false;
            }
        }
    }
}
