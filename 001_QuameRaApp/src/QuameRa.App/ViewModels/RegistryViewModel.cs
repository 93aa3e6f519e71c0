using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using QuameRa.Core.RegistryTools;

namespace QuameRa.App.ViewModels;

/// <summary>The Registry-cleaner page.</summary>
public sealed class RegistryViewModel : ObservableObject
{
    /// <summary>How many columns the scan areas are laid out in.</summary>
    public const int LookForColumns = 3;

    /// <summary>What Scan looks in, and what the page lists.</summary>
    public ObservableCollection<CheckItem> Categories { get; } = new();

    private IssueItem? _selected;
    public IssueItem? Selected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>The rows the Fix Selected button will act on.</summary>
    public ObservableCollection<IssueItem> Issues { get; } = new();

    private IReadOnlyList<IssueItem> _highlighted = Array.Empty<IssueItem>();
    /// <summary>The rows highlighted in the list.</summary>
    public IReadOnlyList<IssueItem> Highlighted { get => _highlighted; set { _highlighted = value; OnPropertyChanged(); OnPropertyChanged(nameof(FixRowLabel)); } }

    /// <summary>Names the row's fix after what it will do.</summary>
    public string FixRowLabel => Highlighted.Count > 1 ? $"Fix These {Highlighted.Count} Issues" : "Fix This Issue";

    /// <summary>
    /// The head checkbox's state, and the order back to every area. Half-and-half
    /// when only some are ticked; setting it true or false checks every area.
    /// </summary>
    public bool? AllCategoriesChecked
    {
        get
        {
            var visible = Categories.Where(c => c.IsVisible).ToList();
            // With no visible areas this is true, since All over an empty list is true.
            if (visible.All(c => c.IsChecked)) return true;
            return visible.Any(c => c.IsChecked) ? null : false;
        }
        // A null set, as from a three-state checkbox, counts as ticking every area.
        set { foreach (var c in Categories.Where(c => c.IsVisible)) c.IsChecked = value != false; }
    }

    private string _summary = "Scans for registry entries that point to files or programs that no longer exist. " +
                              "Every fix is backed up to a .reg file first; double-click a backup to restore it.";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public ICommand ScanCommand { get; }
    public ICommand FixCommand { get; }
    public ICommand FixRowCommand { get; }
    public ICommand OpenBackupsCommand { get; }
    public ICommand BackUpNowCommand { get; }

