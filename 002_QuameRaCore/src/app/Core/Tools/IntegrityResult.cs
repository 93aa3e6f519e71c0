namespace QuameRa.Core.Tools;

/// <summary>
/// What a system integrity check found.
/// </summary>
public enum IntegrityResult
{
    /// <summary>Not checked yet.</summary>
    NotChecked = 0,
    /// <summary>Nothing wrong was found.</summary>
    Healthy = 1,
    /// <summary>Problems were found and repaired.</summary>
    Repaired = 2,
    /// <summary>Something needs attention.</summary>
    Attention = 3,
    /// <summary>Problems were found.</summary>
    ProblemsFound = 4,
    /// <summary>A restart is needed to finish.</summary>
    RestartNeeded = 5,
    /// <summary>The check finished.</summary>
    Finished = 6,
    /// <summary>The check couldn't run.</summary>
    CouldNotCheck = 7,
    /// <summary>The check isn't supported on this system.</summary>
    NotSupported = 8,
}
