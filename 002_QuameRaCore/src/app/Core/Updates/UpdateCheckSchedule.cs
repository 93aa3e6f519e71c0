namespace QuameRa.Core.Updates;

/// <summary>
/// How often the program checks for updates.
/// </summary>
public enum UpdateInterval
{
    /// <summary>Check on every program start.</summary>
    OnStartup,
    /// <summary>Every hour.</summary>
    EveryHour,
    /// <summary>Every 4 hours.</summary>
    Every4Hours,
    /// <summary>Once a day.</summary>
    Daily,
    /// <summary>Every 3 days.</summary>
    Every3Days,
    /// <summary>Once a week.</summary>
    Weekly,
    /// <summary>Twice a month.</summary>
    TwiceAMonth,
    /// <summary>Once a month.</summary>
    Monthly,
}
