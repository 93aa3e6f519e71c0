using System.Text.Json.Serialization;

namespace QuameRa.Core.Tools;

/// <summary>One move of duplicates into a <c>Duplicates &lt;time&gt;</c> folder, saved there as its list.</summary>
public sealed class DuplicateMoveBatch
{
    public DateTime MovedOn { get; set; }

    /// <summary>The duplicates folder; set from where the list was found, so it isn't saved.</summary>
    [JsonIgnore]
    public string Folder { get; set; } = "";

    public List<DuplicateMove> Moves { get; set; } = new();
}
