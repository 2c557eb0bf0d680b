/*
 * Plain data holders for a file inventory. Each entry carries an id, a file-system id, a relative
 * path, a SHA-256 string, a length and a missing flag. A result pairs the list of entries with a
 * list of deferred paths.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CoreToolKit.IO
{
    public sealed class FileInventoryEntry
    {
        public Guid Id { get; set; }
        public string FileSystemId { get; set; }
        public string RelativePath { get; set; }
        public string Sha256 { get; set; }
        public long Length { get; set; }
        public bool IsMissing { get; set; }
    }

    public sealed class FileInventoryResult
    {
        public IReadOnlyList<FileInventoryEntry> Entries { get; }
        public IReadOnlyList<string> DeferredPaths { get; }
        /// <summary>
        /// Only code in this assembly can build a result; callers read both lists as they were
        /// passed in.
        /// </summary>
        internal FileInventoryResult(IReadOnlyList<FileInventoryEntry> entries, IReadOnlyList<string> deferred)
        {
            Entries = entries;
            DeferredPaths = deferred;
        }
    }
}
