namespace QuameRa.Core.Tools;

/// <summary>
/// One thing that took part in starting the computer: a driver, service or program Windows timed,
/// or a program that started at sign-in. Saved with the boot report, so every member can be set.
/// </summary>
public sealed class BootItem
{
    public string Name { get; set; } = "";

    /// <summary>What it is, such as "Driver", "Service", "Startup Program" or "Other Program".</summary>
    public string Kind { get; set; } = "";

    /// <summary>The file it runs; empty when Windows didn't say.</summary>
    public string Path { get; set; } = "";

    /// <summary>The startup entry that starts it; empty when none does.</summary>
    public string StartupName { get; set; } = "";

    /// <summary>Seconds after sign-in it started; null when it wasn't seen running.</summary>
    public double? StartedAfterSignIn { get; set; }

    /// <summary>Processor time it used while the computer was starting.</summary>
    public long CpuMs { get; set; }

    /// <summary>Bytes it read and wrote while the computer was starting.</summary>
    public long DiskBytes { get; set; }

    /// <summary>The delay Windows measured it adding to the start.</summary>
    public long DelayMs { get; set; }

    public BootImpact Impact { get; set; }
}
