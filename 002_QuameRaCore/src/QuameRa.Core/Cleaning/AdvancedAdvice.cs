namespace QuameRa.Core.Cleaning;

/// <summary>
/// Tells the user when "Remove Advanced System Junk" is worth running — so it's the recommendation,
/// not the default.
/// </summary>
public static class AdvancedAdvice
{
    public const long LargeAmount  = 1024L * 1024 * 1024;
    public const long FairAmount   = 200L  * 1024 * 1024;

    /// <summary>Whether the pass should be recommended, given what it found and the drive it would free space on.</summary>
    public static bool ShouldRecommend(long found, (long FreeBytes, long TotalBytes)? drive)
    {
        if (found >= LargeAmount) return true;
        // Between 200 MB and 1 GB, recommend only when the drive is under a tenth free or under 10
        // GB free; without drive figures, no.
        if (found >= FairAmount && drive is var (free, total) && total > 0)
            return free < total / 10 || free < 10L * 1024 * 1024 * 1024;
        return false;
    }
}
