using QuameRa.Core.Util;

namespace QuameRa.Core.Tools;

/// <summary>
/// Finds folders that are empty once you look inside them, not just at what they hold directly.
///
/// A folder holding another empty folder is still empty.
/// </summary>
public static class EmptyFolderFinder
{
    /// <summary>
    /// Returns why <paramref name="root"/> must not be searched, or null when it's safe to search.
    ///
    /// A whole drive is ruled out too, unless <paramref name="allowDrive"/> is set.
    /// </summary>
    public static string? WhyNotAllowed(string root, IEnumerable<string> protectedFolders, bool allowDrive = false)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            return "Choose a full folder path.";

        // Trailing separators are removed so every comparison below uses one form. A depth of zero
        // is treated as a whole drive.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (PathSafety.Depth(path) == 0)
            return allowDrive ? null : "Choose a folder, not a whole drive.";

        // A part named AppData anywhere in the path rules the whole path out, not just a folder
        // named AppData.
        foreach (var part in path.Split(Path.DirectorySeparatorChar))
            if (IsAppData(part))
                return "Programs keep their settings in AppData and can need empty folders there, so it isn't searched.";

        foreach (var protectedFolder in protectedFolders.Where(p => !string.IsNullOrEmpty(p)))
        {
            var guarded = Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedFolder));
            // The separator is appended so "C:\Windows" guards "C:\Windows\Temp" but not
            // "C:\WindowsApps".
            if (string.Equals(path, guarded, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(guarded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return $"Windows and program folders can need empty folders, so {guarded} isn't searched.";
        }
        return null;
    }

    /// <summary>
    /// Folders under <paramref name="root"/> that hold nothing, counting folders that only hold empty
    /// folders. The folders searched are the ones directly inside <paramref name="root"/>.
    /// </summary>
    public static IReadOnlyList<string> Find(string root, CancellationToken ct = default) =>
        Find(root, Array.Empty<string>(), ct);

    /// <param name="protectedFolders">
    /// Folders that must never be offered for deletion, whatever they hold.
    /// </param>
    public static IReadOnlyList<string> Find(string root, IEnumerable<string> protectedFolders, CancellationToken ct = default) =>
        Find(root, protectedFolders, Array.Empty<string>(), ct);

    /// <param name="keepFolders">
    /// Empty folders that are wanted on purpose. Such a folder is never offered itself, and a
    /// folder that contains one is never empty.
    /// </param>
    public static IReadOnlyList<string> Find(
        string root, IEnumerable<string> protectedFolders, IEnumerable<string> keepFolders, CancellationToken ct = default)
    {
        var guarded = Guarded(protectedFolders);
        var keep = Guarded(keepFolders);
        var found = new List<string>();
        var top = new DirectoryInfo(Path.GetFullPath(root));
        // The drive's own system folders are skipped only when the search starts at a drive root.
        var atTheTop = top.Parent == null;
        foreach (var folder in SafeSubfolders(top))
        {
            if (atTheTop && IsDriveSystemFolder(folder.Name)) continue;
            // A top-level folder that is empty is reported by itself; its empty subfolders are
            // reported only when it isn't.
            if (IsEmpty(folder, found, guarded, keep, ct)) found.Add(folder.FullName);
        }
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>
    /// True when the folder is still empty, i.e. nothing has been put in it since the search that
    /// reported it. Used right before deleting, so a folder is never removed if something new
    /// landed in it in the meantime.
    /// </summary>
    public static bool IsStillEmpty(string path) =>
        IsStillEmpty(path, Array.Empty<string>());

    /// <param name="protectedFolders">
    /// The same guarded folders given to <see cref="Find(string,IEnumerable{string},CancellationToken)"/>,
    /// re-checked here so a guard has to hold at deletion time as well as at search time.
    /// </param>
    public static bool IsStillEmpty(string path, IEnumerable<string> protectedFolders, IEnumerable<string>? keepFolders = null)
    {
        // The same path rules are checked again at deletion time; a whole drive is never allowed
        // here.
        if (WhyNotAllowed(path, protectedFolders) != null) return false;
        var dir = new DirectoryInfo(path);
        // A folder with no grandparent sits directly in a drive root, matching the top-level skip
        // in Find.
        if (dir.Parent?.Parent == null && IsDriveSystemFolder(dir.Name)) return false;
        return dir.Exists
            && IsEmpty(dir, new List<string>(), Guarded(protectedFolders), Guarded(keepFolders ?? Array.Empty<string>()), CancellationToken.None);
    }

    /// <summary>
    /// Entries that aren't full paths are dropped rather than resolved against the current folder.
    /// Names are trimmed so they match the trimmed names looked up in IsEmpty.
    /// </summary>
    private static HashSet<string> Guarded(IEnumerable<string> protectedFolders) =>
        protectedFolders
            .Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p))
            .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when the folder holds nothing but empty folders. A reparse point, a system or hidden
    /// folder, a protected folder or AppData never counts as empty. A folder that isn't empty, or is
    /// one to keep, adds the empty folders found inside it to <paramref name="found"/> instead.
    /// </summary>
    private static bool IsEmpty(DirectoryInfo dir, List<string> found, HashSet<string> guarded, HashSet<string> keep, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A junction or symbolic link is never entered, so nothing is read or offered through it.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        if (dir.Attributes.HasFlag(FileAttributes.System) || dir.Attributes.HasFlag(FileAttributes.Hidden)) return false;
        if (guarded.Contains(Path.TrimEndingDirectorySeparator(dir.FullName))) return false;
        if (IsAppData(dir.Name)) return false;

        var empty = true;
        // Held back until this folder's outcome is known: if the whole folder is empty, only the
        // folder is reported, not its contents.
        var emptyHere = new List<string>();
        try
        {
            foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo folder)
                {
                    // Kept apart so a non-empty child can pass up exactly the empty folders found
                    // within it.
                    var nested = new List<string>();
                    if (IsEmpty(folder, nested, guarded, keep, ct)) emptyHere.Add(folder.FullName);
                    else { empty = false; found.AddRange(nested); }
                }
                else
                {
                    // A symlink pointing at a file counts as content too: deleting the folder
                    // would not touch what the link points at, but it is not empty either way.
                    empty = false;
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // A folder that can't be read counts as not empty, so neither it nor any folder above
            // it is offered.
            return false;
        }
        // A folder to keep returns false even when empty, which makes its parent non-empty and
        // sends its empty children to the list.
        if (empty && !keep.Contains(Path.TrimEndingDirectorySeparator(dir.FullName)))
            return true;
        found.AddRange(emptyHere);
        return false;
    }

    // Folders Windows and hardware makers keep in the root of a drive; they are never searched there.
    internal static bool IsDriveSystemFolder(string name) =>
        name.StartsWith('$') || DriveSystemFolders.Contains(name);

    private static readonly HashSet<string> DriveSystemFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Boot", "EFI", "Recovery", "PerfLogs", "inetpub", "Windows.old",
        "MSOCache", "Config.Msi", "OneDriveTemp", "Intel", "AMD", "NVIDIA", "Drivers", "ESD",
        "System Volume Information", "Documents and Settings",
        "ProgramData", "Program Files", "Program Files (x86)", "Windows", "WinREAgent",
    };

    private static bool IsAppData(string name) =>
        string.Equals(name, "AppData", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<DirectoryInfo> SafeSubfolders(DirectoryInfo dir)
    {
        try
        {
            // Enumerated here so access errors are caught by this try rather than later when the
            // caller iterates.
            return dir.EnumerateDirectories().ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return Array.Empty<DirectoryInfo>();
        }
    }
}
