using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuameRa.Core.Tools;

/// <summary>What reading every sector of a drive showed.</summary>
public sealed record SurfaceScanResult
{
    /// <summary>The areas that couldn't be read at all, adjacent ones joined.</summary>
    public IReadOnlyList<DriveRange> Unreadable { get; init; } = [];

    /// <summary>The areas that read far more slowly than the rest, adjacent ones joined.</summary>
    public IReadOnlyList<DriveRange> Slow { get; init; } = [];

    /// <summary>The scan stopped itself because too much couldn't be read.</summary>
    public bool GaveUp { get; init; }

    /// <summary>Every sector was read, up to the end of the drive.</summary>
    public bool Finished { get; init; }

    /// <summary>How far into the drive the scan got, in bytes.</summary>
    public long Read { get; init; }

    /// <summary>The drive's size in bytes.</summary>
    public long Total { get; init; }

    public TimeSpan Took { get; init; }

    /// <summary>The read speed of the ordinary (not slow, not failed) reads; null when there were none.</summary>
    public double? TypicalMegabytesPerSecond { get; init; }
}

/// <summary>How far a surface scan is, and what it has found so far.</summary>
public sealed record SurfaceProgress(long Done, long Total, int UnreadableAreas, int SlowAreas);

/// <summary>
/// Reads a whole disk from start to end without writing anything, timing each read. A read that
/// fails marks its area unreadable; a read that takes many times longer than the ones around it
/// marks it slow, since the drive had to retry it.
/// </summary>
public static class SurfaceScan
{
    /// <summary>Each read, a whole multiple of 4 KiB for unbuffered I/O.</summary>
    public const int Chunk = 1024 * 1024;

    /// <summary>After this many failed reads the drive is plainly failing and the scan stops.</summary>
    public const int MaxErrors = 64;

    // A read is slow when it takes this many times the usual time, and at least SlowFloor: a busy
    // moment of a fast drive isn't a retry.
    private const double SlowFactor = 8;
    private static readonly TimeSpan SlowFloor = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Reads <paramref name="total"/> bytes of <paramref name="disk"/> in chunks. Stopping
    /// (<paramref name="ct"/>) ends the scan where it is and returns what it found, not finished.
    /// </summary>
    public static unsafe SurfaceScanResult Run(SafeFileHandle disk, long total, IProgress<SurfaceProgress>? progress, CancellationToken ct)
    {
        var unreadable = new List<DriveRange>();
        var slow = new List<DriveRange>();
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        double? usualSecondsPerByte = null;
        long usualBytes = 0;
        double usualSeconds = 0;
        int errors = 0;
        long at = 0;

        // Unbuffered reads need the buffer aligned in memory, which a GC array doesn't promise.
        byte* buffer = (byte*)NativeMemory.AlignedAlloc(Chunk, 4096);
        try
        {
            while (at < total && !ct.IsCancellationRequested && errors < MaxErrors)
            {
                int n = (int)Math.Min(Chunk, total - at);
                var started = clock.Elapsed;
                int got;
                try
                {
                    got = RandomAccess.Read(disk, new Span<byte>(buffer, n), at);
                }
                catch (IOException)
                {
                    got = 0;
                }
                var took = (clock.Elapsed - started).TotalSeconds;

                if (got < n)
                {
                    errors++;
                    Add(unreadable, at + got, n - got);
                }
                else if (usualSecondsPerByte is { } usual && took > SlowFloor.TotalSeconds && took > SlowFactor * usual * n)
                {
                    Add(slow, at, n);
                }
                else
                {
                    // The usual pace drifts with the drive (outer tracks read faster), so it follows recent reads.
                    var pace = took / n;
                    usualSecondsPerByte = usualSecondsPerByte is { } before ? before * 0.9 + pace * 0.1 : pace;
                    usualBytes += n;
                    usualSeconds += took;
                }
                at += n;

                if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                {
                    lastReport = clock.Elapsed;
                    progress?.Report(new SurfaceProgress(at, total, unreadable.Count, slow.Count));
                }
            }
        }
        finally
        {
            NativeMemory.AlignedFree(buffer);
        }

        progress?.Report(new SurfaceProgress(at, total, unreadable.Count, slow.Count));
        return new SurfaceScanResult
        {
            Unreadable = unreadable,
            Slow = slow,
            GaveUp = errors >= MaxErrors && at < total,
            Finished = at >= total,
            Read = at,
            Total = total,
            Took = clock.Elapsed,
            TypicalMegabytesPerSecond = usualSeconds > 0 ? usualBytes / usualSeconds / (1024 * 1024) : null,
        };
    }

    // Adds a range, joining it to the last one when they touch.
    private static void Add(List<DriveRange> ranges, long start, long length)
    {
        if (ranges.Count > 0 && ranges[^1].End == start)
            ranges[^1] = ranges[^1] with { Length = ranges[^1].Length + length };
        else
            ranges.Add(new DriveRange(start, length));
    }
}
