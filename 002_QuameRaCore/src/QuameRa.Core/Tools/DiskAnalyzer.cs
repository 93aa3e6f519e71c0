using System.Collections.Concurrent;
using System.IO;
using System.Security;

namespace QuameRa.Core.Tools;

/// <summary>
/// Scans a folder, a drive or every drive into a tree of folders with their totals added up, keeping the
/// largest files seen along the way.
/// </summary>
public static class DiskAnalyzer
{
    /// <summary>The name on a scan of every drive at once.</summary>
    public const string AllDrivesName = "All Drives";

    /// <summary>Scans <paramref name="roots"/> – one root, or every drive under a virtual
    /// <see cref="AllDrivesName"/> root – and returns the tree plus the biggest individual files.</summary>
    public static DiskScan Scan(IReadOnlyList<(string Path, string? Name)> roots,
        int largestCount = 1000, DiskScanProgress? progress = null, CancellationToken ct = default)
    {
        if (roots.Count == 0) throw new ArgumentException("Nothing to scan.", nameof(roots));

        var started = DateTime.UtcNow;
        progress ??= new DiskScanProgress();

        // Parallel.ForEach reports a cancellation as an AggregateException. When every inner
        // exception is a cancellation of this token, the caller gets a plain
        // OperationCanceledException instead.
        try
        {
            return ScanAll(roots, largestCount, progress, started, ct);
        }
        catch (AggregateException ex) when (ct.IsCancellationRequested
                                            && ex.Flatten().InnerExceptions.All(x => x is OperationCanceledException))
        { throw new OperationCanceledException(ct); }
    }

    private static DiskScan ScanAll(IReadOnlyList<(string Path, string? Name)> roots, int largestCount,
        DiskScanProgress progress, DateTime started, CancellationToken ct)
    {
        DiskNode root;
        // Each worker fills a list of its own, so no list is shared between threads. The bag only
        // collects finished lists.
        var largest = new ConcurrentBag<List<DiskFile>>();

        if (roots.Count == 1)
        {
            root = NewRoot(roots[0].Path, roots[0].Name, null);
            ScanTop(root, largestCount, largest, progress, ct);
        }
        else
        {
            root = new DiskNode(AllDrivesName, "", null) { IsGroup = true };
            var drives = roots.Select(r => NewRoot(r.Path, r.Name, root)).ToList();
            Parallel.ForEach(drives, new ParallelOptions { CancellationToken = ct }, d =>
                ScanTop(d, largestCount, largest, progress, ct));
            // Drives are attached only after every parallel scan has finished, so the group's
            // child list is never written from two threads.
            root.Children.AddRange(drives);
            Total(root);
        }

        // Each list already holds at most largestCount files, and the merge trims again. Example:
        // three workers with 1000 each give 3000 candidates, cut back to 1000.
        var biggest = largest.SelectMany(l => l).OrderByDescending(f => f.Bytes).Take(largestCount).ToList();
        return new DiskScan(root, biggest, DateTime.UtcNow - started);
    }

    private static DiskNode NewRoot(string path, string? name, DiskNode? parent)
    {
        path = System.IO.Path.GetFullPath(path);
        // GetPathRoot returns the whole path only for a volume root such as "C:\", never for a
        // folder inside it.
        var drive = System.IO.Path.GetPathRoot(path) == path;
        return new DiskNode(string.IsNullOrEmpty(name) ? NameOf(path) : name!, path, parent) { IsDrive = drive };
    }

    private static string NameOf(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var name = System.IO.Path.GetFileName(trimmed);
        // A drive root has no file name once trimmed, so "C:\" keeps the full path as its name.
        return string.IsNullOrEmpty(name) ? path : name;
    }

    private static void ScanTop(DiskNode top, int largestCount,
        ConcurrentBag<List<DiskFile>> largest, DiskScanProgress progress, CancellationToken ct)
    {
        // A whole volume goes through the file table in one read instead of opening every folder.
        if (NtfsFileTable.TryScanDrive(top, largestCount, largest, progress, ct)) return;

        var subfolders = new List<DiskNode>();
        var topFiles = new TopFiles(largestCount);
        // The top folder's own files are read on this thread before the workers start. Its
        // subfolders are only collected here.
        ReadFolder(top, subfolders, topFiles, progress, ct);
        largest.Add(topFiles.List());

        Parallel.ForEach(subfolders, new ParallelOptions
        {
            CancellationToken = ct,
            // These are directory opens against one disk, not CPU work: more threads just queue on the
            // disk.
            MaxDegreeOfParallelism = 4,
        }, sub =>
        {
            var f = new TopFiles(largestCount);
            ScanTree(sub, f, progress, ct);
            largest.Add(f.List());
        });

        // Subfolders are attached after the workers finish; until then each worker touches only
        // its own subtree.
        top.Children.AddRange(subfolders);
        Total(top);
    }

    private static void ScanTree(DiskNode start, TopFiles found, DiskScanProgress progress, CancellationToken ct)
    {
        var stack = new Stack<DiskNode>();
        stack.Push(start);
        var subfolders = new List<DiskNode>();

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var node = stack.Pop();
            // The list is reused for every folder. AddRange and Push copy its items out before the
            // next Clear.
            subfolders.Clear();
            ReadFolder(node, subfolders, found, progress, ct);
            node.Children.AddRange(subfolders);
            foreach (var sub in subfolders) stack.Push(sub);
        }

