namespace QuameRa.Core.Tools;

/// <summary>What sizing a folder found: its tree of nodes, the largest files seen on
/// the way, and how long it took.</summary>
public sealed record DiskScan(DiskNode Root, IReadOnlyList<DiskFile> LargestFiles, TimeSpan Took);

/// <summary>What a disk-space scan is doing, for a view to read while it runs.</summary>
public sealed class DiskScanProgress
{
    /// <summary>
    /// Volatile so a view on another thread sees the latest path written by the scan.
    /// </summary>
    public volatile string Current = "";
    private long _files;
    private long _bytes;
    /// <summary>
    /// Interlocked reads keep a 64-bit count from being read half-updated, even on 32-bit
    /// processes.
    /// </summary>
    public long Files => Interlocked.Read(ref _files);
    public long Bytes => Interlocked.Read(ref _bytes);
    internal void Add(long files, long bytes)
    {
        // Files and bytes are added separately, so a reader can briefly see one already counted
        // and the other not yet.
        Interlocked.Add(ref _files, files);
        Interlocked.Add(ref _bytes, bytes);
    }
}
