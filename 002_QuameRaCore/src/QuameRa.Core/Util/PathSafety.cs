namespace QuameRa.Core.Util;

/// <summary>
/// Guardrails for the bulk filesystem actions (Cleaner clean/delete, etc.): cleaning only ever touches
/// inside *other* folders, never <code>folder</code> itself or anything above it.
/// </summary>
public static class PathSafety
{
    /// <summary>True when <code>path</code> is strictly inside <code>folder</code> (never equal to it or above).</summary>
    public static bool IsInside(string path, string folder)
    {
        // GetFullPath resolves "..", so "C:\temp\..\Windows" isn't inside C:\temp.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The separator check keeps "C:\tempo" from counting as inside "C:\temp". A root like
        // "C:\" keeps its separator after trimming, so the EndsWith test covers that case.
        return full.Length > root.Length
            && full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && (full[root.Length] == Path.DirectorySeparatorChar ||
                root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.VolumeSeparatorChar));
    }

    /// <summary>
    /// How many directory names are below the volume root: 0 for a root, 1 for C:\temp, 3 for C:\a\b\c.
    /// </summary>
    public static int Depth(string fullPath)
    {
        // A null root counts every name in the path.
        var root = Path.GetPathRoot(fullPath) ?? "";
        return fullPath[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                   StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>True when cleaning `directory` is safe: deep enough below its root; a root like C:\ would turn a recursive delete into a disaster.</summary>
    public static bool IsSafeCleanRoot(string directory, bool recursive, string pattern, bool filtered = false)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)) return false;
        // An unexpanded "%VAR%" path is refused, since its real depth can't be known.
        if (directory.Contains('%')) return false;

        int depth = Depth(Path.GetFullPath(directory));
        // A recursive clean needs two names below the root: C:\Windows is refused and
        // C:\Windows\Temp allowed.
        if (recursive) return depth >= 2;
        // A filter (the service prefetch's "*.pf") picks its files one by one: a single pass under
        // a folder two names deep from a root is safe.
        if (filtered && depth >= 2) return true;
        // A single pass needs at least one name below the root and a pattern that doesn't match
        // everything.
        return depth >= 1 && pattern is not ("*" or "*.*");
    }

    /// <summary>True when <code>path</code> names a file or folder that no longer exists on a local fixed drive: a finished task's target, an empty shortcut folder's path, or a program that was moved or removed. A drive that's unplugged, unreadable or a network share counts as present, so nothing is touched without being sure.</summary>
    public static bool IsMissingOnFixedDrive(string path)
    {
        // Surrounding quotes are stripped, so a quoted command path like "C:\a b\x.exe" is checked
        // as a path.
        path = path.Trim().Trim('"');
        // UNC paths are treated as present and never reported missing.
        if (path.Length == 0 || path.Contains('%') || !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return false;
        try
        {
            var drive = new DriveInfo(root);
            // A removable, network or not-ready drive counts as present.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) return false;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return !File.Exists(path) && !Directory.Exists(path);
    }

    /// <summary>Drops the `;`-separated entries `isMissing` flags, and the blank ones when any is dropped. The kept entries keep their exact text, and so does the unchanged string; an empty result means "use the default".</summary>
    public static (string Value, IReadOnlyList<string> Removed) RemoveMissingPathEntries(string value, Func<string, bool> isMissing)
    {
        var entries = value.Split(';');
        // isMissing gets the untrimmed entry; blank entries are never asked about.
        var removed = entries.Where(e => e.Trim().Length > 0 && isMissing(e)).ToList();
        // When nothing is missing, the original string comes back unchanged, blanks included.
        if (removed.Count == 0) return (value, removed);

        // Removal matches exact text, so every duplicate of a missing entry goes too. Blank
        // entries are dropped only here.
        var kept = entries.Where(e => e.Trim().Length > 0 && !removed.Contains(e));
        return (string.Join(";", kept), removed);
    }
}
