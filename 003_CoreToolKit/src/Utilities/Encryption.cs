using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace CoreToolKit.Utilities
{
    /// <summary>
    /// These helpers produce several unrelated formats. Each Decrypt or DecryptString overload
    /// reads only the format of its matching encrypt method.
    /// </summary>
    public class Encryption
    {
        #region Public Methods 

        /// <summary>
        /// Chiffre une chaîne en utilisant un mot de passe avec AES.
        /// </summary>
        /// <param name="input">La chaîne à chiffrer.</param>
        /// <param name="password">Le mot de passe utilisé pour le chiffrement.</param>
        /// <returns>La chaîne chiffrée encodée en Base64 avec l'IV.</returns>
        public static string EncryptWithPassword(string input, string password)
        {
            // Null and empty input both throw ArgumentNullException here, before the try, so they
            // are not wrapped in InvalidOperationException.
            if (string.IsNullOrEmpty(input))
                throw new ArgumentNullException(nameof(input), "La chaîne à chiffrer ne peut pas être null ou vide.");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password), "Le mot de passe ne peut pas être null ou vide.");

            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    // Génère une clé à partir du mot de passe
                    byte[] key = GenerateKeyFromPassword(password, aesAlg.KeySize / 8);
                    // The key length follows the Aes default KeySize of 256 bits (32 bytes), which
                    // equals the SHA-256 digest length. The resize in GenerateKeyFromPassword
                    // therefore leaves the key unchanged.
                    aesAlg.Key = key;
                    // A fresh IV is used on every call, so the same input and password give
                    // different output. The IV must be stored with the ciphertext for decryption.
                    aesAlg.GenerateIV(); // IV aléatoire pour chaque chiffrement

                    // Chiffrement
                    byte[] encrypted = EncryptStringToBytes(input, aesAlg.Key, aesAlg.IV);

                    // Combine IV et données chiffrées
                    byte[] combined = new byte[aesAlg.IV.Length + encrypted.Length];
                    // Layout is IV first, then ciphertext, and DecryptWithPassword reads it back
                    // in that order. For example, 5 ASCII characters pad to one 16-byte block;
                    // with the 16-byte IV that is 32 bytes, or 44 Base64 characters.
                    Buffer.BlockCopy(aesAlg.IV, 0, combined, 0, aesAlg.IV.Length);
                    Buffer.BlockCopy(encrypted, 0, combined, aesAlg.IV.Length, encrypted.Length);

                    // Retourne les données chiffrées + IV encodées en Base64
                    return Convert.ToBase64String(combined);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including invalid key material, is rethrown as
                // InvalidOperationException with the original exception as InnerException.
                throw new InvalidOperationException("Une erreur s'est produite lors du chiffrement.", ex);
            }
        }

        /// <summary>
        /// Déchiffre une chaîne chiffrée en utilisant un mot de passe.
        /// </summary>
        /// <param name="encryptedData">La chaîne chiffrée encodée en Base64 avec l'IV.</param>
        /// <param name="password">Le mot de passe utilisé pour le déchiffrement.</param>
        /// <returns>La chaîne en clair.</returns>
        public static string DecryptWithPassword(string encryptedData, string password)
        {
            if (string.IsNullOrEmpty(encryptedData))
                throw new ArgumentNullException(nameof(encryptedData), "La chaîne chiffrée ne peut pas être null ou vide.");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password), "Le mot de passe ne peut pas être null ou vide.");

            try
            {
                // Invalid Base64 throws FormatException, which the catch below wraps.
                byte[] combined = Convert.FromBase64String(encryptedData);

                using (Aes aesAlg = Aes.Create())
                {
                    // Génère une clé à partir du mot de passe
                    byte[] key = GenerateKeyFromPassword(password, aesAlg.KeySize / 8);
                    aesAlg.Key = key;

                    byte[] iv = new byte[aesAlg.BlockSize / 8];
                    // Input shorter than one block (16 bytes) makes this length negative, and the
                    // allocation throws. The catch below wraps that exception.
                    byte[] encrypted = new byte[combined.Length - iv.Length];

                    // Récupère l'IV et les données chiffrées
                    Buffer.BlockCopy(combined, 0, iv, 0, iv.Length);
                    Buffer.BlockCopy(combined, iv.Length, encrypted, 0, encrypted.Length);

                    // A wrong password usually shows up as a padding error from the decryptor, and
                    // the catch below wraps it.
                    aesAlg.IV = iv; // Restaure l'IV

                    // Déchiffrement
                    return DecryptStringFromBytes(encrypted, aesAlg.Key, aesAlg.IV);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Une erreur s'est produite lors du déchiffrement.", ex);
            }
        }

        /// <summary>
        /// Génère une clé à partir d'un mot de passe en utilisant SHA256.
        /// </summary>
        private static byte[] GenerateKeyFromPassword(string password, int keySize)
        {
#pragma warning disable SYSLIB0021
            using (var sha256 = SHA256.Create())
#pragma warning restore SYSLIB0021
            {
                // The password is hashed once as UTF-8, which gives a 32-byte digest.
                byte[] key = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
                // Array.Resize truncates when keySize is below 32 and pads with zero bytes when it
                // is above.
                Array.Resize(ref key, keySize); // Assure que la taille de la clé correspond à celle attendue par AES
                return key;
            }
        }


        /// <summary>
        /// Chiffre une chaîne en utilisant les paramètres par défaut d'AES (clé et IV aléatoires).
        /// </summary>
        /// <param name="password">La chaîne à chiffrer.</param>
        /// <returns>Une chaîne contenant la clé, l'IV et les données chiffrées.</returns>
        public static string CryptString(string password)
        {
            // The output has the form "ciphertext|key|IV", each part in Base64. Base64 never
            // contains '|', so DecryptString(string) can split on it. The key and IV are random
            // for each call.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password), "Le mot de passe ne peut pas être null ou vide.");

            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    // Encrypt the data
                    byte[] encrypted = EncryptStringToBytes(password, aesAlg.Key, aesAlg.IV);

                    // Convert the key, IV, and encrypted data to Base64 for storage/transmission
                    StringBuilder sb = new StringBuilder();
                    // This order must match the parts[0], parts[1] and parts[2] indexes read in
                    // DecryptString(string).
                    sb.Append(Convert.ToBase64String(encrypted)).Append("|");
                    sb.Append(Convert.ToBase64String(aesAlg.Key)).Append("|");
                    sb.Append(Convert.ToBase64String(aesAlg.IV));

                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Une erreur s'est produite lors du chiffrement.", ex);
            }
        }

        /// <summary>
        /// Chiffre une chaîne en utilisant une clé et un IV spécifiés.
        /// </summary>
        /// <param name="password">La chaîne à chiffrer.</param>
        /// <param name="Key">La clé AES (en Base64).</param>
        /// <param name="IV">Le vecteur d'initialisation (IV) AES (en Base64).</param>
        /// <returns>Les données chiffrées sous forme de Base64.</returns>
        public static string CryptString(string password, string Key, string IV)
        {
            // Key and IV are not checked here. A null or invalid Base64 value, or a key that is
            // not 16, 24 or 32 bytes, or an IV that is not 16 bytes, fails inside the try and is
            // wrapped.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password), "Le mot de passe ne peut pas être null ou vide.");

            try
            {
                // Encrypt the data
                return Convert.ToBase64String(EncryptStringToBytes(password, Convert.FromBase64String(Key), Convert.FromBase64String(IV)));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Une erreur s'est produite lors du chiffrement.", ex);
            }
        }

        /// <summary>
        /// Déchiffre une chaîne chiffrée en utilisant une clé et un IV spécifiés.
        /// </summary>
        /// <param name="encryptedData">Les données chiffrées sous forme de Base64.</param>
        /// <param name="Key">La clé AES (en Base64).</param>
        /// <param name="IV">Le vecteur d'initialisation AES (en Base64).</param>
        /// <returns>La chaîne déchiffrée.</returns>
        public static string DecryptString(string encryptedData, string Key, string IV)
        {
            // Key and IV are not null-checked. Their decoding errors and length errors are wrapped
            // by the catch below.
            if (string.IsNullOrEmpty(encryptedData))
                throw new ArgumentNullException(nameof(encryptedData), "Les données chiffrées ne peuvent pas être null ou vides.");

            try
            {
                // Convert Base64 strings back to byte arrays
                byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
                byte[] key = Convert.FromBase64String(Key);
                byte[] iv = Convert.FromBase64String(IV);

                // Decrypt the data
                return DecryptStringFromBytes(encryptedBytes, key, iv);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Une erreur s'est produite lors du déchiffrement.", ex);
            }
        }

        /// <summary>
        /// Déchiffre une chaîne encodée en Base64 contenant la clé, l'IV et les données chiffrées.
        /// </summary>
        /// <param name="encryptedData">La chaîne encodée en Base64.</param>
        /// <returns>La chaîne déchiffrée.</returns>
        public static string DecryptString(string encryptedData)
        {
            if (string.IsNullOrEmpty(encryptedData))
                throw new ArgumentNullException(nameof(encryptedData), "Les données chiffrées ne peuvent pas être null ou vides.");

            try
            {
                // Split the combined Base64 string
                string[] parts = encryptedData.Split('|');
                // The input must have exactly three parts, so any extra '|' is rejected.
                if (parts.Length != 3)
                {
                    // This exception is thrown inside the try, so callers receive it as the
                    // InnerException of an InvalidOperationException.
                    throw new FormatException("Le format des données chiffrées est invalide.");
                }

                // Convert Base64 strings back to byte arrays
                byte[] encryptedBytes = Convert.FromBase64String(parts[0]);
                byte[] key = Convert.FromBase64String(parts[1]);
                byte[] iv = Convert.FromBase64String(parts[2]);

                // Decrypt the data
                return DecryptStringFromBytes(encryptedBytes, key, iv);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Une erreur s'est produite lors du déchiffrement.", ex);
            }
        }


        /// <summary>
        /// Génère une clé AES aléatoire.
        /// </summary>
        /// <param name="size">La taille en octets de la clé AES (ex. 16 pour AES-128, 32 pour AES-256).</param>
        /// <returns>Une clé AES aléatoire sous forme de chaîne.</returns>
        public static string GenerateRandomKey(int size)
        {
            // The size is in bytes and the result is uppercase hex, two characters per byte. For
            // example, 16 gives 32 characters. This is not the Base64 format the other key
            // parameters here expect.
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size), "La taille doit être supérieure à zéro.");

            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] randomData = new byte[size];
                rng.GetBytes(randomData);
                StringBuilder sb = new StringBuilder();
                foreach (var b in randomData)
                {
                    sb.Append(b.ToString("X2")); // Convert to hexadecimal
                }
                return sb.ToString();
            }
        }
        #endregion


        #region Private Methods 

        /// <summary>
        /// Chiffre une chaîne en utilisant AES.
        /// </summary>
        /// <param name="plainText">La chaîne à chiffrer.</param>
        /// <param name="key">La clé AES.</param>
        /// <param name="iv">Le vecteur d'initialisation AES.</param>
        /// <returns>Les données chiffrées sous forme de tableau d'octets.</returns>
        public static byte[] EncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
            // The key and IV are used as given. Invalid lengths throw from the Key and IV setters.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                        // Closing the writer closes the CryptoStream, which writes the final
                        // padded block. ToArray must come after this call or the last block would
                        // be missing. MemoryStream.ToArray still works on a closed stream.
                        swEncrypt.Close();
                        return msEncrypt.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Déchiffre une chaîne en utilisant AES.
        /// </summary>
        /// <param name="cipherText">Les données chiffrées.</param>
        /// <param name="key">La clé AES.</param>
        /// <param name="iv">Le vecteur d'initialisation AES.</param>
        /// <returns>La chaîne déchiffrée.</returns>
        public static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // The StreamReader decodes as UTF-8, matching the StreamWriter default used
                    // when encrypting.
                    return srDecrypt.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Génère une clé AES et un vecteur d'initialisation (IV) aléatoires.
        /// </summary>
        /// <returns>La clé AES et l'IV générés sous forme de chaînes (en Base64).</returns>
        public static (string key, string iv) GenerateAESKeyAndIV()
        {
            using (Aes aesAlg = Aes.Create())
            {
                // KeySize must be set before GenerateKey so that the key is 16 bytes. Both the key
                // and the 16-byte IV come out as 24 Base64 characters.
                aesAlg.KeySize = 128; // Set AES-128 for a balance between security and performance

                aesAlg.GenerateKey(); // Génération d'une clé AES aléatoire
                aesAlg.GenerateIV();  // Génération d'un vecteur d'initialisation (IV) aléatoire

                string key = Convert.ToBase64String(aesAlg.Key);
                string iv = Convert.ToBase64String(aesAlg.IV);
                return (key, iv);
            }
        }

        /// <summary>
        /// Génère une nouvelle paire de clés DSA.
        /// </summary>
        /// <returns>La clé privée XML et la clé publique XML.</returns>
        public static (string privateXMLKey, string publicXMLKey) GenerateNewDSAKeys()
        {
#pragma warning disable SYSLIB0025
            // Stockage de la paire de clés dans deux chaînes XML pour l'utilisation future
            using (DSACryptoServiceProvider dsaKey = new DSACryptoServiceProvider(1024))
            {
                // Stockage des clés dans un format XML sous forme de chaîne de caractères.
                string privateXmlKey = dsaKey.ToXmlString(true); // Inclut la clé privée
                // The public XML string is the one Decrypt(value, publicXMLKey, key, IV) expects.
                // The private one is the one EncryptInAes expects.
                string publicXmlKey = dsaKey.ToXmlString(false); // Clé publique uniquement
#pragma warning restore SYSLIB0025
                return (privateXmlKey, publicXmlKey);
            }
        }

        /// <summary>
        /// Déchiffre la valeur chiffrée en utilisant AES avec une paire de clés DSA.
        /// </summary>
        /// <param name="value">La valeur chiffrée sous forme de chaîne de caractères.</param>
        /// <param name="publicXMLKey">La clé publique XML.</param>
        /// <param name="key">La clé AES sous forme de chaîne de caractères.</param>
        /// <param name="IV">Le vecteur d'initialisation (IV) AES sous forme de chaîne de caractères.</param>
        /// <returns>La chaîne de caractères déchiffrée, ou une chaîne vide en cas d'erreur de déchiffrement.</returns>
        public static string Decrypt(string value, string publicXMLKey, string key, string IV)
        {
            try
            {
                // Extraction de la taille des données encryptées : au moins deux chiffres ("D2"), suivis
                // d'une chaîne base 64 dont la longueur est un multiple de 4
                int digits = 2 + (value.Length - 2) % 4;
                // The input is a decimal length prefix followed by Base64, and Base64 length is a
                // multiple of 4. The prefix length is therefore 2 plus the remainder. For example,
                // 32 + 40 bytes encode to 96 characters, "32" makes 98, and (98-2)%4 = 0 gives 2
                // digits. 112 + 40 bytes encode to 204 characters, "112" makes 207, and 205%4 = 1
                // gives 3 digits.
                int size = int.Parse(value.Substring(0, digits));

                // Retrait de la taille des données encryptées
                value = value.Substring(digits);

                // Conversion base 64
                byte[] array = Convert.FromBase64String(value);

                // Copie des données encryptées
                var encryptedDataStream = new MemoryStream();
                // If the prefix exceeds the decoded length, Write throws, and the catch returns
                // "".
                encryptedDataStream.Write(array, 0, size);
                byte[] encryptedData = encryptedDataStream.ToArray();

                // Fermeture du MemoryStream de copie pour les données encryptées
                encryptedDataStream.Dispose();

                // Copie de la signature de digest
                var digitalSignatureStream = new MemoryStream();
                // The last 40 bytes are the DSA signature produced by EncryptInAes.
                digitalSignatureStream.Write(array, size, 40);
                byte[] digitalSignature = digitalSignatureStream.ToArray();

                // Fermeture du MemoryStream de copie pour la signature digest
                digitalSignatureStream.Dispose();

                // Déchiffrement AES128 CBC, clé et IV en Base64
                string result = DecryptInAes(encryptedData, key, IV);

                // Decryption runs before the signature check. The plaintext is returned only if
                // the signature over the ciphertext verifies. Every failure returns "", just as a
                // valid empty plaintext would.
                if (result == null)
                {
                    return "";
                }

                // Calcul du digest des données encryptées
                byte[] digest = SHA1.Create().ComputeHash(encryptedData);

                // Lecture de la clé publique du partenaire
                var csp = new DSACryptoServiceProvider(512);
                // The 512 passed to the constructor is replaced by the size of the imported key.
                csp.FromXmlString(publicXMLKey);

                var dsaDeformatter = new DSASignatureDeformatter(csp);
                // This must stay SHA1 to match the digest that EncryptInAes signs.
                dsaDeformatter.SetHashAlgorithm("SHA1");

                // Vérifie la signature de la clé publique du partenaire
                if (dsaDeformatter.VerifySignature(digest, digitalSignature))
                {
                    return result;
                }

                return "";
            }
            catch (Exception uee)
            {
                Console.WriteLine(uee.Message);
                Console.WriteLine(uee.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Déchiffre les données chiffrées en utilisant AES.
        /// </summary>
        /// <param name="pEncryptedData">Les données chiffrées sous forme de tableau d'octets.</param>
        /// <param name="key">La clé AES sous forme de chaîne de caractères.</param>
        /// <param name="IV">Le vecteur d'initialisation AES sous forme de chaîne de caractères.</param>
        /// <returns>Les données déchiffrées sous forme de chaîne de caractères, ou null en cas d'erreur.</returns>
        internal static string DecryptInAes(byte[] pEncryptedData, string key, string IV)
        {
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    // Assigning Key below resets KeySize to the length of the key itself, so any
                    // valid AES key length is accepted.
                    aesAlg.KeySize = 128;
                    aesAlg.Key = Convert.FromBase64String(key);
                    aesAlg.IV = Convert.FromBase64String(IV);

                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using (var msDecrypt = new MemoryStream())
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                        using (var writer = new BinaryWriter(csDecrypt))
                        {
                            // Closing the writer makes the write-mode CryptoStream process the
                            // final block and strip PKCS7 padding. A padding error throws here and
                            // the method returns null.
                            writer.Write(pEncryptedData, 0, pEncryptedData.Length);
                            writer.Close();
                        }

                        // Retourne le tableau de data décryptée sous forme de chaîne de caractères
                        return Encoding.UTF8.GetString(msDecrypt.ToArray());
                    }
                }
            }
            catch (Exception uee)
            {
                Console.WriteLine(uee.Message);
                Console.WriteLine(uee.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Chiffre la valeur en utilisant AES avec une paire de clés DSA.
        /// </summary>
        /// <param name="value">La valeur à chiffrer sous forme de chaîne de caractères.</param>
        /// <param name="key">La clé AES sous forme de chaîne de caractères.</param>
        /// <param name="IV">Le vecteur d'initialisation (IV) AES sous forme de chaîne de caractères.</param>
        /// <param name="privateXMLKey">La clé privée XML.</param>
        /// <returns>La chaîne de caractères chiffrée, ou une chaîne vide en cas d'erreur de chiffrement.</returns>
        public static string EncryptInAes(string value, string key, string IV, string privateXMLKey)
        {
            try
            {
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.KeySize = 128;
                    aesAlg.Key = Convert.FromBase64String(key);
                    aesAlg.IV = Convert.FromBase64String(IV);
                    // This padding mode must match the decryptor in DecryptInAes, which uses the
                    // default of PKCS7.
                    aesAlg.Padding = PaddingMode.PKCS7;

                    ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                    byte[] unencryptedData = Encoding.UTF8.GetBytes(value);
                    byte[] encryptedData;

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(unencryptedData, 0, unencryptedData.Length);
                            // FlushFinalBlock writes the padded last block, so ToArray must be
                            // called after it. The ciphertext length is always a multiple of 16.
                            cs.FlushFinalBlock();
                            encryptedData = ms.ToArray();
                        }
                    }

                    // Lecture de la clé privée de signature
                    using (var csp = new DSACryptoServiceProvider(512))
                    {
                        csp.FromXmlString(privateXMLKey);

                        // Calcul du digest des données encryptées
                        byte[] digest = SHA1.Create().ComputeHash(encryptedData);

                        // Signature du digest
                        byte[] signature = csp.CreateSignature(digest);

                        // The buffer holds the ciphertext followed by the 40-byte signature, which
                        // is the layout Decrypt splits using the length prefix. "D2" only sets a
                        // minimum width, so a length of 112 becomes "112".
                        byte[] digitalSignature = new byte[encryptedData.Length + signature.Length];
                        Buffer.BlockCopy(encryptedData, 0, digitalSignature, 0, encryptedData.Length);
                        Buffer.BlockCopy(signature, 0, digitalSignature, encryptedData.Length, signature.Length);

                        // Retourne la longueur des données encryptées en décimal sur au moins deux caractères ("10") + la chaîne en base 64 des données encryptées suivies de la signature
                        return encryptedData.Length.ToString("D2") + Convert.ToBase64String(digitalSignature);
                    }
                }
            }
            catch (Exception uee)
            {
                Console.WriteLine(uee.Message);
                Console.WriteLine(uee.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Chiffre une chaîne de caractères à l'aide de DPAPI.
        /// </summary>
        /// <param name="plainText">La chaîne de caractères à chiffrer.</param>
        /// <param name="dataProtectionScope">Indiquez si la chaîne doit être chiffrée au niveau de l'utilisateur ou de la machine.
        /// Seuls les membres dont la valeur est définie sur CurrentUser et LocalMachine sont valides à utiliser pour cette méthode.</param>
        /// <returns>Le tableau d'octets chiffré.</returns>
        public static byte[] Encrypt(string plainText, DataProtectionScope dataProtectionScope)
        {
            // No entropy is passed, so Decrypt must use the same scope and also pass null entropy.
            // ProtectedData is available only on Windows.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, dataProtectionScope);
        }

        /// <summary>
        /// Déchiffre une chaîne chiffrée à l'aide de DPAPI.
        /// </summary>
        /// <param name="cipherText">La chaîne chiffrée à déchiffrer.</param>
        /// <param name="dataProtectionScope">Indiquez si la chaîne doit être chiffrée au niveau de l'utilisateur ou de la machine.
        /// Seuls les membres dont la valeur est définie sur CurrentUser et LocalMachine sont valides à utiliser pour cette méthode.</param>
        /// <returns>La chaîne déchiffrée.</returns>
        public static string Decrypt(byte[] cipherText, DataProtectionScope dataProtectionScope)
        {
            // Unprotect throws CryptographicException for data protected under another user,
            // another machine or another scope. The exception is not caught here.
            byte[] decryptedCipherText = ProtectedData.Unprotect(cipherText, null, dataProtectionScope);
            return Encoding.UTF8.GetString(decryptedCipherText);
        }
        #endregion
    }
}
