namespace QuameRa.Core.Cleaning;

/// <summary>
/// How often a scheduled clean repeats.
/// </summary>
public enum ScheduleRepeat
{
    /// <summary>Once a week.</summary>
    Weekly = 0,
    /// <summary>Once a month.</summary>
    Monthly = 1,
}
