/*
 * Stores and checks passwords as PBKDF2-HMAC-SHA256 records of the form
 * "PBKDF2-SHA256$iterations$salt$hash", with the salt and hash in Base64. Create always writes
 * 600000 iterations, a fresh random 16-byte salt and a 32-byte hash. Verify reads the iteration
 * count back from the record, so records with other counts inside its bounds still verify.
 */
using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace CoreToolKit.UsersManagement
{
    /// <summary>PBKDF2 hashing for password storage.</summary>
    public static class PasswordHash
    {
        /// <summary>Creates a versioned PBKDF2 record for the supplied password.</summary>
        public static string Create(string password)
        {
            // An empty password throws here but only returns false in Verify.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Mot de passe vide.", nameof(password));

            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] hash = KeyDerivation.Pbkdf2(
                password: password,
                salt: salt,
                prf: KeyDerivationPrf.HMACSHA256,
                iterationCount: 600000,
                numBytesRequested: 32);
            return "PBKDF2-SHA256$600000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>Checks a password against a versioned PBKDF2 record using bounded parameters.</summary>
        public static bool Verify(string password, string encodedHash)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(encodedHash)) return false;
            string[] parts = encodedHash.Split('$');
            // NumberStyles.None rejects signs, spaces and separators, and the 100000 to 2000000
            // range caps the derivation cost a stored record can request.
            if (parts.Length != 4 || parts[0] != "PBKDF2-SHA256" ||
                !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int iterations) ||
                iterations < 100000 || iterations > 2000000)
                return false;
            try
            {
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                // Fixed lengths reject a salt or hash of any other size, for example a 20-byte
                // hash.
                if (salt.Length != 16 || expected.Length != 32) return false;
                // Deriving exactly expected.Length bytes keeps actual and expected the same
                // length, so the loop below stays in bounds.
                byte[] actual = KeyDerivation.Pbkdf2(
                    password: password,
                    salt: salt,
                    prf: KeyDerivationPrf.HMACSHA256,
                    iterationCount: iterations,
                    numBytesRequested: expected.Length);
                // Constant-time comparison over the full predetermined-length hash.
                int diff = 0;
                for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
                return diff == 0;
            }
            catch (FormatException)
            {
                // Malformed Base64 in either field counts as a mismatch instead of throwing.
                return false;
            }
        }
    }
}
