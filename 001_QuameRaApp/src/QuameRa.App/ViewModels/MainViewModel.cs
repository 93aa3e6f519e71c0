using System.Collections.ObjectModel;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>Shell that hosts all tool pages.</summary>
public sealed class MainViewModel : ObservableObject
{
    public CleanerViewModel Cleaner { get; }
    public RegistryViewModel Registry { get; }
    public StartupViewModel Startup { get; }
    public ProgramsViewModel Programs { get; }
    public DuplicatesViewModel Duplicates { get; }
    public DiskAnalyzerViewModel DiskAnalyzer { get; }
    public DriverCleanerViewModel DriverCleaner { get; }
    public EmptyFoldersViewModel EmptyFolders { get; }
    public HashCheckerViewModel HashChecker { get; }
    public IntegrityCheckViewModel Integrity { get; }
    public LargeFilesViewModel LargeFiles { get; }
    public MassRenameViewModel MassRename { get; }
    public ScheduledTasksViewModel ScheduledTasks { get; }
    public SystemInfoViewModel SystemInfo { get; }
    public ExtensionsViewModel Extensions { get; }
    public RestoreViewModel Restore { get; }
    public WiperViewModel Wiper { get; }
    public BootTimerViewModel BootTimer { get; }
    public OptimizeViewModel Optimize { get; }
    public SettingsViewModel SettingsPage { get; }

    /// <summary>Everything that can be pinned, in menu order - the source of <see cref="FavoritePages"/>.</summary>
    private List<NavPage> Pinnable { get; } = [];

    /// <summary>The pinned tools, in the order they were pinned.</summary>
    public ObservableCollection<NavPage> FavoritePages { get; } = [];

    /// <summary>The rest, in the usual menu order.</summary>
    public ObservableCollection<NavPage> ToolPages { get; } = [];

    public ObservableCollection<NavPage> FooterPages { get; } = [];

    /// <summary>
    /// This includes hidden tools, so Navigate and the corner tile can still open a page that is
    /// not listed.
    /// </summary>
    private IEnumerable<NavPage> AllPages => Pinnable.Concat(FooterPages);

    private string? _notice = "";
    public string? Notice
    {
        get => _notice;
        set
        {
            Set(ref _notice, value);
            // HasNotice is derived from Notice, so it is raised with it.
            OnPropertyChanged(nameof(HasNotice));
        }
    }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    private bool _showDonationBanner = Donation.ShouldShowBanner;
    public bool ShowDonationBanner
    {
        get => _showDonationBanner;
        set => Set(ref _showDonationBanner, value);
    }

    // ------------------------------------------------------- Sidebar ordering

    /// <summary>No tools are pinned at all, so point at how.</summary>
    public bool ShowFavoritesHint => FavoritePages.Count == 0 && ToolPages.Count > 0 && !SidebarCollapsed;

    /// <summary>Both lists are empty.</summary>
    public bool NoToolsShown => FavoritePages.Count == 0 && ToolPages.Count == 0;

    /// <summary>Tell them where the tools went.</summary>
    public bool ShowNoToolsHint => NoToolsShown && !SidebarCollapsed;

    /// <summary>Whether Favorites is shown in A to Z order.</summary>
    public bool FavoritesAToZ => Settings.Current.FavoritesAToZ;

    /// <summary>The "Reset tools order" link under Tools. Hidden when the list is empty.</summary>
    public bool ShowResetToolsOrder => ToolsExpanded && !SidebarCollapsed && !NoToolsShown;

    /// <summary>The pins out of the saved list. The default lives in
    /// <see cref="SidebarFavorites.Arrange"/>.</summary>
    private List<string> SavedFavorites() =>
        SidebarFavorites.Normalize(Settings.Current.Favorites, Pinnable.Select(p => p.Key).ToList());

    // Hidden from the sidebar without being unpinned: the sidebar filters hidden keys out of both lists.
    private HashSet<string> HiddenTools() =>
        SidebarFavorites.NormalizeHidden(Settings.Current.HiddenTools, Pinnable.Select(p => p.Key).ToList());

    /// <summary>
    /// Only pinnable pages can be hidden.
    /// </summary>
    public bool IsHidden(NavPage page) => page.CanPin && HiddenTools().Contains(page.Key);

