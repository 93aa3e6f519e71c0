namespace QuameRa.Core.Tools;

public sealed class BootReport
{
    public DateTime RequestedUtc { get; set; }
    public DateTime BootUtc { get; set; }                     // we saw Windows start
    public DateTime? SignInUtc { get; set; }                  // you got to the desktop
    public DateTime? ReadyUtc { get; set; }                   // and it had settled (CPU flat)

    public List<BootItem> Items { get; set; } = new();

    // Windows own numbers, when they could be read.
    public long WindowsBootMs { get; set; }
    public long WindowsMainPathMs { get; set; }
    public long WindowsPostBootMs { get; set; }
    public bool WindowsLogRead { get; set; }

    // The three parts of a restart. Our clock starts when you ask for the reboot,
    // Windows itself only knows when it has started, and sign in only gets us onto the desktop.
    public TimeSpan ShutdownAndRestart => Clamp(BootUtc - RequestedUtc);
    public TimeSpan? WindowsStarting => SignInUtc is { } s ? Clamp(s - BootUtc) : null;
    public TimeSpan? DesktopLoading => SignInUtc is { } a && ReadyUtc is { } b ? Clamp(b - a) : null;
    /// <summary>
    /// The total runs to the latest stage reached: ready, else sign-in, else the boot itself.
    /// </summary>
    public TimeSpan Total => Clamp((ReadyUtc ?? SignInUtc ?? BootUtc) - RequestedUtc);

    /// <summary>
    /// Timestamps from different clocks can make a step come out negative; it shows as zero rather
    /// than below it.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}

// One boot in the history we keep.
public sealed record BootHistoryEntry(DateTime RequestedUtc, double TotalSeconds);
