/*
 * Keeps JSON records in a local SQLite file, keyed by collection and record id, behind an
 * exclusively held lock file and a one-slot semaphore. The constructor either checks an existing
 * database's owner and schema version or creates the schema, then requires WAL journaling and a
 * passing quick check. Each read or write opens its own unpooled connection, so no connection is
 * shared between calls. Records can be read as a whole capped collection, one at a time, or in
 * key-ordered pages. Writes are upserted in one transaction, and a delete succeeds only while the
 * stored JSON still equals what the caller expects.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.IO
{
    public static class SerializerMessages
    {
        public static string ObjectNullError = "L'objet à sérialiser ne peut pas être nul.";
        public static string JsonEmptyStringError = "La chaîne JSON ne peut pas être nulle ou vide.";
        public static string JsonSerializationError = "Une erreur s'est produite lors de la sérialisation JSON : {0}";
        public static string JsonDeserializationError = "Une erreur s'est produite lors de la désérialisation JSON : {0}";
        public static string JsonSerializationFileErr = "Erreur lors de l'enregistrement du fichier JSON : {0}";
        public static string JsonDeserializationFileErr = "Une erreur s'est produite lors de la désérialisation JSON : {0}";
        public static string XmlEmptyStringError = "La chaîne XML ne peut pas être nulle ou vide.";
        public static string XmlSerializationError = "Une erreur s'est produite lors de la sérialisation XML : {0}";
        public static string XmlDeserializationError = "Une erreur s'est produite lors de la désérialisation XML : {0}";
        public static string FileNotExist = "Le fichier spécifié n'existe pas : {0}";
    }

    /// <summary>
    /// One page from ReadCollectionPage. LastKey is the cursor to pass as afterKey for the next
    /// page, and HasMore is true when at least one more record followed this page.
    /// </summary>
    public sealed class SqliteStatePage<T> where T : class
    {
        internal SqliteStatePage(IReadOnlyDictionary<string, T> items, string lastKey, bool hasMore)
        {
            Items = items;
            LastKey = lastKey;
            HasMore = hasMore;
        }
        public IReadOnlyDictionary<string, T> Items { get; }
        public string LastKey { get; }
        public bool HasMore { get; }
    }

    /// <summary>
    /// Carries no checks of its own; WriteBatchAsync validates names and payload length before it
    /// opens any transaction.
    /// </summary>
    public sealed class SqliteStateWrite(string collection, string key, string json)
    {
        public string Collection { get; } = collection;
        public string Key { get; } = key;
        public string Json { get; } = json;
    }

    public sealed class SqliteStateStore : IDisposable
    {
        private readonly string _path;
        /// <summary>
        /// Held open with FileShare.None for the store's whole lifetime, so a second store opening
        /// the same lock file fails until Dispose releases it.
        /// </summary>
        private readonly FileStream _lease;
        /// <summary>
        /// Serializes every public operation and Dispose, so this instance uses at most one
        /// connection at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Zero turns the per-record length check off; any other value caps the JSON text in
        /// characters on reads and writes.
        /// </summary>
        private readonly int _maximumRecordCharacters;
        private bool _disposed;
        public string EngineVersion { get; }
        /// <summary>
        /// Uses a default record limit of 1024 * 1024 = 1,048,576 characters.
        /// </summary>
        public SqliteStateStore(string root, string fileName, string owner) : this(root, fileName, owner, 1024 * 1024) { }
        public SqliteStateStore(string root, string fileName, string owner, int maximumRecordCharacters)
        {
            // Accepts 0 to 16,777,216 characters; 0 means no limit.
            if (maximumRecordCharacters is < 0 or > 16 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maximumRecordCharacters));
            _maximumRecordCharacters = maximumRecordCharacters;
            ValidateName(owner, 100); _path = StoragePathPolicy.Resolve(root, fileName);
            // Refuses UNC paths and network drives; the drive type comes from the root of the
            // resolved path.
            if (_path.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(_path)!).DriveType == DriveType.Network) throw new InvalidDataException("LocalSqliteVolumeRequired");
            // The lock is taken before the database is touched, so a store already in use makes
            // the constructor throw here with the database unopened.
            _lease = new(StoragePathPolicy.Resolve(root, fileName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The catch below releases the lock file on any failure, so a failed constructor does
            // not keep other stores out.
            try
            {
                if (File.Exists(_path))
                {
                    // A zero-length file is what the create branch leaves before its schema
                    // commits, so it is refused as half-created rather than reinitialized.
                    if (new FileInfo(_path).Length == 0) throw new InvalidDataException("PartialSqliteState");
                    using var c = Open(true); using var q = c.CreateCommand(); q.CommandText = "SELECT Owner,SchemaVersion FROM __StateStoreInfo WHERE Id=1;";
                    // The store is accepted only when the single info row exists, names the same
                    // owner and has schema version 1; if the info table is missing, the query
                    // itself throws.
                    using var r = q.ExecuteReader(); if (!r.Read() || r.GetString(0) != owner || r.GetInt32(1) != 1) throw new InvalidDataException("ForeignSqliteState");
                }
                else
                {
                    // CreateNew throws if the file appeared in the meantime; the empty file is
                    // flushed to disk before SQLite opens it.
                    using (var f = new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Flush(true);
                    // The schema and the owner row go in one transaction, so an interrupted
                    // creation leaves either no tables or all of them.
                    using var c = Open(false); using var t = c.BeginTransaction(); using var q = c.CreateCommand(); q.Transaction = t;
                    // CHECK(Id=1) pins the info table to one row, and json_valid makes SQLite
                    // reject any payload that is not well-formed JSON.
                    q.CommandText = """
                        CREATE TABLE __StateStoreInfo(Id INTEGER PRIMARY KEY CHECK(Id=1),Owner TEXT NOT NULL,SchemaVersion INTEGER NOT NULL);
                        INSERT INTO __StateStoreInfo VALUES(1,@owner,1);
                        CREATE TABLE StateRecords(Collection TEXT NOT NULL,RecordId TEXT NOT NULL,JsonPayload TEXT NOT NULL CHECK(json_valid(JsonPayload)),
                            PRIMARY KEY(Collection,RecordId));
                        """;
                    q.Parameters.AddWithValue("@owner", owner); q.ExecuteNonQuery(); t.Commit();
                }
                using var v = Open(false); using var s = v.CreateCommand(); s.CommandText = "PRAGMA journal_mode=WAL;";
                if (!string.Equals(Convert.ToString(s.ExecuteScalar()), "wal", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SqliteWalRequired");
                // A healthy file makes quick_check return the single text "ok"; anything else
                // aborts construction.
                s.CommandText = "PRAGMA quick_check;"; if (Convert.ToString(s.ExecuteScalar()) != "ok") throw new InvalidDataException("CorruptSqliteState");
                EngineVersion = v.ServerVersion;
            }
            catch { _lease.Dispose(); throw; }
        }
        /// <summary>
        /// Returns all records of one collection or throws. It asks for maximumRecords + 1 rows so
        /// an over-full collection is detected instead of silently cut short. Example: with
        /// maximumRecords 2 and three stored rows, the third Read finds Count == 2 and throws
        /// SqliteStateLimitExceeded. The query has no ORDER BY, so row order is not fixed.
        /// </summary>
        public IReadOnlyDictionary<string, T> ReadCollection<T>(string collection, int maximumRecords = 10_000) where T : class
        {
            ValidateName(collection, 100);
            if (maximumRecords is < 1 or > 50_000) throw new ArgumentOutOfRangeException(nameof(maximumRecords));
            // Blocks the calling thread until any running operation or Dispose finishes.
            _gate.Wait();
            try
            {
                ThrowIfDisposed();
                using var c = Open(true); using var q = c.CreateCommand();
                q.CommandText = "SELECT RecordId,JsonPayload FROM StateRecords WHERE Collection=@collection LIMIT @maximum;";
                q.Parameters.AddWithValue("@collection", collection); q.Parameters.AddWithValue("@maximum", maximumRecords + 1);
                var result = new Dictionary<string, T>(StringComparer.Ordinal); using var r = q.ExecuteReader();
                while (r.Read())
                {
                    if (result.Count == maximumRecords) throw new InvalidDataException("SqliteStateLimitExceeded");
                    var json = r.GetString(1);
                    // One oversized payload fails the whole read instead of being skipped.
                    if (_maximumRecordCharacters > 0 && json.Length > _maximumRecordCharacters) throw new InvalidDataException("SqliteRecordTooLarge");
                    // Add cannot meet a duplicate id, because (Collection, RecordId) is the
                    // primary key; a payload that deserializes to null is reported as invalid.
                    result.Add(r.GetString(0), Serializer.DeserializeJson<T>(json) ?? throw new InvalidDataException("InvalidSqliteRecord"));
                }
                return result;
            }
            finally { _gate.Release(); }
        }
        /// <summary>
        /// Returns null only when no row exists; a stored payload that deserializes to null throws,
        /// so null always means absent.
        /// </summary>
        public T? ReadRecord<T>(string collection, string key) where T : class
        {
            ValidateName(collection, 100);
            ValidateName(key, 200);
            _gate.Wait();
            try
            {
                ThrowIfDisposed();
                using var c = Open(true); using var q = c.CreateCommand();
                q.CommandText = "SELECT JsonPayload FROM StateRecords WHERE Collection=@collection AND RecordId=@key;";
                q.Parameters.AddWithValue("@collection", collection);
                q.Parameters.AddWithValue("@key", key);
                // With no matching row ExecuteScalar gives null, which fails the pattern and
                // returns null.
                if (q.ExecuteScalar() is not string json) return null;
                if (_maximumRecordCharacters > 0 && json.Length > _maximumRecordCharacters) throw new InvalidDataException("SqliteRecordTooLarge");
                return Serializer.DeserializeJson<T>(json) ?? throw new InvalidDataException("InvalidSqliteRecord");
            }
            finally { _gate.Release(); }
        }
        /// <summary>
        /// Keyset paging in binary key order, where each call passes the previous page's LastKey as
        /// afterKey and one extra row is fetched to learn whether more follow. Example: with keys
        /// a, b, c and pageSize 2, afterKey null reads a and b, sees c at Count == 2, and returns
        /// LastKey b with HasMore true. The next call with afterKey b returns c, LastKey c and
        /// HasMore false.
        /// </summary>
        public SqliteStatePage<T> ReadCollectionPage<T>(string collection, string? afterKey = null, int pageSize = 500) where T : class
        {
            ValidateName(collection, 100);
            if (pageSize is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(pageSize));
            _gate.Wait();
            try
            {
                ThrowIfDisposed();
                using var c = Open(true); using var q = c.CreateCommand();
                q.CommandText = """
                    SELECT RecordId,JsonPayload FROM StateRecords WHERE Collection=@collection
                    AND (@after IS NULL OR RecordId COLLATE BINARY>@after COLLATE BINARY) ORDER BY RecordId COLLATE BINARY LIMIT @size;
                    """;
                q.Parameters.AddWithValue("@collection", collection); q.Parameters.AddWithValue("@after", (object?)afterKey ?? DBNull.Value);
                q.Parameters.AddWithValue("@size", pageSize + 1);
                // last starts at afterKey, so an empty page hands back the same cursor instead of
                // null.
                var values = new Dictionary<string, T>(StringComparer.Ordinal); bool more = false; string? last = afterKey;
                using var r = q.ExecuteReader();
                while (r.Read())
                {
                    if (values.Count == pageSize) { more = true; break; }
                    var json = r.GetString(1);
                    if (_maximumRecordCharacters > 0 && json.Length > _maximumRecordCharacters) throw new InvalidDataException("SqliteRecordTooLarge");
                    last = r.GetString(0);
                    values.Add(last, Serializer.DeserializeJson<T>(json) ?? throw new InvalidDataException("InvalidSqliteRecord"));
                }
                return new(values, last, more);
            }
            finally { _gate.Release(); }
        }
        /// <summary>
        /// Validates the whole batch before waiting on the gate, then upserts it in one transaction
        /// on a pool thread. Cancellation or any row failure before Commit leaves the transaction
        /// uncommitted, so it is disposed and none of the batch is kept.
        /// </summary>
        public async Task WriteBatchAsync(IEnumerable<SqliteStateWrite> writes, CancellationToken token = default)
        {
            if (writes is null) throw new ArgumentNullException(nameof(writes));
            // Take(50_001) reads at most one item past the cap, so an oversized or endless
            // sequence is rejected without enumerating all of it.
            var batch = writes.Take(50_001).ToArray();
            if (batch.Length > 50_000) throw new ArgumentOutOfRangeException(nameof(writes));
            // The JSON is only length-checked here; malformed text is caught by the table's
            // json_valid check, which throws inside the transaction and discards the batch.
            foreach (var write in batch) { if (write is null) throw new ArgumentException(nameof(writes)); ValidateName(write.Collection, 100); ValidateName(write.Key, 200); if (write.Json is null || (_maximumRecordCharacters > 0 && write.Json.Length > _maximumRecordCharacters)) throw new ArgumentException(nameof(writes)); }
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                await Task.Run(() =>
                {
                    using var c = Open(false); using var t = c.BeginTransaction(); using var q = c.CreateCommand(); q.Transaction = t;
                    q.CommandText = """
                    INSERT INTO StateRecords(Collection,RecordId,JsonPayload) VALUES(@collection,@id,@json)
                    ON CONFLICT(Collection,RecordId) DO UPDATE SET JsonPayload=excluded.JsonPayload;
                    """;
                    // The parameters are bound once and only their values change per row, so one
                    // command serves the whole batch.
                    var collection = q.Parameters.Add("@collection", SqliteType.Text);
                    var key = q.Parameters.Add("@id", SqliteType.Text);
                    var json = q.Parameters.Add("@json", SqliteType.Text);
                    // A repeated collection and key in the batch hits ON CONFLICT, so the later
                    // item in batch order overwrites the earlier one.
                    foreach (var write in batch) { token.ThrowIfCancellationRequested(); collection.Value = write.Collection; key.Value = write.Key; json.Value = write.Json; q.ExecuteNonQuery(); }
                    token.ThrowIfCancellationRequested(); t.Commit();
                }, token).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
        /// <summary>
        /// Compare-and-delete: returns false when the record is absent and throws
        /// SqliteStateRecordChanged when the stored JSON differs by ordinal comparison from
        /// expectedJson. It returns true once exactly one matching row is deleted.
        /// </summary>
        public async Task<bool> DeleteRecordAsync(string collection, string key, string expectedJson, CancellationToken token = default)
        {
            ValidateName(collection, 100);
            ValidateName(key, 200);
            if (expectedJson is null) throw new ArgumentNullException(nameof(expectedJson));
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                return await Task.Run(() =>
                {
                    using var c = Open(false); using var t = c.BeginTransaction(); using var q = c.CreateCommand(); q.Transaction = t;
                    q.CommandText = "SELECT JsonPayload FROM StateRecords WHERE Collection=@collection AND RecordId=@id;";
                    q.Parameters.AddWithValue("@collection", collection); q.Parameters.AddWithValue("@id", key);
                    // Commits the read-only transaction and reports that nothing was deleted.
                    if (q.ExecuteScalar() is not string actual) { t.Commit(); return false; }
                    if (!string.Equals(actual, expectedJson, StringComparison.Ordinal)) throw new InvalidDataException("SqliteStateRecordChanged");
                    token.ThrowIfCancellationRequested();
                    // The DELETE repeats the payload match and must affect exactly one row, or it
                    // throws.
                    q.CommandText = "DELETE FROM StateRecords WHERE Collection=@collection AND RecordId=@id AND JsonPayload=@json;";
                    // The command keeps @collection and @id from the SELECT, so only @json is
                    // added.
                    q.Parameters.AddWithValue("@json", expectedJson);
                    if (q.ExecuteNonQuery() != 1) throw new InvalidDataException("SqliteStateRecordChanged");
                    token.ThrowIfCancellationRequested(); t.Commit(); return true;
                }, token).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
        private SqliteConnection Open(bool readOnly)
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5 }.ToString());
            try { c.Open(); using var p = c.CreateCommand(); p.CommandText = "PRAGMA synchronous=FULL;"; p.ExecuteNonQuery(); return c; }
            catch { c.Dispose(); throw; }
        }
        /// <summary>
        /// Rejects null, blank, over-length or control-character names; the exception's message is
        /// the literal text "name".
        /// </summary>
        private static void ValidateName(string name, int maximum)
        { if (string.IsNullOrWhiteSpace(name) || name.Length > maximum || name.Any(char.IsControl)) throw new ArgumentException(nameof(name)); }
        private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(SqliteStateStore)); }
        /// <summary>
        /// Takes the gate so it waits for an operation in progress, then marks the store disposed
        /// and releases the lock file. Later calls throw ObjectDisposedException, and a repeated
        /// Dispose only disposes the already closed lease again.
        /// </summary>
        public void Dispose() { _gate.Wait(); try { _disposed = true; _lease.Dispose(); } finally { _gate.Release(); } }
    }
}
