namespace QuameRa.Core.Tools;

// Kept between sign-ins: a request left waiting, the last report, and the history.
public sealed class BootTimerState
{
    public DateTime? PendingSinceUtc { get; set; }
    /// <summary>
    /// This is the boot seen at request time. A restart has to come later than it.
    /// </summary>
    public DateTime? PendingBootUtc { get; set; }
    public BootReport? Last { get; set; }
    public List<BootHistoryEntry> History { get; set; } = new();
}
