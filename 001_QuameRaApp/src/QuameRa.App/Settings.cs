/*
 * Holds app-wide preferences and the data tools keep between runs in one Settings instance,
 * Current, which is saved as QuameRa.ini in a folder that InstallKinds picks from the install
 * kind. Load starts from the property defaults, and Read then overwrites each value it finds in
 * the file, so keys that are missing or can't be parsed keep their defaults. Save turns the
 * instance into an IniFile through Write and, on failure, records a message in SaveError instead
 * of throwing. PrepareDataFolders separately picks the backup and log folders by test-writing a
 * file; it reads Current.KeepActivityLog, so it should run after Load. Reset swaps in defaults,
 * keeps a few values and saves at once.
 */
using System.IO;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Tools;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// Everything not belonging to a Tool: appearance, behaviour and the data the Tools keep between
/// runs, stored in QuameRa.ini. Where that file lives depends on how the app was installed.
/// </summary>
public sealed class Settings
{
    /// <summary>The folder holding the .exe.</summary>
    public static string Folder => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Static, so it reflects the most recent Save of any instance. It is null after a save that
    /// succeeds and holds the message built in Save's catch after one that fails.
    /// </summary>
    public static string? SaveError { get; private set; }

    /// <summary>The settings file; its folder depends on the kind of install.</summary>
    public static string FilePath => Path.Combine(
        InstallKinds.SettingsFolder(Integration.Kind, Folder,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Integration.PackageFamilyName),
        "QuameRa.ini");

