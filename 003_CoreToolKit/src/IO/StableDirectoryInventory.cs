/*
 * Keeps a saved inventory of every file under a user root and gives each file a Guid. When the
 * open handle reports a file-system identity, the Guid survives renames; otherwise files are
 * matched by relative path. ScanAsync takes a first sample of each file's size and write time,
 * waits, checks again, hashes the files that did not change and saves the merged list through
 * DurableSnapshot. Files that changed or raised an IOException come back as deferred.
 * AdoptIdentityAsync records a caller-supplied identity for one file after checking its length and
 * hash. Both run under one semaphore, and a dirty flag set by watcher events and by scan results
 * tells callers when another scan is worthwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace CoreToolKit.IO
{
    public sealed class StableDirectoryInventory:IDisposable
    {
        readonly string   _root;
        readonly string   _stateRoot;
        readonly int      _maximumEntries;
        readonly DurableSnapshot<List<FileInventoryEntry>> _state;
        readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Held for the whole of ScanAsync and AdoptIdentityAsync, so the load, change and save of
        /// the stored list never interleave.
        /// </summary>
        readonly SemaphoreSlim     _gate=new SemaphoreSlim(1,1);
        /// <summary>
        /// Starts at 1, so a new instance reports IsDirty before any scan. It is written only
        /// through Interlocked and read through Volatile because watcher callbacks run on other
        /// threads.
        /// </summary>
        int _dirty=1;
        public bool IsDirty=>Volatile.Read(ref _dirty)!=0;
        public StableDirectoryInventory(string userRoot,string stateRoot,int maximumEntries=10000)
        {
            // Rejects roots that are the same or nested (and on Windows, roots that reach the same
            // directory), so the state file and temporary files never sit inside the scanned tree.
            StoragePathPolicy.RequireSeparateRoots(userRoot,stateRoot);
            if(maximumEntries<1||maximumEntries>100000) throw new ArgumentOutOfRangeException(nameof(maximumEntries));
            _root=StoragePathPolicy.ValidateRoot(userRoot);
            _stateRoot=StoragePathPolicy.ValidateRoot(stateRoot);
            _maximumEntries=maximumEntries;
            _state=new DurableSnapshot<List<FileInventoryEntry>>(stateRoot,"file-inventory.json");
            // If the watcher cannot be created or started, the snapshot opened above is disposed
            // before the exception propagates, because no caller receives an instance it could
            // dispose.
            try
            {
                _watcher=new FileSystemWatcher(_root)
                {
                    IncludeSubdirectories=true,
                    NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|
                        NotifyFilters.LastWrite|NotifyFilters.Size
                };
                // Every change kind, directory renames included, only marks the inventory dirty;
                // the watcher never edits entries.
                _watcher.Changed+=OnChanged;
                _watcher.Created+=OnChanged;
                _watcher.Deleted+=OnChanged;
                _watcher.Renamed+=OnChanged;
                _watcher.Error+=OnError;
                _watcher.EnableRaisingEvents=true;
            }
            catch
            {
                _state.Dispose();
                throw;
            }
        }
        public async Task<FileInventoryResult> ScanAsync(
            TimeSpan stabilityDelay,
            long maximumFileBytes,
            CancellationToken token=default)
        {
            if(stabilityDelay<=TimeSpan.Zero||stabilityDelay>TimeSpan.FromMinutes(1)||
               maximumFileBytes<0) throw new ArgumentOutOfRangeException(nameof(stabilityDelay));
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Cleared before reading, so any watcher event during the scan sets it again and
                // the caller sees the inventory as dirty afterwards.
                Interlocked.Exchange(ref _dirty,0);
                var previous=_state.Load()??
                    new List<FileInventoryEntry>();
                // A stored list over the cap or with repeated Ids is refused rather than merged.
                if(previous.Count>_maximumEntries||
                   previous.Select(entry=>entry.Id).Distinct().Count()!=previous.Count)
                    throw new InvalidDataException("InventoryInvalid");
                // ToArray finishes the whole walk before the wait, so all first samples are taken
                // close together. A file already gone at this point is recorded with length -1 and
                // is deferred later. The wait gives a file that is still being written time to
                // show a new length or write time.
                var paths=Enumerate(token).Select(path=>new FileInfo(path)).ToArray();
                var initial=paths.ToDictionary(file=>file.FullName,file=>
                    Tuple.Create(file.Exists?file.Length:-1L,file.LastWriteTimeUtc));
                await Task.Delay(stabilityDelay,token).ConfigureAwait(false);
                var results=new List<FileInventoryEntry>();
                var deferred=new List<string>();
                var observed=new HashSet<Guid>();
                foreach(var file in paths)
                {
                    token.ThrowIfCancellationRequested();
                    // Strips the root plus one separator and switches to '/', so stored paths have
                    // the form Resolve accepts; for example, root /data and file /data/a/b.txt
                    // give a/b.txt.
                    string relative=file.FullName.Substring(
                        _root.TrimEnd(Path.DirectorySeparatorChar).Length+1)
                        .Replace(Path.DirectorySeparatorChar,'/');
                    // Each file gets its own temporary file in the state root, removed in the
                    // finally block whether the capture succeeds or not.
                    string temporary=StoragePathPolicy.Resolve(
                        _stateRoot,Guid.NewGuid().ToString("N")+".inventory");
                    try
                    {
                        file.Refresh();
                        var first=initial[file.FullName];
                        // Example: a file at 100 bytes in the first sample and 140 bytes now is
                        // deferred, not hashed, and its previous entry is carried over unchanged
                        // below.
                        if(!file.Exists||file.Length!=first.Item1||file.LastWriteTimeUtc!=first.Item2)
                        {
                            deferred.Add(relative);
                            continue;
                        }
                        // FileShare.Read allows other readers but blocks writers while the file is
                        // open, so the content cannot change under the hash.
                        using(var stream=new FileStream(
                            StoragePathPolicy.Resolve(_root,relative),
                            FileMode.Open,FileAccess.Read,FileShare.Read,
                            81920,true))
                        {
                            string systemId=SystemId(stream);
                            // With a handle identity, a renamed file matches its old entry and
                            // keeps its Id; without one, only an entry at the same path matches.
                            // SingleOrDefault throws if more than one previous entry matches,
                            // which ends the scan.
                            var existing=systemId==null
                                ?previous.SingleOrDefault(entry=>entry.RelativePath==relative)
                                :previous.SingleOrDefault(entry=>entry.FileSystemId==systemId);
                            // Reaching an entry already seen in this scan through a second path
                            // means two names share one file identity, and the inventory refuses
                            // that.
                            if(existing!=null&&observed.Contains(existing.Id))
                                throw new InvalidDataException("InventoryHardLinkAlias");
                            var snapshot=await FileContentSnapshot.CaptureAsync(
                                stream,temporary,maximumFileBytes,token).ConfigureAwait(false);
                            var entry=new FileInventoryEntry
                            {
                                Id=existing?.Id??Guid.NewGuid(),
                                FileSystemId=systemId,
                                RelativePath=relative,
                                Sha256=snapshot.Sha256,
                                Length=snapshot.Length,
                                IsMissing=false
                            };
                            observed.Add(entry.Id);
                            results.Add(entry);
                        }
                    }
                    catch(IOException)
                    {
                        // Locked or vanished files are deferred instead of failing the scan; any
                        // other exception type ends it.
                        deferred.Add(relative);
                    }
                    finally
                    {
                        if(File.Exists(temporary)) File.Delete(temporary);
                    }
                }
                // Previous entries not seen in this scan are kept. One whose path was deferred
                // keeps its old IsMissing value; any other is marked missing, and an entry already
                // missing stays missing. Example: a locked x.txt that was present before keeps
                // IsMissing false, while a deleted y.txt becomes true.
                foreach(var missing in previous.Where(entry=>!observed.Contains(entry.Id)))
                {
                    results.Add(new FileInventoryEntry
                    {
                        Id=missing.Id,
                        FileSystemId=missing.FileSystemId,
                        RelativePath=missing.RelativePath,
                        Sha256=missing.Sha256,
                        Length=missing.Length,
                        IsMissing=!deferred.Contains(missing.RelativePath)||missing.IsMissing
                    });
                }
                // Missing entries count toward the cap, so entries for deleted files can fill it
                // as well as present ones.
                if(results.Count>_maximumEntries) throw new InvalidDataException("InventoryLimitExceeded");
                // Checked once more just before saving, so a cancelled scan leaves the stored list
                // unchanged.
                token.ThrowIfCancellationRequested();
                _state.Save(results);
                // Deferred files still need a pass, so the flag is set again even when the scan
                // succeeds.
                if(deferred.Count>0)
                    Interlocked.Exchange(ref _dirty,1);
                return new FileInventoryResult(results,deferred);
            }
            catch
            {
                // Any failure, cancellation included, marks the inventory dirty so that a later
                // scan is prompted.
                Interlocked.Exchange(ref _dirty,1);
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }
        /// <summary>
        /// Binds a caller-supplied Id, length and SHA-256 to one file after hashing it, replacing
        /// any stored entry with that Id. The path may not already carry another Id, and the Id may
        /// move from another path only when no file exists there any more. The dirty flag is not
        /// touched.
        /// </summary>
        public async Task AdoptIdentityAsync(
            string relativePath,Guid id,long length,string sha256,
            CancellationToken token=default)
        {
            // A SHA-256 written in hex is 64 characters; letter case is ignored in the comparison
            // below.
            if(id==Guid.Empty||length<0||sha256==null||sha256.Length!=64) throw new ArgumentException("InvalidRemoteIdentity");
            await _gate.WaitAsync(token).ConfigureAwait(false);
            string temporary=StoragePathPolicy.Resolve(_stateRoot,
                Guid.NewGuid().ToString("N")+".identity");
            try
            {
                var previous=_state.Load()??
                    new List<FileInventoryEntry>();
                var prior=previous.SingleOrDefault(entry=>entry.RelativePath==relativePath);
                var sameIdentity=previous.SingleOrDefault(entry=>entry.Id==id);
                if((prior!=null&&prior.Id!=id)||
                    (sameIdentity!=null&&sameIdentity.RelativePath!=relativePath&&
                     File.Exists(StoragePathPolicy.Resolve(_root,sameIdentity.RelativePath))))
                    throw new InvalidDataException("InventoryIdentityConflict");
                using(var input=new FileStream(
                    StoragePathPolicy.Resolve(_root,relativePath),
                    FileMode.Open,FileAccess.Read,FileShare.Read,81920,
                    true))
                {
                    // The claimed length is passed as the byte limit, so the capture is bounded by
                    // the size the caller asserts.
                    var snapshot=await FileContentSnapshot.CaptureAsync(
                        input,temporary,length,token).ConfigureAwait(false);
                    if(snapshot.Length!=length||
                       !snapshot.Sha256.Equals(sha256,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("ContentHashMismatch");
                    // Removing by Id and then adding keeps one entry per Id; the conflict check
                    // above ensures no other Id sits at this path.
                    previous.RemoveAll(entry=>entry.Id==id);
                    previous.Add(new FileInventoryEntry
                    {
                        Id=id,
                        FileSystemId=SystemId(input),
                        RelativePath=relativePath,
                        Length=length,
                        Sha256=snapshot.Sha256,
                        IsMissing=false
                    });
                    if(previous.Count>_maximumEntries) throw new InvalidDataException("InventoryLimitExceeded");
                    _state.Save(previous);
                }
            }
            finally
            {
                if(File.Exists(temporary)) File.Delete(temporary);
                _gate.Release();
            }
        }
        /// <summary>
        /// Walks the tree depth-first with an explicit stack. Every entry, directories included,
        /// counts toward the cap, so 10000 files in subfolders exceed a cap of 10000. Each name
        /// passes through Resolve, so a name or component that Resolve refuses ends the walk with
        /// an exception instead of being skipped.
        /// </summary>
        IEnumerable<string> Enumerate(CancellationToken token)
        {
            var directories=new Stack<string>();
            directories.Push(_root);
            int count=0;
            while(directories.Count>0)
            {
                token.ThrowIfCancellationRequested();
                foreach(var item in Directory.EnumerateFileSystemEntries(directories.Pop()))
                {
                    token.ThrowIfCancellationRequested();
                    if(++count>_maximumEntries) throw new InvalidDataException("InventoryLimitExceeded");
                    string relative=item.Substring(_root.TrimEnd(Path.DirectorySeparatorChar).Length+1)
                        .Replace(Path.DirectorySeparatorChar,'/');
                    string full=StoragePathPolicy.Resolve(_root,relative);
                    if(Directory.Exists(full)) directories.Push(full);
                    else yield return full;
                }
            }
        }
        void OnChanged(object sender,FileSystemEventArgs args)
        {
            Interlocked.Exchange(ref _dirty,1);
        }
        /// <summary>
        /// Raised when the watcher itself fails, for example on a buffer overflow that loses
        /// events, so any change may have gone unseen.
        /// </summary>
        void OnError(object sender,ErrorEventArgs args)
        {
            Interlocked.Exchange(ref _dirty,1);
        }
        /// <summary>
        /// ScanAsync treats a null result as having no identity and falls back to matching by path.
        /// </summary>
        static string SystemId(FileStream stream)
        {
            return FileSystemIdentity.FromHandle(stream.SafeFileHandle);
        }
        public void Dispose()
        {
            _watcher.Dispose();
            _state.Dispose();
        }
    }
}
