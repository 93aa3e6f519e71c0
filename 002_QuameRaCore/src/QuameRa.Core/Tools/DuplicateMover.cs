using System.Globalization;
using System.Text;
using System.Text.Json;

namespace QuameRa.Core.Tools;

/// <summary>Moves exact duplicates out of the way into one folder, and can put them back.</summary>
public static class DuplicateMover
{
    /// <summary>The list kept in each duplicates folder.</summary>
    public const string ListName = "moves.json";

    /// <summary>The human-readable copy of each duplicates folder's list.</summary>
    public const string ReportName = "Duplicate Report.csv";

    /// <summary>
    /// Shared by the list reader and writer so both use the same JSON settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Every duplicates folder is named after this word.</summary>
    public const string BatchPrefix = "Duplicates ";

    /// <summary>The folder a move puts into: <c>Duplicates &lt;time&gt;</c>, to the second.</summary>
    public static string BatchFolder(string target, DateTime when) =>
        Path.Combine(target, BatchPrefix + when.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture));

    /// <summary>Where a moved file goes inside its duplicates folder, so the part of the path that told it apart stays visible.</summary>
    public static string PlaceFor(string batch, string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // The root is cut off so the rest is relative; Path.Combine would otherwise drop the batch
        // folder in front of a rooted path.
        var within = full[root.Length..];
        // The root becomes one folder name: "C:\" gives "C", and "\\host\share" gives
        // "host_share". A root that trims to nothing, such as "/", adds no folder level.
        var drive = root.Trim('\\', '/').Replace(":", "").Replace('\\', '_').Replace('/', '_');
        return drive.Length == 0 ? Path.Combine(batch, within) : Path.Combine(batch, drive, within);
    }

    /// <summary>
    /// Moves each given file (with the path it duplicated, and the digest they checked out at) into a
    /// <c>Duplicates &lt;time&gt;</c> folder under <paramref name="target"/>, keeping its path beneath it.
    /// Anything that can't be moved is reported rather than lost: it may be gone since the search, or in
    /// use. The list is written out even when the move stops partway, so the folder can always be put back.
    /// </summary>
    public static (DuplicateMoveBatch Batch, List<(string Path, string Reason)> Skipped) Move(
        string target,
        IReadOnlyList<(DuplicateFile Copy, string Kept, string Hash)> items,
        DateTime when, Action<int>? progress = null, CancellationToken ct = default)
    {
        var batch = new DuplicateMoveBatch { MovedOn = when, Folder = BatchFolder(target, when) };
        // Names go to the second, so a second move in the same second gets " (2)", then " (3)",
        // and so on, instead of mixing into an earlier batch.
        for (var n = 2; Directory.Exists(batch.Folder); n++) batch.Folder = BatchFolder(target, when) + $" ({n})";
        Directory.CreateDirectory(batch.Folder);
        var skipped = new List<(string, string)>();
        try
        {
            var done = 0;
            foreach (var (copy, kept, hash) in items)
            {
                ct.ThrowIfCancellationRequested();
                // Reports how many items came before this one, so the first call passes 0.
                progress?.Invoke(done++);
                var placed = PlaceFor(batch.Folder, copy.Path);
                try
                {
                    var file = new FileInfo(copy.Path);
                    if (!file.Exists) { skipped.Add((copy.Path, "It's no longer there.")); continue; }
                    // Only the length is compared here; the digest is stored as given, not
                    // recomputed.
                    if (file.Length != copy.Size) { skipped.Add((copy.Path, "It changed since the search.")); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(placed)!);
                    File.Move(copy.Path, placed);
                    // Recorded only after the move succeeds, so the list never names a file that
                    // wasn't moved.
                    batch.Moves.Add(new DuplicateMove { From = copy.Path, To = placed, Kept = kept, Size = copy.Size, Hash = hash });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    skipped.Add((copy.Path, ex.Message));
                }
            }
        }
        finally { Save(batch); }
        return (batch, skipped);
    }

    /// <summary>Every duplicates folder under <paramref name="target"/>, newest first. Folders whose list can't be read are passed over.</summary>
    public static List<DuplicateMoveBatch> List(string target)
    {
        var batches = new List<DuplicateMoveBatch>();
        if (!Directory.Exists(target)) return batches;
        IEnumerable<string> folders;
        try { folders = Directory.EnumerateDirectories(target, BatchPrefix + "*").ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return batches; }
        foreach (var folder in folders)
        {
            try
            {
                var path = Path.Combine(folder, ListName);
                if (!File.Exists(path)) continue;
                var batch = JsonSerializer.Deserialize<DuplicateMoveBatch>(File.ReadAllText(path), Json);
                if (batch == null) continue;
                // The folder it was actually found in replaces whatever folder the list stored.
                batch.Folder = folder;
                batches.Add(batch);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        }
        // Ordered by the stored move time, not by folder name.
        return batches.OrderByDescending(b => b.MovedOn).ToList();
    }

    /// <summary>Puts <paramref name="move"/> back. Returns why it couldn't be, or null.</summary>
    public static string? Restore(DuplicateMoveBatch batch, DuplicateMove move, DateTime when)
    {
        // A move is put back at most once; a second try fails before touching the disk.
        if (move.RestoredOn != null) return "It was already put back.";
        try
        {
            if (!File.Exists(move.To)) return "It's no longer in the duplicates folder.";
            // The file at the old place is never overwritten.
            if (File.Exists(move.From)) return "Another file is already at its old place.";
            Directory.CreateDirectory(Path.GetDirectoryName(move.From)!);
            File.Move(move.To, move.From);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ex.Message;
        }
        // Marked and saved only after the file is back, so the list never claims a restore that
        // didn't happen.
        move.RestoredOn = when;
        Save(batch);
        return null;
    }

    /// <summary>Writes the list and the report. Done together since the report is always built from the list.</summary>
    public static void Save(DuplicateMoveBatch batch)
    {
        Directory.CreateDirectory(batch.Folder);
        var path = Path.Combine(batch.Folder, ListName);
        // The list goes to a temporary file first and then replaces the old one, so a write cut
        // short leaves the previous list whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(batch, Json));
        File.Move(path + ".tmp", path, true);
        // The byte order mark marks the report as UTF-8 for programs that open it.
        File.WriteAllText(Path.Combine(batch.Folder, ReportName), Report(batch), new UTF8Encoding(true));
    }

    public static string Report(DuplicateMoveBatch batch)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Status,Kept Copy (Original),Duplicate Was At,Duplicate Is Now At,Size (Bytes),SHA-256,Moved,Restored");
        // Case-insensitive sort on the kept copy, then the old path, so every duplicate of one
        // original sits together.
        foreach (var m in batch.Moves.OrderBy(m => m.Kept, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.From, StringComparer.OrdinalIgnoreCase))
            csv.AppendLine(string.Join(",",
                Csv(m.RestoredOn == null ? "Moved" : "Restored"),
                Csv(m.Kept), Csv(m.From), Csv(m.RestoredOn == null ? m.To : m.From),
                m.Size.ToString(CultureInfo.InvariantCulture), Csv(m.Hash), Csv(batch.MovedOn.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                Csv(m.RestoredOn?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "")));
        return csv.ToString();
    }

    /// <summary>
    /// Fields holding a comma, quote or line break are quoted, with inner quotes doubled: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
