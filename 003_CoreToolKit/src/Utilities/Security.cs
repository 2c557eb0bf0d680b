using static CoreToolKit.UsersManagement.ManageUsers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CoreToolKit.Utilities
{
    /// <summary>
    /// Each configuration is a pair of files that must stay together: config.cfg holds the AES key,
    /// the IV and the encrypted password, and dbconfig.cfg holds the public key and the
    /// password-encrypted data. Decrypting needs both files.
    /// </summary>
    public class Security
    {
        /// <summary>
        /// Nom du fichier de config (utilisé comme nom d'entrée ZIP/backup et, en mode fichier, nom sous le chemin de config).
        /// </summary>
        public const string ConfigFileName = "config.cfg";

        /// <summary>
        /// Nom du fichier DB config (idem).
        /// </summary>
        public const string DBConfigFileName = "dbconfig.cfg";


        /// <summary>
        /// Crée et écrit les fichiers de configuration chiffrés dans le chemin spécifié.
        /// </summary>
        /// <remarks>
        /// Effets de bord : écrit deux fichiers ; le dossier est créé s'il n'existe pas.
        /// En cas d'échec d'écriture, une exception est levée.
        /// Conserve les sémantiques originales : fichier de config chiffré par un mot de passe AES, puis par RSA.
        /// </remarks>
        /// <param name="path">Chemin absolu du dossier où les fichiers seront écrits.</param>
        /// <returns>
        /// Tuple contenant dans l'ordre : Password_Clear, DSAConfigData_PrivateKey, AesKey, AesIV
        /// </returns>
        public static (string Password_Clear, string DSAConfigData_PrivateKey, string AesKey, string AesIV) BuildEncryptedConfigFiles(string path)
        {
            Random caractéresAléatoire = new Random();
            // Next(2, 6) excludes its upper bound, so each of the two random arguments falls
            // between 2 and 5.
            string Password_Clear = new PasswordRules(false, 16, caractéresAléatoire.Next(2, 6), caractéresAléatoire.Next(2, 6), new TimeSpan(30, 0, 0, 0)).GenerateRandomPassword();

            (string Key, string IV) = Encryption.GenerateAESKeyAndIV();
            (string Key, string IV) AESData = Encryption.GenerateAESKeyAndIV();

            (string XMLPrivateKey, string XMLPublicKey) = Encryption.GenerateNewDSAKeys();

            // The decrypting side splits this text on '|' and keeps only the first two parts, so
            // neither joined value may itself contain '|'.
            string DSAConfigDataEncrypt = Encryption.EncryptWithPassword(Key + "|" + IV, Password_Clear);
            // The password is protected with the second key/IV pair, which is written to
            // config.cfg. The public half of the same key pair goes to dbconfig.cfg, and
            // DecryptConfigFiles uses it.
            string ClearPassWwrdEncrypt = Encryption.EncryptInAes(Password_Clear, AESData.Key, AESData.IV, XMLPrivateKey);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // path is joined to the file name with no separator, so it must end with one. For
            // example, "cfg" + "config.cfg" gives "cfgconfig.cfg". The three lines must stay in
            // this order because the path-based readers read them by position.
            using (StreamWriter ConfigFile = new StreamWriter(path + ConfigFileName))
            {
                ConfigFile.WriteLine("AesKey=" + AESData.Key);
                ConfigFile.WriteLine("AesIV=" + AESData.IV);
                ConfigFile.WriteLine("EncryptedPassword=" + ClearPassWwrdEncrypt);
            }

            // The public key must be the first line and the encrypted data the second. Both
            // path-based readers depend on this order.
            using (StreamWriter DBConfigFile = new StreamWriter(path + DBConfigFileName))
            {
                DBConfigFile.WriteLine("RSAData_PublicKey=" + XMLPublicKey);
                DBConfigFile.WriteLine("EncryptedData=" + DSAConfigDataEncrypt);
            }

            // The private key is never written to either file. The returned tuple is its only
            // copy.
            return (Password_Clear, XMLPrivateKey, Key, IV);
        }


        /// <summary>
        /// Génère les fichiers de configuration chiffrés en mémoire (sans toucher le disque).
        /// </summary>
        /// <returns>ConfigFileBytes et DBConfigFileBytes.</returns>
        public static (string Password_Clear, string DSAConfigData_PrivateKey, string AesKey, string AesIV,
               byte[] ConfigFileBytes, byte[] DBConfigFileBytes) BuildEncryptedConfigBytes()
        {
            Random rand = new Random();
            string password = new PasswordRules(false, 16, rand.Next(2, 6), rand.Next(2, 6), new TimeSpan(30, 0, 0, 0))
                                              .GenerateRandomPassword();

            (string Key, string IV) = Encryption.GenerateAESKeyAndIV();
            (string Key, string IV) aesData = Encryption.GenerateAESKeyAndIV();
            (string XMLPrivateKey, string XMLPublicKey) = Encryption.GenerateNewDSAKeys();

            string dbEnc = Encryption.EncryptWithPassword(Key + "|" + IV, password);
            string pwdEnc = Encryption.EncryptInAes(password, aesData.Key, aesData.IV, XMLPrivateKey);

            // Contenu config.cfg
            string configContent =
                "AesKey=" + aesData.Key + Environment.NewLine +
                "AesIV=" + aesData.IV + Environment.NewLine +
                "EncryptedPassword=" + pwdEnc + Environment.NewLine;

            // Contenu dbconfig.cfg
            string dbContent =
                "RSAData_PublicKey=" + XMLPublicKey + Environment.NewLine +
                "EncryptedData=" + dbEnc + Environment.NewLine;

            // GetBytes writes no byte-order mark, so the first key parses exactly as written. The
            // text matches the on-disk format, so both DecryptConfigBytes and the path-based
            // readers accept it.
            byte[] configBytes = Encoding.UTF8.GetBytes(configContent);
            byte[] dbBytes = Encoding.UTF8.GetBytes(dbContent);

            return (password, XMLPrivateKey, Key, IV, configBytes, dbBytes);
        }


        /// <summary>
        /// Déchiffre les informations nécessaires à la connexion à la base de données
        /// en utilisant les fichiers de configuration fournis sous forme de tableaux d'octets.
        /// Aucun accès disque.
        /// </summary>
        /// <param name="configBytes">Contenu de config.cfg (UTF8).</param>
        /// <param name="dbConfigBytes">Contenu de dbconfig.cfg (UTF8).</param>
        /// <returns>Password_Clear, DataSource, DB_Name.</returns>
        public static (string Password_Clear, string DataSource, string DB_Name) DecryptConfigBytes(byte[] configBytes, byte[] dbConfigBytes)
        {
            // A null array throws here. An empty array parses to empty maps and then fails the key
            // check below.
            if (configBytes == null) throw new ArgumentNullException(nameof(configBytes));
            if (dbConfigBytes == null) throw new ArgumentNullException(nameof(dbConfigBytes));

            string configTxt = Encoding.UTF8.GetString(configBytes);
            string dbcTxt = Encoding.UTF8.GetString(dbConfigBytes);

            // Unlike the path-based readers, this lookup is by name. Line order and key case don't
            // matter, and unrelated lines are ignored.
            Dictionary<string, string> configMap = ParseKeyValues(configTxt);
            Dictionary<string, string> dbMap = ParseKeyValues(dbcTxt);

            string AesKey = null, AesIV = null, EncPwd = null;
            string RSAPubKey = null, EncData = null;

            configMap.TryGetValue("AesKey", out AesKey);
            configMap.TryGetValue("AesIV", out AesIV);
            configMap.TryGetValue("EncryptedPassword", out EncPwd);

            dbMap.TryGetValue("RSAData_PublicKey", out RSAPubKey);
            dbMap.TryGetValue("EncryptedData", out EncData);

            // A value that is present but blank counts as missing.
            if (string.IsNullOrWhiteSpace(AesKey) ||
                string.IsNullOrWhiteSpace(AesIV) ||
                string.IsNullOrWhiteSpace(EncPwd) ||
                string.IsNullOrWhiteSpace(RSAPubKey) ||
                string.IsNullOrWhiteSpace(EncData))
            {
                throw new InvalidDataException("Les contenus fournis ne contiennent pas toutes les clés attendues.");
            }

            // The arguments follow the parameter order of the five-argument overload, not the
            // order the keys were read in.
            return DecryptConfigFiles(EncPwd, EncData, RSAPubKey, AesKey, AesIV);

            // Lit les lignes "clé=valeur" (clés insensibles à la casse, espaces retirés)
            Dictionary<string, string> ParseKeyValues(string text)
            {
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        int separatorIndex = line.IndexOf('=');
                        // -1 means the line has no '=', and 0 means the name is empty. Both kinds
                        // of line are skipped.
                        if (separatorIndex <= 0) continue;

                        string name = line.Substring(0, separatorIndex).Trim();
                        // Only the first '=' separates name from value, so any later '='
                        // characters stay in the value.
                        string value = line.Substring(separatorIndex + 1).Trim();

                        if (name.Length != 0)
                        {
                            // When a key appears more than once, the last occurrence wins.
                            map[name] = value;
                        }
                    }
                }

                return map;
            }
        }


        /// <summary>
        /// Déchiffre les informations nécessaires à la connexion à la base de données
        /// en utilisant les fichiers de configuration dans le chemin spécifié.
        /// </summary>
        /// <remarks>
        /// Effets de bord : lit deux fichiers. Delegue à la logique commune de déchiffrement.
        /// </remarks>
        /// <param name="path">Chemin du dossier contenant les fichiers de configuration.</param>
        /// <returns>Tuple contenant dans l'ordre : Password_Clear, DataSource, DB_Name</returns>
        public static (string Password_Clear, string DataSource, string DB_Name) DecryptConfigFiles(string path)
        {
            string Key = "";
            string IV = "";
            string EncryptedPassword = "";
            string RSAData_PublicKey = "";
            string EncryptedData = "";

            // Values are read by line position. A missing line throws NullReferenceException, and
            // a line without '=' throws IndexOutOfRangeException. The split limit of 2 keeps any
            // '=' inside a value.
            using (StreamReader ConfigFile = new StreamReader(path + ConfigFileName))
            {
                Key = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                IV = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                EncryptedPassword = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
            }

            using (StreamReader DBConfigFile = new StreamReader(path + DBConfigFileName))
            {
                RSAData_PublicKey = DBConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                EncryptedData = DBConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
            }

            return DecryptConfigFiles(EncryptedPassword, EncryptedData, RSAData_PublicKey, Key, IV);
        }


        /// <summary>
        /// Déchiffre les données fournies pour obtenir le mot de passe et les informations de connexion à la base de données.
        /// </summary>
        /// <remarks>
        /// Logique cryptographique : déchiffre d'abord le mot de passe avec la clé publique, la clé AES et l'IV
        /// via Encryption.Decrypt. Attention : la méthode interne attend
        /// que les paramètres soient passés dans l'ordre appelé ici — **ne pas changer cet ordre**.
        /// Une fois le mot de passe obtenu, il est utilisé en tant que clé symétrique pour décrypter
        /// l'EncryptedData (Encryption.DecryptWithPassword).
        /// Effets de bord : aucun accès disque; fonction pure hors exceptions de déchiffrement.
        /// En cas d'erreur de format ou de données incompatibles, Encryption.Decrypt / DecryptWithPassword
        /// peuvent lever des exceptions propagées par ce point d'entrée.
        /// </remarks>
        /// <param name="EncryptedPassword">Mot de passe chiffré stocké dans config.cfg.</param>
        /// <param name="EncryptedData">Données DB chiffrées stockées dans dbconfig.cfg.</param>
        /// <param name="RSAData_PublicKey">Clé publique stockée dans dbconfig.cfg, passée à Encryption.Decrypt.</param>
        /// <param name="Key">Clé AES stockée dans config.cfg, passée à Encryption.Decrypt.</param>
        /// <param name="IV">IV AES stocké dans config.cfg, passé à Encryption.Decrypt.</param>
        /// <returns>Tuple contenant dans l'ordre : Password_Clear, DataSource, DB_Name</returns>
        public static (string Password_Clear, string DataSource, string DB_Name) DecryptConfigFiles(string EncryptedPassword, string EncryptedData, string RSAData_PublicKey, string Key, string IV)
        {
            string Password_Clear = Encryption.Decrypt(EncryptedPassword, RSAData_PublicKey, Key, IV);

            // If the decrypted text has no '|', reading index 1 throws IndexOutOfRangeException.
            // Anything after a second '|' is dropped.
            string[] echangedata = Encryption.DecryptWithPassword(EncryptedData, Password_Clear).Split('|');
            string DataSource = echangedata[0];
            string DB_Name = echangedata[1];

            return (Password_Clear, DataSource, DB_Name);
        }


        /// <summary>
        /// Retourne les données de configuration lues depuis le fichier de chemin donné (sans déchiffrement).
        /// </summary>
        /// <remarks>
        /// Effets de bord : lit le fichier d'abord. Lit seulement les trois propriétés attendues :
        /// clé AES, IV, PasswordEncrypted.
        /// </remarks>
        /// <param name="path">Chemin du dossier contenant le fichier de configuration.</param>
        /// <returns>Tuple (PasswordEncrypted, Key, IV) où PasswordEncrypted est la valeur chiffrée lisible depuis config.cfg.</returns>
        public static (string PasswordEncrypted, string Key, string IV) GetDataConfigFile(string path)
        {
            string Key = "";
            string IV = "";
            string PasswordEncrypted = "";

            // The same positional rules apply here as in DecryptConfigFiles(path). The first three
            // lines must be key, IV and encrypted password, in that order.
            using (StreamReader ConfigFile = new StreamReader(path + ConfigFileName))
            {
                Key = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                IV = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                PasswordEncrypted = ConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
            }

            return (PasswordEncrypted, Key, IV);
        }


        /// <summary>
        /// Retourne les données de connexion chiffrées depuis le fichier de base de données donné (sans déchiffrement).
        /// </summary>
        /// <remarks>
        /// Effets de bord : lit le fichier d'abord.
        /// </remarks>
        /// <param name="path">Chemin du dossier contenant le fichier dbconfig.</param>
        /// <returns>Tuple (RSAData_PublicKey, EncryptedData)</returns>
        public static (string RSAData_PublicKey, string EncryptedData) GetDataDBFile(string path)
        {
            string RSAData_PublicKey = "";
            string EncryptedData = "";

            // Positional read: the public key must be the first line and the encrypted data the
            // second.
            using (StreamReader DBConfigFile = new StreamReader(path + DBConfigFileName))
            {
                RSAData_PublicKey = DBConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
                EncryptedData = DBConfigFile.ReadLine().Split(new[] { '=' }, 2)[1];
            }

            return (RSAData_PublicKey, EncryptedData);
        }
    }
}
