/*
 * DiagFolder gives each test a temporary root holding a SQLite journal and the lot images the test
 * writes, and removes both on dispose. ImageLot.Index lists a lot's images with references from
 * subfolder names and fingerprints cached in the journal. CopyNumbered copies a lot under
 * sequential names and refuses bad targets. TransferSelection copies or moves the photos of
 * comparison rows and reports failures and cancellation. The journal records moves, so a later
 * comparison finds a moved photo.
 */
using System.IO;
using System.Threading;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Services;

namespace Program.Tests.VsSimulatorDiag;

/// <summary>A temporary folder holding a journal and the lot images a test writes.</summary>
public sealed class DiagFolder : IDisposable
{
    /// <summary>
    /// The journal lives in a journal subfolder of this root, so tests that count files at the root
    /// do not see it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("VsDiag-").FullName;
    internal Journal Journal { get; }
    public DiagFolder() => Journal = new Journal(Path.Combine(Root, "journal", "diagnostic.sqlite"));

    public string Write(string relative, params byte[] bytes)
    {
        var path = Path.Combine(Root, relative);
        // Creates any missing folders, so nested relative paths such as lot/Conforme/a.png can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the journal file open, which would make the recursive
        // delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

// A lot folder indexed with fingerprints kept in the journal, its numbered copy, and the
// transfer of a selection (export or move through the journal).
public class ImageLotTests
{
    [Fact]
    public void IndexGivesReferencesAndReusesUnchangedFingerprints()
    {
        using var d = new DiagFolder();
        // A Conforme subfolder yields the reference OK and NonConforme yields NG. A file at the
        // lot root has none, the .PNG extension is matched regardless of case, and notes.txt is
        // not an image.
        d.Write("lot/Conforme/a.png", 1, 2, 3);
        d.Write("lot/NonConforme/b.PNG", 4, 5);
        var c = d.Write("lot/c.bmp", 6);
        d.Write("lot/notes.txt", 7);
        var progress = new List<(int Files, int Photos)>();
        var reused = -1;
        var lot = ImageLot.Index(Path.Combine(d.Root, "lot") + Path.DirectorySeparatorChar, CancellationToken.None,
            new SyncProgress(progress), d.Journal, n => reused = n);

        Assert.Equal(new[] { ("c.bmp", (string?)null), (Path.Combine("Conforme", "a.png"), "OK"), (Path.Combine("NonConforme", "b.PNG"), "NG") },
            lot.Select(i => (i.Path, i.Reference)));
        using (var s = new MemoryStream(new byte[] { 1, 2, 3 }))
            Assert.Equal(ImageLot.Digest(s), lot[1].Hash);
        // On a first index nothing is found in the journal, so the callback reports 0 reused
        // fingerprints.
        Assert.Equal(0, reused);
        // The last progress report counts four files seen and three photos kept.
        Assert.Equal((4, 3), progress[^1]);
        // The lot is saved under its full path without the trailing separator.
        Assert.Equal(new[] { Path.Combine(d.Root, "lot") }, d.Journal.SavedFolders());

        File.WriteAllBytes(c, new byte[] { 9, 9 });
        // The rewritten file gets a new time, so it is hashed again; the two unchanged files reuse
        // their stored fingerprints.
        File.SetLastWriteTimeUtc(c, DateTime.UtcNow.AddMinutes(1));
        var again = ImageLot.Index(Path.Combine(d.Root, "lot"), CancellationToken.None, null, d.Journal, n => reused = n);
        Assert.Equal(2, reused);
        using (var s = new MemoryStream(new byte[] { 9, 9 }))
            Assert.Equal(ImageLot.Digest(s), again[0].Hash);
    }

    [Fact]
    public void FolderWithoutImagesIsRefusedUnlessEmptyIsAllowed()
    {
        using var d = new DiagFolder();
        d.Write("lot/readme.txt", 1);
        // Without the allow-empty flag, a folder with no image is an error; with it, the result is
        // an empty list.
        Assert.Throws<InvalidDataException>(() => ImageLot.Index(Path.Combine(d.Root, "lot"), CancellationToken.None, null, d.Journal));
        Assert.Empty(ImageLot.Index(Path.Combine(d.Root, "lot"), CancellationToken.None, null, d.Journal, null, true));
    }

    [Fact]
    public void NumberedCopyKeepsSubFoldersAndRefusesBadTargets()
    {
        using var d = new DiagFolder();
        d.Write("lot/Conforme/a.png", 1);
        d.Write("lot/Conforme/b.png", 2);
        d.Write("lot/z.png", 3);
        var folder = Path.Combine(d.Root, "lot");
        var lot = ImageLot.Index(folder, CancellationToken.None, null, d.Journal);
        var destination = Path.Combine(d.Root, "out");

        // Numbering starts at 7 with three digits and follows lot order (Conforme/a, Conforme/b,
        // z). The copy folder is the prefix joined to the source folder name, and subfolders are
        // kept.
        ImageLot.CopyNumbered(folder, lot, destination, "P", 7, 3, CancellationToken.None);
        var copy = Path.Combine(destination, "P-lot");
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(copy, "Conforme", "P-007.png")));
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(copy, "Conforme", "P-008.png")));
        Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(copy, "P-009.png")));
        Assert.Single(Directory.GetDirectories(destination));

        // A second copy with the same prefix would target the existing P-lot folder.
        Assert.Throws<IOException>(() => ImageLot.CopyNumbered(folder, lot, destination, "P", 1, 4, CancellationToken.None));
        // A destination inside the source lot is refused.
        Assert.Throws<InvalidDataException>(() => ImageLot.CopyNumbered(folder, lot, Path.Combine(folder, "Conforme"), "Q", 1, 4, CancellationToken.None));
        // A prefix containing a path separator is refused.
        Assert.Throws<InvalidDataException>(() => ImageLot.CopyNumbered(folder, lot, destination, "a/b", 1, 4, CancellationToken.None));
        // A stopped copy leaves nothing behind.
        Assert.Throws<OperationCanceledException>(() => ImageLot.CopyNumbered(folder, lot, destination, "R", 1, 4, new CancellationToken(true)));
        // The cancelled copy with prefix R left no folder, so only P-lot remains.
        Assert.Single(Directory.GetDirectories(destination));
    }

    [Fact]
    public void ExportCopiesTheSelectionAndListsFailures()
    {
        using var d = new DiagFolder();
        d.Write("lot/a.png", 1);
        var gone = d.Write("lot/b.png", 2);
        var folder = Path.Combine(d.Root, "lot");
        // Rows come from the lot indexed while both files exist; b.png is then deleted so that its
        // transfer fails.
        var rows = new Comparison(ImageLot.Index(folder, CancellationToken.None, null, d.Journal), folder, null, null, [], [], null).Rows;
        File.Delete(gone);
        var destination = Directory.CreateDirectory(Path.Combine(d.Root, "out")).FullName;

        // false copies rather than moves. Sources lists only files that were transferred, and the
        // missing file becomes one entry in Errors.
        var report = ImageLot.TransferSelection(rows, destination, false, d.Journal, CancellationToken.None);
        Assert.Equal(new[] { Path.Combine(folder, "a.png") }, report.Sources);
        Assert.Single(report.Errors);
        Assert.False(report.Cancelled);
        Assert.True(File.Exists(Path.Combine(folder, "a.png")));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(destination, "a.png")));

        // With a token already cancelled, the report is flagged as cancelled and nothing is
        // transferred.
        var stopped = ImageLot.TransferSelection(rows, destination, false, d.Journal, new CancellationToken(true));
        Assert.True(stopped.Cancelled);
        Assert.Empty(stopped.Sources);
    }

    [Fact]
    public void MovedPhotoOfATrialIsFoundAtItsNewPlace()
    {
        using var d = new DiagFolder();
        var old = d.Write("old/x.png", 5);
        var image = new SourceImage("x.png", "H1", null);
        // The trial records the old folder, so a comparison built only from trial B's loaded data
        // resolves the photo there, with no lot given.
        var trial = d.Journal.Start("t", Path.Combine(d.Root, "old"), "1 · P", [image], []);
        var data = d.Journal.Load(trial);
        var rows = new Comparison([], "", null, data, [], [], null).Rows;
        Assert.Equal(old, rows[0].Photo);
        var destination = Directory.CreateDirectory(Path.Combine(d.Root, "moved")).FullName;

        // true moves the file, so it is gone from its old place.
        var report = ImageLot.TransferSelection(rows, destination, true, d.Journal, CancellationToken.None);
        Assert.Equal(new[] { old }, report.Sources);
        Assert.False(File.Exists(old));
        // The journal's MovedPhotos list lets a new comparison point the same row at the
        // destination.
        var moved = new Comparison([], "", null, data, [], [], null, movedPhotos: d.Journal.MovedPhotos()).Rows;
        Assert.Equal(Path.Combine(destination, "x.png"), moved[0].Photo);
    }
}

/// <summary>Reports at once on the calling thread, unlike Progress.</summary>
sealed class SyncProgress(List<(int, int)> into) : IProgress<(int Files, int Photos)>
{
    /// <summary>
    /// Adds each report to the list during the call, so progress[^1] can be read as soon as Index
    /// returns.
    /// </summary>
    public void Report((int Files, int Photos) value) => into.Add(value);
}
