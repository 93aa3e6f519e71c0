namespace QuameRa.Core.Cleaning;

/// <summary>
/// The kinds of thing a cleaning run can target.
/// </summary>
public enum CleanTargetKind
{
    /// <summary>Whole folders or files.</summary>
    Files = 0,
    /// <summary>Everything in the Recycle Bin.</summary>
    RecycleBin = 1,
    /// <summary>A Windows scheduled task.</summary>
    Tasks = 2,
    /// <summary>A check that only reports what is empty; it frees nothing itself.</summary>
    Emptiness = 3,
}
