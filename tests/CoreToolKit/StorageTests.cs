/*
 * Tests the toolkit's storage helpers: JSON, XML and JSON-lines files, polymorphic JSON by
 * discriminator, the SQLite state store, path rules, workspace templates, the persistent directory
 * inventory and zip archives. Each test works inside its own TempDir, which is also the temporary
 * folder the operations tests use. TimingCollection names the collection that runs without
 * parallelism. Several tests open a store or inventory a second time to check that a second owner
 * is refused while the first is alive and accepted once it is disposed.
 */
using System.Text;
using System.Xml.Serialization;
using CoreToolKit;
using CoreToolKit.IO;
using Newtonsoft.Json;

namespace Program.Tests.CoreToolKit;

/// <summary>
/// Creates a fresh folder under the system temp path on construction; the "N" format gives 32 hex
/// digits without dashes, so names do not clash between tests.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ctk-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Creates the subfolder if needed and returns its full path.
    /// </summary>
    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;
    /// <summary>
    /// Deletes recursively, swallowing only IOException, such as one caused by a file still open,
    /// so a failed cleanup does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Tests that wait on timers or loopback sockets run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TimingCollection { public const string Name = "CoreToolKit timing"; }

public class StorageTests
{
    /// <summary>
    /// Shape has no Discriminator, so discovery registers only Circle and Square. Circle.Inner is
    /// typed as the base class and so needs the discriminator, while Square.Hole is typed as
    /// Circle.
    /// </summary>
    public abstract class Shape { public string Name { get; set; } = ""; }
    [Discriminator("circle")] public sealed class Circle : Shape { public double Radius { get; set; } public Shape? Inner { get; set; } }
    [Discriminator("square")] public sealed class Square : Shape { public double Side { get; set; } public Circle? Hole { get; set; } }
    public sealed class Settings { public string Host { get; set; } = ""; public int Port { get; set; } }

    [Fact]
    public void Serializer_JsonXmlAndAtomicFilesRoundTrip()
    {
        using var dir = new TempDir();
        string json = System.IO.Path.Combine(dir.Path, "settings");
        // SerializeJson reports success by returning true.
        Assert.True(Serializer.SerializeJson(new Settings { Host = "localhost", Port = 25 }, json));
        Assert.Equal(25, Serializer.DeserializeJsonFromFile<Settings>(json).Port); // ".json" added on both sides
        string xml = System.IO.Path.Combine(dir.Path, "settings.xml");
        Assert.True(Serializer.SerializeXml(new Settings { Host = "h", Port = 1 }, xml));
        Assert.Equal("h", Serializer.DeserializeXmlFromFile<Settings>(xml).Host);
        string atomic = System.IO.Path.Combine(dir.Path, "a", "state.json");
        // Both writes go to a folder that does not exist yet, and the second write replaces the
        // first.
        Serializer.SerializeJsonAtomic(new Settings { Port = 1 }, atomic);
        Serializer.SerializeJsonAtomic(new Settings { Port = 2 }, atomic);
        Assert.Equal(2, Serializer.DeserializeJsonFromFile<Settings>(atomic).Port);
        Assert.Single(Directory.GetFiles(System.IO.Path.GetDirectoryName(atomic)!)); // no temporary left
        // A null value is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Serializer.SerializeJsonAtomic<Settings>(null!, atomic));
        // A missing file yields null, not an exception.
        Assert.Null(Serializer.DeserializeJsonFromFile<Settings>(System.IO.Path.Combine(dir.Path, "missing")));
    }

