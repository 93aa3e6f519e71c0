using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;

namespace QuameRa.Core.Programs;

/// <summary>
/// The other half of Programs and Features: files the uninstaller did not bother to remove.
///
/// Where things are and where they may not go are plain data. Every function here is read-only: finding leftovers never moves anything.
/// </summary>
public static class LeftoverFinder
{
    /// <summary>
    /// Everything on disk that appears to belong to a program: folders under the app-data roots whose names match
    /// <see cref="LeftoverNames.ForProgram"/> or <see cref="LeftoverNames.ForPublisher"/>, the install folder the registry records,
    /// and Start Menu and desktop shortcuts — filtered to safe paths.
    /// </summary>
    public static List<Leftover> FindFiles(string name, string publisher, string installLocation, LeftoverPlaces places)
    {
        // Runs first so that OtherPrograms holds full paths for every later comparison. An install
        // folder that points at or above a root is removed here, so it cannot block the whole
        // search.
        places = Sanitize(places);
        // Other names go through the same ForProgram derivation, so the variants are compared like
        // for like. A program named Editor 3.1 yields Editor, so this program's Editor variant is
        // skipped.
        HashSet<string> others = new(places.OtherNames.SelectMany(LeftoverNames.ForProgram), StringComparer.OrdinalIgnoreCase);

        // A name some other program also answers to is skipped whole, for folders and shortcuts alike.
        List<string> names = [.. LeftoverNames.ForProgram(name).Where(n => !others.Contains(n))];
        // Empty when the publisher is blank or unusable. Only the direct name paths are tried
        // then.
        IReadOnlyList<string> corporations = LeftoverNames.ForPublisher(publisher);
        List<Leftover> found = [];

        // What the registry recorded where this program lives, when it lies under one of the application-data roots.
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            // Registry values are often quoted. Quotes and spaces are stripped before expansion so
            // the qualification check sees a bare path.
            string location = Environment.ExpandEnvironmentVariables(installLocation.Trim().Trim('"'));
            // The recorded folder is offered only when it lies below an application-data root,
            // never when it equals the root. An install under Program Files is not offered here,
            // and Offer still applies IsSafeFolder.
            if (Path.IsPathFullyQualified(location) && places.AppFolders.Any(a => IsInside(Full(location), Full(a.Root))))
            {
                // Added before the name searches, so when the same path is found again, the
                // grouping below keeps the Install folder label.
                Offer(location, "Install folder");
            }
        }

        // Name directly under each application-data root, and under a corporation's folder one level further down.
        foreach ((string root, string category) in places.AppFolders)
        {
            foreach (string each in names)
            {
                Offer(Path.Combine(root, each), category);
                foreach (string corporation in corporations)
                {
                    Offer(Path.Combine(root, corporation, each), category);
                }
            }
        }

        // Start Menu folders named for the program, directly or under a corporation's folder, plus a shortcut named for it
        // at the top level.
        foreach (string startMenu in places.StartMenus)
        {
            foreach (string each in names)
            {
                Offer(Path.Combine(startMenu, each), "Start Menu");
                // The shortcut is the name plus .lnk, so Foo gives Foo.lnk at the top of the Start
                // Menu.
                FreeShortcut(Path.Combine(startMenu, each + ".lnk"), "Start Menu");
                foreach (string corporation in corporations)
                {
                    Offer(Path.Combine(startMenu, corporation, each), "Start Menu");
                }
            }
        }

        // The desktop: a shortcut named for the program.
        foreach (string desktop in places.Desktops)
        {
            foreach (string each in names)
            {
                FreeShortcut(Path.Combine(desktop, each + ".lnk"), "Desktop");
            }
        }

        // Each path once, and nothing that lies inside a folder already on the list: removing the folder takes it along.
        List<Leftover> unique = found.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        // Only Folder entries swallow what lies inside them. Sorting by kind and then by path,
        // ignoring case, keeps the result order stable.
        return unique.Where(f => !unique.Any(o => o.Kind == LeftoverKind.Folder
                && !ReferenceEquals(o, f) && IsInside(f.Path, o.Path)))
            .OrderBy(f => f.Kind).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();

        // Offers a folder when it is one and may be touched. Anything else at that path is not ours to guess about.
        void Offer(string path, string where)
        {
            // A file at a folder's path fails Directory.Exists and is ignored.
            if (Directory.Exists(path) && IsSafeFolder(path, places))
            {
                found.Add(new(LeftoverKind.Folder, Full(path), where));
            }
        }

