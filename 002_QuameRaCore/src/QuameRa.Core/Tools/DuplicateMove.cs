namespace QuameRa.Core.Tools;

/// <summary>One duplicate moved out of the way: where it was, where it went, and the copy that was kept.</summary>
public sealed class DuplicateMove
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Kept { get; set; } = "";
    public long Size { get; set; }

    /// <summary>The SHA-256 the duplicate and the kept copy shared.</summary>
    public string Hash { get; set; } = "";

    /// <summary>When it was put back; null while it is in the duplicates folder.</summary>
    public DateTime? RestoredOn { get; set; }
}
