using System;

namespace CoreToolKit.Com.NetFtp.Internals
{
    internal static class PathUtils
    {
        /// <summary>
        /// A rooted path stays as it is; a relative one is put under the base with one slash.
        /// "/base" with "a/b.txt" gives "/base/a/b.txt".
        /// </summary>
        public static String CombineRemotePath(String basePath, String path)
        {
            path = (path ?? String.Empty).Replace('\\', '/');
            if (path.StartsWith("/", StringComparison.Ordinal))
                return path;

            return (basePath ?? String.Empty).TrimEnd('/') + "/" + path;
        }
    }
}