    public RegistryViewModel()
    {
        // The labels are laid out LookForColumns across, but the names fill one
        // column top to bottom before starting the next; blank cells pad the grid.
        var names = RegistryScanner.Categories;
        // Ceiling division, so a partly filled last row still counts. For example, 7 names across
        // 3 columns give 3 rows and 9 cells.
        var rows  = (names.Length + LookForColumns - 1) / LookForColumns;
        for (int i = 0; i < rows * LookForColumns; i++)
        {
            // Cells are laid out row by row, but names run down each column. Cell i sits at row i
            // / LookForColumns and column i % LookForColumns, and takes name column * rows + row.
            // With 7 names, rows is 3: cell 1 gets name 3, cell 3 gets name 1, and cells 5 and 8
            // map to 7 and 8, past the end.
            int j    = i % LookForColumns * rows + i / LookForColumns;
            // Padding cells have an empty name and are hidden. They stay out of
            // AllCategoriesChecked and ChosenCategories, which look only at visible items.
            var item = new CheckItem(j < names.Length ? names[j] : "", isChecked: true) { IsVisible = j < names.Length };
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CheckItem.IsChecked)) OnPropertyChanged(nameof(AllCategoriesChecked)); };
            Categories.Add(item);
        }

        // Scan is disabled until at least one visible area is ticked.
        ScanCommand          = new RelayCommand(ScanAsync, () => !IsBusy && ChosenCategories().Count > 0);
        FixCommand           = new RelayCommand(() => FixAsync(Picked()),
                                                () => !IsBusy && (Issues.Any(i => i.IsChecked) || Highlighted.Count > 0));
        FixRowCommand        = new RelayCommand(() => FixAsync(Highlighted.ToList()), () => !IsBusy && Highlighted.Count > 0);
        OpenBackupsCommand   = new RelayCommand(() => Elevation.OpenFolder(RegistryBackup.BackupFolder));
        BackUpNowCommand     = new RelayCommand(BackUpNowAsync, () => !IsBusy);
    }

    /// <summary>
    /// The Fix button acts on the ticks, and on the highlight when there are none,
    /// so a row picked with the mouse can be fixed without a tick as well.
    /// </summary>
    private List<IssueItem> Picked()
    {
        var picked = Issues.Where(i => i.IsChecked).ToList();
        return picked.Count > 0 ? picked : Highlighted.ToList();
    }

    private CheckTally<IssueItem>? _tally;

    /// <summary>
    /// The tally is built on first use, after Issues exists. It raises AllChecked whenever a row's
    /// tick changes.
    /// </summary>
    private CheckTally<IssueItem> Tally => _tally ??= new CheckTally<IssueItem>(
        Issues, r => r.IsChecked, nameof(IssueItem.IsChecked), () => OnPropertyChanged(nameof(AllChecked)));

    /// <summary>
    /// The head checkbox's state, and the order back to every row. Half-and-half
    /// when only some are ticked; setting it true or false checks every row.
    /// </summary>
    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // Null, the half-ticked state, counts as ticking every row.
            bool on = value != false;
            // Bulk wraps the loop, so the tally can hold back per-row notices while every row is
            // changed.
            Tally.Bulk(() => { foreach (var r in Issues) r.IsChecked = on; });
        }
    }

    /// <summary>Replaces the list wholesale.</summary>
    private void ShowIssues(IEnumerable<RegistryIssue> found)
    {
        Issues.Clear();
        foreach (var issue in found) Issues.Add(new IssueItem(issue));
        // Replacing rows doesn't go through the tally's tick notices, so the head checkbox is
        // refreshed here.
        OnPropertyChanged(nameof(AllChecked));
    }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    private async Task BackUpNowAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Backing Up the Registry");
        Summary = "Backing up the registry…";
        try
        {
            // A snapshot of everything the cleaner may change, whether or not there's a
            // 'Fix' about to happen, so there's something to put back by hand.
            string file = await Task.Run(() => RegistryBackup.Save(RegistryBackup.AreasQuameRaChanges(), "Full"));
            Summary = $"Registry backed up to {Path.GetFileName(file)}. Double-click it in Backups\\Registry to restore.";
            Core.Util.ActivityLog.Write("Backups", $"Registry backed up to {file}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Summary = "The backup couldn't be saved.";
            Dialogs.Error("The backup couldn't be saved: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    private async Task ScanAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Scanning the Registry");
        // Old rows are cleared first, so results from an earlier scan aren't shown while this one
        // runs.
        ShowIssues([]);
        Summary = "Scanning…";
        try
        {
            // The ticked areas are read here, before Task.Run, so the background scan works on a
            // fixed set rather than the live collection.
            var cats = ChosenCategories();
            var found = await Task.Run(() => RegistryScanner.Scan(cats));
            ShowIssues(found);
            Summary = found.Count == 0 ? "No issues found." : $"Found {found.Count} issue(s). Review them, then click Fix Selected.";
        }
        finally { IsBusy = false; }
    }

    private async Task FixAsync(List<IssueItem> selected)
    {
        // Nothing selected means no dialog and no busy state.
        if (selected.Count == 0) return;
        bool backup = true;
        if (Settings.Current.PromptRegistryBackup)
        {
            bool? ask = Dialogs.YesNoCancel(
                $"Back up the {selected.Count} registry entr{(selected.Count == 1 ? "y" : "ies")} " +
                $"before removing {(selected.Count == 1 ? "it" : "them")}?\n\n" +
                "Yes is recommended: a backup lets you undo the fix by double-clicking the .reg file.");
            // Cancel stops the fix. No goes ahead without a backup.
            if (ask is null) return;
            backup = ask.Value;
        }
        else if (!Dialogs.Confirm($"Remove {selected.Count} registry entr{(selected.Count == 1 ? "y" : "ies")}? A backup is saved first."))
        {
            return;
        }

        // Busy is set only after the dialogs, so a cancelled dialog leaves the page as it was.
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Fixing Registry Issues");
        try
        {
            (string? backupFile, int fixedCount, var failures) =
                await Task.Run(() => RegistryScanner.Fix(selected.Select(i => i.Issue).ToList(), backup));

            // A null backup file means the user chose No, so the summary says so.
            Summary = $"Fixed {fixedCount} issue(s)." + (backupFile is null ? " No backup was made." : $" Backup saved to {backupFile}.") +
                      (failures.Count > 0 ? $" {failures.Count} could not be changed." : "");
            Core.Util.ActivityLog.Write("Registry", Summary!);
            if (failures.Count > 0)
            {
                // At most 15 failures are listed, to keep the dialog a readable size.
                string why = string.Join(Environment.NewLine, failures.Take(15));
                if (Elevation.IsAdministrator) Dialogs.Error(why);   // restarting wouldn't change this
                else Elevation.OfferRestart(why + Environment.NewLine + Environment.NewLine +
                                            "Entries saved for all users need administrator rights.");
            }

            // Re-scan so the list reflects what's left.
            var cats = ChosenCategories();
            // The areas are read again, since the ticks may have changed while the fix ran.
            var rescan = await Task.Run(() => RegistryScanner.Scan(cats));
            ShowIssues(rescan);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The set skips hidden padding cells and drops any repeated name.
    /// </summary>
    private HashSet<string> ChosenCategories() => Categories.Where(c => c.IsVisible && c.IsChecked).Select(c => c.Name).ToHashSet();
}

/// <summary>A drive or folder a search may cover.</summary>
public sealed class SearchPlace : ObservableObject
{
    public SearchPlace(string path, string title, string detail, double used, bool isDrive, bool isChecked)
    {
        Path = path; Title = title; Detail = detail; Used = used; IsDrive = isDrive; _isChecked = isChecked;
    }

    /// <summary>What the backend gets; the root, for a drive.</summary>
    public string Path { get; }

    /// <summary>The name the user recognises: the drive's label, or a folder's name.</summary>
    public string Title { get; }

    /// <summary>Beside the name: the path, or a drive's free space.</summary>
    public string Detail { get; }

    /// <summary>How full a drive is.</summary>
    public double Used { get; }

    /// <summary>A fixed disk rather than a folder the user added.</summary>
    public bool IsDrive { get; }
    public bool IsFolder => !IsDrive;

    /// <summary>A glyph: a hard disk, and a folder.</summary>
    public string Glyph => IsDrive ? "\uEDA2" : "\uE8B7";

    private bool _isChecked;

    /// <summary>Whether the step covers this place, like a scan-list row's checkbox.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        // Changed fires only when the tick actually changes.
        set { if (Set(ref _isChecked, value)) Changed?.Invoke(); }
    }

    internal Action? Changed { get; set; }
}

/// <summary>
/// What a search covers: every ready fixed disk, and the folders given to it,
/// each with its own tick.
/// </summary>
public sealed class SearchPlaces : ObservableObject
{
    public event Action? Changed;

    public ObservableCollection<SearchPlace> Drives { get; } = new();

    public ObservableCollection<SearchPlace> Folders { get; } = new();

    /// <summary>Fixed disks that are ready, named as the page header shows them.</summary>
    private static IEnumerable<SearchPlace> ReadyDrives()
    {
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).OrderBy(d => d.Name))
        {
            double size  = drive.TotalSize;
            // Fraction of the disk in use, from 0 to 1. A 500 GB disk with 200 GB free gives 0.6.
            // A zero size gives 0 rather than dividing by zero.
            double used = size <= 0 ? 0 : (size - drive.TotalFreeSpace) / size;
            // A labelled drive shows as "Data (D:)". An unlabelled one shows its root name.
            string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
            yield return new SearchPlace(drive.Name, label, $"{Core.Util.ByteSize.Format(drive.AvailableFreeSpace)} free of {Core.Util.ByteSize.Format(drive.TotalSize)}", used, true, true);
        }
    }

    public SearchPlaces(IEnumerable<string> folders, Func<string, bool>? tickFolder = null)
    {
        foreach (var drive in ReadyDrives()) Add(Drives, drive);
        // Folders that don't exist are dropped. Without tickFolder, every folder starts ticked.
        foreach (var folder in folders.Where(Directory.Exists)) AddFolder(folder, tickFolder?.Invoke(folder) ?? true);
    }

    public IEnumerable<SearchPlace> All => Drives.Concat(Folders);

    /// <summary>The roots that should be searched: every ticked drive and folder.</summary>
    public IReadOnlyList<string> Ticked => All.Where(p => p.IsChecked).Select(p => p.Path).ToList();

    public bool AnyTicked => All.Any(p => p.IsChecked);

    public bool HasFolders => Folders.Count > 0;

    /// <summary>The heading box over the drive list: all, none, or some checked. Setting
    /// it ticks or clears every drive, and setting a drive re-evaluates it through Changed.</summary>
    public bool? AllDrives
    {
        // With no drives, All over an empty list is true for the unticked test, so the state reads
        // false rather than true.
        get => Drives.Count > 0 && Drives.All(d => d.IsChecked) ? true : Drives.All(d => !d.IsChecked) ? false : null;
        // Setting true while every drive is already ticked clears them all. Null, or true with any
        // drive unticked, ticks them all.
        set { bool on = value != false && AllDrives != true; foreach (var drive in Drives) drive.IsChecked = on; }
    }

    /// <summary>Adds another folder the step may search, deduped against the list;
    /// one already listed is ticked instead.</summary>
    public void AddFolder(string path, bool isChecked = true)
    {
        var existing = Folders.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        // The path match ignores case. A path already listed is ticked even when isChecked is
        // false.
        if (existing != null) { existing.IsChecked = true; return; }
        // A drive root such as C:\ has no file name, so the full path is used as the title.
        Add(Folders, new SearchPlace(path, Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path, path, 0, false, isChecked));
    }

    private void Add(ObservableCollection<SearchPlace> list, SearchPlace place)
    {
        // Every place reports ticks back here, so AllDrives and the Changed listeners stay
        // current. Folders raise AllDrives too, which is harmless.
        place.Changed = () => { OnPropertyChanged(nameof(AllDrives)); Changed?.Invoke(); };
        list.Add(place);
        OnPropertyChanged(nameof(HasFolders));
        Changed?.Invoke();
    }
}

