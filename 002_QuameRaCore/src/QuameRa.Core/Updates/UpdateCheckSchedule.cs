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

/// <summary>
/// When the automatic update check runs: the choices Settings › Updates offers, and whether a check
/// is due for the chosen interval.
/// </summary>
public static class UpdateSchedule
{
    /// <summary>Each interval with its label, in the order the list shows them.</summary>
    public static IReadOnlyList<(UpdateInterval Interval, string Label)> Options { get; } =
    [
        (UpdateInterval.OnStartup, "Every time QuameRa starts"),
        (UpdateInterval.EveryHour, "Every hour"),
        (UpdateInterval.Every4Hours, "Every 4 hours"),
        (UpdateInterval.Daily, "Once a day"),
        (UpdateInterval.Every3Days, "Every 3 days"),
        (UpdateInterval.Weekly, "Once a week"),
        (UpdateInterval.TwiceAMonth, "Twice a month"),
        (UpdateInterval.Monthly, "Once a month"),
    ];

    /// <summary>
    /// Whether an automatic check is due. <see cref="UpdateInterval.OnStartup"/> checks only when the program
    /// starts; the others when no check was made yet, when the interval has passed since the last one, or when
    /// the last one reads as later than now (the clock was set back).
    /// </summary>
    public static bool IsDue(UpdateInterval interval, DateTime? lastCheckUtc, DateTime nowUtc, bool atStartup)
    {
        // OnStartup ignores the last check: it is due at every start and never between starts.
        if (interval == UpdateInterval.OnStartup) return atStartup;
        // A missing stamp, or one later than now because the clock was set back, counts as due, so
        // a bad stamp can't hold checks off.
        if (lastCheckUtc is not { } last || last > nowUtc) return true;
        // TwiceAMonth is a fixed 15 days. Monthly, and any value not listed, adds a calendar
        // month, which AddMonths clamps: 31 Jan goes to the last day of February.
        var next = interval switch
        {
            UpdateInterval.EveryHour => last.AddHours(1),
            UpdateInterval.Every4Hours => last.AddHours(4),
            UpdateInterval.Daily => last.AddDays(1),
            UpdateInterval.Every3Days => last.AddDays(3),
            UpdateInterval.Weekly => last.AddDays(7),
            UpdateInterval.TwiceAMonth => last.AddDays(15),
            _ => last.AddMonths(1),
        };
        // Due exactly at the boundary: a check at 10:00 with EveryHour is due from 11:00:00.
        return nowUtc >= next;
    }
}
