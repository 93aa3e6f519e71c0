using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameRa.Core.Startup;

/// <summary>
/// One startup entry that was seen at some point, with what it was and when it was last there.
/// Kept so that an entry removed since can be put back, with the program it starts written down
/// first: a removed entry is nothing but a string, and a program's exe name is rarely what it
/// is called.
/// </summary>
public sealed partial class StartupRecord
{
    /// <summary>The same entry, told apart from one with the same name in another source.</summary>
    [JsonIgnore]
    public string Key => KeyOf(Source, FileName ?? Name);

    /// <summary>
    /// Upper-casing makes the ordinal comparisons on keys ignore case. For example,
    /// (UserStartupFolder, "App.lnk") gives "USERSTARTUPFOLDER|APP.LNK".
    /// </summary>
    public static string KeyOf(StartupSource source, string name) =>
        $"{source}|{name}".ToUpperInvariant();
    /// <summary>
    /// NameOf must pick the same name that Observe stores in FileName. Otherwise an item's key and
    /// its record's key drift apart, and every sighting starts a new record.
    /// </summary>
    public static string KeyOf(StartupItem item) => KeyOf(item.Source, NameOf(item));

    /// <summary>The part of an entry's name that can be looked up again after a reboot.</summary>
    private static string NameOf(StartupItem item) =>
        item.TaskPath ?? (item.FilePath is not null ? Path.GetFileName(item.FilePath) : null) ?? item.Name;
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public StartupSource Source { get; set; }
    public string? FileName { get; set; }

    public bool Enabled { get; set; } = true;

    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }

    /// <summary>Set when the entry has been gone since; cleared when it reappears.</summary>
    public DateTime? RemovedOn { get; set; }

    /// <summary>
    /// True when QuameRa took it, so putting it back is undoing our own change. False when
    /// the entry vanished on its own.
    /// </summary>
    public bool RemovedByQuameRa { get; set; }

    /// <summary>Copy of the .lnk taken before removing a Startup folder entry, for putting it back.</summary>
    public string? ShortcutCopy { get; set; }

    /// <summary>Where the registry value was backed up to, for an entry that lived in the registry.</summary>
    public string? RegistryBackup { get; set; }

    /// <summary>How many times this entry has come back after QuameRa removed it.</summary>
    public int TimesReturned { get; set; }
    public DateTime? LastReturned { get; set; }

    /// <summary>The running program the entry was judged to have come back to; empty when none seemed the cause.</summary>
    public string? ReturnedBy { get; set; }
}

/// <summary>
/// Everything startup repair has seen, kept between runs, and what can be put back from it. A
/// removed entry is a string with no file behind it, so this is what turns "restore" into putting
/// back the same program next time.
/// </summary>
public sealed class StartupHistory
{
    public const string FileName = "history.json";

    /// <summary>The name the protection snapshot and restore files sit under.</summary>
    public const string FolderName = "Startup History";

    /// <summary>
    /// Enums are stored by name, so the file keeps its meaning if StartupSource members are
    /// reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static StartupHistory Load(string folder)
    {
        try
        {
            var file = Path.Combine(folder, FileName);
            // A file holding just "null" deserializes to null, which also yields a fresh history.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<StartupHistory>(File.ReadAllText(file), Json) ?? new()
                : new StartupHistory();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or JsonException or NotSupportedException)
        {
            // An unreadable or corrupt file yields an empty history, and the next Save overwrites
            // it.
            return new StartupHistory();
        }
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, FileName);
        // Writing to a temp file and then moving it over the old one means an interrupted write
        // leaves the previous history intact. Errors here are not caught; they reach the caller.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// The setter is public so the deserializer can fill the list.
    /// </summary>
    public List<StartupRecord> Records { get; set; } = new();

