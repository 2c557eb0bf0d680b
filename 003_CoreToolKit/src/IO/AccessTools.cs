using System;
using System.Security.Principal;

namespace CoreToolKit.IO
{
    /// <summary>
    /// Contient des méthodes pour vérifier les autorisations d'accès.
    /// </summary>
    public class AccessTools
    {
        /// <summary>
        /// Vérifie si l'utilisateur actuel a les autorisations d'écriture dans le répertoire spécifié.
        /// </summary>
        /// <param name="directoryPath">Le chemin du répertoire.</param>
        /// <returns>'True' si l'utilisateur a les autorisations d'écriture, sinon 'False'.</returns>
        public static bool CurrentUserHasWriteAccess(string directoryPath)
        {
            // WindowsIdentity is Windows-only; on other platforms the exception propagates through
            // the rethrow below.
            try
            {
                var currentUser = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(currentUser);

                // Vérifie si l'utilisateur est un administrateur
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // Administrators return true without reading the folder's access rules.
                    return true;
                }

                var directory = new System.IO.DirectoryInfo(directoryPath);
                var acl = System.IO.FileSystemAclExtensions.GetAccessControl(directory);
                // Both explicit and inherited rules are read, with identities resolved to account
                // names.
                var rules = acl.GetAccessRules(true, true, typeof(NTAccount));

                foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
                {
                    if ((rule.FileSystemRights & 
                        (System.Security.AccessControl.FileSystemRights.Write | 
                        System.Security.AccessControl.FileSystemRights.CreateFiles | 
                        System.Security.AccessControl.FileSystemRights.CreateDirectories)) != 0 && 
                        rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                    {
                        var usr = (NTAccount)currentUser.User.Translate(typeof(NTAccount));
                        // A rule matches the user's own account name or any group the user belongs
                        // to.
                        if ((rule.IdentityReference.Value ?? "") == (usr.Value ?? "") ||
                            principal.IsInRole(rule.IdentityReference.Value))
                        {
                            return true;
                        }
                    }
                }

                // No Allow rule granting write, create-files or create-directories matched this
                // user.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // L'accès au répertoire ou à ses autorisations est refusé
                return false;
            }
            catch (Exception)
            {
                // Propage les autres exceptions
                throw;
            }
        }

        /// <summary>
        /// Test réel d'écriture — seule méthode fiable sur tous formats (exFAT, FAT32, SMB…).
        /// </summary>
        /// <param name="directoryPath">Chemin du répertoire à tester.</param>
        /// <returns>True si écriture possible, sinon False.</returns>
        public static bool HasWriteAccess(string directoryPath)
        {
            try
            {
                // A random file name avoids clashing with existing files or concurrent checks.
                string testFile = System.IO.Path.Combine(directoryPath, System.IO.Path.GetRandomFileName());
                using (System.IO.File.Create(testFile)) { }
                // If the delete fails, the test file stays behind and the method returns false.
                System.IO.File.Delete(testFile);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any failure counts as no write access, including a missing folder or an invalid
                // path.
                return false;
            }
        }

        /// <summary>
        /// Vérifie si l'utilisateur actuel est administrateur.
        /// </summary>
        /// <returns>'True' si l'utilisateur actuel est administrateur, sinon 'False'.</returns>
        public static bool IsUserAdministrator()
        {
            try
            {
                var currentUser = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(currentUser);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any failure, including an unsupported platform, counts as not administrator.
                return false;
            }
        }

        /// <summary>
        /// Valide si le chemin est accessible pour lire ou écrire
        /// </summary>
        /// <param name="directoryPath">Le chemin du répertoire à vérifier.</param>
        /// <param name="requireWriteAccess">Indique si l'accès en écriture est requis.</param>
        /// <param name="createIfNotExists">Indique si l'application doit créer le répertoire s'il n'existe pas.</param>
        /// <returns>'True' si le répertoire est valide et accessible, sinon 'False'.</returns>
        public static bool ValidateDirectory(string directoryPath, bool requireWriteAccess = false, bool createIfNotExists = false)
        {
            // Vérification si le chemin du répertoire est vide
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                // Null, empty and whitespace-only paths are always rejected.
                return false;
            }

            // Vérification si le chemin contient des caractères invalides
            char[] anyInvalidPath = System.IO.Path.GetInvalidPathChars();
            if (directoryPath.IndexOfAny(anyInvalidPath) >= 0)
            {
                return false;
            }

            try
            {
                // Vérifie si le chemin existe déjà, sinon le créer si createIfNotExists est activé
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    if (createIfNotExists)
                    {
                        // A folder created here remains even if the access check below fails.
                        System.IO.Directory.CreateDirectory(directoryPath);
                    }
                    else
                    {
                        return false;  // Le répertoire n'existe pas et l'on n'a pas souhaité la création d'un nouveau répertoire
                    }
                }

                if (requireWriteAccess)
                {
                    // Uses a real file creation rather than access rules, so it reflects the
                    // actual file system.
                    return HasWriteAccess(directoryPath);  // Vérifie les droits d'écriture pour le répertoire
                }
                else
                {
                    // Vérifier si l'on a les droits de lecture
                    try
                    {
                        // Listing the files proves read access, at the cost of enumerating a large
                        // folder.
                        System.IO.Directory.GetFiles(directoryPath);
                        return true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Any other failure, such as an IO error or a path that is too long, returns false
                // instead of throwing.
                return false;
            }
        }
    }
}
