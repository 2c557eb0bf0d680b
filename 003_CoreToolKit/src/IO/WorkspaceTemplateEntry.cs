/*
 * One template node: a relative path, with null Content marking a folder.
 */
namespace CoreToolKit.IO
{
    public sealed class WorkspaceTemplateEntry
    {
        public string RelativePath { get; set; } = "";
        public byte[] Content { get; set; }
    }
}