    [Fact] // JSON lines
    public void Serializer_JsonLinesInsertAndReadByIndex()
    {
        using var dir = new TempDir();
        string file = System.IO.Path.Combine(dir.Path, "log.jsonl");
        // -1 inserts before the first line, here into an empty file, giving [1]. Inserting 3 after
        // index 0 gives [1,3], and then inserting 2 after index 0 gives [1,2,3].
        Serializer.InsertJsonAfterIndex(new Settings { Port = 1 }, file, -1);
        Serializer.InsertJsonAfterIndex(new Settings { Port = 3 }, file, 0);
        Serializer.InsertJsonAfterIndex(new Settings { Port = 2 }, file, 0);
        Assert.Equal(3, File.ReadAllLines(file).Length);
        Assert.Equal(1, Serializer.DeserializeFirstJsonValueFromFile<Settings>(file).Port);
        Assert.Equal(2, Serializer.DeserializeJsonValueAtIndexFromFile<Settings>(file, 1).Port);
        // An index past the end gives null, while a negative index throws.
        Assert.Null(Serializer.DeserializeJsonValueAtIndexFromFile<Settings>(file, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Serializer.DeserializeJsonValueAtIndexFromFile<Settings>(file, -1));
    }

    [Fact] // polymorphic
    public void Polymorphism_DiscoveredTypesRoundTripByDiscriminator()
    {
        // Scans the given assembly for Shape subclasses that carry a Discriminator, and names the
        // JSON type property "kind".
        var registrations = PolymorphicDiscovery.Discover<Shape>(new[] { typeof(Shape).Assembly }, "kind", null, null);
        Assert.Equal(2, registrations.Count);
        // The settings built from this profile are used both to serialize and to read back.
        var settings = new Serializer.PolymorphicJsonProfile(registrations).GetSettings();
        string text = JsonConvert.SerializeObject(new List<Shape> { new Circle { Radius = 2 }, new Square { Side = 3 } }, settings);
        Assert.Contains("\"kind\": \"circle\"", text);
        var back = JsonConvert.DeserializeObject<List<Shape>>(text, settings)!;
        Assert.Equal(2, Assert.IsType<Circle>(back[0]).Radius);
        Assert.IsType<Square>(back[1]);
        // An unknown discriminator value fails to read.
        Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<Shape>("{\"kind\":\"triangle\"}", settings));
        // A shape held by a shape keeps its type; one stored without kind, as before, still reads as its declared type.
        string nested = JsonConvert.SerializeObject(new Circle { Radius = 1, Inner = new Square { Side = 4 } }, settings);
        Assert.Equal(4, Assert.IsType<Square>(Assert.IsType<Circle>(JsonConvert.DeserializeObject<Shape>(nested, settings)).Inner).Side);
        Assert.Equal(1, Assert.IsType<Square>(JsonConvert.DeserializeObject<Shape>("{\"kind\":\"square\",\"Hole\":{\"Radius\":1}}", settings)).Hole!.Radius);
        var ring = new Circle { Radius = 1 };
        ring.Inner = new Square { Hole = ring }; // a loop through two shapes is cut, as the profile asks
        Assert.Null(Assert.IsType<Square>(JsonConvert.DeserializeObject<Circle>(JsonConvert.SerializeObject(ring, settings), settings)!.Inner).Hole);
    }

    [Fact]
    public async Task SqliteStateStore_WritesPagesAndComparesBeforeDelete()
    {
        using var dir = new TempDir();
        // The third argument is recorded with the database; reopening with another value fails at
        // the end of the test.
        using (var store = new SqliteStateStore(dir.Path, "state.db", "tests"))
        {
            // Three records are written in one batch to the collection "jobs".
            await store.WriteBatchAsync(new[] { new SqliteStateWrite("jobs", "a", "{\"Port\":1}"), new SqliteStateWrite("jobs", "b", "{\"Port\":2}"), new SqliteStateWrite("jobs", "c", "{\"Port\":3}") });
            Assert.Equal(2, store.ReadRecord<Settings>("jobs", "b")!.Port);
            // A page of 2 from the start gives keys a and b in key order, with HasMore set.
            // Passing LastKey ("b") continues with the single remaining record, c.
            var page = store.ReadCollectionPage<Settings>("jobs", null, 2);
            Assert.Equal(new[] { "a", "b" }, page.Items.Keys);
            Assert.True(page.HasMore);
            Assert.Single(store.ReadCollectionPage<Settings>("jobs", page.LastKey, 2).Items);
            // DeleteRecordAsync takes the expected stored JSON. A mismatch throws
            // InvalidDataException and keeps the record, a match deletes it and returns true, and
            // a repeat returns false because the key is gone.
            await Assert.ThrowsAsync<InvalidDataException>(() => store.DeleteRecordAsync("jobs", "a", "{\"Port\":9}"));
            Assert.True(await store.DeleteRecordAsync("jobs", "a", "{\"Port\":1}"));
            Assert.False(await store.DeleteRecordAsync("jobs", "a", "{\"Port\":1}"));
            Assert.Throws<IOException>(() => new SqliteStateStore(dir.Path, "state.db", "tests")); // lease held
        }
        // Once the first store is disposed its lease is released, so reopening works and sees b
        // and c.
        using (var reopened = new SqliteStateStore(dir.Path, "state.db", "tests"))
            Assert.Equal(2, reopened.ReadCollection<Settings>("jobs").Count);
        // The same file opened with a different third argument is refused.
        Assert.Throws<InvalidDataException>(() => new SqliteStateStore(dir.Path, "state.db", "other"));
    }