        // Offers a shortcut file named for the program, unless it is a link or lies within another program's folder.
        void FreeShortcut(string path, string where)
        {
            // IsLink treats an unreadable path as a link, so a shortcut that cannot be read is
            // never offered.
            if (File.Exists(path) && !IsLink(path) && !IsInsideOrEqual(Full(path), places.OtherPrograms))
            {
                found.Add(new(LeftoverKind.Shortcut, Full(path), where));
            }
        }
    }

    /// <summary>
    /// Whether a folder may be offered for removal: fully qualified, at least two levels deep, not a link, neither a search root
    /// nor a protected folder nor holding one, and neither inside another program's install folder nor holding one.
    /// </summary>
    public static bool IsSafeFolder(string path, LeftoverPlaces places)
    {
        // A relative path is rejected here, because Full would otherwise resolve it against the
        // current directory.
        if (!Path.IsPathFullyQualified(path))
        {
            return false;
        }

        string folder = Full(path);

        // A drive root or a single segment is never something to offer, nor is a link.
        if (PathSafety.Depth(folder) < 2 || IsLink(folder))
        {
            return false;
        }

        // A search root itself, or a folder holding one, is never the program's own.
        foreach (string root in places.AppFolders.Select(a => a.Root).Concat(places.StartMenus).Concat(places.Desktops)
            .Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            // The root is the path being tested and the folder is the container. This is true when
            // the root equals the folder or lies somewhere beneath it.
            if (IsInsideOrEqual(Full(root), [folder]))
            {
                return false;
            }
        }

        // A protected folder, or a folder holding one, is never offered.
        if (places.Protected.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Full).Any(p =>
            string.Equals(folder, p, StringComparison.OrdinalIgnoreCase) || IsInside(p, folder)))
        {
            return false;
        }

        // Another program's install folder is neither to be entered nor to be taken along with a folder holding it.
        return !IsInsideOrEqual(folder, places.OtherPrograms)
            && !places.OtherPrograms.Any(o => !string.IsNullOrWhiteSpace(o) && IsInside(Full(o), folder));
    }

    /// <summary>
    /// The places with the other programs' folders expanded and made full, keeping only those that are fully qualified, at least two
    /// levels deep, and neither a search or protected root nor holding one; application-data roots left empty are dropped.
    /// </summary>
    private static LeftoverPlaces Sanitize(LeftoverPlaces places)
    {
        // Protected folders count as roots here too. Relative roots are dropped so Full never
        // resolves them against the current directory.
        List<string> roots = [.. places.AppFolders.Select(a => a.Root)
            .Concat(places.StartMenus).Concat(places.Desktops).Concat(places.Protected)
            .Where(r => !string.IsNullOrWhiteSpace(r) && Path.IsPathFullyQualified(r)).Select(Full)];

        // An install folder the registry pointed at a root, or above one, would protect far too much, so it is dropped.
        List<string> others = [.. places.OtherPrograms.Select(o => Environment.ExpandEnvironmentVariables(o ?? "").Trim().Trim('"'))
            .Where(o => o.Length > 0 && Path.IsPathFullyQualified(o)).Select(Full)
            .Where(o => PathSafety.Depth(o) >= 2 && !roots.Any(r => string.Equals(r, o, StringComparison.OrdinalIgnoreCase) || IsInside(r, o)))];
        // Only AppFolders loses its blank entries here. Blank StartMenus, Desktops and Protected
        // entries are skipped wherever they are used.
        return places with { OtherPrograms = others, AppFolders = [.. places.AppFolders.Where(a => !string.IsNullOrWhiteSpace(a.Root))] };
    }

    /// <summary>Whether the path is one of the folders or inside one of them.</summary>
    private static bool IsInsideOrEqual(string path, IEnumerable<string> folders) =>
        folders.Where(f => !string.IsNullOrWhiteSpace(f)).Any(f => string.Equals(path, Full(f), StringComparison.OrdinalIgnoreCase) || IsInside(path, Full(f)));

    /// <summary>Whether <paramref name="folder"/> holds <paramref name="path"/> at some depth.</summary>
    public static bool IsInside(string path, string folder) =>
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The full path without a trailing separator, so that paths compare alike however they were written.
    /// </summary>
    private static string Full(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));

    /// <summary>Whether the path is a file or a folder that is a link of some kind; any unreadable path is seen as that.</summary>
    private static bool IsLink(string path)
    {
        try
        {
            // ReparsePoint covers symbolic links and junctions. An ordinary .lnk file does not
            // carry it.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A path whose attributes cannot be read counts as a link, so it is never offered.
            return true;
        }
    }
}
