namespace QuameRa.Core.Util;

/// <summary>
/// The folders QuameRa keeps under Documents, minus the user's own settings (SettingsLocation).
/// </summary>
public sealed class DataFolders(string root)
{
    /// <summary>The name of the folder under Documents that holds the tree.</summary>
    public const string FolderName = "QuameRa";

    /// <summary>The folder of each backup a page makes, under Backups; BackupKinds lists them all.</summary>
    public const string DriversName = "Drivers";

    /// <summary>
    /// These names are the folder names on disk: BackupKinds and every backup property build their
    /// paths from them. A renamed constant points at a new folder, and nothing here moves files
    /// from the old name.
    /// </summary>
    public const string EventLogsName = "Event Logs";
    public const string MassRenameName = "Mass Rename";
    public const string ProgramsHistoryName = "Programs History";
    public const string RegistryName = "Registry";
    public const string ScheduledTasksName = "Scheduled Tasks";
    public const string SettingsName = "Settings";
    public const string StartupHistoryName = "Startup History";

    /// <summary>The names of every backup folder under Backups.</summary>
    public static readonly string[] BackupKinds = [DriversName, EventLogsName, MassRenameName, ProgramsHistoryName, RegistryName, ScheduledTasksName, SettingsName, StartupHistoryName];

    /// <summary>The whole tree under a parent folder (Documents, or a data folder still being sought).</summary>
    public static DataFolders Installed(string documents) => new(Path.Combine(documents, FolderName));

    /// <summary>The tree's root, trailing separator trimmed.</summary>
    public string Root { get; } = Path.TrimEndingDirectorySeparator(root);

    /// <summary>Everything the pages back up before they change something, one folder per kind.</summary>
    public string Backups { get; } = Path.Combine(Path.TrimEndingDirectorySeparator(root), "Backups");

    /// <summary>The activity log.</summary>
    public string Logs { get; } = Path.Combine(Path.TrimEndingDirectorySeparator(root), "Logs");

    /// <summary>Reports the pages save (duplicates, large files).</summary>
    public string Reports { get; } = Path.Combine(Path.TrimEndingDirectorySeparator(root), "Reports");

    /// <summary>Driver backups.</summary>
    public string Drivers => Path.Combine(Backups, DriversName);

    /// <summary>Event log backups.</summary>
    public string EventLogs => Path.Combine(Backups, EventLogsName);

    /// <summary>Mass Rename: the renames the Mass Rename page did, for Undo.</summary>
    public string MassRename => Path.Combine(Backups, MassRenameName);

    /// <summary>Programs History: the changes the Programs page did, for Undo.</summary>
    public string ProgramsHistory => Path.Combine(Backups, ProgramsHistoryName);

    /// <summary>Registry Backups: the registry issues the Fixer repairs, one .reg each.</summary>
    public string Registry => Path.Combine(Backups, RegistryName);

    /// <summary>Scheduled Tasks Backups.</summary>
    public string ScheduledTasks => Path.Combine(Backups, ScheduledTasksName);

    /// <summary>Settings Backups: copies of QuameRa's own settings.</summary>
    public string Settings => Path.Combine(Backups, SettingsName);

    /// <summary>Startup Backups: the Startup page's history.</summary>
    public string StartupHistory => Path.Combine(Backups, StartupHistoryName);

    /// <summary>The backup, log and report folders the tree holds.</summary>
    public IEnumerable<string> All => [EventLogs, ProgramsHistory, Registry, Settings, StartupHistory, Logs, Reports];

    /// <summary>
    /// Moves the folders out of an older QuameRa's Documents layout into the folder the
    /// pages use today (for example .reg files straight under the old backups folder into
    /// Backups\Registry). Returns how many files moved.
    /// </summary>
    public int MoveFromOldLayout(string oldBackups)
    {
        // With no old folder nothing is created or moved, and the count is 0.
        if (!Directory.Exists(oldBackups)) return 0;
        int moved = 0;

        // The .reg backups sat straight under the shared folder, mixed in with QuameRa's own settings.
        foreach (var file in Directory.EnumerateFiles(oldBackups))
        {
            string name = Path.GetFileName(file);
            // The extension is lowercased, so ".REG" is sorted the same as ".reg". Any other
            // extension stays where it is.
            string? home = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".reg" => Registry,
                ".ini" or ".json" => Settings,
                _ => null,
            };
            // Move refuses to overwrite, so a file whose name already exists in the new folder
            // stays behind and isn't counted.
            if (home != null && Move(file, Path.Combine(home, name))) moved++;
        }

        // The event logs, programs history and startup history each sat in a folder of their own.
        foreach (var name in new[] { EventLogsName, ProgramsHistoryName, StartupHistoryName })
        {
            var from = Path.Combine(oldBackups, name);
            // When the old folder is already Backups, these subfolders are already in place and
            // moving them onto themselves is skipped.
            if (!Directory.Exists(from) || SamePath(from, Path.Combine(Backups, name))) continue;
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                if (Move(file, Path.Combine(Backups, name, Path.GetRelativePath(from, file)))) moved++;

            // Only folders left empty are removed; a file that failed to move keeps its folder.
            TryDeleteEmpty(from);
        }

        // The old root is kept when it is Backups itself.
        if (!SamePath(oldBackups, Backups)) TryDeleteEmpty(oldBackups);
        return moved;
    }

    /// <summary>
    /// What a back-up's 'file' setting points at: the whole path when it still exists, else the
    /// file under Registry (an older build's spot), else under Backups; null when it's gone too.
    /// </summary>
    public string? Find(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        // A relative path is never tried as-is; it only gives the file name searched for below.
        if (Path.IsPathRooted(file) && File.Exists(file)) return file;
        var name = Path.GetFileName(file);
        // Registry is searched before Backups, and the first existing file wins.
        return new[] { Path.Combine(Registry, name), Path.Combine(Backups, name) }.FirstOrDefault(File.Exists);
    }

    /// <summary>Removes Backups, Logs and Reports for good; the empty folder it leaves goes too.</summary>
    public void DeleteAll()
    {
        // Only these three are removed. Anything else under Root keeps Root, since TryDeleteEmpty
        // only deletes a folder that is empty.
        foreach (var dir in new[] { Backups, Logs, Reports })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        TryDeleteEmpty(Root);
    }

    private static bool Move(string from, string to)
    {
        try
        {
            // An existing target is never overwritten: this returns false and leaves the source in
            // place.
            if (File.Exists(to)) return false;

            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // When the move is refused, the file is copied instead. The source then stays in the
            // old folder (which therefore isn't deleted), yet the file still counts as moved.
            try { File.Move(from, to); }
            catch (UnauthorizedAccessException) { File.Copy(from, to); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Any IO or access error means "not moved"; the migration carries on with the next file.
        return false;
    }

    private static void TryDeleteEmpty(string dir)
    {
        // Removes the folders the move just cleared (and the empty ones an older build left behind),
        // sweeping the ones below first since none has its own files left by then.
        try
        {
            // Subfolders are emptied first. An error in one swallows the rest of this folder's
            // sweep but not the caller's.
            foreach (var subDir in Directory.EnumerateDirectories(dir))
                TryDeleteEmpty(subDir);

            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Compares full paths, case-insensitively and ignoring a trailing separator:
    /// "C:\Docs\QuameRa\Backups\" equals "c:\docs\quamera\backups".
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