    /// <summary>The unpinned tools in the order they should be listed.</summary>
    private List<string> ArrangedTools(ICollection<string> favorites)
    {
        // Pinnable keys must stay unique, because ToDictionary throws on a duplicate.
        var byKey = Pinnable.ToDictionary(p => p.Key);
        return SidebarFavorites.ArrangeTools(byKey.Keys, favorites, Settings.Current.ToolsOrder, k => byKey[k].Title);
    }

    private void ArrangeSidebar()
    {
        var favorites = SavedFavorites();
        var hidden = HiddenTools();
        var byKey = Pinnable.ToDictionary(p => p.Key);

        // Hidden keys are filtered out of both lists here, after the saved order has been worked
        // out.
        Refill(FavoritePages, SidebarFavorites
            .Arrange(favorites.Where(k => !hidden.Contains(k)), byKey, p => p.Title, Settings.Current.FavoritesAToZ));
        Refill(ToolPages, ArrangedTools(favorites).Where(k => !hidden.Contains(k)).Select(k => byKey[k]).ToList());

        // This uses the saved list, hidden keys included, so a hidden tool that is pinned still
        // counts as a favorite.
        foreach (var page in Pinnable)
            page.IsFavorite = favorites.Contains(page.Key);

        OnPropertyChanged(nameof(ShowFavoritesHint));
        OnPropertyChanged(nameof(NoToolsShown));
        OnPropertyChanged(nameof(ShowNoToolsHint));
        OnPropertyChanged(nameof(ShowResetToolsOrder));
        OnPropertyChanged(nameof(FavoritesAToZ));
    }

    /// <summary>The start page: Cleaner unless it is hidden, otherwise the first tool shown, otherwise the Tools settings.</summary>
    private void OpenHome()
    {
        var hidden = HiddenTools();
        // FavoritePages and ToolPages already leave out hidden tools. Only Cleaner has to be
        // checked against the hidden set here.
        var page = Pinnable.FirstOrDefault(p => p.Key == "cleaner" && !hidden.Contains(p.Key)) ?? FavoritePages.FirstOrDefault() ?? ToolPages.FirstOrDefault();
        if (page is null)
            Navigate("tools");
        else
            page.IsSelected = true; // the page opens through OnNavigated
    }

