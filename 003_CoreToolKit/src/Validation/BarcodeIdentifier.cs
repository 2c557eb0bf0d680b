/*
 * Checks a string against a named barcode format. Code128 is checked by length and printable
 * ASCII. EAN13 and GTIN14 are checked by length, digits only, and a mod-10 check digit. Any other
 * format name gives false.
 */
using System.Linq;

namespace CoreToolKit.Validation
{
    public static class BarcodeIdentifier
    {
        public static bool IsValid(string value, string format)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (format == "Code128")
            {
                return value.Length <= 128 && value.All(c => c >= 32 && c <= 126);
            }

            if (format != "EAN13" && format != "GTIN14")
            {
                return false;
            }

            var requiredLength = format == "EAN13" ? 13 : 14;
            if (value.Length != requiredLength || value.Any(c => c < '0' || c > '9'))
            {
                return false;
            }

            var sum = 0;
            var multiplier = 3;
            for (var index = value.Length - 2; index >= 0; index--)
            {
                sum += (value[index] - '0') * multiplier;
                multiplier = multiplier == 3 ? 1 : 3;
            }

            // Weights 3 and 1 alternate from the digit left of the check digit. For 4006381333931
            // the sum is 89, so the check digit is (10 - 9) % 10 = 1. The outer % 10 maps a sum
            // ending in 0 to 0.
            var check = (10 - sum % 10) % 10;
            return check == value[value.Length - 1] - '0';
        }
    }
}
