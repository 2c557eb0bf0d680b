/*
 * Describes an archive both as input and after checking: source entries give a path, a length, an
 * optional hash and a factory that opens a stream. VerifiedArchive holds the checked entries and
 * the directory their staged files sit in, and owns that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CoreToolKit.IO
{
    public sealed class ArchiveSourceEntry
    {
        /// <summary>
        /// OpenRead is a factory, so a new stream can be opened each time it is called, and Sha256
        /// may be null.
        /// </summary>
        public string Path { get; } public long Length { get; } public string Sha256 { get; } public Func<Stream> OpenRead { get; }
        public ArchiveSourceEntry(string path, long length, Func<Stream> openRead, string sha256 = null) { Path = path; Length = length; OpenRead = openRead; Sha256 = sha256; }
    }
    public sealed class ArchiveProgress
    {
        public string Stage { get; } public string Path { get; } public long Bytes { get; }
        internal ArchiveProgress(string stage, string path, long bytes) { Stage = stage; Path = path; Bytes = bytes; }
    }
    /// <summary>
    /// Version is fixed at 1, and KeyId identifies the key the envelope names.
    /// </summary>
    public sealed class ArchiveEnvelopeHeader { public int Version => 1; public Guid KeyId { get; } internal ArchiveEnvelopeHeader(Guid keyId) { KeyId = keyId; } }
    public sealed class VerifiedArchiveEntry { public string Path { get; } public bool IsDirectory { get; } public long Length { get; } public string Sha256 { get; } public string StagedPath { get; } internal VerifiedArchiveEntry(string path, bool directory, long length, string hash, string stagedPath) { Path=path;IsDirectory=directory;Length=length;Sha256=hash;StagedPath=stagedPath;} }
    public sealed class VerifiedArchive : IDisposable
    {
        private readonly string directory; private bool disposed;
        public ArchiveEnvelopeHeader Header { get; } public IReadOnlyList<VerifiedArchiveEntry> Entries { get; }
        /// <summary>
        /// Entries is a read-only view over the given list, not a copy of it.
        /// </summary>
        internal VerifiedArchive(string directory, ArchiveEnvelopeHeader header, List<VerifiedArchiveEntry> entries){this.directory=directory;Header=header;Entries=entries.AsReadOnly();}
        /// <summary>
        /// disposed is set only after deletion returns, so if deletion throws, a later Dispose
        /// tries again.
        /// </summary>
        public void Dispose(){if(disposed)return;ProtectedArchive.DeleteOwnedDirectory(directory);disposed=true;}
    }
}
