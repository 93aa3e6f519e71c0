namespace QuameRa.Core.Util;

/// <summary>
/// Which of the three builds is running, read from where its files are: inside Program Files it is
/// the MSI install (or the portable folder put there by hand), a packaged app is the Store
/// package, anywhere else it is a portable run. Settings, logs and backups sit wherever
/// DataFolders puts them; this is where the program itself is.
/// </summary>
public static class InstallKinds
{
    /// <summary>Executable name of the Store package's launch alias, which LaunchPath returns for the Store build.</summary>
    public const string StoreAlias = "quamera.exe";

    /// <summary>
    /// Which install a folder is part of: Store for a packaged app, Portable when `programFiles` is empty, else whether `exePath` is inside `programFiles`.
    /// </summary>
    public static InstallKind Detect(string exePath, string programFiles, bool packaged)
    {
        // Packaged is checked first, so a Store package counts as Store wherever its files sit.
        if (packaged) return InstallKind.Store;

        // An empty Program Files path can't contain anything, so the run is portable.
        if (programFiles.Length == 0) return InstallKind.Portable;

        // Trailing separators are trimmed and one is appended for the test. "C:\Program Files\"
        // then matches "C:\Program Files\QuameRa\QuameRa.exe", but "C:\Program Files (x86)\..."
        // doesn't.
        string root = programFiles.TrimEnd('\\', '/');
        // This is a plain string prefix test: the paths aren't normalised, so "C:\PROGRA~1\..."
        // counts as outside.
        bool inside = exePath.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            || exePath.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        return inside ? InstallKind.Installed : InstallKind.Portable;
    }

    /// <summary>
    /// The file to start the program from: the packaged build's launch alias, `exePath` otherwise.
    /// </summary>
    public static string LaunchPath(InstallKind kind, string exePath, string localAppData) =>
        kind == InstallKind.Store && localAppData.Length > 0
            ? Path.Combine(localAppData, "Microsoft", "WindowsApps", StoreAlias)
            : exePath;

    /// <summary>
    /// Where the application keeps its own files for this build: the package's own LocalState folder for the Store build, otherwise the program's folder.
    /// </summary>
    public static string SettingsFolder(InstallKind kind, string exeFolder, string localAppData, string? packageFamilyName) =>
        kind == InstallKind.Store && localAppData.Length > 0 && !string.IsNullOrEmpty(packageFamilyName)
            ? Path.Combine(localAppData, "Packages", packageFamilyName, "LocalState")
            : exeFolder;

    /// <summary>
    /// Whether this build keeps its data folders under Documents.
    /// </summary>
    public static bool UsesDocuments(InstallKind kind) => kind != InstallKind.Portable;

    /// <summary>
    /// Whether the update check's .msi downloads can be installed: only by the MSI install.
    /// </summary>
    public static bool InstallsUpdates(InstallKind kind) => kind == InstallKind.Installed;

    /// <summary>
    /// Whether the automatic update check runs for this build; the Store's own updates are Microsoft's.
    /// </summary>
    public static bool ChecksForUpdates(InstallKind kind) => kind != InstallKind.Store;

    /// <summary>
    /// Whether a task or schedule written to run elevated actually starts elevated: only the MSI install's does.
    /// </summary>
    public static bool MayStartElevatedWithoutPrompt(InstallKind kind) => kind == InstallKind.Installed;

    /// <summary>
    /// Whether safe mode works for this build: the Store's can't be made to start elevated.
    /// </summary>
    public static bool CanOpenInSafeMode(InstallKind kind) => kind != InstallKind.Store;

    /// <summary>
    /// The install's name for help, About and the diagnostics report.
    /// </summary>
    public static string Describe(InstallKind kind) => kind switch
    {
        InstallKind.Installed => "Installed (MSI)",
        InstallKind.Store => "Microsoft Store",
        _ => "Portable",
    };
}
