/*
 * One inventory result; Length and Sha256 keep their defaults for folders.
 */
namespace CoreToolKit.IO
{
    public sealed class WorkspaceTreeEntry
    {
        public string RelativePath { get; set; } = "";
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
