namespace QuameRa.Core.Cleaning;

/// <summary>One target's running totals — when it was cleaned last, how much that freed, and how much it has recovered altogether.</summary>
public sealed record CleanStat(DateTime LastCleanedUtc, long LastFreed, long TotalFreed)
{
    /// <summary>
    /// Replaces the last cleaning's time and amount; only the total accumulates.
    /// </summary>
    public CleanStat Add(DateTime nowUtc, long freed) => new(nowUtc, freed, TotalFreed + freed);
}