    /// <summary>
    /// Folds what is there now into the record: new entries start a record, ones that come back
    /// after QuameRa removed them are counted and returned, ones that vanished are marked.
    /// Only records of the kind being observed are marked as vanished: scheduled tasks when
    /// <paramref name="tasks"/> is set, every other kind otherwise.
    /// </summary>
    public List<(StartupItem Item, StartupRecord Record)> Observe(
        IEnumerable<StartupItem> current, DateTime now, Func<StartupItem, string?> copyShortcut,
        bool tasks = false)
    {
        var returned = new List<(StartupItem, StartupRecord)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in current)
        {
            var key = StartupRecord.KeyOf(item);
            seen.Add(key);
            // A live record is preferred. Failing that, the most recently added removed record is
            // reused, so a returning entry keeps its latest history and copies.
            var record = Records.FirstOrDefault(r => r.Key == key && !r.IsRemoved)
                      ?? Records.LastOrDefault(r => r.Key == key);
            if (record is null)
            {
                record = new StartupRecord { FirstSeen = now };
                Records.Add(record);
            }
            else if (record.IsRemoved && record.RemovedByQuameRa)
            {
                record.TimesReturned++;
                record.LastReturned = now;
                // Cleared so the cause found for an earlier return does not carry over.
                record.ReturnedBy = null;
                returned.Add((item, record));
            }
            record.Name = item.Name;
            record.Command = item.Command;
            record.Source = item.Source;
            // This must stay in step with NameOf, or Key stops matching KeyOf(item).
            record.FileName = item.TaskPath ?? (item.FilePath is not null ? Path.GetFileName(item.FilePath) : null);
            record.Enabled = item.Enabled;
            record.LastSeen = now;
            record.RemovedOn = null;
            // Once the entry is back, a later removal has to be marked again through MarkRemoved.
            record.RemovedByQuameRa = false;
            // The shortcut is copied once and then kept. If copyShortcut returns null, the copy is
            // tried again on the next sighting.
            if (item.FilePath is not null && record.ShortcutCopy is null)
                record.ShortcutCopy = copyShortcut(item);
        }
        // This reads as (Source == ScheduledTask) == tasks. Each pass only sees its own kind, so
        // without this filter a pass would mark every entry of the other kind as vanished.
        foreach (var r in Records.Where(r => !r.IsRemoved && !seen.Contains(r.Key)
                                             && r.Source == StartupSource.ScheduledTask == tasks))
            r.RemovedOn = now;
        return returned;
    }

    public StartupRecord? Find(StartupItem item)
    {
        var key = StartupRecord.KeyOf(item);
        return Records.FirstOrDefault(r => r.Key == key && !r.IsRemoved);
    }

    /// <summary>
    /// Entries currently present that no record covers, which therefore have to be recorded
    /// BEFORE anything is switched off. Adding one later is too late: the snapshot then describes
    /// the broken state instead of the one to go back to, and a restore would switch the whole
    /// list off.
    /// </summary>
    public List<StartupItem> NotYetSeen(IEnumerable<StartupItem> current)
    {
        // Removed records do not count as known, so an entry that came back is listed as not yet
        // seen.
        var known = Records.Where(r => !r.IsRemoved).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        return current.Where(i => !known.Contains(StartupRecord.KeyOf(i))).ToList();
    }

    public void MarkRemoved(StartupItem item, string? registryBackup, DateTime now)
    {
        var key = StartupRecord.KeyOf(item);
        var record = Records.FirstOrDefault(r => r.Key == key && !r.IsRemoved);
        // With no live record, nothing is marked and the backup path is not stored.
        if (record is null) return;
        record.RemovedOn = now;
        record.RemovedByQuameRa = true;
        // This replaces any backup path from an earlier removal.
        record.RegistryBackup = registryBackup;
    }

    /// <summary>Marks a record as put back, so it no longer counts as removed by QuameRa.</summary>
    public void MarkRestored(StartupRecord r) => r.RemovedByQuameRa = false;

    /// <summary>
    /// True when there is enough recorded to put the entry back without reinstalling anything.
    /// A copy of a .lnk is enough for a Startup folder entry; a scheduled task can be put back
    /// when QuameRa removed it; everything else needs its command.
    /// </summary>
    public static bool CanRestore(StartupRecord r) => r.IsRemoved && r.Source switch
    {
        StartupSource.UserStartupFolder or StartupSource.CommonStartupFolder => r.ShortcutCopy is not null,
        StartupSource.ScheduledTask => r.RemovedByQuameRa,
        _ => r.Command.Length > 0,
    };
}
