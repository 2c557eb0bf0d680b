/*
 * Checks storage roots and relative paths and joins them into full paths. ValidateRoot turns an
 * existing absolute directory into a canonical form with no trailing separator, except at a drive
 * or file-system root. RequireSeparateRoots uses it to refuse roots that are equal or nested.
 * Resolve checks the root again on every call, tests the relative path against a portable naming
 * rule, and passes every existing component to the cloud-file check. Each public method also has
 * an overload without the cloud flag that passes false.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace CoreToolKit.IO
{
    public static class StoragePathPolicy
    {
        public static string ValidateRoot(string path)
        {
            return ValidateRoot(path,false);
        }
        public static string ValidateRoot(string path,bool allowAvailableCloudFiles)
        {
            if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path))
                throw new ArgumentException(nameof(path));
            string pathRoot=Path.GetPathRoot(path);
            // On backslash platforms the root must be a drive with a separator, such as C:\, or a
            // UNC share starting with \\; C:foo (root C:) and \foo (root \) are rejected.
            if(Path.DirectorySeparatorChar=='\\' &&(pathRoot.Length<3||
                (!pathRoot.EndsWith("\\",StringComparison.Ordinal)&&
                 !pathRoot.StartsWith("\\\\",StringComparison.Ordinal))))
                throw new ArgumentException(nameof(path));
            string full=Path.GetFullPath(path);
            if(!Directory.Exists(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ?FileSystemIdentity.WindowsPath(full):full))
                throw new DirectoryNotFoundException();
            RejectLinks(full,allowAvailableCloudFiles);
            full=FileSystemIdentity.CanonicalDirectory(full,allowAvailableCloudFiles);
            // Example: C:\data\ becomes C:\data, while C:\ trims to C:, which equals its root text
            // and so comes back as C:\; on Unix, / comes back as /.
            string trimmed=full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            string rootText=Path.GetPathRoot(full).TrimEnd(
                Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            return trimmed==rootText?rootText+Path.DirectorySeparatorChar:trimmed;
        }
        public static void RequireSeparateRoots(string first,string second)
        {
            RequireSeparateRoots(first,second,false);
        }
        public static void RequireSeparateRoots(
            string first,string second,bool allowAvailableCloudFiles)
        {
            first=ValidateRoot(first,allowAvailableCloudFiles);
            second=ValidateRoot(second,allowAvailableCloudFiles);
            var comparison=Path.DirectorySeparatorChar=='\\'
                ?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
            // The prefix tests append a separator, so /data and /data2 count as separate while
            // /data and /data/state do not.
            if(first.Equals(second,comparison)||
               first.StartsWith(WithSeparator(second),comparison)||
               second.StartsWith(WithSeparator(first),comparison))
                throw new InvalidDataException("StorageRootOverlap");
            // Directory identities catch two spellings that reach the same directory, which string
            // comparison misses; each root's chain of ancestors is searched for the other root's
            // identity.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                RequireNoAncestorIdentity(first,
                    FileSystemIdentity.DirectoryId(second,allowAvailableCloudFiles),
                    allowAvailableCloudFiles);
                RequireNoAncestorIdentity(second,
                    FileSystemIdentity.DirectoryId(first,allowAvailableCloudFiles),
                    allowAvailableCloudFiles);
            }
        }
        static string WithSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(),StringComparison.Ordinal)
                ?path:path+Path.DirectorySeparatorChar;
        }
        static void RequireNoAncestorIdentity(string path,string identity,bool allowAvailableCloudFiles)
        {
            // Walks from the path itself up to the drive root, where GetDirectoryName returns null
            // and ends the loop.
            for(var current=path;!string.IsNullOrEmpty(current);
                current=Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)))
            {
                if(Directory.Exists(current)&&
                    FileSystemIdentity.DirectoryId(current,allowAvailableCloudFiles)==identity)
                    throw new InvalidDataException("StorageRootOverlap");
            }
        }
        public static string Resolve(string root,string relativePath)
        {
            return Resolve(root,relativePath,false);
        }
        public static string Resolve(
            string root,string relativePath,bool allowAvailableCloudFiles)
        {
            root=ValidateRoot(root,allowAvailableCloudFiles);
            ValidateRelativePath(relativePath);
            // Only '/' is accepted as a separator in relative paths, since backslashes were
            // rejected above; it is converted to the platform separator here.
            string combined=Path.Combine(root,
                relativePath.Replace('/',Path.DirectorySeparatorChar));
            // Checks the combined path and every ancestor up to the root, not only the last
            // component.
            RejectLinks(combined,allowAvailableCloudFiles);
            return combined;
        }
        public static void ValidateRelativePath(string path)
        {
            // Example: a/./b fails on the '.' part and a//b on the empty part; nul.txt and
            // Com1.log fail because the text before the first dot is a reserved device name; com10
            // passes.
            if(string.IsNullOrWhiteSpace(path)||path.Length>1024||path.IndexOf('\\')>=0)
                throw new InvalidDataException("StoragePathInvalid");
            foreach(string part in path.Split('/'))
            {
                string stem=part.Split('.')[0].ToUpperInvariant();
                if(part.Length==0||part.Length>200||part=="."||part==".."||
                   part.EndsWith(".",StringComparison.Ordinal)||
                   part.EndsWith(" ",StringComparison.Ordinal)||
                   part.Any(c=>char.IsControl(c)||"<>:\"|?*".IndexOf(c)>=0)||
                   stem=="CON"||stem=="PRN"||stem=="AUX"||stem=="NUL"||
                   Enumerable.Range(1,9).Any(n=>stem=="COM"+n||stem=="LPT"+n))
                    throw new InvalidDataException("StoragePathInvalid");
            }
        }
        static void RejectLinks(string path,bool allowAvailableCloudFiles)
        {
            // Each existing component's attributes are passed to WorkspaceCloudFiles.ValidatePath,
            // which decides whether to throw. Components that do not exist yet are skipped, so
            // paths for files still to be created can be resolved.
            for(string current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
            {
                try
                {
                    string inspected=RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ?FileSystemIdentity.WindowsPath(current):current;
                    WorkspaceCloudFiles.ValidatePath(
                        current,File.GetAttributes(inspected),allowAvailableCloudFiles);
                }
                catch(FileNotFoundException){}
                catch(DirectoryNotFoundException){}
            }
        }
    }
}
