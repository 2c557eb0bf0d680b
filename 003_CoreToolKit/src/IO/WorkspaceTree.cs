/*
 * Checks a flat list of template entries and writes it under a root folder, and reads a folder
 * back as a sorted list of paths with sizes and SHA-256 hashes. Writing first checks every entry
 * against disk without changing anything. It then creates folders and missing files in order of
 * depth, so a conflict found anywhere stops the run before any write. Files already present with
 * the same length and hash are left untouched, so the same template can be written again.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks;

namespace CoreToolKit.IO
{
    public static class WorkspaceTree
    {
        /// <summary>
        /// Rejects duplicate paths, content totals over maximumBytes, and any entry listed as a
        /// file that another path sits under. Ancestors that are not listed are allowed and treated
        /// as implied folders.
        /// </summary>
        public static void ValidateTemplate(IReadOnlyList<WorkspaceTemplateEntry> entries, long maximumBytes = 16L * 1024 * 1024)
        {
            if (entries == null || maximumBytes < 0) throw new ArgumentException("entries");
            var seen = new Dictionary<string, WorkspaceTemplateEntry>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in entries)
            {
                if (entry == null) throw new InvalidDataException("WorkspaceTemplateInvalid");
                StoragePathPolicy.ValidateRelativePath(entry.RelativePath);
                if (seen.ContainsKey(entry.RelativePath)) throw new InvalidDataException("WorkspacePathCollision");
                seen.Add(entry.RelativePath, entry);
                // checked turns a sum past long.MaxValue into an OverflowException instead of
                // wrapping below the limit.
                total = checked(total + (entry.Content == null ? 0 : entry.Content.Length));
                if (total > maximumBytes) throw new InvalidDataException("WorkspaceTemplateLimit");
            }
            foreach (var entry in entries)
            {
                // This pass runs once every path is in seen, so a file listed after its
                // descendants is still caught; for a/b/c the prefixes a/b and a are looked up.
                string parent = entry.RelativePath;
                while (parent.LastIndexOf('/') >= 0)
                {
                    parent = parent.Substring(0, parent.LastIndexOf('/'));
                    WorkspaceTemplateEntry value;
                    if (seen.TryGetValue(parent, out value) && value.Content != null) throw new InvalidDataException("WorkspacePathCollision");
                }
            }
        }
        public static Task MaterializeAsync(string root, IReadOnlyList<WorkspaceTemplateEntry> entries, CancellationToken token = default(CancellationToken)) { return MaterializeAsync(root, entries, false, token); }
        public static async Task MaterializeAsync(string root, IReadOnlyList<WorkspaceTemplateEntry> entries, bool allowAvailableCloudFiles, CancellationToken token = default(CancellationToken))
        {
            // ValidateTemplate runs here with its default 16 MiB cap.
            ValidateTemplate(entries);
            StoragePathPolicy.ValidateRoot(root, allowAvailableCloudFiles);
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                string path = StoragePathPolicy.Resolve(root, entry.RelativePath, allowAvailableCloudFiles);
                if (entry.Content == null)
                {
                    if (File.Exists(path)) throw new IOException("WorkspacePathCollision");
                }
                else
                {
                    if (Directory.Exists(path)) throw new IOException("WorkspacePathCollision");
                    if (File.Exists(path))
                    {
                        // The length test avoids hashing a file that cannot match, and
                        // DescribeFileAsync then gets that length as its size limit.
                        if (new FileInfo(path).Length != entry.Content.Length) throw new IOException("WorkspaceExistingContent");
                        var current = await DescribeFileAsync(root, path, entry.RelativePath, entry.Content.Length, allowAvailableCloudFiles, token).ConfigureAwait(false);
                        // Both hashes are uppercase hex without dashes, as BitConverter.ToString
                        // yields, so a plain string comparison works.
                        using (var hash = SHA256.Create()) { if (current.Sha256 != BitConverter.ToString(hash.ComputeHash(entry.Content)).Replace("-", "")) throw new IOException("WorkspaceExistingContent"); }
                    }
                }
                // An existing file at any folder position between the entry and the root would
                // block creation; the walk stops once it shortens to the root's own length.
                for (string ancestor = Path.GetDirectoryName(path); !string.IsNullOrEmpty(ancestor) && ancestor.Length > root.Length; ancestor = Path.GetDirectoryName(ancestor))
                    if (File.Exists(ancestor)) throw new IOException("WorkspacePathCollision");
            }
            // Fewer slashes first puts parents before children, and OrderBy is stable, so entries
            // of equal depth keep their list order.
            foreach (var entry in entries.OrderBy(e => e.RelativePath.Count(c => c == '/')))
            {
                token.ThrowIfCancellationRequested();
                string path = StoragePathPolicy.Resolve(root, entry.RelativePath, allowAvailableCloudFiles);
                // Folders are created even if present. A file is written only when absent, because
                // an existing one already matched by length and SHA-256 in the first pass.
                if (entry.Content == null) Directory.CreateDirectory(path);
                else if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stream = new MemoryStream(entry.Content, false)) await FileContentSnapshot.CaptureAsync(stream, path, entry.Content.Length, token).ConfigureAwait(false);
                }
            }
        }
        public static Task<IReadOnlyList<WorkspaceTreeEntry>> InventoryAsync(string root, string selection = "", int maximumEntries = 10000, long maximumFileBytes = 2147483648L, CancellationToken token = default(CancellationToken)) { return InventoryAsync(root, false, selection, maximumEntries, maximumFileBytes, token); }
        /// <summary>
        /// Walks the tree below root, or just below selection, with an explicit stack and returns
        /// one entry per folder and file. The enumeration loops fail with WorkspaceEntryLimit once
        /// their maximumEntries checks trip, before the walk ends. maximumFileBytes, 2 GiB by
        /// default, bounds each file that is hashed.
        /// </summary>
        public static async Task<IReadOnlyList<WorkspaceTreeEntry>> InventoryAsync(string root, bool allowAvailableCloudFiles, string selection = "", int maximumEntries = 10000, long maximumFileBytes = 2147483648L, CancellationToken token = default(CancellationToken))
        {
            // Keeps the root as returned by ValidateRoot for all later resolving.
            root = StoragePathPolicy.ValidateRoot(root, allowAvailableCloudFiles);
            if (maximumEntries < 1 || maximumFileBytes < 0) throw new ArgumentOutOfRangeException("maximumEntries");
            var result = new List<WorkspaceTreeEntry>(); var pending = new Stack<string>();
            // With no selection the top-level names seed the stack; otherwise the selection path
            // itself is the only start.
            if (selection.Length == 0) { foreach (string item in Directory.EnumerateFileSystemEntries(root)) { pending.Push(Path.GetFileName(item)); if (pending.Count > maximumEntries) throw new InvalidDataException("WorkspaceEntryLimit"); } }
            else pending.Push(selection);
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested(); if (result.Count >= maximumEntries || pending.Count > maximumEntries) throw new InvalidDataException("WorkspaceEntryLimit");
                string relative = pending.Pop(); string path = StoragePathPolicy.Resolve(root, relative, allowAvailableCloudFiles);
                if (Directory.Exists(path))
                {
                    result.Add(new WorkspaceTreeEntry { RelativePath = relative, IsDirectory = true });
                    // Child paths are joined with a forward slash so they match template paths.
                    foreach (string child in Directory.EnumerateFileSystemEntries(path)) { pending.Push(relative + "/" + Path.GetFileName(child)); if (pending.Count + result.Count > maximumEntries) throw new InvalidDataException("WorkspaceEntryLimit"); }
                }
                else result.Add(await DescribeFileAsync(root, path, relative, maximumFileBytes, allowAvailableCloudFiles, token).ConfigureAwait(false));
            }
            // The result is sorted by path, ignoring case, whatever order the stack visited
            // entries in.
            return result.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// An empty selection selects every path; otherwise the path must equal selection or lie
        /// under it, using the same slash rule as WorkspaceTemplateDraft.IsWithin.
        /// </summary>
        public static bool IsSelected(string relativePath, string selection) { StoragePathPolicy.ValidateRelativePath(relativePath); if (selection.Length == 0) return true; StoragePathPolicy.ValidateRelativePath(selection); return relativePath.Equals(selection, StringComparison.OrdinalIgnoreCase) || relativePath.StartsWith(selection + "/", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Hashes a file in 80 KiB chunks and returns its length and SHA-256 as uppercase hex. The
        /// size limit is checked against the stream length before any reading, and that opening
        /// length is the one reported. With allowAvailableCloudFiles the stream comes from
        /// WorkspaceInventory.OpenAvailableFile instead of a read-only FileStream.
        /// </summary>
        private static async Task<WorkspaceTreeEntry> DescribeFileAsync(string root, string path, string relative, long maximum, bool allowAvailableCloudFiles, CancellationToken token)
        {
            using (var stream = allowAvailableCloudFiles ? WorkspaceInventory.OpenAvailableFile(root, relative, _ => true, true) : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (var hash = SHA256.Create())
            {
                if (stream.Length > maximum) throw new InvalidDataException("WorkspaceFileLimit"); long total = stream.Length; var buffer = new byte[81920]; int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) hash.TransformBlock(buffer, 0, count, buffer, 0);
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return new WorkspaceTreeEntry { RelativePath = relative, Length = total, Sha256 = BitConverter.ToString(hash.Hash).Replace("-", "") };
            }
        }
    }
}
