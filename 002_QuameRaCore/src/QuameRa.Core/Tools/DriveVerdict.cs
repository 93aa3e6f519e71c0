namespace QuameRa.Core.Tools;

/// <summary>
/// What a drive health check found.
/// </summary>
public enum DriveVerdict
{
    /// <summary>The drive hasn't been checked.</summary>
    NotChecked = 0,
    /// <summary>The drive is healthy.</summary>
    Healthy = 1,
    /// <summary>The drive shows warning signs.</summary>
    Warning = 2,
    /// <summary>The drive is failing.</summary>
    Failing = 3,
}
