namespace QuameRa.Core.Tools;

/// <summary>
/// What a system integrity check found.
/// </summary>
public enum IntegrityResult
{
    /// <summary>Not checked yet.</summary>
    NotRun = 0,
    /// <summary>Nothing wrong was found.</summary>
    NoProblems = 1,
    /// <summary>Problems were found and repaired.</summary>
    Repaired = 2,
    /// <summary>Something needs attention.</summary>
    ProblemsFound = 3,
    /// <summary>Problems were found.</summary>
    RepairRecommended = 4,
    /// <summary>A restart is needed to finish.</summary>
    RepairScheduled = 5,
    /// <summary>The check finished.</summary>
    Finished = 6,
    /// <summary>The check couldn't run.</summary>
    CouldNotRun = 7,
    /// <summary>The check isn't supported on this system.</summary>
    NotSupported = 8,
}