        Total(start);
    }

    /// <summary>Reads one folder's own entries. Folders come back unadded so the caller decides whether
    /// to descend (top level) or recurse (inside a worker).</summary>
    private static void ReadFolder(DiskNode node, List<DiskNode> subfolders, TopFiles found,
        DiskScanProgress progress, CancellationToken ct)
    {
        progress.Current = node.Path;
        long bytes = 0;
        var files = 0;

        try
        {
            foreach (var entry in new DirectoryInfo(node.Path).EnumerateFileSystemInfos())
            {
                // Symlinks, junctions and mount points: counting their target would double-count it and
                // can loop forever on a mount point pointing back at the drive.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;

                if (entry is DirectoryInfo dir)
                {
                    subfolders.Add(new DiskNode(dir.Name, node));
                }
                else if (entry is FileInfo file)
                {
                    var len = file.Length;
                    bytes += len;
                    files++;
                    node.OwnKindBytes[(int)FileKinds.Of(file.Name)] += len;
                    found.Offer(file, len);

                    // Progress goes out in batches of 500 files to keep updates off the per-file
                    // path. Bytes are sent only once the folder is done.
                    if (files % 500 == 0)
                    {
                        progress.Add(500, 0);
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Windows keeps a handful of folders closed even to an administrator.
            node.Skipped = 1;
        }

        // If reading stopped partway, the bytes and files counted before the failure are still
        // kept.
        node.OwnBytes = bytes;
        node.OwnFiles = files;
        // Sends the files the batches never reported. Example: 1234 files sends 500 and 500 along
        // the way, then 234 here.
        progress.Add(files % 500, bytes);
    }

    /// <summary>Adds every folder's own contents into everything above it. <paramref name="top"/> ends up
    /// covering its whole tree.</summary>
    internal static void Total(DiskNode top)
    {
        // Children always come after their parent in this order, so reversing it adds children in before
        // their parents are read. No recursion, and nothing here has a depth limit.
        var order = new List<DiskNode>();
        var stack = new Stack<DiskNode>();
        stack.Push(top);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            order.Add(n);
            foreach (var c in n.Children) stack.Push(c);
        }

        for (var i = order.Count - 1; i >= 0; i--)
        {
            var n = order[i];
            var bytes = n.OwnBytes;
            long files = n.OwnFiles;
            var folders = 0L;
            // An unreadable folder is on its own until it has anything under it to speak for.
            var skipped = !n.IsGroup && n.Skipped > 0 && n.Children.Count == 0 && n.OwnFiles == 0 ? 1 : 0;
            // Starts from this folder's own sizes by kind. Each child's already complete totals
            // are then added on top.
            Array.Copy(n.OwnKindBytes, n.KindBytes, n.KindBytes.Length);
            foreach (var c in n.Children)
            {
                bytes += c.Bytes;
                files += c.Files;
                // The child counts itself as well as every folder under it.
                folders += c.Folders + 1;
                skipped += c.Skipped;
                for (var k = 0; k < n.KindBytes.Length; k++) n.KindBytes[k] += c.KindBytes[k];
            }
            n.Bytes = bytes;
            n.Files = files;
            n.Folders = folders;
            n.Skipped = skipped;
            // Sorting waits until the loop reaches this node, by which time every child's totals
            // are final.
            n.Children.Sort(DiskNode.BySize);
        }
    }

    /// <summary>The files directly in a folder, biggest first.</summary>
    public static IReadOnlyList<DiskFile> FilesIn(DiskNode folder)
    {
        // A group has no folder of its own on disk.
        if (folder.IsGroup) return [];

        var files = new List<DiskFile>();
        try
        {
            foreach (var entry in new DirectoryInfo(folder.Path).EnumerateFiles())
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                files.Add(new DiskFile(entry.FullName, entry.Name, entry.Length, entry.LastWriteTime));
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException) { }
        // An unreadable folder still returns whatever files were read before the failure.
        files.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        return files;
    }

    /// <summary>True when <paramref name="path"/> is inside <paramref name="folder"/>.</summary>
    public static bool IsUnder(string path, DiskNode folder)
    {
        if (folder.IsGroup) return true;
        // The trailing separator stops "C:\Data" from matching "C:\Database".
        var root = folder.Path.EndsWith('\\') || folder.Path.EndsWith('/') ? folder.Path : folder.Path + System.IO.Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The <paramref name="count"/> largest files seen, without keeping any of the rest: a long list of
    /// every file on a big drive would be most of what the scan is meant to leave room for.
    /// </summary>
    private sealed class TopFiles
    {
        private readonly int _count;
        /// <summary>
        /// Min-heap keyed by length: the smallest kept file is always at the front, ready to be
        /// pushed out.
        /// </summary>
        private readonly PriorityQueue<FileInfo, long> _heap = new();

        public TopFiles(int count) => _count = count;

        public void Offer(FileInfo f, long len)
        {
            if (_count <= 0) return;
            if (_heap.Count < _count)
            {
                _heap.Enqueue(f, len);
                return;
            }
            // A file only as large as the smallest kept file doesn't replace it.
            if (_heap.TryPeek(out _, out var smallest) && len > smallest)
                _heap.EnqueueDequeue(f, len);
        }

        public List<DiskFile> List()
        {
            var result = new List<DiskFile>(_heap.Count);
            // Draining empties the heap, so a second call returns nothing. The list comes out
            // smallest first.
            while (_heap.TryDequeue(out var f, out var len))
            {
                DateTime modified;
                // A file whose time can't be read keeps its place, with DateTime.MinValue as its
                // time.
                try { modified = f.LastWriteTime; }
                catch (IOException) { modified = DateTime.MinValue; }
                result.Add(new DiskFile(f.FullName, f.Name, len, modified));
            }
            return result;
        }
    }
}
