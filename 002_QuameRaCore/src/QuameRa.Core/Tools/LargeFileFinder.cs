using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuameRa.Core.Tools;

/// <summary>
/// One overly large file found under a root. Immutable so results can be shared
/// freely between the background scan and the UI thread.
/// </summary>
/// <param name="Path">Full path to the file.</param>
/// <param name="Size">Size in bytes.</param>
/// <param name="Modified">Last-write time (local time).</param>
public sealed record LargeFile(string Path, long Size, DateTime Modified);

/// <summary>
/// Pure finder behind the Large files tool: walk a folder tree and report the
/// files at or above a size threshold, biggest first.
///
/// Deliberately free of any UI dependencies so the filtering, the
/// size-descending ordering (name as a stable tiebreak) and the protected-folder
/// guard are unit-testable without touching real media folders. It only ever
/// reports; it never deletes anything.
/// </summary>
public static class LargeFileFinder
{
    /// <summary>
    /// Whether <paramref name="root"/> sits inside (or is) one of the protected
    /// source media folders (exact match or a descendant, case-insensitive).
    /// A large file inside the media libraries is media to archive, never a
    /// cleanup candidate. Exposed for the UI and tests.
    /// </summary>
    public static bool IsProtected(string root, IEnumerable<string> protectedFolders)
    {
        // Both sides are made full and stripped of any trailing separator so "C:\Media\" and
        // "C:\Media" compare equal. Relative paths resolve against the current directory.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var guarded = protectedFolders
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)));
        // The separator is appended before the prefix test so that "C:\Media\Photos" does not also
        // protect a sibling such as "C:\Media\Photos2". A drive root like "C:\" keeps its
        // separator after trimming, so none is added twice.
        return guarded.Any(g =>
            string.Equals(full, g, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(Path.EndsInDirectorySeparator(g) ? g : g + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Find files under <paramref name="root"/> whose size is at least
    /// <paramref name="minBytes"/>, biggest first, capped at <paramref name="limit"/>.
    /// </summary>
    /// <param name="root">Folder to scan recursively; a nonexistent root just yields an empty list.</param>
    /// <param name="minBytes">Minimum size (inclusive, bytes) for a file to be reported.</param>
    /// <param name="limit">Maximum number of results returned (largest kept first).</param>
    /// <param name="protectedFolders">
    /// Folders (source media roots) that must be treated as never-delete: the walk
    /// does not descend into them or report anything inside, and a protected root
    /// yields nothing (see <see cref="IsProtected"/>).
    /// </param>
    /// <param name="ct">Lets the caller abandon a long walk; honoured between directories.</param>
    public static IReadOnlyList<LargeFile> Find(
        string root,
        long minBytes,
        int limit,
        IEnumerable<string> protectedFolders,
        CancellationToken ct = default)
    {
        var guarded = protectedFolders
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
            .ToList();
        // This is the same rule as IsProtected, but it uses the list built once above so the
        // protected paths are not re-resolved for every directory visited.
        bool IsGuarded(string path) => guarded.Any(m =>
            string.Equals(path, m, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(Path.EndsInDirectorySeparator(m) ? m : m + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        // Every match is kept until the final sort, so memory grows with the number of matches,
        // not with the limit.
        var results = new List<LargeFile>();

        // The root itself being a protected source folder means there is nothing
        // eligible to report at all.
        if (IsGuarded(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))))
            return results;

        // Reparse points are skipped so junctions and symlinks are never followed out of the tree
        // or round a cycle. Hidden and system entries are neither reported nor descended into.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Hidden | FileAttributes.System
        };

        // An explicit stack keeps deep trees off the call stack. Visit order does not matter
        // because everything is sorted at the end.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(Path.GetFullPath(root)));

        while (pending.Count > 0)
        {
            // Cancelling throws and discards everything found so far.
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            // If enumeration fails partway, files already added from this directory stay in the
            // results.
            try
            {
                foreach (var entry in dir.EnumerateFileSystemInfos("*", options))
                {
                    if (entry is DirectoryInfo sub)
                    {
                        // Never descend into a protected source media folder: its
                        // contents are media to archive and must not be listed.
                        if (!IsGuarded(sub.FullName))
                            pending.Push(sub);
                    }
                    else if (entry is FileInfo f && f.Length >= minBytes)
                    {
                        results.Add(new LargeFile(f.FullName, f.Length, f.LastWriteTime));
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // Vanished or unenumerable (denied, missing): exclude, continue.
            }
        }

        // Sort across the whole tree, not just per directory, then apply the cap.
        return results.OrderByDescending(f => f.Size)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }
}
