using System.Security.Cryptography;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;

namespace VsSimulatorDiag.Services;

/// <summary>The photos copied or moved by a transfer, the ones that failed, and whether it was stopped.</summary>
internal sealed record TransferReport(List<string> Sources, List<string> Errors, bool Cancelled);

/// <summary>The image files of a lot folder: fingerprints, numbered copy and transfers.</summary>
internal static class ImageLot
{
    static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".bmp", ".jpg", ".jpeg", ".tif", ".tiff" };

    /// <summary>SHA-256 of the bytes, in hexadecimal: the hash of a <see cref="SourceImage"/>.</summary>
    internal static string Digest(Stream stream) => Convert.ToHexString(SHA256.HashData(stream));

    /// <summary>
    /// The path of an image of the lot: relative paths resolve against the folder, which gives
    /// null when there is no folder. The file need not exist any more.
    /// </summary>
    internal static string? Resolve(string? folder, string path) =>
        string.IsNullOrEmpty(folder) && !Path.IsPathRooted(path) ? null : Path.GetFullPath(Path.Combine(folder ?? "", path));

    /// <summary>
    /// Lists the images under the folder, sorted by relative path. A fingerprint of the journal's
    /// lot index is reused when the length and modification time are unchanged. The first
    /// sub-folder Conforme or NonConforme gives the reference OK or NG.
    /// </summary>
    internal static List<SourceImage> Index(string location, CancellationToken token, IProgress<(int Files, int Photos)>? progress,
        Journal journal, Action<int>? reused = null, bool allowEmpty = false)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
        var known = journal.LoadLotIndex(folder) ?? new(StringComparer.OrdinalIgnoreCase);
        var stamps = new Dictionary<string, ImageStamp>(StringComparer.OrdinalIgnoreCase);
        var images = new List<SourceImage>();
        int files = 0, again = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (Extensions.Contains(Path.GetExtension(file))) Add(file);
            progress?.Report((++files, images.Count));
        }
        if (images.Count == 0 && !allowEmpty) throw new InvalidDataException(ResDiagnostic.LeDossierNeContientAucuneImagePriseEn);
        journal.SaveLotIndex(folder, stamps);
        reused?.Invoke(again);
        return images;

        void Add(string file)
        {
            var path = Path.GetRelativePath(folder, file);
            var info = new FileInfo(file);
            var stamp = known.GetValueOrDefault(path);
            if (stamp != null && stamp.Length == info.Length && stamp.Modified == info.LastWriteTimeUtc.Ticks) again++;
            else using (var s = info.OpenRead()) stamp = new(info.Length, info.LastWriteTimeUtc.Ticks, Digest(s));
            stamps[path] = stamp;
            var top = path.Split(Path.DirectorySeparatorChar)[0];
            images.Add(new SourceImage(path, stamp.Hash, path == top ? null
                : top.Equals("Conforme", StringComparison.OrdinalIgnoreCase) ? "OK"
                : top.Equals("NonConforme", StringComparison.OrdinalIgnoreCase) ? "NG" : null));
        }
    }

    /// <summary>
    /// Copies the lot into destination/prefix-lot, keeping sub-folders and naming each image
    /// prefix-number. The copy is built aside and appears whole, or not at all.
    /// </summary>
    internal static void CopyNumbered(string folder, List<SourceImage> lot, string destination, string prefix, int start, int digits, CancellationToken token)
    {
        if (prefix.Length == 0 || prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || prefix.Trim('.').Length == 0)
            throw new InvalidDataException(ResDiagnostic.LePrefixeDoitEtreUnNomDeFichier);
        var target = Path.GetFullPath(Path.Combine(destination, prefix + "-lot"));
        var relative = Path.GetRelativePath(folder, target);
        if (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException(ResDiagnostic.ChoisisUnDossierDeDestinationExterieurAuLot);
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException(ResDiagnostic.UnLotDeCeNomExisteDejaDans + " " + destination);
        var work = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var number = start;
            foreach (var image in lot)
            {
                token.ThrowIfCancellationRequested();
                var copy = Path.Combine(work, Path.GetDirectoryName(image.Path) ?? "",
                    prefix + "-" + number++.ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture) + Path.GetExtension(image.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(Resolve(folder, image.Path)!, copy);
            }
            Directory.CreateDirectory(work);
            Directory.Move(work, target);
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }

    /// <summary>
    /// Copies, or moves through the journal so that trials still find them, the photos of the
    /// rows into destination. A failure is listed and the next photo goes on; a stop ends the
    /// transfer with what was done.
    /// </summary>
    internal static TransferReport TransferSelection(IEnumerable<InspectionRow> rows, string destination, bool move, Journal journal, CancellationToken token)
    {
        var report = new TransferReport([], [], false);
        foreach (var row in rows.DistinctBy(r => r.Photo ?? r.File, StringComparer.OrdinalIgnoreCase))
        {
            if (token.IsCancellationRequested) return report with { Cancelled = true };
            var source = row.Photo;
            try
            {
                if (source is null || !File.Exists(source)) throw new FileNotFoundException(ResDiagnostic.Format("ImageNotFound", source ?? row.File));
                var target = Path.Combine(destination, Path.GetFileName(source));
                if (move) journal.MovePhoto(row.Source.Hash, source, target);
                else File.Copy(source, target);
                report.Sources.Add(source);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                report.Errors.Add((source ?? row.File) + " : " + error.Message);
            }
        }
        return report;
    }
}