    /// <summary>
    /// Chooses where backups and the activity log go, creates those folders and moves backups
    /// left beside the .exe by older versions. A portable copy keeps it all next to the .exe, so
    /// the app stays self-contained on a pen drive; an installed copy uses Documents, falling
    /// back to %LOCALAPPDATA% when Documents can't be written to.
    /// </summary>
    public static void PrepareDataFolders()
    {
        // Data is replaced before ActivityLog is pointed at Data.Logs, and Enabled comes from
        // Current. If Load hasn't run yet, Current is a default instance and logging is on.
        Data = PickDataFolders();
        ActivityLog.Folder = Data.Logs;
        ActivityLog.Enabled = Current.KeepActivityLog;
        // Each folder's creation failure is swallowed separately, so one folder that can't be
        // created doesn't stop the others. Later writes into that folder may still fail.
        foreach (var folder in Data.All)
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Stays 0 when the move throws or finds nothing, and then nothing is logged.
        var moved = 0;
        // Store installs skip the move from the old Backups folder beside the .exe. Every other
        // install kind tries it, portable included.
        if (!Integration.IsStore)
            try { moved = Data.MoveFromOldLayout(Path.Combine(Folder, "Backups")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Written only after ActivityLog.Folder and Enabled are set above, so the entry goes to
        // the new log folder, or nowhere if logging is off.
        if (moved > 0) ActivityLog.Write("Backups", $"Moved {moved} backup file(s) from {Path.Combine(Folder, "Backups")} to {Data.Backups}");
    }

    /// <summary>
    /// Tested by creating a file rather than checking writability with File.Exists and friends,
    /// which report true inside a redirected folder they can read but whose writes go
    /// elsewhere. OneDrive Files-On-Demand and policy redirection are the usual reason.
    /// </summary>
    private static DataFolders PickDataFolders()
    {
        // A portable copy keeps everything next to the .exe.
        if (!InstallKinds.UsesDocuments(Integration.Kind)) return new DataFolders(Folder);

        // Tried in order: Documents first, then LocalApplicationData. The first root that accepts
        // a test file wins.
        foreach (var root in new[]
        {
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.LocalApplicationData
        })
        {
            // GetFolderPath returns an empty string when the special folder isn't available on
            // this machine, and that root is skipped.
            var parent = Environment.GetFolderPath(root);
            if (parent.Length == 0) continue;
            // DataFolders.Installed lays out the app's folders under the parent. Only its Root is
            // created and probed here; the subfolders are made later in PrepareDataFolders.
            var candidate = DataFolders.Installed(parent);
            try
            {
                Directory.CreateDirectory(candidate.Root);
                // A random file name can't collide with a file already in the folder, so the probe
                // never overwrites user data.
                var probe = Path.Combine(candidate.Root, Path.GetRandomFileName());
                File.WriteAllText(probe, "");
                File.Delete(probe);
                // Reached only if the root was created and the write and the delete both
                // succeeded; any IO or access error moves on to the next root.
                return candidate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Both roots were unavailable or refused the probe, so an installed copy falls back to the
        // portable layout beside the .exe.
        return new DataFolders(Folder);
    }

    /// <summary>Where this app's backups and logs go.</summary>
    public static DataFolders Data { get; private set; } = new(Folder);

    /// <summary>
    /// Property initializers are the defaults. Read passes each current value as the fallback, so
    /// these are what a missing or invalid key gives.
    /// </summary>
    public bool CleanOnStartup { get; set; }
    public bool RecycleBinMenu { get; set; }
    public int LaunchCount { get; set; }
    public bool ShowWhatsNewAfterUpdate { get; set; } = true;
    public string? LastSeenVersion { get; set; }
    public bool NotifyNewStartup { get; set; } = true;
    public bool ShowDonationPrompt { get; set; } = true;
    public bool ToolsExpanded { get; set; } = true;
    /// <summary>
    /// Read clamps this to MinSidebarWidth..MaxSidebarWidth: 600 in the file becomes 480, and 100
    /// becomes 240.
    /// </summary>
    public int SidebarWidth { get; set; } = DefaultSidebarWidth;
    public const int DefaultSidebarWidth = 310;
    public const int MinSidebarWidth = 240;
    public const int MaxSidebarWidth = 480;

    // On by default: an unguarded splitter is easy to slide by accident.
    public bool SidebarLocked { get; set; } = true;
    public bool SidebarCollapsed { get; set; }
    /// <summary>
    /// Kept as the raw text of [Layout] Panes; nothing here parses it.
    /// </summary>
    public string PaneSizes { get; set; } = "";
    public bool ShowStartupTasks { get; set; } = true;
    public bool SidebarAdjustable { get; set; } = true;
    public bool ShowSidebarLock { get; set; } = true;
    /// <summary>Tool keys the person hid from the sidebar.</summary>
    public List<string> HiddenTools { get; set; } = [];

    /// <summary>Order of the favourite tools. Null keeps the default order.</summary>
    public List<string>? Favorites { get; set; }

    public bool FavoritesAToZ { get; set; }
    /// <summary>
    /// Null when the key is absent. Write then leaves the key out, so null survives a save and
    /// load.
    /// </summary>
    public List<string>? ToolsOrder { get; set; }
    public bool SettingsAToZ { get; set; }

    public bool ShowBetaNotice { get; set; } = true;
    /// <summary>
    /// Without a valid Theme entry in the file this stays the enum's default value; the same
    /// applies to Palette, CleanerSort, UpdateInterval and, apart from its Html initializer,
    /// ReportFormat.
    /// </summary>
    public AppTheme Theme { get; set; }

    public Palette Palette { get; set; }

    public bool Animations { get; set; } = true;

    /// <summary>Empty means the active palette's own accent; anything else overrides it.</summary>
    public string Accent { get; set; } = "";

    /// <summary>
    /// A percentage. Read passes the stored value through TextSize.Normalize before keeping it.
    /// </summary>
    public int TextSize { get; set; } = 100;

    /// <summary>Extensions the person removed from the list.</summary>
    public List<string> RemovedExtensions { get; set; } = [];

    /// <summary>Tool keys of the cleaning targets with a tick beside them in the sidebar.</summary>
    public List<string>? CheckedTargets { get; set; }

    /// <summary>Whether to ask before anything is deleted.</summary>
    public bool ConfirmBeforeCleaning { get; set; } = true;

    public CleanSort CleanerSort { get; set; }

    /// <summary>
    /// History and Schedules read and write their own keys through their own types. Reset carries
    /// both over.
    /// </summary>
    public CleanerHistory History { get; set; } = new();
    public List<CleaningSchedule> Schedules { get; set; } = [];

    public bool AutoUpdate { get; set; }

    /// <summary>Whether a downloaded update installs itself.</summary>
    public bool AutoInstall { get; set; }

    public UpdateInterval UpdateInterval { get; set; }
    /// <summary>
    /// Written in round-trip "o" format and parsed back as UTC. A missing or unreadable value gives
    /// null.
    /// </summary>
    public DateTime? LastUpdateCheckUtc { get; set; }

    public ReportFormat ReportFormat { get; set; } = ReportFormat.Html;

    public bool DuplicatesMoveToFolder { get; set; }
    /// <summary>
    /// Written only when non-empty. A missing key reads back as the empty default, so an empty
    /// folder also round-trips.
    /// </summary>
    public string DuplicatesMoveFolder { get; set; } = "";
    /// <summary>The pattern, find/replace and numbering as typed; see Quote for the quoting.</summary>
    public RenameRules MassRename { get; set; } = new();

    public bool TempOlderThan24h { get; set; } = true;
    public bool RecycleBinOlderThan24h { get; set; }
    public bool PromptRegistryBackup { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool SkipUac { get; set; }
    public bool AlwaysAdmin { get; set; }

    public bool JumpList { get; set; } = true;

    /// <summary>Off keeps nothing about what's been cleaned.</summary>
    public bool KeepActivityLog { get; set; } = true;

    /// <summary>Null means no minimum age.</summary>
    public TimeSpan? TempMinAge => TempOlderThan24h ? TimeSpan.FromHours(24) : null;
    /// <summary>
    /// Each 24-hour age is all or nothing: the flag off means no minimum age at all.
    /// </summary>
    public TimeSpan? RecycleBinMinAge => RecycleBinOlderThan24h ? TimeSpan.FromHours(24) : null;

    /// <summary>
    /// Written even when empty, and Reset carries it over.
    /// </summary>
    public string SupporterCode { get; set; } = "";

    // Off hides the badge without withdrawing the code, for anyone who'd rather keep it quiet.
    public bool ShowSupporterBadge { get; set; } = true;

    /// <summary>
    /// Starts as a default instance, so code that runs before Load sees defaults, not null.
    /// </summary>
    public static Settings Current { get; private set; } = new();

    /// <summary>
    /// A new instance is filled and then assigned, so Current is replaced even when reading fails.
    /// An unreadable file leaves every value at its default.
    /// </summary>
    public static void Load()
    {
        var settings = new Settings();
        try
        {
            // A missing file, as on first run, is not an error and leaves the defaults.
            if (File.Exists(FilePath))
                settings.Read(IniFile.Parse(File.ReadAllText(FilePath)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Current = settings;
    }

    public void Save()
    {
        try
        {
            // The settings folder may not exist yet, for example on first save. The null-forgiving
            // operator relies on FilePath always being a file name joined to a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Whatever Write produces replaces the whole file, so a key Write doesn't emit is
            // dropped on save, even if it was in the file before.
            File.WriteAllText(FilePath, Write().Serialize(
                "QuameRa settings. Edit with QuameRa closed; unknown or invalid values fall back to defaults."));
            // Cleared on success, so an earlier failure's message doesn't outlive a save that
            // works.
            SaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without this the settings would silently revert at every launch with no hint why.
            SaveError = $"Settings can't be saved because {FilePath} is read-only ({ex.Message}). "
                      + "Reinstall QuameRa, or move the portable version to a folder you can write to.";
        }
    }

    /// <summary>Back to defaults, and saved straight away.</summary>
    public static void Reset()
    {
        // Carried over: the version last seen, the update-check clock, the supporter code,
        // the cleaning history and the schedules.
        Current = new()
        {
            LastSeenVersion = Current.LastSeenVersion,
            LastUpdateCheckUtc = Current.LastUpdateCheckUtc,
            SupporterCode = Current.SupporterCode,
            History = Current.History,
            Schedules = Current.Schedules
        };
        // Saved at once so the reset is on disk right away. A failure shows up in SaveError like
        // any other save.
        Current.Save();
    }

    /// <summary>
    /// Sections and keys here must match Write's exactly, or a value saves under one name and reads
    /// back under another.
    /// </summary>
    private void Read(IniFile ini)
    {
        CleanOnStartup = ini.GetBool("General", "CleanOnStartup", CleanOnStartup);
        RecycleBinMenu = ini.GetBool("General", "RecycleBinMenu", RecycleBinMenu);
        ShowWhatsNewAfterUpdate = ini.GetBool("General", "ShowWhatsNewAfterUpdate", ShowWhatsNewAfterUpdate);
        NotifyNewStartup = ini.GetBool("General", "NotifyNewStartup", NotifyNewStartup);
        // Floored at zero: a stored -5 reads as 0.
        LaunchCount = Math.Max(0, ini.GetInt("General", "LaunchCount", LaunchCount));
        ShowDonationPrompt = ini.GetBool("General", "ShowDonationPrompt", ShowDonationPrompt);
        LastSeenVersion = ini.Get("General", "LastSeenVersion");
        ToolsExpanded = ini.GetBool("General", "ToolsOpen", ToolsExpanded);
        SidebarWidth = Math.Clamp(ini.GetInt("General", "SidebarWidth", SidebarWidth),
            MinSidebarWidth, MaxSidebarWidth);
        PaneSizes = ini.Get("Layout", "Panes") ?? "";
        ShowStartupTasks = ini.GetBool("Layout", "ShowStartupTasks", ShowStartupTasks);
        // Entries are trimmed and empty ones dropped: " a, ,b " gives [a, b]. A missing key gives
        // an empty list.
        HiddenTools = (ini.Get("Layout", "HiddenTools") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        SidebarLocked = ini.GetBool("General", "SidebarLocked", SidebarLocked);
        SidebarCollapsed = ini.GetBool("General", "SidebarCollapsed", SidebarCollapsed);
        SidebarAdjustable = ini.GetBool("General", "SidebarAdjustable", SidebarAdjustable);
        ShowSidebarLock = ini.GetBool("General", "ShowSidebarLock", ShowSidebarLock);
        // Null when the key is absent, which the property documents as the default order; Write
        // keeps the key out while the list is null.
        Favorites = ini.Get("General", "Favorites")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Any value other than AToZ, in any case, means default order, and so does a missing key.
        // SettingsSort below works the same way.
        FavoritesAToZ = string.Equals(ini.Get("General", "FavoritesOrder"), "AToZ", StringComparison.OrdinalIgnoreCase);
        ToolsOrder = ini.Get("General", "ToolsOrder")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        SettingsAToZ = string.Equals(ini.Get("General", "SettingsSort"), "AToZ", StringComparison.OrdinalIgnoreCase);
        ShowBetaNotice = ini.GetBool("General", "ShowBetaNotice", ShowBetaNotice);

        if (Enum.TryParse(ini.Get("Appearance", "Theme"), ignoreCase: true, out AppTheme theme))
            Theme = theme;
        if (Enum.TryParse(ini.Get("Appearance", "Palette"), ignoreCase: true, out Palette palette))
            Palette = palette;
        // The stored accent, or the empty default when absent, passes through AccentColors.Migrate
        // before it is kept.
        Accent = AccentColors.Migrate(ini.Get("Appearance", "Accent") ?? Accent);
        Animations = ini.GetBool("Appearance", "Animations", Animations);
        TextSize = Core.Util.TextSize.Normalize(ini.GetInt("Appearance", "TextSize", TextSize));

        RemovedExtensions = (ini.Get("Extensions", "Removed") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        var checkedTargets = ini.Get("Cleaner", "CheckedTargets");
        // Null means no saved ticks, which is kept apart from an empty list so that Write can
        // leave the key out.
        CheckedTargets = checkedTargets == null ? null
            : checkedTargets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        ConfirmBeforeCleaning = ini.GetBool("Cleaner", "ConfirmBeforeCleaning", ConfirmBeforeCleaning);
        if (Enum.TryParse(ini.Get("Cleaner", "SortBy"), ignoreCase: true, out CleanSort sort))
            CleanerSort = sort;

        // Rebuilt from the whole file rather than merged, so the in-memory history before this
        // call is discarded. Schedules are replaced the same way.
        History = CleanerHistory.Read(ini);

        Schedules = CleaningSchedule.ReadAll(ini).ToList();

        // AutoUpdate must be read first, because it supplies AutoInstall's fallback: a file with
        // AutoUpdate=true and no AutoInstall key gives AutoInstall true.
        AutoUpdate = ini.GetBool("Updates", "AutoUpdate", AutoUpdate);
        // Files that predate this option meant "install too when AutoUpdate is on".
        AutoInstall = ini.GetBool("Updates", "AutoInstall", AutoUpdate);
        if (Enum.TryParse(ini.Get("Updates", "Interval"), ignoreCase: true, out UpdateInterval interval))
            UpdateInterval = interval;
        // AssumeUniversal with AdjustToUniversal makes a value without an offset read as UTC and
        // leaves the result in UTC, matching the "o" text Write stores.
        LastUpdateCheckUtc = DateTime.TryParse(ini.Get("Updates", "LastCheckUtc"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var checkedAt)
            ? checkedAt : null;

        if (Enum.TryParse(ini.Get("System Information", "ReportFormat"), ignoreCase: true, out ReportFormat format))
            ReportFormat = format;

        DuplicatesMoveToFolder = ini.GetBool("Duplicate Finder", "MoveToFolder", DuplicatesMoveToFolder);
        DuplicatesMoveFolder = ini.GetString("Duplicate Finder", "MoveFolder", DuplicatesMoveFolder);
        // Built from RenameRules defaults each time, not from the current MassRename.
        MassRename = ReadMassRename(ini);

        TempOlderThan24h = ini.GetBool("Advanced", "TempOlderThan24h", TempOlderThan24h);
        RecycleBinOlderThan24h = ini.GetBool("Advanced", "RecycleBinOlderThan24h", RecycleBinOlderThan24h);
        PromptRegistryBackup = ini.GetBool("Advanced", "PromptRegistryBackup", PromptRegistryBackup);
        MinimizeToTray = ini.GetBool("Advanced", "MinimizeToTray", MinimizeToTray);
        CloseToTray = ini.GetBool("Advanced", "CloseToTray", CloseToTray);
        SkipUac = ini.GetBool("Advanced", "SkipUac", SkipUac);
        AlwaysAdmin = ini.GetBool("Advanced", "AlwaysAdmin", AlwaysAdmin);
        JumpList = ini.GetBool("Advanced", "JumpList", JumpList);
        KeepActivityLog = ini.GetBool("Advanced", "KeepActivityLog", KeepActivityLog);

        // Read with GetString, as is MoveFolder above, rather than Get, with the current value as
        // the fallback.
        SupporterCode = ini.GetString("Supporter", "Code", SupporterCode);
        ShowSupporterBadge = ini.GetBool("Supporter", "ShowBadge", ShowSupporterBadge);
    }

    private IniFile Write()
    {
        // A fresh IniFile on every save, so stale keys from the file on disk never carry forward.
        var ini = new IniFile();
        ini.Set("General", "CleanOnStartup", CleanOnStartup);
        ini.Set("General", "RecycleBinMenu", RecycleBinMenu);
        ini.Set("General", "ShowWhatsNewAfterUpdate", ShowWhatsNewAfterUpdate);
        ini.Set("General", "NotifyNewStartup", NotifyNewStartup);
        ini.Set("General", "LaunchCount", LaunchCount);
        ini.Set("General", "ShowDonationPrompt", ShowDonationPrompt);
        // Null is written as an empty value so the key is always present.
        ini.Set("General", "LastSeenVersion", LastSeenVersion ?? "");
        ini.Set("General", "ToolsOpen", ToolsExpanded);
        ini.Set("General", "SidebarWidth", SidebarWidth);
        ini.Set("Layout", "Panes", PaneSizes);
        ini.Set("Layout", "ShowStartupTasks", ShowStartupTasks);
        ini.Set("Layout", "HiddenTools", string.Join(",", HiddenTools));
        ini.Set("General", "SidebarLocked", SidebarLocked);
        ini.Set("General", "SidebarCollapsed", SidebarCollapsed);
        ini.Set("General", "SidebarAdjustable", SidebarAdjustable);
        ini.Set("General", "ShowSidebarLock", ShowSidebarLock);
        // Written only when the list exists, so a null Favorites reads back as null.
        if (Favorites is { } fav) ini.Set("General", "Favorites", string.Join(",", fav));
        ini.Set("General", "FavoritesOrder", FavoritesAToZ ? "AToZ" : "Default");
        if (ToolsOrder is { } order) ini.Set("General", "ToolsOrder", string.Join(",", order));
        ini.Set("General", "SettingsSort", SettingsAToZ ? "AToZ" : "Default");
        ini.Set("General", "ShowBetaNotice", ShowBetaNotice);

        ini.Set("Appearance", "Theme", Theme.ToString());
        ini.Set("Appearance", "Palette", Palette.ToString());
        ini.Set("Appearance", "Accent", Accent);
        ini.Set("Appearance", "Animations", Animations);
        ini.Set("Appearance", "TextSize", TextSize);

        if (CheckedTargets is { } checkedTargets)
            ini.Set("Cleaner", "CheckedTargets", string.Join(",", checkedTargets));
        // Left out when empty. Read turns a missing key into an empty list, so the result is the
        // same.
        if (RemovedExtensions.Count > 0)
            ini.Set("Extensions", "Removed", string.Join(",", RemovedExtensions));
        ini.Set("Cleaner", "ConfirmBeforeCleaning", ConfirmBeforeCleaning);
        ini.Set("Cleaner", "SortBy", CleanerSort.ToString());

        ini.Set("Updates", "AutoUpdate", AutoUpdate);
        ini.Set("Updates", "AutoInstall", AutoInstall);
        ini.Set("Updates", "Interval", UpdateInterval.ToString());
        // Round-trip "o" format keeps the UTC kind and full precision for Read's parse.
        ini.Set("Updates", "LastCheckUtc", LastUpdateCheckUtc?.ToString("o") ?? "");

        ini.Set("System Information", "ReportFormat", ReportFormat.ToString());

        ini.Set("Duplicate Finder", "MoveToFolder", DuplicatesMoveToFolder);
        if (DuplicatesMoveFolder.Length > 0)
            ini.Set("Duplicate Finder", "MoveFolder", DuplicatesMoveFolder);
        WriteMassRename(ini, MassRename);

        ini.Set("Advanced", "TempOlderThan24h", TempOlderThan24h);
        ini.Set("Advanced", "RecycleBinOlderThan24h", RecycleBinOlderThan24h);
        ini.Set("Advanced", "PromptRegistryBackup", PromptRegistryBackup);
        ini.Set("Advanced", "MinimizeToTray", MinimizeToTray);
        ini.Set("Advanced", "CloseToTray", CloseToTray);
        ini.Set("Advanced", "SkipUac", SkipUac);
        ini.Set("Advanced", "AlwaysAdmin", AlwaysAdmin);
        ini.Set("Advanced", "JumpList", JumpList);
        ini.Set("Advanced", "KeepActivityLog", KeepActivityLog);

        ini.Set("Supporter", "Code", SupporterCode);
        ini.Set("Supporter", "ShowBadge", ShowSupporterBadge);
        // History and each schedule add their own entries to the same IniFile after the plain
        // settings.
        History.Write(ini);
        foreach (var s in Schedules)
            s.Write(ini);
        return ini;
    }

    /// <summary>Anything missing or invalid keeps the default.</summary>
    private static RenameRules ReadMassRename(IniFile ini)
    {
        // Each field falls back to this fresh instance's value when its key is missing or invalid.
        var rules = new RenameRules();
        rules.Pattern = Unquote(ini.Get("Mass Rename", "Pattern")) ?? rules.Pattern;
        rules.Find = Unquote(ini.Get("Mass Rename", "Find")) ?? rules.Find;
        rules.Replace = Unquote(ini.Get("Mass Rename", "Replace")) ?? rules.Replace;
        rules.MatchCase = ini.GetBool("Mass Rename", "MatchCase", rules.MatchCase);
        rules.UseRegex = ini.GetBool("Mass Rename", "RegularExpression", rules.UseRegex);
        rules.Case = Enum.TryParse<RenameCase>(ini.Get("Mass Rename", "Case"), ignoreCase: true, out var kind) ? kind : rules.Case;
        rules.Extension = Enum.TryParse<RenameExtension>(ini.Get("Mass Rename", "Extension"), ignoreCase: true, out var ext) ? ext : rules.Extension;
        rules.NewExtension = Unquote(ini.Get("Mass Rename", "NewExtension")) ?? rules.NewExtension;
        rules.TidySpaces = ini.GetBool("Mass Rename", "TidySpaces", rules.TidySpaces);
        // Start and Step are taken as stored, negatives included; only Digits is bounded.
        rules.Start = ini.GetInt("Mass Rename", "Start", rules.Start);
        rules.Step = ini.GetInt("Mass Rename", "Step", rules.Step);
        // Clamped to 1..12: 0 becomes 1, and 20 becomes 12.
        rules.Digits = Math.Clamp(ini.GetInt("Mass Rename", "Digits", rules.Digits), 1, 12);
        rules.Order = Enum.TryParse<RenameOrder>(ini.Get("Mass Rename", "Order"), ignoreCase: true, out var order) ? order : rules.Order;
        return rules;
    }

    /// <summary>Every field is written, the text ones in quotes.</summary>
    private static void WriteMassRename(IniFile ini, RenameRules r)
    {
        ini.Set("Mass Rename", "Pattern", Quote(r.Pattern));
        ini.Set("Mass Rename", "Find", Quote(r.Find));
        ini.Set("Mass Rename", "Replace", Quote(r.Replace));
        ini.Set("Mass Rename", "MatchCase", r.MatchCase);
        ini.Set("Mass Rename", "RegularExpression", r.UseRegex);
        ini.Set("Mass Rename", "Case", r.Case.ToString());
        ini.Set("Mass Rename", "Extension", r.Extension.ToString());
        ini.Set("Mass Rename", "NewExtension", Quote(r.NewExtension));
        ini.Set("Mass Rename", "TidySpaces", r.TidySpaces);
        ini.Set("Mass Rename", "Start", r.Start);
        ini.Set("Mass Rename", "Step", r.Step);
        ini.Set("Mass Rename", "Digits", r.Digits);
        ini.Set("Mass Rename", "Order", r.Order.ToString());
    }

    /// <summary>
    /// Inner quotes are not escaped. Unquote strips only the outer pair, so a"b is saved as "a"b"
    /// and reads back as a"b.
    /// </summary>
    private static string Quote(string value) => '"' + value + '"';

    /// <summary>
    /// Null stays null, so the caller's ?? keeps the default. A value without quotes at both ends,
    /// or a lone quote character, is returned unchanged, and two quote characters on their own give
    /// an empty string.
    /// </summary>
    private static string? Unquote(string? value) =>
        value != null && value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1] : value;
}
