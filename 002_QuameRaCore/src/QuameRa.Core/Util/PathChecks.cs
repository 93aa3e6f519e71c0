namespace QuameRa.Core.Util;

/// <summary>
/// The missing-file check the registry scan asks of each path it reads. It is
/// <see cref="PathSafety.IsMissingOnFixedDrive"/>: only a path on a local fixed drive counts as
/// missing, so an entry on an unplugged or network drive is never flagged.
/// </summary>
public static class PathChecks
{
    /// <summary>True when <paramref name="path"/> names something no longer on a fixed local drive; false for none.</summary>
    public static bool IsMissing(string? path) => path is not null && PathSafety.IsMissingOnFixedDrive(path);
}
