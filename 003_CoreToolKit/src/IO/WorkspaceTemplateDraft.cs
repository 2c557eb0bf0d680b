/*
 * Keeps an editable, in-memory tree of template entries where every folder and file is an explicit
 * entry. Entries are stored depth-first, with each parent ahead of its children. Each edit builds
 * a candidate list and hands it to Commit, which reruns Normalize. Normalize validates, adds
 * missing ancestor folders and reorders, and only then is the stored list replaced, so a failed
 * edit leaves the draft unchanged. Paths compare without regard to case, and byte arrays are
 * copied going in and coming out.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;

namespace CoreToolKit.IO
{
    public sealed class WorkspaceTemplateDraft
    {
        /// <summary>
        /// The normalized list, replaced as a whole by Commit and never edited in place.
        /// </summary>
        private List<WorkspaceTemplateEntry> entries;
        /// <summary>
        /// Cap on the sum of all file content lengths, checked by WorkspaceTree.ValidateTemplate on
        /// every commit; defaults to 16 MiB.
        /// </summary>
        private readonly long maximumBytes;
        public WorkspaceTemplateDraft(IEnumerable<WorkspaceTemplateEntry> source, long maximumBytes = 16L * 1024 * 1024) { this.maximumBytes = maximumBytes; entries = Normalize(source); }
        public WorkspaceTemplateEntry[] Snapshot() { return entries.Select(Clone).ToArray(); }
        /// <summary>
        /// Folders usable as parents: the root, as the empty string, ahead of every directory entry
        /// in stored order.
        /// </summary>
        public string[] Directories { get { return new[] { "" }.Concat(entries.Where(e => e.Content == null).Select(e => e.RelativePath)).ToArray(); } }
        public string AddDirectory(string parent, string name) { return Add(parent, name, null); }
        public string AddFile(string parent, string name, byte[] content) { if (content == null) throw new ArgumentNullException("content"); return Add(parent, name, content); }
        /// <summary>
        /// Moves or renames the subtree at path to parent/name and returns the stored path of its
        /// new root. Moving a folder into itself or into a descendant is refused before anything
        /// changes. A name that is already taken fails when the commit finds the duplicate.
        /// </summary>
        public string Relocate(string path, string parent, string name)
        {
            var node = RequireEntry(path); RequireParent(parent); if (IsWithin(parent, path)) throw new InvalidDataException("WorkspacePathCollision");
            string target = Combine(parent, name);
            var moved = entries.Where(e => IsWithin(e.RelativePath, path)).ToArray();
            var next = entries.Where(e => !IsWithin(e.RelativePath, path)).Select(Clone).ToList();
            // Moved entries keep their tail after the old root; for example, a/x moved under b as
            // c becomes b/c/x.
            foreach (var e in moved) next.Add(new WorkspaceTemplateEntry { RelativePath = target + e.RelativePath.Substring(path.Length), Content = Copy(e.Content) });
            // Renaming in place keeps the position. Since entries is depth-first, the subtree is
            // the contiguous run starting at the old root's index, and that same index in next is
            // where it sat. With [a, a/x, b] and a renamed to c, the block [c, c/x] goes back to
            // index 0 instead of after b.
            if (string.Equals(Parent(path), parent, StringComparison.OrdinalIgnoreCase))
            {
                int index = entries.FindIndex(e => string.Equals(e.RelativePath, path, StringComparison.OrdinalIgnoreCase));
                var block = next.Skip(next.Count - moved.Length).ToArray(); next.RemoveRange(next.Count - moved.Length, moved.Length); next.InsertRange(Math.Min(index, next.Count), block);
            }
            // Returns the path as held in the committed list.
            Commit(next); return entries.Single(e => string.Equals(e.RelativePath, target, StringComparison.OrdinalIgnoreCase)).RelativePath;
        }
        /// <summary>
        /// Drops the entry and, for a folder, everything beneath it.
        /// </summary>
        public void Remove(string path) { RequireEntry(path); Commit(entries.Where(e => !IsWithin(e.RelativePath, path))); }
        public void ReplaceFile(string path, byte[] content)
        {
            if (content == null) throw new ArgumentNullException("content"); if (RequireEntry(path).Content == null) throw new InvalidDataException("WorkspacePathCollision");
            // Content is not copied here because Normalize clones every entry during the commit.
            Commit(entries.Select(e => string.Equals(e.RelativePath, path, StringComparison.OrdinalIgnoreCase) ? new WorkspaceTemplateEntry { RelativePath = e.RelativePath, Content = content } : e));
        }
        public WorkspaceTemplateEntry[] Capture(string path)
        {
            // Strips the parent prefix so the captured root is the node's own name: capturing a/b
            // with child a/b/c gives b and b/c, the shape Paste expects.
            RequireEntry(path); string parent = Parent(path); int drop = parent.Length == 0 ? 0 : parent.Length + 1;
            return entries.Where(e => IsWithin(e.RelativePath, path)).Select(e => new WorkspaceTemplateEntry { RelativePath = e.RelativePath.Substring(drop), Content = Copy(e.Content) }).ToArray();
        }
        public string Paste(IEnumerable<WorkspaceTemplateEntry> source, string parent)
        {
            // Running the clip through a throwaway draft validates it against the same byte cap
            // and adds any missing ancestor folders before the single-root check.
            RequireParent(parent); var clip = new WorkspaceTemplateDraft(source, maximumBytes).Snapshot();
            // After normalization there must be exactly one top-level entry, which becomes the
            // pasted root.
            var roots = clip.Where(e => Parent(e.RelativePath).Length == 0).ToArray(); if (roots.Length != 1) throw new InvalidDataException("WorkspaceTemplateInvalid");
            // The pasted root is renamed when its name is taken under parent, so a paste does not
            // clash with an existing sibling.
            string original = roots[0].RelativePath, name = UniqueName(parent, original), target = Combine(parent, name);
            Commit(entries.Concat(clip.Select(e => new WorkspaceTemplateEntry { RelativePath = target + e.RelativePath.Substring(original.Length), Content = Copy(e.Content) }))); return target;
        }
        /// <summary>
        /// Swaps the entry with its previous (delta -1) or next (delta 1) sibling, and does nothing
        /// at either end of the sibling list. Children travel with their parent because the grouped
        /// lists are flattened again.
        /// </summary>
        public void Reorder(string path, int delta)
        {
            RequireEntry(path); if (delta != -1 && delta != 1) throw new ArgumentOutOfRangeException("delta");
            var siblings = entries.Where(e => string.Equals(Parent(e.RelativePath), Parent(path), StringComparison.OrdinalIgnoreCase)).ToList();
            int from = siblings.FindIndex(e => string.Equals(e.RelativePath, path, StringComparison.OrdinalIgnoreCase)), to = from + delta;
            if (to < 0 || to >= siblings.Count) return; var value = siblings[from]; siblings[from] = siblings[to]; siblings[to] = value;
            var grouped = Groups(entries); grouped[Parent(path)] = siblings; Commit(Flatten(grouped));
        }
        public static string Parent(string path) { if (path == null) throw new ArgumentNullException("path"); int i = path.LastIndexOf('/'); return i < 0 ? "" : path.Substring(0, i); }
        /// <summary>
        /// The slash appended to path keeps a sibling such as ab from counting as inside a.
        /// </summary>
        public static bool IsWithin(string candidate, string path) { return string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase); }
        private string Add(string parent, string name, byte[] content) { RequireParent(parent); string path = Combine(parent, name); Commit(entries.Concat(new[] { new WorkspaceTemplateEntry { RelativePath = path, Content = content } })); return path; }
        /// <summary>
        /// Tries the original name, then inserts " (2)", " (3)" and so on before the last dot, so
        /// report.txt becomes report (2).txt. A name with no dot, or whose last dot is its first
        /// character, takes the suffix at the end, so .env becomes .env (2).
        /// </summary>
        private string UniqueName(string parent, string original)
        {
            string candidate = original; int serial = 2;
            while (entries.Any(e => string.Equals(e.RelativePath, Combine(parent, candidate), StringComparison.OrdinalIgnoreCase)))
            {
                int dot = original.LastIndexOf('.'); candidate = dot <= 0 ? original + " (" + serial++ + ")" : original.Substring(0, dot) + " (" + serial++ + ")" + original.Substring(dot);
            }
            return candidate;
        }
        private static string Combine(string parent, string name)
        {
            // A name must be one non-blank segment with no slash or backslash, and the joined path
            // must also pass StoragePathPolicy.ValidateRelativePath.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) throw new InvalidDataException("StoragePathInvalid");
            string path = parent.Length == 0 ? name : parent + "/" + name; StoragePathPolicy.ValidateRelativePath(path); return path;
        }
        private WorkspaceTemplateEntry RequireEntry(string path) { return entries.FirstOrDefault(e => string.Equals(e.RelativePath, path, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("WorkspaceTemplateInvalid"); }
        /// <summary>
        /// The empty string stands for the root and is accepted as a parent; any other parent must
        /// exist and be a folder.
        /// </summary>
        private void RequireParent(string path) { if (path == null || (path.Length > 0 && RequireEntry(path).Content != null)) throw new InvalidDataException("WorkspacePathCollision"); }
        /// <summary>
        /// entries is assigned only after Normalize returns, so a throwing validation leaves the
        /// draft as it was.
        /// </summary>
        private void Commit(IEnumerable<WorkspaceTemplateEntry> next) { entries = Normalize(next); }
        private List<WorkspaceTemplateEntry> Normalize(IEnumerable<WorkspaceTemplateEntry> source)
        {
            if (source == null) throw new ArgumentNullException("source"); var values = source.Select(Clone).ToArray();
            // The first check covers the caller's own entries. Every entry is then rebuilt, taking
            // its content from this lookup by path.
            WorkspaceTree.ValidateTemplate(values, maximumBytes); var leaves = values.ToDictionary(e => e.RelativePath, StringComparer.OrdinalIgnoreCase);
            var byPath = new Dictionary<string, WorkspaceTemplateEntry>(StringComparer.OrdinalIgnoreCase); var normalized = new List<WorkspaceTemplateEntry>();
            foreach (var value in values)
            {
                string current = "";
                // Walks each path one segment at a time, creating any prefix not yet seen:
                // a/b/c.txt alone yields a, a/b and a/b/c.txt in that order. A prefix gets the
                // content of the input entry with that path, or null when the folder is only
                // implied.
                foreach (string part in value.RelativePath.Split('/'))
                {
                    string next = current.Length == 0 ? part : current + "/" + part; WorkspaceTemplateEntry entry;
                    if (!byPath.TryGetValue(next, out entry)) { WorkspaceTemplateEntry leaf; entry = new WorkspaceTemplateEntry { RelativePath = next, Content = Copy(leaves.TryGetValue(next, out leaf) ? leaf.Content : null) }; byPath.Add(next, entry); normalized.Add(entry); }
                    current = entry.RelativePath;
                }
            }
            // Rechecks the expanded list, then orders it depth-first with siblings in first-seen
            // order.
            WorkspaceTree.ValidateTemplate(normalized, maximumBytes); return Flatten(Groups(normalized));
        }
        /// <summary>
        /// GroupBy keeps the first-appearance order of keys and of entries within each group, which
        /// Reorder and Flatten rely on.
        /// </summary>
        private static Dictionary<string, List<WorkspaceTemplateEntry>> Groups(IEnumerable<WorkspaceTemplateEntry> values) { return values.GroupBy(e => Parent(e.RelativePath), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Pre-order walk from the root group; children are pushed in reverse so they pop in list
        /// order. Only entries reachable through their parent's group are emitted, and Normalize
        /// adds every ancestor so all are reached.
        /// </summary>
        private static List<WorkspaceTemplateEntry> Flatten(Dictionary<string, List<WorkspaceTemplateEntry>> groups)
        {
            var result = new List<WorkspaceTemplateEntry>(); var stack = new Stack<WorkspaceTemplateEntry>(); List<WorkspaceTemplateEntry> roots;
            if (groups.TryGetValue("", out roots)) for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i]);
            while (stack.Count > 0)
            {
                var entry = stack.Pop(); result.Add(entry); List<WorkspaceTemplateEntry> children; if (groups.TryGetValue(entry.RelativePath, out children)) for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
            return result;
        }
        private static byte[] Copy(byte[] content) { return content == null ? null : content.ToArray(); }
        /// <summary>
        /// A null entry is reported as an invalid template rather than as a null-reference error.
        /// </summary>
        private static WorkspaceTemplateEntry Clone(WorkspaceTemplateEntry entry) { if (entry == null) throw new InvalidDataException("WorkspaceTemplateInvalid"); return new WorkspaceTemplateEntry { RelativePath = entry.RelativePath, Content = Copy(entry.Content) }; }
    }
}