    [Fact] // storage path rules
    public void StoragePathPolicy_RefusesEscapesLinksAndOverlaps()
    {
        using var dir = new TempDir();
        string root = dir.Sub("root");
        // Relative paths use '/' and resolve below root.
        Assert.Equal(System.IO.Path.Combine(root, "a", "b.txt"), StoragePathPolicy.Resolve(root, "a/b.txt"));
        // Refused inputs: climbing out with "..", a backslash, the reserved device name CON, an
        // empty segment and a trailing space.
        foreach (var bad in new[] { "../x", "a\\b", "CON.txt", "a//b", "x " })
            Assert.Throws<InvalidDataException>(() => StoragePathPolicy.Resolve(root, bad));
        // A link inside root that points at root's parent would lead outside root, so resolving
        // through it is refused.
        Directory.CreateSymbolicLink(System.IO.Path.Combine(root, "link"), dir.Path);
        Assert.Throws<InvalidDataException>(() => StoragePathPolicy.Resolve(root, "link/file"));
        // A root that contains the other is refused. root and root2 pass even though one name
        // starts with the other.
        Assert.Throws<InvalidDataException>(() => StoragePathPolicy.RequireSeparateRoots(dir.Path, root));
        StoragePathPolicy.RequireSeparateRoots(root, dir.Sub("root2"));
    }

    [Fact] // workspace template
    public async Task WorkspaceTemplate_IsEditedMaterializedAndInventoried()
    {
        using var dir = new TempDir();
        // Starts from an empty draft; AddDirectory returns the new entry's path, which is then
        // used as the file's parent.
        var draft = new WorkspaceTemplateDraft(Array.Empty<WorkspaceTemplateEntry>());
        string docs = draft.AddDirectory("", "Docs");
        draft.AddFile(docs, "readme.txt", Encoding.UTF8.GetBytes("hello"));
        // Capture copies the Docs subtree, and Paste puts it at the root under a new name because
        // Docs is taken.
        string copy = draft.Paste(draft.Capture(docs), "");
        Assert.NotEqual(docs, copy);
        Assert.Throws<InvalidDataException>(() => draft.AddFile("", "docs", new byte[1])); // case-insensitive collision
        await WorkspaceTree.MaterializeAsync(dir.Path, draft.Snapshot());
        await WorkspaceTree.MaterializeAsync(dir.Path, draft.Snapshot()); // identical files are kept
        var tree = await WorkspaceTree.InventoryAsync(dir.Path);
        var file = tree.Single(e => e.RelativePath == "Docs/readme.txt");
        Assert.Equal(5, file.Length);
        Assert.Equal("2CF24DBA5FB0A30E26E83B2AC5B9E29E1B161E5C1FA7425E73043362938B9824", file.Sha256);
        // Four entries: Docs, its readme, the pasted copy and the copy's file.
        Assert.Equal(4, tree.Count);
        draft.ReplaceFile("Docs/readme.txt", Encoding.UTF8.GetBytes("changed"));
        // The file on disk now differs from the draft, so materializing refuses with IOException
        // and leaves the old text in place.
        await Assert.ThrowsAsync<IOException>(() => WorkspaceTree.MaterializeAsync(dir.Path, draft.Snapshot()));
        Assert.Equal("hello", File.ReadAllText(System.IO.Path.Combine(dir.Path, "Docs", "readme.txt")));
    }

