/*
 * Keeps a newest-first list of program changes and stores it as indented JSON, with enum values
 * written as their names, in history.json inside a given folder. Load turns a missing, unreadable
 * or malformed file into an empty history. Add builds a record from an InstalledProgram and puts
 * it at the front but does not write anything, so callers must call Save afterwards. Each record
 * works out whether it can be undone from its kind and the backup or startup key it holds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameRa.Core.Programs;

/// <summary>One thing QuameRa did, written down so it can be undone.</summary>
public sealed class ProgramRecord
{
    /// <summary>
    /// "N" gives 32 hex digits with no hyphens; a loaded record's saved Id replaces this fresh one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ProgramChange Change { get; set; }
    public DateTime When { get; set; }
    public string Program { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? RegistryBackup { get; set; }
    public string? StartupKey { get; set; }
    public DateTime? RestoredOn { get; set; }

    /// <summary>
    /// Worked out on each read, not stored: a registry change needs its backup file name, a startup
    /// entry needs its key, an uninstall is never undoable, and any other kind counts as undoable.
    /// </summary>
    [JsonIgnore]
    public bool Restorable => Change switch
    {
        ProgramChange.Uninstalled => false,
        ProgramChange.DeletedEntry or ProgramChange.Renamed or ProgramChange.LeftoverKeys => RegistryBackup is not null,
        ProgramChange.LeftoverStartup => StartupKey is not null,
        _ => true
    };

    [JsonIgnore]
    public string What => Change switch
    {
        ProgramChange.DeletedEntry => "Entry Deleted",
        ProgramChange.Renamed => "Renamed",
        ProgramChange.Uninstalled => "Uninstalled",
        ProgramChange.LeftoverKeys => "Leftover Registry Keys",
        ProgramChange.LeftoverFile => "Leftover File or Folder",
        ProgramChange.LeftoverStartup => "Leftover Startup Entry",
        _ => Change.ToString()
    };
}

/// <summary>What Programs Tools has changed, kept so any of it can be put back.</summary>
public sealed class ProgramHistory
{
    public List<ProgramRecord> Records { get; set; } = new();

    public const string FolderName = "Programs History";
    public const string FileName = "history.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Reads the history saved in a restore folder; a missing or damaged file is just an empty history.</summary>
    public static ProgramHistory Load(string folder)
    {
        try
        {
            var file = Path.Combine(folder, FileName);
            // A file holding just the JSON null deserializes to null, which also becomes an empty
            // history.
            return File.Exists(file) ? JsonSerializer.Deserialize<ProgramHistory>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A damaged file is then overwritten by the next Save.
            return new();
        }
    }

    /// <summary>Saves the history to its folder, writing to a temporary file first and then replacing.</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, FileName);
        // The new JSON is written beside the old file first, so a failed write leaves the previous
        // history intact.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, file, overwrite: true);
    }

    public ProgramRecord Add(ProgramChange change, InstalledProgram program, string detail, DateTime when, string? registryBackup = null, string? startupKey = null)
    {
        var record = new ProgramRecord
        {
            Change = change,
            Program = program.Name,
            Publisher = program.Publisher,
            Version = program.Version,
            Detail = detail,
            When = when,
            RegistryBackup = registryBackup,
            StartupKey = startupKey
        };
        // Inserting at index 0 keeps the newest record first.
        Records.Insert(0, record);
        return record;
    }
}
