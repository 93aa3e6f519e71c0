namespace QuameRa.Core.Tools;

/// <summary>
/// What optimizing a drive does.
/// </summary>
public enum OptimizeAction
{
    /// <summary>Defragment the drive.</summary>
    Defragment = 0,
    /// <summary>Trim the drive.</summary>
    Trim = 1,
    /// <summary>Let Windows decide.</summary>
    WindowsDecides = 2,
    /// <summary>Nothing needs doing.</summary>
    NotNeeded = 3,
}