/// <summary>
/// One section of the settings page, which can be selected and searched for.
/// </summary>
public sealed class SettingsSection : ObservableObject
{
    private readonly Action<SettingsSection> _onSelected;

    /// <summary>The words a search matches besides the title, description and group:
    /// what the section's controls say.</summary>
    public IReadOnlyList<string> Labels { get; set; } = Array.Empty<string>();

    public string SearchHint { get => _searchHint; set => Set(ref _searchHint, value); }
    private string _searchHint = "";

    public SettingsSection(string key, string title, string glyph, string group, string description, object? context, Action<SettingsSection> onSelected)
    {
        Key = key; Title = title; Glyph = glyph; Group = group; Description = description; Context = context; _onSelected = onSelected;
    }

    /// <summary>The section's key; never shown.</summary>
    public string Key { get; }

    /// <summary>The section's title.</summary>
    public string Title { get; }

    public string Glyph { get; }

    /// <summary>The group this section belongs to.</summary>
    public string Group { get; }

    public string Description { get; }

    /// <summary>Extra state kept with the section.</summary>
    public object? Context { get; }

    private bool _isSelected;

    /// <summary>Calls back only on a change to true.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (!Set(ref _isSelected, value)) return; if (value) _onSelected(this); }
    }

    /// <summary>Whether this section matches the typed query, searching its title,
    /// description, group and labels.</summary>
    public bool Matches(string query) =>
        Core.Util.SettingsSearch.Matches(query, [Title, Description, Group, .. Labels]);
}
