/*
 * Packs a folder tree into a ZIP archive and extracts one back, with or without a password, using
 * SharpZipLib streams. The zip methods list every file under the folder recursively and store each
 * under its path relative to that folder, so empty subfolders are not stored. The unzip methods
 * pass each entry name through GetEntryOutputPath, which resolves it under the output folder and
 * throws if it would land elsewhere, before any directory or file is created.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace CoreToolKit.IO
{
    public static class Zip
    {
        public static void ZipFolderWithPassword(
            string folderPath,
            string zipFilePath,
            string password)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException("Le dossier spécifié n'existe pas.");
            }

            using FileStream fsOut = File.Create(zipFilePath);
            using ZipOutputStream zipStream = new ZipOutputStream(fsOut);

            // The password is set before the first PutNextEntry so that every entry is written
            // with it. Level 9 is the strongest Deflate setting.
            zipStream.Password = password;
            zipStream.SetLevel(9);

            string[] filesToZip = Directory.GetFiles(
                folderPath,
                "*",
                SearchOption.AllDirectories
            );

            // Trailing separators are trimmed so that the Substring below skips exactly the root
            // plus one separator: root C:\data\ becomes C:\data, and file C:\data\sub\a.txt yields
            // entry sub\a.txt.
            string rootPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            foreach (var filePath in filesToZip)
            {
                string relativePath = filePath.Substring(rootPath.Length + 1);

                ZipEntry entry = new ZipEntry(relativePath)
                {
                    DateTime = File.GetLastWriteTime(filePath),
                    CompressionMethod = CompressionMethod.Deflated
                };

                // Each entry must be opened, filled and closed before the next one starts. The
                // using declarations dispose the zip stream before the file stream, which lets the
                // archive finish.
                zipStream.PutNextEntry(entry);

                using (FileStream fsIn = File.OpenRead(filePath))
                {
                    fsIn.CopyTo(zipStream);
                }

                zipStream.CloseEntry();
            }
        }

        public static void UnzipFolderWithPassword(
            string zipFilePath,
            string outputFolderPath,
            string password)
        {
            if (!File.Exists(zipFilePath))
            {
                throw new FileNotFoundException("Le fichier ZIP spécifié n'existe pas.");
            }

            // Files already present under the same names are overwritten by File.Create below.
            Directory.CreateDirectory(outputFolderPath);

            using FileStream fsIn = File.OpenRead(zipFilePath);
            using ZipInputStream zipStream = new ZipInputStream(fsIn);

            zipStream.Password = password;

            ZipEntry entry;

            while ((entry = zipStream.GetNextEntry()) != null)
            {
                string entryPath = entry.Name;
                string filePath = GetEntryOutputPath(outputFolderPath, entryPath);

                // Parent folders are created for every entry because archives need not list their
                // directories. A directory entry such as sub/ resolves to a path whose parent is
                // that directory itself, so it is created here and no file is written for it.
                string? directoryPath = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                if (!entry.IsDirectory)
                {
                    using FileStream fsOut = File.Create(filePath);
                    // CopyTo reads only the current entry's data; GetNextEntry then moves on to
                    // the following entry.
                    zipStream.CopyTo(fsOut);
                }
            }
        }

        /// <summary>
        /// Same steps as ZipFolderWithPassword, but with no password set on the stream.
        /// </summary>
        public static void ZipFolder(string folderPath, string zipFilePath)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException("Le dossier spécifié n'existe pas.");
            }

            using FileStream fsOut = File.Create(zipFilePath);
            using ZipOutputStream zipStream = new ZipOutputStream(fsOut);

            zipStream.SetLevel(9);

            string[] filesToZip = Directory.GetFiles(
                folderPath,
                "*",
                SearchOption.AllDirectories
            );

            string rootPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            foreach (var filePath in filesToZip)
            {
                string relativePath = filePath.Substring(rootPath.Length + 1);

                ZipEntry entry = new ZipEntry(relativePath)
                {
                    DateTime = File.GetLastWriteTime(filePath),
                    CompressionMethod = CompressionMethod.Deflated
                };

                zipStream.PutNextEntry(entry);

                using (FileStream fsIn = File.OpenRead(filePath))
                {
                    fsIn.CopyTo(zipStream);
                }

                zipStream.CloseEntry();
            }
        }

        /// <summary>
        /// Same steps as UnzipFolderWithPassword, but with no password.
        /// </summary>
        public static void UnzipFolder(string zipFilePath, string outputFolderPath)
        {
            if (!File.Exists(zipFilePath))
            {
                throw new FileNotFoundException("Le fichier ZIP spécifié n'existe pas.");
            }

            Directory.CreateDirectory(outputFolderPath);

            using FileStream fsIn = File.OpenRead(zipFilePath);
            using ZipInputStream zipStream = new ZipInputStream(fsIn);

            ZipEntry entry;

            while ((entry = zipStream.GetNextEntry()) != null)
            {
                string entryPath = entry.Name;
                string filePath = GetEntryOutputPath(outputFolderPath, entryPath);

                string? directoryPath = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                if (!entry.IsDirectory)
                {
                    using FileStream fsOut = File.Create(filePath);
                    zipStream.CopyTo(fsOut);
                }
            }
        }

        private static string GetEntryOutputPath(string outputFolderPath, string entryPath)
        {
            string root = Path.GetFullPath(outputFolderPath);
            // The trailing separator makes the prefix test match whole folder names; without it,
            // root /out would accept /out2/x.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses .. segments, and Path.Combine returns a rooted entry name
            // unchanged. Both ../x and absolute names therefore end up outside root and fail the
            // check below. Paths are compared case-insensitively where the separator is a
            // backslash and exactly elsewhere.
            string fullPath = Path.GetFullPath(Path.Combine(root, entryPath));
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!fullPath.StartsWith(root, comparison))
            {
                throw new IOException("L'entrée ZIP se trouve en dehors du dossier de destination : " + entryPath);
            }

            return fullPath;
        }
    }
}
