/*
 * Static checks that return a boolean instead of throwing: integer parsing, an e-mail shape test
 * run after the domain is converted to ASCII, and a directory path test that writes the reason for
 * each rejection to the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CoreToolKit.Utilities
{
    public class Check
    {
        /// <summary>
        /// Vérifie si une chaîne peut être analysée en entier (int).
        /// </summary>
        public static bool IsNumeric(string value)
        {
            // Null, "12.5" and values outside the Int32 range, such as "3000000000", all give
            // false.
            return int.TryParse(value, out _);
        }

        /// <summary>
        /// Vérifie si une adresse e-mail est valide.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;

            try
            {
                // Normalise le domaine Unicode avant validation.
                email = Regex.Replace(
                    email,
                    @"(@)(.+)$",
                    match =>
                    {
                        var idn = new System.Globalization.IdnMapping();
                        // Group 2 is everything after the first '@'. IdnMapping turns Unicode
                        // labels into their ASCII "xn--" form and throws ArgumentException for
                        // labels it cannot map, which the catch below turns into false.
                        var ascii = idn.GetAscii(match.Groups[2].Value);

                        return match.Groups[1].Value + ascii;
                    },
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            try
            {
                return Regex.IsMatch(
                    email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                    RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Vérifie si un chemin de répertoire est valide.
        /// </summary>
        public static bool IsValidDirectoryPath(string directoryPath) {
            try {
                if (string.IsNullOrWhiteSpace(directoryPath)) {
                    Console.WriteLine("Le chemin est vide ou null.");
                    return false;
                }

                char[] invalidChars = Path.GetInvalidPathChars();
                if (directoryPath.Any(ch => invalidChars.Contains(ch))) {
                    Console.WriteLine("Le chemin contient des caractères invalides.");
                    return false;
                }

                // Paths longer than 260 characters are rejected on every platform, even where the
                // OS would accept them.
                if (directoryPath.Length > 260) {
                    Console.WriteLine("Le chemin est trop long.");
                    return false;
                }

                // Only the last segment is checked against the file-name character set. A path
                // ending in a separator gives an empty name, so it passes this test.
                var directoryName = Path.GetFileName(directoryPath);
                char[] invalidNameChars = Path.GetInvalidFileNameChars();
                if (directoryName.Any(ch => invalidNameChars.Contains(ch))) {
                    Console.WriteLine("Le nom du répertoire contient des caractères invalides.");
                    return false;
                }

                return true;
            }
            catch (Exception ex) {
                Console.WriteLine($"Erreur lors de la validation du chemin : {ex.Message}");
                return false;
            }
        }
    }
}
