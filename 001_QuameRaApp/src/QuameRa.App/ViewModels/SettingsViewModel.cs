using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows.Input;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private static Settings S => Settings.Current;

    public ObservableCollection<SettingsSection> Sections { get; } = [];
    public ObservableCollection<Choice<AppTheme>> Themes { get; } = [];
    public ObservableCollection<Choice<bool>> FavoriteOrders { get; } = [];
    public ObservableCollection<PaletteChoice> Palettes { get; } = [];
    public ObservableCollection<AccentChoice> Accents { get; } = [];

    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        set { if (!Set(ref _searchQuery, value ?? "")) return; foreach (var section in Sections) section.SearchHint = string.Join(" · ", SettingsSearch.Hints(_searchQuery, section.Labels, 2)); }
    }

    private bool _noMatches;
    public bool NoMatches { get => _noMatches; set => Set(ref _noMatches, value); }

    /// <summary>Raised by <see cref="Open"/> so the host shows the settings page.</summary>
    public event Action? ShowRequested;

    private readonly Action _cleanerOptionsChanged;
    private UpdateInfo? _available;
    private SettingsSection _current = null!;

    public SettingsViewModel(Action cleanerOptionsChanged)
    {
        _cleanerOptionsChanged = cleanerOptionsChanged;
        About = new AboutViewModel(this);
        Feedback = new FeedbackViewModel();
        SupporterPage = new SupporterViewModel();
        Faq = new DocumentViewModel(AppInfo.ReadResource("faq.md") ?? "", 14);
        Terms = new DocumentViewModel(AppInfo.ReadResource("terms-of-use.md") ?? "", 14);
        Privacy = new DocumentViewModel(AppInfo.ReadResource("PRIVACY.md") ?? "", 14);
        Story = new DocumentViewModel(AppInfo.ReadResource("why-it-was-made.md") ?? "", 17);

        SupportCommand = new RelayCommand(() => Shell.OpenUrl("https://ko-fi.com/s/example"));
        OpenSectionCommand = new RelayCommand<string>(Open);
        LockedPaletteCommand = new RelayCommand(() => Open("supporter"));
        OpenBackupsCommand = new RelayCommand(() => Elevation.OpenFolder(Settings.Data.Registry));
        OpenSettingsFolderCommand = new RelayCommand(() => Elevation.ShowInExplorer(Settings.FilePath));
        RemoveWindowsChangesCommand = new RelayCommand(RemoveWindowsChanges);
        OpenDataFolderCommand = new RelayCommand(() => Elevation.OpenFolder(Settings.Data.Root));
        ResetCommand = new RelayCommand(Reset);
        DefaultTextSizeCommand = new RelayCommand(() => TextSize = 100, () => !IsDefaultTextSize);
        RestoreFavoritesOrderCommand = new RelayCommand(RestoreFavoritesOrder);
        ShowAllToolsCommand = new RelayCommand(ShowAllTools, () => S.HiddenTools.Count > 0);
        CopyCommandCommand = new RelayCommand<string>(CopyCommand);
        BackUpRegistryCommand = new RelayCommand(BackUpRegistryAsync, () => !IsBackingUp);
        BackUpSettingsCommand = new RelayCommand(BackUpSettings);
        CheckForUpdatesCommand = new RelayCommand(CheckForUpdatesAsync, () => !IsCheckingUpdates);
        InstallUpdateCommand = new RelayCommand(InstallUpdateAsync, () => _available != null && !IsCheckingUpdates);

        BuildChoices();

        Add("general", "General", "\uE713", "", "How QuameRa fits into Windows.", this);
        Add("cleaning", "Cleaning", "\uE74D", "", "What the Cleaner asks and keeps.", this);
        Add("tools", "Tools", "\uEC7A", "", "Choose which tools show in the sidebar.", this);
        Add("updates", "Updates", "\uE895", "", "Get new versions of QuameRa.", this);
        Add("advanced", "Advanced", "\uE9F5", "", "Options for people who know what they need, and Reset to Default.", this);

        Add("appearance", "Appearance", "\uE790", "Personalize", "Color scheme, accent color, light or dark mode and text size.", this);
        Add("supporter", "Supporter", "\uEB51", "Personalize", "Say thanks and unlock a few extras.", SupporterPage);

        Add("backups", "Registry", "\uE8F1", "Protect", "Registry backups: made before every fix, or whenever you choose.", this);
        Add("application", "Application", "\uE74C", "Protect", "QuameRa's settings file, backups and activity log.", this);

        Add("faq", "FAQ", "\uE897", "Help", "Plain answers to common questions about QuameRa.", Faq);
        Add("commandline", "Command Line", "\uE756", "Help", "Run QuameRa from Command Prompt, PowerShell or a script, with no window.", this);
        Add("feedback", "Contact & Feedback", "\uE8BD", "Help", "Tell us what's working and what isn't.", Feedback);
        Add("story", "Why It Was Made", "\uE736", "Help", "The story behind QuameRa, in Sam's words.", Story);
        Add("privacy", "Privacy Policy", "\uE72E", "Help", "What QuameRa does with information: everything stays on this PC.", Privacy);
        Add("terms", "Terms of Use", "\uE8A5", "Help", "The terms for using QuameRa.", Terms);

        _defaultOrder = [.. Sections];
        MainViewModel.SidebarSettingsChanged += () =>
        {
            foreach (var c in FavoriteOrders) c.IsSelected = c.Value == S.FavoritesAToZ;
            RefreshToolChoices();
        };
        SortSections();
        Sections.First(s => s.Key == "general").IsSelected = true;

        Supporter.Changed += () =>
        {
            OnPropertyChanged(nameof(ShowSupportLink));
            Donation.SupporterTurnsPromptOff();
            OnPropertyChanged(nameof(ShowDonationPrompt));
            OnPropertyChanged(nameof(CanTurnOffDonationPrompt));
            OnPropertyChanged(nameof(DonationPromptCaption));
            BuildChoices();
        };
        ThemeManager.Applied += () =>
        {
            if (!Accents.Select(a => a.Name).SequenceEqual(AccentNames)) BuildAccents();
            foreach (var accent in Accents) accent.Refresh(CurrentAccent);
            foreach (var palette in Palettes) palette.Refresh();
        };
    }

    public SettingsSection CurrentSection { get => _current; private set => Set(ref _current, value); }

    public AboutViewModel About { get; }
    public FeedbackViewModel Feedback { get; }
    public SupporterViewModel SupporterPage { get; }
    public DocumentViewModel Faq { get; }
    public DocumentViewModel Terms { get; }
    public DocumentViewModel Privacy { get; }
    public DocumentViewModel Story { get; }

    public ICommand SupportCommand { get; }
    public ICommand OpenSectionCommand { get; }
    public ICommand LockedPaletteCommand { get; }
    public bool ShowSupportLink => !Supporter.IsSupporter;
    public string SupportLinkText => "Support QuameRa";
    public string PrivacyNote => "Everything stays on this PC. Only update checks go online, and only when you ask.";

    public string Footer => "Copyright © 2026 SAM RIVERA.";
    public string LicenseLine => "Free and open source under the MIT License.";

    private static string CurrentAccent => AccentColors.Effective(S.Accent, ThemeManager.ActivePalette);
    private static IEnumerable<string> AccentNames => AccentColors.NamesFor(ThemeManager.ActivePalette).Prepend("");

    public void Open(string key)
    {
        var section = Sections.FirstOrDefault(s => s.Key == key);
        if (section is null) return;
        section.IsSelected = true;
        ShowRequested?.Invoke();
    }

    public IReadOnlyList<SectionSortOption> SectionSorts { get; } =
    [
        new(false, "Default"),
        new(true, "A to Z"),
    ];

    public SectionSortOption SectionSort
    {
        get => SectionSorts[S.SettingsAToZ ? 1 : 0];
        set
        {
            if (value == null || S.SettingsAToZ == value.AToZ) return;
            S.SettingsAToZ = value.AToZ;
            S.Save();
            SortSections();
            OnPropertyChanged(nameof(SectionSort));
        }
    }

    private readonly List<SettingsSection> _defaultOrder;

    // The groups stay in order; only what's inside each one sorts.
    private void SortSections()
    {
        var groups = _defaultOrder.Select(x => x.Group).Distinct().ToList();
        var sorted = _defaultOrder
            .OrderBy(x => groups.IndexOf(x.Group))
            .ThenBy(x => S.SettingsAToZ ? 0 : _defaultOrder.IndexOf(x))   // AToZ is stable, so equal titles keep their order
            .ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var from = Sections.IndexOf(sorted[i]);
            if (from != i) Sections.Move(from, i);
        }
    }

    private void Add(string key, string title, string glyph, string group, string description, object context) =>
        Sections.Add(new SettingsSection(key, title, glyph, group, description, context, OnSelected));

    private void OnSelected(SettingsSection section)
    {
        foreach (var s in Sections) if (!ReferenceEquals(s, section)) s.IsSelected = false;
        CurrentSection = section;
    }

    public ICommand OpenBackupsCommand { get; }
    public ICommand OpenSettingsFolderCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public string DataFolder => Settings.Data.Root;
    public string RegistryBackupFolder => Settings.Data.Registry;
    public string DataFolderNote =>
        (InstallKinds.UsesDocuments(Integration.Kind)
            ? "Kept in your Documents folder, so saving them never needs administrator rights. "
            : "This portable copy keeps them beside QuameRa.exe. ") +
        $"Backups has a folder for each kind ({string.Join(", ", DataFolders.BackupKinds[..^1])} and {DataFolders.BackupKinds[^1]}); " +
        "Logs has the activity log; " +
        "Reports has the System Information reports you export and the Boot Timer and Integrity Check results. " +
        (Integration.IsInstalled ? "Uninstalling QuameRa asks whether to delete them."
            : Integration.IsStore ? "They stay after you uninstall the Microsoft Store version; delete the folder to remove them."
            : "Delete the folder to remove them.");
    public ICommand ResetCommand { get; }

    public ICommand RestoreFavoritesOrderCommand { get; }
    private void RestoreFavoritesOrder()
    {
        var defaults = SidebarFavorites.Default.ToList();
        var current = S.Favorites ?? defaults;
        S.Favorites = SidebarFavorites.RestoreDefaultOrder(current, current.Concat(defaults).ToList());
        S.FavoritesAToZ = false;
        S.Save();
        foreach (var choice in FavoriteOrders) choice.IsSelected = !choice.Value;
        MainViewModel.NotifySidebarSettingsChanged();
    }

    public ICommand BackUpRegistryCommand { get; }
    public ICommand BackUpSettingsCommand { get; }

    /// <summary>The sidebar's tools, for the Tools section.</summary>
    public ObservableCollection<ToolChoice> ToolChoices { get; } = [];

    public void SetTools(IEnumerable<ToolChoice> tools)
    {
        ToolChoices.Clear();
        foreach (var tool in tools.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)) ToolChoices.Add(tool);
        RefreshToolChoices();
    }

    private void RefreshToolChoices()
    {
        foreach (var tool in ToolChoices) tool.Refresh(!S.HiddenTools.Contains(tool.Key, StringComparer.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(HiddenToolsSummary));
    }

    public string HiddenToolsSummary
    {
        get
        {
            var hidden = ToolChoices.Count(t => !t.IsShown);
            if (hidden == 0) return "Every tool shows in the sidebar.";
            return hidden == ToolChoices.Count ? "Every tool is hidden from the sidebar."
                : $"{hidden} of {ToolChoices.Count} tools {(hidden == 1 ? "is" : "are")} hidden from the sidebar.";
        }
    }

    public ICommand ShowAllToolsCommand { get; }
    private void ShowAllTools()
    {
        S.HiddenTools.Clear();
        S.Save();
        Integration.RefreshJumpList();
        MainViewModel.NotifySidebarSettingsChanged();
    }

    // The Command Line section's reference, read from the core.
    public IReadOnlyList<CliSwitch> CliSwitches => CommandLineHelp.Switches;
    public IReadOnlyList<CliSwitch> CliSetUpSwitches => CommandLineHelp.SetUpByQuameRa;
    public IReadOnlyList<CliExitCode> CliExitCodes => CommandLineHelp.ExitCodes;

    public IReadOnlyList<CliPage> CliPages => CommandLineHelp.Pages;
    public IReadOnlyList<CliPage> CliSettingsPages => CommandLineHelp.SettingsPages;
    public IReadOnlyList<string> CliNotes => CommandLineHelp.Notes;
    public string CliPageUsage => "QuameRa.exe --page=KEY";
    public string CliPageExample => "QuameRa.exe --page=rename";
    public IReadOnlyList<IReadOnlyList<string>> CliPageUsageWords => [CommandLineHelp.Words(CliPageUsage)];
    public IReadOnlyList<string> CliPageExampleWords => CommandLineHelp.Words(CliPageExample);
    public string CliPageSummary => "Opens QuameRa on a page, or brings the open window there. A tool hidden in Settings > Tools still opens.";
    public string CliFolderNote => Integration.IsStore
        ? $"The Microsoft Store copy starts from {Integration.LaunchPath}. Copy puts that path in front, so the command runs from any folder."
        : $"QuameRa is in {Settings.Folder}. Copy puts its full path in front, so the command runs from any folder.";
    public string CliLogFolder => $"Everything a command does is also written to the activity log in {Settings.Data.Logs}.";

    public ICommand CopyCommandCommand { get; }
    private void CopyCommand(string? example)
    {
        if (string.IsNullOrWhiteSpace(example)) return;
        var command = example.StartsWith("QuameRa.exe", StringComparison.OrdinalIgnoreCase)
            ? $"\"{(Integration.IsStore ? Integration.LaunchPath : Path.Combine(Settings.Folder, "QuameRa.exe"))}\"" + example["QuameRa.exe".Length..]
            : example;
        if (ClipboardHelper.CopyOrExplain(command)) CliCopyStatus = "Copied: " + command;
    }

    private string _cliCopyStatus = "";
    public string CliCopyStatus
    {
        get => _cliCopyStatus;
        private set { if (Set(ref _cliCopyStatus, value)) OnPropertyChanged(nameof(HasCliCopyStatus)); }
    }
    public bool HasCliCopyStatus => CliCopyStatus.Length > 0;

    private bool _isBackingUp;
    public bool IsBackingUp { get => _isBackingUp; private set => Set(ref _isBackingUp, value); }

    private string _registryBackupStatus = "";
    public string RegistryBackupStatus { get => _registryBackupStatus; private set => Set(ref _registryBackupStatus, value); }

    private async Task BackUpRegistryAsync()
    {
        IsBackingUp = true;
        RegistryBackupStatus = "Backing up…";
        try
        {
            var path = await Task.Run(() => RegistryBackup.Save(RegistryBackup.AreasQuameRaChanges(), "Full"));
            RegistryBackupStatus = "Saved " + Path.GetFileName(path) + ".";
            QuameRa.Core.Util.ActivityLog.Write("Backups", "Registry backed up to " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            RegistryBackupStatus = "The backup couldn't be saved: " + ex.Message;
        }
        finally { IsBackingUp = false; }
    }

    private string _settingsBackupStatus = "";
    public string SettingsBackupStatus { get => _settingsBackupStatus; private set => Set(ref _settingsBackupStatus, value); }

    private void BackUpSettings()
    {
        try
        {
            S.Save();
            Directory.CreateDirectory(Settings.Data.Settings);
            var stamp = $"{DateTime.Now:yyyy-MM-dd_HHmmss}";
            var destination = Path.Combine(Settings.Data.Settings, stamp + "_Settings.ini");
            File.Copy(Settings.FilePath, destination, false);
            var saved = new List<string> { Path.GetFileName(destination) };

            (string folder, string file, string kind)[] histories =
            [
                (ProgramHistoryStore.Folder, "history.json", "Programs History"),
                (StartupHistoryStore.Folder, "history.json", "Startup History"),
            ];
            foreach (var (folder, file, kind) in histories)
            {
                var path = Path.Combine(folder, file);
                if (!File.Exists(path)) continue;
                var copy = Path.Combine(Settings.Data.Settings, stamp + "_" + kind + ".json");
                File.Copy(path, copy, false);
                saved.Add(Path.GetFileName(copy));
            }
            SettingsBackupStatus = "Saved " + (saved.Count == 1 ? saved[0]
                : string.Join(", ", saved.Take(saved.Count - 1)) + " and " + saved[^1])
                + " in Backups\\Settings.";
            QuameRa.Core.Util.ActivityLog.Write("Backups", SettingsBackupStatus);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SettingsBackupStatus = "The settings couldn't be backed up: " + ex.Message;
        }
    }

    public ICommand CheckForUpdatesCommand { get; }
    public ICommand InstallUpdateCommand { get; }

    public string SettingsFile => Settings.FilePath;

    public string SettingsFileNote =>
        !Integration.IsStore
            ? "All settings are saved to QuameRa.ini next to QuameRa.exe."
            : "All settings are saved to QuameRa.ini in the Microsoft Store app's own folder, which Windows deletes when you uninstall it.";

    public ICommand RemoveWindowsChangesCommand { get; }

    public string? SaveError => Settings.SaveError;
    public bool HasSaveError => Settings.SaveError is not null;

    public bool IsInstalled => Integration.IsInstalled;

    public bool CanSkipUac => Integration.CanSkipUac;
    public string SkipUacNote => Integration.CanSkipUac
        ? "Starts QuameRa as administrator without the Windows permission prompt, using a scheduled task. Turning this on or off needs administrator rights."
        : !Integration.IsStore
            ? "Only available when QuameRa is installed with the MSI (a portable copy could be swapped out by other programs)."
            : "Not available in the Microsoft Store version. Windows starts Store apps from a folder other programs can change, so a no-prompt start could be misused.";

    public bool CleanOnStartup
    {
        get => S.CleanOnStartup;
        set => Apply(value, v =>
        {
            Integration.SetCleanOnStartup(v);
            S.CleanOnStartup = v;
        });
    }

    public bool RecycleBinMenu
    {
        get => S.RecycleBinMenu;
        set => Apply(value, v =>
        {
            Integration.SetRecycleBinMenu(v);
            S.RecycleBinMenu = v;
        });
    }

    // Stays on until Donation.CanOptOut.
    public bool ShowDonationPrompt
    {
        get => S.ShowDonationPrompt;
        set => Apply(value, v => S.ShowDonationPrompt = v || !Donation.CanOptOut);
    }

    public bool CanTurnOffDonationPrompt => Donation.CanOptOut;

    public string DonationPromptCaption => Supporter.IsSupporter
        ? "Thank you for being a Supporter! The reminder is off for you."
        : !Donation.CanOptOut
        ? $"At startup, a short note mentions that you can support QuameRa on Ko-fi. It can be turned off after QuameRa has started {Donation.OptOutAfter} times ({Donation.LaunchesLeft} more to go)."
        : "At startup, a short note mentions that you can support QuameRa on Ko-fi. It's always optional.";

    public bool NotifyNewStartup
    {
        get => S.NotifyNewStartup;
        set => Apply(value, v => S.NotifyNewStartup = v);
    }

    public bool ShowWhatsNewAfterUpdate
    {
        get => S.ShowWhatsNewAfterUpdate;
        set => Apply(value, v => S.ShowWhatsNewAfterUpdate = v);
    }

    public bool IsPreRelease => AppInfo.Channel != QuameRa.Core.About.ReleaseChannel.Stable;

    public bool ShowBetaNotice
    {
        get => S.ShowBetaNotice;
        set => Apply(value, v => S.ShowBetaNotice = v);
    }

    public bool ConfirmBeforeCleaning
    {
        get => S.ConfirmBeforeCleaning;
        set => Apply(value, v => S.ConfirmBeforeCleaning = v);
    }

    public bool AutoUpdate
    {
        get => S.AutoUpdate;
        set => Apply(value, v => S.AutoUpdate = v);
    }

    public bool AutoInstall
    {
        get => S.AutoInstall;
        set => Apply(value, v => S.AutoInstall = v);
    }

    public UpdateInterval UpdateInterval
    {
        get => S.UpdateInterval;
        set
        {
            if (S.UpdateInterval == value) return;
            S.UpdateInterval = value;
            try { S.Save(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or InvalidOperationException or IOException)
            {
                Dialogs.Error(ex.Message);
            }
            OnPropertyChanged(nameof(UpdateInterval));
            OnPropertyChanged(nameof(SaveError));
            OnPropertyChanged(nameof(HasSaveError));
        }
    }

    public IReadOnlyList<UpdateIntervalOption> UpdateIntervals { get; } =
        UpdateSchedule.Options.Select(o => new UpdateIntervalOption(o.Interval, o.Label)).ToList();

    private bool _isCheckingUpdates;
    public bool IsCheckingUpdates { get => _isCheckingUpdates; private set => Set(ref _isCheckingUpdates, value); }

    private string _updateStatus = "";
    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }

    public bool UpdateAvailable => _available is not null;
    public string LastChecked => Integration.IsStore
        ? StoreUpdatesText
        : S.LastUpdateCheckUtc is { } last ? $"Last checked {last.ToLocalTime():g}." : "Never checked.";
    public bool IsStore => Integration.IsStore;
    public bool ShowWebsiteUpdates => !Integration.IsStore;

    public const string StoreUpdatesText = "Updates come from the Microsoft Store.";

    public bool TempOlderThan24h
    {
        get => S.TempOlderThan24h;
        set => Apply(value, v => { S.TempOlderThan24h = v; _cleanerOptionsChanged(); });
    }

    public bool RecycleBinOlderThan24h
    {
        get => S.RecycleBinOlderThan24h;
        set => Apply(value, v => { S.RecycleBinOlderThan24h = v; _cleanerOptionsChanged(); });
    }

    public bool PromptRegistryBackup
    {
        get => S.PromptRegistryBackup;
        set => Apply(value, v => S.PromptRegistryBackup = v);
    }

    public bool MinimizeToTray
    {
        get => S.MinimizeToTray;
        set => Apply(value, v => S.MinimizeToTray = v);
    }

    public bool Animations
    {
        get => S.Animations;
        set => Apply(value, v => { S.Animations = v; Motion.Instance.Refresh(); });
    }

    public int TextSize
    {
        get => S.TextSize;
        set
        {
            var percent = QuameRa.Core.Util.TextSize.Normalize(value);
            if (percent == S.TextSize) return;
            S.TextSize = percent;
            try { S.Save(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or InvalidOperationException or IOException)
            {
                Dialogs.Error(ex.Message);
            }
            TextScale.Refresh();
            OnPropertyChanged(nameof(TextSize));
            OnPropertyChanged(nameof(IsDefaultTextSize));
            OnPropertyChanged(nameof(SaveError));
            OnPropertyChanged(nameof(HasSaveError));
        }
    }

    public bool IsDefaultTextSize => S.TextSize == 100;
    public ICommand DefaultTextSizeCommand { get; }
    public bool SidebarAdjustable
    {
        get => S.SidebarAdjustable;
        set => Apply(value, v => { S.SidebarAdjustable = v; MainViewModel.NotifySidebarSettingsChanged(); });
    }
    public bool ShowSidebarLock
    {
        get => S.ShowSidebarLock;
        set => Apply(value, v => { S.ShowSidebarLock = v; MainViewModel.NotifySidebarSettingsChanged(); });
    }
    public bool CloseToTray
    {
        get => S.CloseToTray;
        set => Apply(value, v => S.CloseToTray = v);
    }

    public bool AlwaysAdmin
    {
        get => S.AlwaysAdmin;
        set => Apply(value, v => S.AlwaysAdmin = v);
    }

    public bool SkipUac
    {
        get => S.SkipUac;
        set => Apply(value, v =>
        {
            if (!Elevation.IsAdministrator)
            {
                Elevation.OfferRestart("Turning this on or off needs administrator rights.");
                return;
            }
            Integration.SetSkipUac(v);
            S.SkipUac = v;
        });
    }

    public bool KeepActivityLog
    {
        get => S.KeepActivityLog;
        set => Apply(value, v => { S.KeepActivityLog = v; QuameRa.Core.Util.ActivityLog.Enabled = v; });
    }

    public bool JumpList
    {
        get => S.JumpList;
        set => Apply(value, v => { Integration.ApplyJumpList(v); S.JumpList = v; });
    }

    private void Apply(bool value, Action<bool> change, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        try
        {
            change(value);
            S.Save();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or InvalidOperationException or IOException)
        {
            Dialogs.Error(ex.Message);
        }
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(SaveError));
        OnPropertyChanged(nameof(HasSaveError));
    }

    private void RemoveWindowsChanges()
    {
        if (!Dialogs.Confirm("Turn off Clean When Windows Starts, the Recycle Bin menu entry and every scheduled cleaning, " +
                             "so nothing is left in Windows when you uninstall QuameRa?", "Remove Windows Changes")) return;

        var adminSchedulesKept = UninstallCleanup.RemoveWindowsChanges();
        foreach (var name in new[] { nameof(CleanOnStartup), nameof(RecycleBinMenu) }) OnPropertyChanged(name);

        var message = adminSchedulesKept
            ? "Done, except the scheduled cleanings set to run as administrator. Restart QuameRa as administrator and click Remove Windows Changes again to remove those too."
            : "Done. Nothing QuameRa set up is left in Windows. You can uninstall it from Settings > Apps > Installed Apps (open it now?).";
        if (adminSchedulesKept) { Dialogs.Info(message, "Remove Windows Changes"); return; }
        if (!Dialogs.Confirm(message, "Open Installed Apps")) return;
        try { Shell.OpenUrl("ms-settings:appsfeatures"); }
        catch (System.ComponentModel.Win32Exception) { /* the message says the same in words */ }
    }

    private async Task CheckForUpdatesAsync()
    {
        if (Integration.IsStore)
        {
            try { Shell.OpenUrl("ms-windows-store://downloadsandupdates"); UpdateStatus = "Opened the Microsoft Store. Click Get Updates there."; }
            catch (System.ComponentModel.Win32Exception) { UpdateStatus = "Open the Microsoft Store, then Downloads, and click Get Updates."; }
            return;
        }

        IsCheckingUpdates = true;
        UpdateStatus = "Checking…";
        try
        {
            var result = await UpdateService.CheckAsync();
            _available = result.Available ? result.Info : null;
            UpdateStatus = result.Message + (result.Available && !Integration.IsInstalled ? " Download it from the website." : "");
        }
        finally
        {
            IsCheckingUpdates = false;
            OnPropertyChanged(nameof(UpdateAvailable));
            OnPropertyChanged(nameof(LastChecked));
        }
    }

    private async Task InstallUpdateAsync()
    {
        var info = _available;
        if (info is null) return;
        if (!Integration.IsInstalled) { Shell.OpenUrl("https://www.quamera.example/download/"); return; }
        IsCheckingUpdates = true;
        UpdateStatus = "Downloading QuameRa " + info.Version.ToString(3) + "…";
        try
        {
            await UpdateService.DownloadAsync(info);
            if (Dialogs.Confirm("QuameRa " + info.Version.ToString(3) + " is downloaded and verified. Close QuameRa and install it now?")
                && MainWindow.ConfirmExit("Close"))
            {
                UpdateService.InstallPendingNow();
            }
            else
            {
                UpdateStatus = "The update will install when you close QuameRa.";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException or IOException or TaskCanceledException)
        {
            UpdateStatus = "Update failed: " + ex.Message;
        }
        finally { IsCheckingUpdates = false; }
    }

    private void BuildChoices()
    {
        FavoriteOrders.Clear();
        foreach (var (name, atoz) in new[] { ("Default Order", false), ("A to Z", true) })
            FavoriteOrders.Add(new Choice<bool>(name, atoz, S.FavoritesAToZ == atoz, v =>
            {
                S.FavoritesAToZ = v;
                S.Save();
                MainViewModel.NotifySidebarSettingsChanged();
            }));

        Themes.Clear();
        foreach (var (name, theme) in new[] { ("Match Device", AppTheme.System), ("Light", AppTheme.Light), ("Dark", AppTheme.Dark) })
            Themes.Add(new Choice<AppTheme>(name, theme, S.Theme == theme, t =>
            {
                S.Theme = t;
                S.Save();
                ThemeManager.Apply();
            }));

        Palettes.Clear();
        Palettes.Add(new(Palette.Honey, "Honey", "Warm cream and gold", false, OnPalettePicked));
        Palettes.Add(new(Palette.Classic, "Classic", "Crisp white and blue", !Supporter.IsSupporter, OnPalettePicked));
        Palettes.Add(new(Palette.Glacier, "Glacier", "Calm blue-grey", !Supporter.IsSupporter, OnPalettePicked));
        Palettes.Add(new(Palette.Lagoon, "Lagoon", "Deep blue and clear water", !Supporter.IsSupporter, OnPalettePicked));

        BuildAccents();
    }

    private void BuildAccents()
    {
        Accents.Clear();
        var scheme = AccentShades.SchemeSwatch(ThemeManager.ActivePalette.ToString());
        foreach (var name in AccentNames)
            Accents.Add(new(
                name,
                name == "" ? (scheme is null ? "Theme Accent" : $"Theme Accent ({scheme})")
                : name == "Windows" ? "Windows Accent" : name,
                OnAccentPicked));
        foreach (var accent in Accents) accent.Refresh(CurrentAccent);
    }

    private void OnAccentPicked(AccentChoice choice)
    {
        if (S.Accent == choice.Name) return;
        S.Accent = choice.Name;
        S.Save();
        ThemeManager.Apply();
    }

    private void OnPalettePicked(PaletteChoice choice)
    {
        if (choice.IsLocked) { Open("supporter"); return; }
        S.Palette = choice.Palette;
        S.Save();
        ThemeManager.Apply();
        foreach (var palette in Palettes) palette.Refresh();
    }

    private void Reset()
    {
        if (!Dialogs.Confirm("Restore all settings to their defaults? Your cleaner selections are reset too.")) return;
        var skipUac = S.SkipUac;
        Settings.Reset();
        if (skipUac && Elevation.IsAdministrator) { try { Integration.SetSkipUac(false); } catch (InvalidOperationException) { } }
        else if (skipUac) { S.SkipUac = true; S.Save(); }
        Integration.SyncAll();
        Supporter.Refresh();
        Donation.SupporterTurnsPromptOff();
        ThemeManager.Apply();
        Motion.Instance.Refresh();
        TextScale.Refresh();
        MainViewModel.NotifySidebarSettingsChanged();
        SortSections();
        BuildChoices();
        _cleanerOptionsChanged();
        OnPropertyChanged(string.Empty);
    }
}
