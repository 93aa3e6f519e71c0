using QuameRa.Core.Util;

namespace QuameRa.Core.Tools;

/// <summary>Totals and positions of the areas a surface scan marked, for its verdict.</summary>
public static class DriveRanges
{
    /// <summary>How many bytes the ranges cover together.</summary>
    public static long Bytes(IEnumerable<DriveRange> ranges) => ranges.Sum(r => r.Length);

    /// <summary>
    /// Where on the drive the first <paramref name="max"/> ranges start, as distances from its
    /// beginning: "1.5 GB, 20 GB and 3 more".
    /// </summary>
    public static string Where(IEnumerable<DriveRange> ranges, int max)
    {
        var all = ranges.OrderBy(r => r.Start).ToList();
        var shown = string.Join(", ", all.Take(max).Select(r => ByteSize.Format(r.Start)));
        return all.Count > max ? $"{shown} and {all.Count - max} more" : shown;
    }
}
