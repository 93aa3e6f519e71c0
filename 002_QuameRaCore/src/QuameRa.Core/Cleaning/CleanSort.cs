namespace QuameRa.Core.Cleaning;

/// <summary>
/// The order of the list on the clean screen.
/// </summary>
public enum CleanSort
{
    /// <summary>The order the targets file lists them.</summary>
    Default = 0,
    /// <summary>By name, `a` to `z`.</summary>
    Name = 1,
    /// <summary>By when each target was last cleaned.</summary>
    RecentlyCleaned = 2,
    /// <summary>By how much a target freed last time, largest first.</summary>
    MostFreed = 3,
    /// <summary>By how much a target has found to clean, largest first.</summary>
    LargestFound = 4,
}