    [Fact] // stable directory inventory
    public async Task StableInventory_KeepsIdsAcrossScansAndFlagsMissingFiles()
    {
        using var dir = new TempDir();
        string user = dir.Sub("user"), state = dir.Sub("state");
        // Two files of three bytes each.
        File.WriteAllText(System.IO.Path.Combine(user, "a.txt"), "abc");
        File.WriteAllText(System.IO.Path.Combine(user, "b.txt"), "def");
        Guid id;
        // The state folder keeps the inventory between instances, so ids survive disposal.
        using (var inventory = new StableDirectoryInventory(user, state))
        {
            var first = await inventory.ScanAsync(TimeSpan.FromMilliseconds(10), 1000);
            Assert.Equal(2, first.Entries.Count);
            id = first.Entries.Single(e => e.RelativePath == "a.txt").Id;
            Assert.Throws<IOException>(() => new StableDirectoryInventory(user, state)); // state is locked
        }
        // A file deleted between scans stays listed, flagged IsMissing, instead of vanishing.
        File.Delete(System.IO.Path.Combine(user, "b.txt"));
        using (var inventory = new StableDirectoryInventory(user, state))
        {
            var second = await inventory.ScanAsync(TimeSpan.FromMilliseconds(10), 1000);
            // Same id as in the first scan, read back from the state folder.
            Assert.Equal(id, second.Entries.Single(e => e.RelativePath == "a.txt").Id);
            Assert.True(second.Entries.Single(e => e.RelativePath == "b.txt").IsMissing);
            var newId = Guid.NewGuid();
            // Adopting a new identity for a.txt with these length and digest arguments is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => inventory.AdoptIdentityAsync("a.txt", newId, 3, new string('0', 64)));
            using var cancel = new CancellationTokenSource(100);
            // The 100 ms token cancels the scan before it completes.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => inventory.ScanAsync(TimeSpan.FromSeconds(30), 1000, cancel.Token));
            Assert.True(inventory.IsDirty); // nothing was saved, so the next scan is still due
        }
        Assert.Empty(Directory.GetFiles(state, "*.inventory"));
        // A state folder equal to the user folder is refused; Path.Combine with one argument
        // returns that argument unchanged.
        Assert.Throws<InvalidDataException>(() => new StableDirectoryInventory(user, System.IO.Path.Combine(user)));
    }

    [Fact]
    public void Zip_FolderRoundTripsWithPassword()
    {
        using var dir = new TempDir();
        string source = dir.Sub("src");
        Directory.CreateDirectory(System.IO.Path.Combine(source, "sub"));
        File.WriteAllText(System.IO.Path.Combine(source, "sub", "x.txt"), "zip me");
        string archive = System.IO.Path.Combine(dir.Path, "out.zip");
        // A folder zipped with a password and restored with the same password keeps its sub folder
        // layout.
        Zip.ZipFolderWithPassword(source, archive, "s3cret");
        Zip.UnzipFolderWithPassword(archive, System.IO.Path.Combine(dir.Path, "ok"), "s3cret");
        Assert.Equal("zip me", File.ReadAllText(System.IO.Path.Combine(dir.Path, "ok", "sub", "x.txt")));
        // A wrong password fails; any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => Zip.UnzipFolderWithPassword(archive, System.IO.Path.Combine(dir.Path, "bad"), "wrong"));
        // Plain ZipFolder writes over the same archive path.
        Zip.ZipFolder(source, archive);
        Zip.UnzipFolder(archive, System.IO.Path.Combine(dir.Path, "plain"));
        Assert.True(File.Exists(System.IO.Path.Combine(dir.Path, "plain", "sub", "x.txt")));
        // A missing source folder raises DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => Zip.ZipFolder(System.IO.Path.Combine(dir.Path, "none"), archive));
    }
}