    /// <summary>Hides or restores one sidebar tool.</summary>
    public static void SetToolHidden(string key, bool hide)
    {
        var hidden = Settings.Current.HiddenTools;
        // If the key is already in the wanted state, nothing is saved and nothing is refreshed.
        // Keys are compared without case, and showing a tool removes every case variant of its
        // key.
        if (hidden.Any(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) == hide)
            return;

        if (hide)
            hidden.Add(key);
        else
            hidden.RemoveAll(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
        Settings.Current.Save();
        Integration.RefreshJumpList();
        // This is static, so the refresh goes through the static event. Every MainViewModel that
        // subscribed rebuilds its sidebar.
        NotifySidebarSettingsChanged();
    }

    /// <summary>Hides a tool from the sidebar and says where to undo that.</summary>
    public void Hide(NavPage page)
    {
        SetToolHidden(page.Key, true);
        ShowHiddenNotice(page);
    }

    /// <summary>
    /// This holds the exact text of the hidden notice. Leaving a page then clears only that notice,
    /// and any other notice stays.
    /// </summary>
    private string? _hiddenNotice;

    /// <summary>Says a tool can be shown again.</summary>
    private void ShowHiddenNotice(NavPage page) =>
        Notice = _hiddenNotice = $"{page.Title} is hidden from the sidebar. Turn it back on in Settings › Tools.";

    /// <summary>Rebuilds <paramref name="list"/> as <paramref name="wanted"/>, in place and without ever emptying it.</summary>
    private static void Refill(ObservableCollection<NavPage> list, List<NavPage> wanted)
    {
        // Removing from the end keeps the lower indexes valid while items go. After this pass
        // every item left is wanted, so the pass below only inserts or moves. Example: list [A, B,
        // C], wanted [C, A]: B is removed to give [A, C], then C moves from 1 to 0, giving [C, A].
        for (var i = list.Count - 1; i >= 0; i--)
            if (!wanted.Contains(list[i]))
                list.RemoveAt(i);
        // By step i, slots 0 to i-1 already match wanted, so IndexOf finds wanted[i] at i or
        // later. Moving an item keeps it in the list, unlike clearing and re-adding.
        for (var i = 0; i < wanted.Count; i++)
        {
            var have = list.IndexOf(wanted[i]);
            if (have < 0)
                list.Insert(i, wanted[i]);
            else if (have != i)
                list.Move(have, i);
        }
    }

    private void SaveFavorites(List<string> favorites)
    {
        Settings.Current.Favorites = favorites;
        Settings.Current.Save();
        ArrangeSidebar();
    }

    /// <summary>Pins a tool, keeping the hidden ones in the saved list.</summary>
    public void Pin(NavPage page, int index = -1)
    {
        // The index refers to positions on screen, so pinning works on the visible list.
        // MergeHidden then puts hidden pins back, so hiding a tool never unpins it.
        var saved = SavedFavorites();
        var hidden = HiddenTools();
        var pinned = saved.Where(k => !hidden.Contains(k)).ToList();
        // When Pin returns false, nothing is saved and the sidebar is not rebuilt.
        if (!SidebarFavorites.Pin(pinned, page.Key, index))
            return;
        SaveFavorites(SidebarFavorites.MergeHidden(pinned, saved, hidden));
    }

    /// <summary>Drops a tool from Favorites back into Tools, at <paramref name="index"/> when one is given.</summary>
    public void Unpin(NavPage page, int index = -1)
    {
        var favorites = SavedFavorites();
        // This is read before Unpin changes favorites, so it is the old unpinned order without
        // page.Key. MergeHidden uses it to keep hidden tools in their saved places.
        var tools = ArrangedTools(favorites);
        if (!SidebarFavorites.Unpin(favorites, page.Key))
            return;

        if (index >= 0)
        {
            var toolKeys = ToolPages.Select(p => p.Key).ToList();
            // An index past the end appends. With 3 tools, index 7 becomes 3.
            toolKeys.Insert(Math.Clamp(index, 0, toolKeys.Count), page.Key);
            // No Save here. SaveFavorites below writes ToolsOrder together with Favorites.
            Settings.Current.ToolsOrder = SidebarFavorites.MergeHidden(toolKeys, tools, HiddenTools());
        }

        SaveFavorites(favorites);
    }

    /// <summary>Moves a tool among the tools that are not pinned.</summary>
    public void MoveTool(NavPage page, int index)
    {
        var keys = ToolPages.Select(p => p.Key).ToList();
        if (!SidebarFavorites.Move(keys, page.Key, index))
            return;

        // Hidden tools keep their place in the saved order.
        Settings.Current.ToolsOrder = SidebarFavorites.MergeHidden(keys, ArrangedTools(SavedFavorites()), HiddenTools());
        Settings.Current.Save();
        ArrangeSidebar();
    }

    /// <summary>Whether a tool in Tools can move up (-1) or down (1) by one place, for the arrow keys.</summary>
    public bool CanMoveTool(NavPage page, int by)
    {
        var slot = ToolPages.IndexOf(page);
        // by is -1 or 1. slot < 0 means the page is not in Tools.
        return slot >= 0 && slot + by >= 0 && slot + by < ToolPages.Count;
    }

    private System.Windows.Input.ICommand? _resetToolsOrder;

    /// <summary>Puts the sidebar back the way the app ships it.</summary>
    public System.Windows.Input.ICommand ResetToolsOrderCommand => _resetToolsOrder ??= new RelayCommand(() =>
    {
        if (!Dialogs.Confirm("Put Favorites back to Cleaner, Registry, Startup and Programs, and the tools back in A to Z order? Any other tools you pinned go back to Tools."))
            return;

        // Null lets the defaults in SidebarFavorites apply again. The ArrangeSidebar call comes
        // from the SidebarSettingsChanged handler.
        Settings.Current.Favorites = null;
        Settings.Current.FavoritesAToZ = false;
        Settings.Current.ToolsOrder = null;
        Settings.Current.Save();
        NotifySidebarSettingsChanged();
    });

    /// <summary>Moves a pinned tool through Favorites.</summary>
    public void MoveFavorite(NavPage page, int index)
    {
        // In A to Z mode the order comes from the titles, so a manual move is ignored.
        if (Settings.Current.FavoritesAToZ)
            return;

        // Visible list, not raw Favorites, with the hidden entries merged back afterwards.
        var saved = SavedFavorites();
        // Pinned but hidden keys are taken out here and merged back before saving.
        var hidden = HiddenTools();
        var pinned = saved.Where(k => !hidden.Contains(k)).ToList();
        if (SidebarFavorites.Move(pinned, page.Key, index))
            SaveFavorites(SidebarFavorites.MergeHidden(pinned, saved, hidden));
    }

    /// <summary>Whether a pinned tool can move up (-1) or down (1) by one place.</summary>
    public bool CanMoveFavorite(NavPage page, int by)
    {
        if (Settings.Current.FavoritesAToZ)
            return false;

        // In A to Z mode nothing can be moved, so this returns false before the position check.
        var slot = FavoritePages.IndexOf(page);
        return slot >= 0 && slot + by >= 0 && slot + by < FavoritePages.Count;
    }

    /// <summary>The page the content area is showing.</summary>
    public object? CurrentContent
    {
        get => _currentContent;
        private set => Set(ref _currentContent, value);
    }

    private object? _currentContent;

    public System.Windows.Input.ICommand RestartAsAdminCommand { get; }

    /// <summary>Back to the start page.</summary>
    public System.Windows.Input.ICommand HomeCommand { get; }

    public System.Windows.Input.ICommand OpenToolsSettingsCommand { get; }

    public bool ToolsExpanded
    {
        get => Settings.Current.ToolsExpanded;
        set
        {
            // An unchanged value returns early, so it causes no save and no notification.
            if (Settings.Current.ToolsExpanded == value)
                return;
            Settings.Current.ToolsExpanded = value;
            Settings.Current.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToolsVisible));
            OnPropertyChanged(nameof(ShowResetToolsOrder));
        }
    }

    public bool ToolsVisible => ToolsExpanded || SidebarCollapsed;

    public bool SidebarCollapsed
    {
        get => Settings.Current.SidebarCollapsed;
        set
        {
            if (Settings.Current.SidebarCollapsed == value)
                return;
            Settings.Current.SidebarCollapsed = value;
            Settings.Current.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToolsVisible));
            OnPropertyChanged(nameof(ShowResetToolsOrder));
            OnPropertyChanged(nameof(ShowPaperclip));
            OnPropertyChanged(nameof(ShowFavoritesHint));
            OnPropertyChanged(nameof(ShowNoToolsHint));
        }
    }

    public bool SidebarLocked
    {
        get => Settings.Current.SidebarLocked;
        set
        {
            if (Settings.Current.SidebarLocked == value)
                return;
            Settings.Current.SidebarLocked = value;
            // Locking always puts the width back to the default.
            if (value) Settings.Current.SidebarWidth = Settings.DefaultSidebarWidth;
            Settings.Current.Save();
            OnPropertyChanged();
        }
    }

    public bool ShowPaperclip =>
        !SidebarCollapsed && Settings.Current.SidebarAdjustable && Settings.Current.ShowSidebarLock;

    /// <summary>Fired whenever a sidebar preference (collapsed, lock,
    /// width mode, paperclip) is changed from anywhere. The window
    /// listens to refresh its clamp and width.</summary>
    public static event System.Action? SidebarSettingsChanged;

    /// <summary>Let any page's checkbox announce that the sidebar
    /// should be rechecked.</summary>
    public static void NotifySidebarSettingsChanged() =>
        SidebarSettingsChanged?.Invoke();

    /// <summary>Collapse or expand the left sidebar to a slim rail.</summary>
    public System.Windows.Input.ICommand ToggleSidebarCommand { get; }

    /// <summary>Toggle the "lock sidebar width" state.</summary>
    public System.Windows.Input.ICommand ToggleSidebarLockCommand { get; }

    public bool IsAdministrator => Elevation.IsAdministrator;

    /// <summary>What the page on screen needs that this elevation cannot give it.</summary>
    public AdminNeed? PageAdminNeed
    {
        get => _pageAdminNeed;
        private set
        {
            // Set reports whether the value changed, so the derived flag is only raised on a real
            // change.
            if (Set(ref _pageAdminNeed, value))
                OnPropertyChanged(nameof(HasPageAdminNeed));
        }
    }
    private AdminNeed? _pageAdminNeed;

    public bool HasPageAdminNeed => PageAdminNeed is not null;

    public string VersionName => AppInfo.VersionName;

    public string WindowTitle => AppInfo.Name + (IsAdministrator ? " (Administrator)" : "");

    public bool ShowBadge => Supporter.ShowBadge;

    public string BadgeText => Supporter.BadgeText;

    /// <summary>Opens About on the changelog.</summary>
    public void ShowChangelog()
    {
        Navigate("about");
        SettingsPage.About.ShowHistory = false;
        SettingsPage.About.ShowChangelog = true;
    }

    // ---------------------------------------------------------------- task tile

    /// <summary>The most recent task running somewhere besides the page in view, once it has
    /// been running for at least <see cref="CornerDelay"/>.</summary>
    public RunningTask? CornerTask
    {
        get => _cornerTask;
        private set
        {
            if (!Set(ref _cornerTask, value))
                return;
            OnPropertyChanged(nameof(HasCornerTask));
            OnPropertyChanged(nameof(CornerPageTitle));
            OnPropertyChanged(nameof(CornerPageGlyph));
        }
    }
    private RunningTask? _cornerTask;

    public bool HasCornerTask => CornerTask is not null;

    public string CornerPageTitle => PageOf(CornerTask)?.Title ?? "";
    /// <summary>
    /// A task whose owner is not a sidebar page, or a page without a glyph, gets this glyph.
    /// </summary>
    public string CornerPageGlyph => PageOf(CornerTask)?.Glyph is { Length: > 0 } g ? g : "\uE9F5";

    /// <summary>How many more pages have tasks running.</summary>
    public string CornerMore
    {
        get => _cornerMore;
        private set
        {
            if (Set(ref _cornerMore, value))
                OnPropertyChanged(nameof(HasCornerMore));
        }
    }
    private string _cornerMore = "";
    public bool HasCornerMore => CornerMore.Length > 0;

    public System.Windows.Input.ICommand OpenCornerTaskCommand { get; }

    /// <summary>× on the tile: stop showing the tasks running now. Hiding stops nothing.</summary>
    public System.Windows.Input.ICommand HideCornerTaskCommand { get; }

    /// <summary>Tasks whose tile was hidden, kept while they run.</summary>
    private readonly HashSet<RunningTask> _hidden = [];

    /// <summary>
    /// CornerDelay is static, so it is set before this instance field is initialized.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _cornerDelay = new() { Interval = CornerDelay };

    /// <summary>The sidebar page a task was started from, if it is one of ours.</summary>
    private NavPage? PageOf(RunningTask? task) =>
        task is null ? null : AllPages.FirstOrDefault(p => p.Content == task.Owner);

    /// <summary>Rechecks through <see cref="_cornerDelay"/> once <see cref="CornerDelay"/> has passed
    /// for tasks still too new to show.</summary>
    private void UpdateCornerTask()
    {
        // Tasks that have finished are dropped from _hidden, so the set only holds tasks still
        // running.
        var now = DateTime.UtcNow;
        _hidden.IntersectWith(BackgroundTasks.Running);
        // Tasks owned by the page on screen are left out. The tile is for work running elsewhere.
        var other = BackgroundTasks.Running.Where(t => t.Owner != CurrentContent && !_hidden.Contains(t)).ToList();
        // A task only counts once it has run for CornerDelay, so short tasks never show the tile.
        var firm = other.Where(t => now - t.Started >= CornerDelay).ToList();
        CornerTask = firm.LastOrDefault();
        // This counts distinct owners, so two tasks from one page count once. No firm tasks gives
        // -1, which shows nothing. Three firm tasks on two pages gives 1, which shows "1 more task
        // running".
        var extra = firm.Select(t => t.Owner).Distinct().Count() - 1;
        CornerMore = extra <= 0 ? "" : extra == 1 ? "1 more task running" : $"{extra} more tasks running";

        // Some tasks are too new to show yet, so the timer rechecks later. The Tick handler stops
        // the timer first, and this line starts it again if a newer task is still waiting.
        if (other.Count > firm.Count && !_cornerDelay.IsEnabled)
            _cornerDelay.Start();
    }
    private static readonly TimeSpan CornerDelay = TimeSpan.FromSeconds(1);

    public MainViewModel()
    {
        Cleaner = new CleanerViewModel();
        Registry = new RegistryViewModel();
        Startup = new StartupViewModel();
        Programs = new ProgramsViewModel();
        Duplicates = new DuplicatesViewModel();
        DiskAnalyzer = new DiskAnalyzerViewModel();
        DriverCleaner = new DriverCleanerViewModel();
        EmptyFolders = new EmptyFoldersViewModel();
        HashChecker = new HashCheckerViewModel();
        Integrity = new IntegrityCheckViewModel();
        LargeFiles = new LargeFilesViewModel();
        MassRename = new MassRenameViewModel();
        ScheduledTasks = new ScheduledTasksViewModel();
        SystemInfo = new SystemInfoViewModel();
        Extensions = new ExtensionsViewModel();
        Restore = new RestoreViewModel();
        Wiper = new WiperViewModel();
        BootTimer = new BootTimerViewModel(Startup, Navigate);
        Optimize = new OptimizeViewModel();
        SettingsPage = new SettingsViewModel(Cleaner.ReloadTargets);
        // Becoming a supporter turns the donation prompt and banner off.
        Supporter.Changed += () =>
        {
            // Changed also fires when the supporter state is lost. Only gaining it acts here.
            if (!Supporter.IsSupporter) return;
            Donation.SupporterTurnsPromptOff();
            ShowDonationBanner = false;
        };

        // Everything the sidebar can show, in the menu's order. These tools can be pinned under Favorites or hidden from the sidebar.
        Pinnable.Add(new NavPage("Cleaner", "\uE74D", Cleaner, OnNavigated, "", "cleaner"));
        Pinnable.Add(new NavPage("Registry", "\uE943", Registry, OnNavigated, "", "registry"));
        Pinnable.Add(new NavPage("Startup", "\uE7E8", Startup, OnNavigated, "", "startup"));
        Pinnable.Add(new NavPage("Programs", "\uE71D", Programs, OnNavigated, "", "programs"));
        Pinnable.Add(new NavPage("Boot Timer", "\uE916", BootTimer, OnNavigated, "", "boottimer"));
        Pinnable.Add(new NavPage("Browser Extensions", "\uEA86", Extensions, OnNavigated, "", "extensions"));
        Pinnable.Add(new NavPage("Defrag and TRIM", "\uEC4A", Optimize, OnNavigated, "", "optimize"));
        Pinnable.Add(new NavPage("Disk Analyzer", "\uEB05", DiskAnalyzer, OnNavigated, "", "disk"));
        Pinnable.Add(new NavPage("Drive Wiper", "\uEDA2", Wiper, OnNavigated, "\uE74D", "wiper"));
        Pinnable.Add(new NavPage("Driver Cleaner", "\uE950", DriverCleaner, OnNavigated, "", "drivers"));
        Pinnable.Add(new NavPage("Duplicate Finder", "\uE8C8", Duplicates, OnNavigated, "", "duplicates"));
        Pinnable.Add(new NavPage("Empty Folders", "\uE8B7", EmptyFolders, OnNavigated, "", "emptyfolders"));
        Pinnable.Add(new NavPage("Hash Checker", "\uE928", HashChecker, OnNavigated, "", "hash"));
        Pinnable.Add(new NavPage("Integrity Check", "\uE9D9", Integrity, OnNavigated, "", "integrity"));
        Pinnable.Add(new NavPage("Large Files", "\uE8A5", LargeFiles, OnNavigated, "", "largefiles"));
        Pinnable.Add(new NavPage("Mass Rename", "\uE8AC", MassRename, OnNavigated, "", "rename"));
        Pinnable.Add(new NavPage("Scheduled Tasks", "\uE823", ScheduledTasks, OnNavigated, "", "tasks"));
        Pinnable.Add(new NavPage("System Restore", "\uE777", Restore, OnNavigated, "", "restore"));

        // The Tools section of Settings lists them too.
        SettingsPage.SetTools(Pinnable.Select(p => new ToolChoice(p.Key, p.Title, p.Glyph, p.Badge)));
        ArrangeSidebar();

        // These must exist before OpenHome. The "tools" fallback opens the Settings page, which is
        // listed here.
        FooterPages.Add(new NavPage("Settings", "\uE713", SettingsPage, OnNavigated, "", ""));
        FooterPages.Add(new NavPage("System Information", "\uE7F4", SystemInfo, OnNavigated, "", ""));
        FooterPages.Add(new NavPage("About", "\uE946", SettingsPage.About, OnNavigated, "", ""));

        ToggleSidebarCommand = new RelayCommand(() => SidebarCollapsed = !SidebarCollapsed);
        ToggleSidebarLockCommand = new RelayCommand(() => SidebarLocked = !SidebarLocked);
        // Re-read the sidebar whenever one of its settings changes.
        SidebarSettingsChanged += () =>
        {
            OnPropertyChanged(nameof(ShowPaperclip));
            OnPropertyChanged(nameof(SidebarCollapsed));
            OnPropertyChanged(nameof(ToolsExpanded));
            OnPropertyChanged(nameof(ToolsVisible));
            OnPropertyChanged(nameof(ShowResetToolsOrder));
            OnPropertyChanged(nameof(SidebarLocked));
            ArrangeSidebar();
        };

        // This relies on Settings being the first footer page.
        SettingsPage.ShowRequested += () => FooterPages[0].IsSelected = true;
        RestartAsAdminCommand = new RelayCommand(() => Elevation.RestartElevated(Elevation.CurrentPage), () => !IsAdministrator);
        HomeCommand = new RelayCommand(OpenHome);
        OpenToolsSettingsCommand = new RelayCommand(() => Navigate("tools"));

        // This runs after the pages, lists and commands exist. OnNavigated calls UpdateCornerTask,
        // so the corner tile is set here as well.
        OpenHome();

        BackgroundTasks.Changed += UpdateCornerTask;
        _cornerDelay.Tick += (_, _) => { _cornerDelay.Stop(); UpdateCornerTask(); };
        // With no corner task, the owner is null and no page matches, so nothing opens.
        OpenCornerTaskCommand = new RelayCommand(() => { if (AllPages.FirstOrDefault(p => p.Content == CornerTask?.Owner) is { } page) page.IsSelected = true; });
        // This hides every running task, including those still too new to show and those owned by
        // the page on screen.
        HideCornerTaskCommand = new RelayCommand(() => { foreach (var task in BackgroundTasks.Running) _hidden.Add(task); UpdateCornerTask(); });

        // Keep the badge current when the supporter state changes.
        Supporter.Changed += () => { OnPropertyChanged(nameof(ShowBadge)); OnPropertyChanged(nameof(BadgeText)); };
    }

    /// <summary>Where each key lands.</summary>
    private Dictionary<string, object> PageByKey => _pageByKey ??= new Dictionary<string, object>
    {
        ["cleaner"] = Cleaner,
        ["registry"] = Registry,
        ["startup"] = Startup,
        ["programs"] = Programs,
        ["duplicates"] = Duplicates,
        ["disk"] = DiskAnalyzer,
        ["drivers"] = DriverCleaner,
        ["emptyfolders"] = EmptyFolders,
        ["hash"] = HashChecker,
        ["integrity"] = Integrity,
        ["largefiles"] = LargeFiles,
        ["rename"] = MassRename,
        ["tasks"] = ScheduledTasks,
        ["sysinfo"] = SystemInfo,
        ["extensions"] = Extensions,
        ["restore"] = Restore,
        ["wiper"] = Wiper,
        ["boottimer"] = BootTimer,
        ["optimize"] = Optimize,
        ["settings"] = SettingsPage,
        ["about"] = SettingsPage.About,
    };
    /// <summary>
    /// This is built on first use, after the constructor has created the pages. The footer pages
    /// are included so that Navigate reaches them.
    /// </summary>
    private Dictionary<string, object>? _pageByKey;

    public void Navigate(string key)
    {
        // Keys are matched in lower case. Settings section keys are checked first: the section
        // opens, then the Settings page is selected.
        key = key.ToLowerInvariant();
        if (SettingsPage.Sections.Any(s => s.Key == key))
        {
            SettingsPage.Open(key);
            key = "settings";
        }
        var target = PageByKey.GetValueOrDefault(key);
        // An unknown key maps to null. No page has null content, so nothing happens.
        if (AllPages.FirstOrDefault(p => p.Content == target) is { } page)
            page.IsSelected = true;
    }

    private void OnNavigated(NavPage page)
    {
        // Only one page is selected at a time, across the tools and the footer.
        foreach (var other in AllPages)
            if (!ReferenceEquals(other, page))
                other.IsSelected = false;

        CurrentContent = page.Content;

        if (IsHidden(page))
            ShowHiddenNotice(page);
        else if (_hiddenNotice is not null && Notice == _hiddenNotice)
            Notice = ""; // the notice was about the page just left

        // Remember the page so a restart as administrator can return to it.
        Elevation.CurrentPage = PageByKey.FirstOrDefault(p => p.Value == page.Content).Key;

        // Once elevated, nothing is needed, so no page shows the admin prompt.
        PageAdminNeed = IsAdministrator ? null : AdminNeed.For(page.Content);
        UpdateCornerTask();

        // Opening a tool from Tools expands that list.
        if (ToolPages.Contains(page))
            ToolsExpanded = true;

        (page.Content as ILoadOnFirstVisit)?.EnsureLoaded();
    }
}
