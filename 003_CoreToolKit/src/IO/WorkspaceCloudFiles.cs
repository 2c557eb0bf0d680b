using System;
using System.IO;

namespace CoreToolKit.IO
{
    /// <summary>Règles sur les liens et les fichiers de stockage en ligne (espaces réservés).</summary>
    public static class WorkspaceCloudFiles
    {
        // Offline, RECALL_ON_OPEN (0x40000) et RECALL_ON_DATA_ACCESS (0x400000) ; PINNED (0x80000) et UNPINNED (0x100000).
        private const FileAttributes Unavailable = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;
        private const FileAttributes CloudManaged = (FileAttributes)0x80000 | (FileAttributes)0x100000;

        /// <summary>
        /// Refuse un contenu qui n'est pas présent localement, un fichier en ligne quand il n'est pas
        /// permis, et tout lien (point d'analyse) qui n'est pas un fichier en ligne permis.
        /// </summary>
        public static void ValidatePath(string path, FileAttributes attributes, bool allowAvailableCloudFiles)
        {
            if ((attributes & Unavailable) != 0) throw new IOException("StorageCloudFileUnavailable: " + path);
            bool cloud = (attributes & CloudManaged) != 0;
            if (cloud && !allowAvailableCloudFiles) throw new IOException("StorageCloudFileRefused: " + path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 && !cloud) throw new InvalidDataException("StoragePathLink");
        }
    }

    public static class WorkspaceInventory
    {
        /// <summary>
        /// Ouvre en lecture un fichier sous la racine ; ses attributs sont revérifiés sur le fichier
        /// ouvert et doivent satisfaire le filtre.
        /// </summary>
        public static Stream OpenAvailableFile(string root, string relativePath, Func<FileAttributes, bool> filter, bool allowAvailableCloudFiles)
        {
            string path = StoragePathPolicy.Resolve(root, relativePath, allowAvailableCloudFiles);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            try
            {
                var attributes = File.GetAttributes(path);
                WorkspaceCloudFiles.ValidatePath(path, attributes, allowAvailableCloudFiles);
                if (filter != null && !filter(attributes)) throw new IOException("WorkspaceFileRefused");
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }

    public static class ProtectedArchive
    {
        /// <summary>Supprime le répertoire de travail d'une archive et tout son contenu, s'il existe encore.</summary>
        public static void DeleteOwnedDirectory(string directory)
        {
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
