using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>One saved task.</summary>
public sealed record TaskBackup(string File, string TaskPath, string Program, DateTime SavedAt, string Reason)
{
    /// <summary>
    /// "\A\B" gives "B". A path with no backslash gives the whole path.
    /// </summary>
    public string Name   => TaskPath[(TaskPath.LastIndexOf('\\') + 1)..];
    /// <summary>
    /// "\A\B" gives "\A". A root task such as "\B" has its backslash at index 0, so it gets "\",
    /// and so does a path with no backslash at all.
    /// </summary>
    public string Folder => TaskPath.LastIndexOf('\\') is > 0 and var i ? TaskPath[..i] : "\\";
}

/// <summary>
/// Task scheduler tasks saved as their XML, one file each, with an index
/// that records which task each file came from, when and why.
///
/// The one thing the file does NOT carry is a password: a task that logs
/// on with a password needs it typed again before it can be registered.
/// </summary>
public sealed class ScheduledTaskBackups
{
    public const string BeforeDelete = "Before Delete";
    public const string Manual = "Backed Up";
    public const string BeforeRestore = "Before Restore";

    private const string IndexName = "index.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ScheduledTaskBackups(string folder) => Folder = folder;

    public string Folder { get; }

    public string Save(string taskPath, string xml, string program, string reason, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(xml))
            throw new InvalidDataException("Windows gave back an empty task.");
        Directory.CreateDirectory(Folder);

        // "\A\B" becomes "A B" plus the local time as yyyy-MM-dd HHmmss. The stamp only resolves
        // to the second.
        var stem = SafeFileName(taskPath.Trim('\\').Replace('\\', ' ').Trim()) + " " + now.ToString("yyyy-MM-dd HHmmss");
        var path = Path.Combine(Folder, stem + ".xml");
        // A second save of the same task in the same second becomes "... (2).xml", then "(3)", and
        // never overwrites.
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(Folder, $"{stem} ({n}).xml");
        // Written as UTF-16 little-endian with a byte order mark.
        File.WriteAllText(path, xml, new System.Text.UnicodeEncoding(false, true));

        // An index that is missing or unreadable reads as empty, so this save rewrites it with one
        // row. The older files are still listed from their XML.
        var index = ReadIndex();
        index.Add(new(Path.GetFileName(path), taskPath, program, now, reason));
        // Written to a .tmp file and moved over the index, so an interrupted write leaves the old
        // index whole.
        var staging = Path.Combine(Folder, IndexName + ".tmp");
        File.WriteAllText(staging, JsonSerializer.Serialize(index, Json));
        File.Move(staging, Path.Combine(Folder, IndexName), true);
        return path;
    }

    public List<TaskBackup> List()
    {
        if (!Directory.Exists(Folder)) return [];
        // Duplicate rows for one file keep the last. Matching ignores case, as Windows file names
        // do.
        var indexed = ReadIndex().GroupBy(b => b.File, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var all = new List<TaskBackup>();
        foreach (var file in Directory.EnumerateFiles(Folder, "*.xml"))
        {
            var name = Path.GetFileName(file);
            if (indexed.TryGetValue(name, out var row)) { all.Add(row with { File = name }); continue; }
            string xml;
            // Files that cannot be read are skipped rather than failing the whole list.
            try { xml = File.ReadAllText(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            /* Not in the index: the task's own URI names it, else the file name. */
            if (xml.Contains("<Task", StringComparison.Ordinal))
                all.Add(new TaskBackup(name, UriFrom(xml) ?? @"\" + Path.GetFileNameWithoutExtension(name),
                                       "", File.GetLastWriteTime(file), Manual));
        }
        // Within one task name and folder, the newest backup comes first.
        return all.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                  .ThenBy(b => b.Folder, StringComparer.CurrentCultureIgnoreCase)
                  .ThenByDescending(b => b.SavedAt).ToList();
    }

    public string PathOf(TaskBackup backup) => Path.Combine(Folder, backup.File);

    /// <summary>True when the task logs on with a password: that task needs one
    /// typed again before it can be registered.</summary>
    public static bool UsesPassword(string xml) =>
        Regex.IsMatch(xml, @"<LogonType>\s*Password\s*</LogonType>");

    public static string? UriFrom(string xml)
    {
        var m = Regex.Match(xml, @"<URI>\s*([^<]+?)\s*</URI>");
        if (!m.Success) return null;
        // Turns entities such as &amp; in the URI back into characters.
        var u = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
        // "A\B" becomes "\A\B", so it matches the TaskPath form.
        return !u.StartsWith('\\') ? @"\" + u : u;
    }

    public static string SafeFileName(string name)
    {
        // The Windows-invalid characters are added explicitly, because other platforms report
        // fewer invalid characters.
        var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        // Trailing dots are trimmed because Windows drops them from file names.
        var cleaned = new string(name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // Capped at 120 characters. An empty result falls back to "Task".
        if (cleaned.Length > 120) cleaned = cleaned[..120].TrimEnd();
        return cleaned.Length == 0 ? "Task" : cleaned;
    }

    private List<TaskBackup> ReadIndex()
    {
        var path = Path.Combine(Folder, IndexName);
        try { return !File.Exists(path) ? [] : JsonSerializer.Deserialize<List<TaskBackup>>(File.ReadAllText(path), Json) ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
}
