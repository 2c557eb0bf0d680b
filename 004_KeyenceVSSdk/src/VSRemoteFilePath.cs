using System;
using System.Diagnostics.CodeAnalysis;
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// A file path on VS Series.
    /// </summary>
    public class VSRemoteFilePath : ValueObjectBase<VSRemoteFilePath>
    {
        /// <summary>
        /// Initializes new instance of the VSRemoteFilePath class with a full path string.
        /// </summary>
        /// <param name="path">The WebAPI full path string. (e.g. "C:/RamDisk/filename.jpg" or "C:\RamDisk\filename.jpg")</param>
        /// <param name="result">The out parameter to receive the created instance.</param>
        /// <returns>true if created successfully, otherwise false.</returns>
        public static bool TryCreate(string path, out VSRemoteFilePath? result)
        {
            // result stays null on every false return.
            result = null;

            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.Length >= 3
                && path[2] == ':'
                && TryParseDriveLetter(path.Substring(0, 2).ToUpperInvariant(), out var impliedDrive2))
            {
                var rel2 = path.Substring(3).TrimStart('/', '\\');
                result = new VSRemoteFilePath(impliedDrive2, rel2);
                return true;
            }

            // Requires a single drive letter followed by ':'. For example, "d:\RamDisk\a.jpg"
            // gives SDCard with "RamDisk\a.jpg".
            if (path.Length < 2 || path[1] != ':')
            {
                return false;
            }

            var driveLetter = path.Substring(0, 1);
            if (!TryParseDriveLetter(driveLetter.ToUpperInvariant(), out var drive))
            {
                return false;
            }

            var impliedDrive = drive;
            // Leading slashes of either kind are dropped, so "C:/x", "C:\x" and "C:x" all give
            // "x". Separators inside the path are kept as written.
            var relativePath = path.Substring(2).TrimStart('/', '\\');
            result = new VSRemoteFilePath(impliedDrive, relativePath);
            return true;
        }

        /// <summary>
        /// Initializes new instance of the VSRemoteFilePath class with a drive letter and a relative path.
        /// </summary>
        /// <param name="drive">The media drive to be combined with a relative path.</param>
        /// <param name="relativePath">The WebAPI relative path string.(e.g. "RamDisk/filename.jpg" or "RamDisk\filename.jpg")</param>
        /// <param name="result">The out parameter to receive the created instance.</param>
        /// <returns>true if created successfully, otherwise false.</returns>
        public static bool TryCreate(VSDrive drive, string relativePath, out VSRemoteFilePath? result)
        {
            // No validation is done. Any drive and relative path, even null or empty, is accepted,
            // and this overload always returns true.
            result = new VSRemoteFilePath(drive, relativePath);

            return true;
        }

        private VSRemoteFilePath(VSDrive drive, string relativePath)
        {
            Drive = drive;
            RelativePath = relativePath;
        }

        /// <summary>
        /// Gets the Drive value that is specified in the constructor.
        /// </summary>
        public VSDrive Drive { get; }

        /// <summary>
        /// Gets the RelativePath value that is specified in the constructor.
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// Combines Drive and RelativePath into a full path string.
        /// </summary>
        /// <returns>The WebAPI full path string. (e.g. "C:/RamDisk/filename.jpg")</returns>
        internal string ToFullPath()
        {
            // Always puts '/' after the drive but keeps the relative path's own separators.
            var driveStr = ToDriveString(Drive);
            return driveStr + ":/" + RelativePath;
        }

        /// <summary>
        /// C, D and G are the only letters. An unknown drive value maps to "C", the same as
        /// InternalStorage.
        /// </summary>
        internal static string ToDriveString(VSDrive drive)
        {
            switch (drive)
            {
                case VSDrive.InternalStorage:
                    return "C";
                case VSDrive.SDCard:
                    return "D";
                case VSDrive.DataStorage:
                    return "G";
                default:
                    return "C";
            }
        }
        /// <inheritdoc/>
        protected override bool EqualsCore(VSRemoteFilePath other)
        {
            // Equality compares full path strings ordinally. "RamDisk/a" and "RamDisk\a", or paths
            // differing in case, are different paths.
            return ToFullPath() == other.ToFullPath();
        }

        /// <inheritdoc/>
        protected override int GetHashCodeCore()
        {
            return ToFullPath().GetHashCode();
        }

        /// <summary>
        /// Input must already be upper case. On failure, drive is set only to satisfy the out
        /// parameter; callers rely on the false return.
        /// </summary>
        private static bool TryParseDriveLetter(string letter, out VSDrive drive)
        {
            switch (letter)
            {
                case "C":
                    drive = VSDrive.InternalStorage;
                    return true;
                case "D":
                    drive = VSDrive.SDCard;
                    return true;
                case "G":
                    drive = VSDrive.DataStorage;
                    return true;
                default:
                    drive = VSDrive.InternalStorage;
                    return false;
            }
        }
    }
}
