using System.Text.Json;

namespace QuameRa.Core.Tools;

/// <summary>The last rename, saved so its old names can be put back: when it ran and every rename it made, in order.</summary>
public sealed class RenameJournal
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTime When { get; set; }

    public IReadOnlyList<RenameMove> Moves { get; set; } = [];

    /// <summary>The journal at <paramref name="path"/>, or null when there is none or it can't be read.</summary>
    public static RenameJournal? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RenameJournal>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Forgets the journal, so there is nothing left to undo.</summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Writes the journal, through a passing file so a half-written one never replaces a good one.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, true);
    }
}
