/*
 * Builds identity strings for files and directories, and Windows long-form paths. FromHandle reads
 * the volume serial and file index of an open handle. DirectoryId opens a directory itself to get
 * one, and CanonicalDirectory walks a path one component at a time to recover the on-disk casing.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CoreToolKit.IO
{
    /// <summary>
    /// Identité des fichiers et répertoires. Windows fournit un identifiant (volume + index) ;
    /// ailleurs FromHandle rend null et les appelants se rabattent sur le chemin.
    /// WindowsPath et DirectoryId ne sont appelés que sous Windows.
    /// </summary>
    public static class FileSystemIdentity
    {
        private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static string FromHandle(SafeFileHandle handle)
        {
            if (handle == null || handle.IsInvalid || !IsWindows) return null;
            // The identity is the volume serial and the 64-bit index as upper-case hex: volume
            // 0x1A2B3C4D with index high 0 and low 0x10 gives "1A2B3C4D-0000000000000010". A
            // failed query gives null.
            return GetFileInformationByHandle(handle, out var info)
                ? info.VolumeSerialNumber.ToString("X8") + "-" + info.FileIndexHigh.ToString("X8") + info.FileIndexLow.ToString("X8")
                : null;
        }

        /// <summary>Forme longue "\\?\" d'un chemin complet.</summary>
        public static string WindowsPath(string path)
        {
            string full = Path.GetFullPath(path);
            // Paths that already carry the prefix are kept. A UNC path \\server\share becomes
            // \\?\UNC\server\share, and C:\a becomes \\?\C:\a.
            if (full.StartsWith(@"\\?\", StringComparison.Ordinal)) return full;
            return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
        }

        /// <summary>Chemin complet avec la casse réelle de chaque composant (Windows) ; ailleurs le chemin complet.</summary>
        public static string CanonicalDirectory(string path, bool allowAvailableCloudFiles)
        {
            string full = Path.GetFullPath(path);
            if (!IsWindows) return full;
            // The root is kept as GetPathRoot returns it; only the components below it are
            // corrected.
            string current = Path.GetPathRoot(full);
            foreach (string part in full.Substring(current.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each component is looked up in its parent through the long form, so deep paths
                // also work. A component with no match keeps the given spelling.
                string actual = new DirectoryInfo(WindowsPath(current)).EnumerateDirectories(part).Select(d => d.Name).FirstOrDefault() ?? part;
                current = Path.Combine(current, actual);
            }
            return current;
        }

        /// <summary>Identifiant d'un répertoire (Windows seulement).</summary>
        public static string DirectoryId(string path, bool allowAvailableCloudFiles)
        {
            using (var handle = CreateFileW(WindowsPath(path), 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
            {
                // SetLastError on the import lets GetHRForLastWin32Error report why CreateFileW
                // failed. The using closes the handle in every case.
                if (handle.IsInvalid) throw new IOException("DirectoryIdentityUnavailable", Marshal.GetHRForLastWin32Error());
                return FromHandle(handle) ?? throw new IOException("DirectoryIdentityUnavailable");
            }
        }

        /// <summary>
        /// Sequential layout and this field order must match the native BY_HANDLE_FILE_INFORMATION,
        /// or the marshalled values land in the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    }
}
