/*
 * View model for a duplicate-file search page. It gathers the search choices (drives, folders,
 * minimum size, name and content likeness), runs DuplicateFinder.Search on a worker thread, and
 * shows progress in Summary and in a background task entry. The results are wrapped as identical
 * and similar group items and shown in one grouped table. File items report tick changes through
 * Ticked, which keeps a running count and byte total; Bulk holds back the text update until a mass
 * change ends. VerifyAsync hashes the shown files again, and DeleteAsync checks each set once more
 * before it moves ticked copies to a folder or the Recycle Bin and then trims the lists. IsBusy
 * and the shared _cts control which commands can run and what Cancel stops.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Windows.Data;
using System.Windows.Input;
using QuameRa.App.Views;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;
using Microsoft.Win32;

namespace QuameRa.App.ViewModels;

/// <summary>Finds files with identical contents anywhere on the computer</summary>
public sealed class DuplicatesViewModel : ObservableObject, ILoadOnFirstVisit
{
    // How long a drive is given to answer before it is left out
    private static readonly TimeSpan DriveWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Replaced by SearchAsync and by VerifyAsync each time they start, so CancelCommand stops
    /// whichever of the two is running.
    /// </summary>
    CancellationTokenSource? _cts;
    bool _drivesLoaded;
    bool _matchName;
    bool _includeHidden;
    bool _inDepth;
    bool _matchNames;
    bool _anyFileType;
    bool _ignoreDates;
    bool _ignoreNumbers;
    bool _showSimilar;
    bool _hasSimilarResults;
    bool _isBusy;

    /// <summary>
    /// Running totals of ticked copies and their bytes, changed by Ticked and set to zero by
    /// ShowResults; while _bulk is true, Ticked still counts but does not rebuild the Selection
    /// text.
    /// </summary>
    int _checkedCount;
    long _checkedBytes;
    bool _bulk;

    public ObservableCollection<DriveChoice> Drives { get; } = [];
    public ObservableCollection<CheckItem> Folders { get; } = [];
    /// <summary>
    /// Both lists are replaced as a whole, not edited in place, by ShowResults and DeleteAsync;
    /// RefreshTable has to run afterwards so the table shows the new items.
    /// </summary>
    public ObservableCollection<DuplicateGroupItem> Groups { get; private set; } = [];
    public ObservableCollection<DuplicateGroupItem> SimilarGroups { get; private set; } = [];

    // The results table, one row per copy, grouped by set. It's refilled by RefreshTable.
    private System.ComponentModel.ICollectionView _shownFiles = new ListCollectionView(new List<DuplicateFileItem>());
    public System.ComponentModel.ICollectionView ShownFiles
    {
        get => _shownFiles;
        private set => Set(ref _shownFiles, value);
    }

    /// <summary>
    /// Builds a new view over the files of the list now shown, grouped by each file's Group so
    /// every set gets its own header. ShownGroups is raised as well because it points at whichever
    /// collection ShowSimilar selects, and those collections get replaced.
    /// </summary>
    void RefreshTable()
    {
        var files = new ListCollectionView(ShownGroups.SelectMany(g => g.Files).ToList());
        files.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DuplicateFileItem.Group)));
        ShownFiles = files;
        OnPropertyChanged(nameof(ShownGroups));
    }

    /// <summary>
    /// Every file item in both lists, whichever tab is showing; ClearSelection uses it so ticks on
    /// the hidden tab are cleared too.
    /// </summary>
    IEnumerable<DuplicateFileItem> AllFiles => Groups.Concat(SimilarGroups).SelectMany(g => g.Files);

    public ICommand AddFolderCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand KeepOriginalCommand { get; }
    public ICommand SelectAllButNewestCommand { get; }
    public ICommand SelectAllButOldestCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand ChooseMoveFolderCommand { get; }
    public ICommand RestoreCommand { get; }

    /// <summary>
    /// Stored in Settings and saved on each real change; ToRecycleBin and RemoveLabel are computed
    /// from it, so they are raised as well.
    /// </summary>
    public bool MoveToFolder
    {
        get => Settings.Current.DuplicatesMoveToFolder;
        set
        {
            if (Settings.Current.DuplicatesMoveToFolder == value) return;
            Settings.Current.DuplicatesMoveToFolder = value;
            Settings.Current.Save();
            OnPropertyChanged(nameof(MoveToFolder));
            OnPropertyChanged(nameof(ToRecycleBin));
            OnPropertyChanged(nameof(RemoveLabel));
        }
    }
    /// <summary>
    /// The inverse of MoveToFolder, for the second radio button; setting it goes through
    /// MoveToFolder, which saves and notifies.
    /// </summary>
    public bool ToRecycleBin { get => !MoveToFolder; set => MoveToFolder = !value; }

    /// <summary>The button changes with the choice, because moving a file somewhere is not the same as deleting it</summary>
    public string RemoveLabel => MoveToFolder ? "Move Selected" : "Remove Selected";

    public string MoveFolder
    {
        // A blank or whitespace setting falls back to DefaultMoveFolder, so callers never get an
        // empty path.
        get => string.IsNullOrWhiteSpace(Settings.Current.DuplicatesMoveFolder) ? DefaultMoveFolder : Settings.Current.DuplicatesMoveFolder;
        private set
        {
            Settings.Current.DuplicatesMoveFolder = value;
            Settings.Current.Save();
            OnPropertyChanged(nameof(MoveFolder));
        }
    }
    public static string DefaultMoveFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "QuameRa Duplicates");

    /// <summary>
    /// Asks for a destination folder and starts the dialog in the current one if it exists. A
    /// cancelled dialog changes nothing, and a folder inside any protected folder is refused with
    /// an error.
    /// </summary>
    void ChooseMoveFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose Where Moved Duplicates Go" };
        if (Directory.Exists(MoveFolder)) dialog.InitialDirectory = MoveFolder;
        if (dialog.ShowDialog() != true) return;

        // Moved copies must not go into a folder that Windows or a program keeps its own files in
        if (ProtectedFolders().Where(p => p.Length > 0).Any(p => IsInside(dialog.FolderName, p)))
        {
            Dialogs.Error("Windows or a program keeps its own files there. Choose another folder, for example one in your user folder or on another drive.");
            return;
        }
        MoveFolder = dialog.FolderName;
        // Choosing a folder also switches the removal mode to moving, so the choice takes effect
        // right away.
        MoveToFolder = true;
    }

    /// <summary>
    /// Both paths are made full and lose any trailing separator, then compared without regard to
    /// case. A match is either the same folder or one that starts with the folder plus a separator,
    /// so C:\Data\Old is inside C:\Data but C:\Data2 is not.
    /// </summary>
    static bool IsInside(string path, string folder)
    {
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var f = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return p.Equals(f, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kept as text so the box can hold anything typed; SearchAsync parses it and uses one byte
    /// when it isn't a positive number.
    /// </summary>
    string _minSizeMb = "1";
    public string MinSizeMb { get => _minSizeMb; set => Set(ref _minSizeMb, value); }
    public bool MatchName { get => _matchName; set => Set(ref _matchName, value); }
    public bool IncludeHidden { get => _includeHidden; set => Set(ref _includeHidden, value); }

    /// <summary>Also reads each file and offers files whose contents are similar</summary>
    public bool InDepth
    {
        get => _inDepth;
        // Identical is computed from this, so it is raised only when the value really changed.
        set { if (Set(ref _inDepth, value)) OnPropertyChanged(nameof(Identical)); }
    }
    /// <summary>The other mode, shown as radio buttons</summary>
    public bool Identical { get => !InDepth; set => InDepth = !value; }

    /// <summary>Whether the search also groups files whose names look alike, even when the files are different</summary>
    public bool MatchNames { get => _matchNames; set => Set(ref _matchNames, value); }
    /// <summary>
    /// Whole percent as text; SearchAsync clamps it to 50–100 and uses 80% when it doesn't parse.
    /// </summary>
    public string MinNameLikeness { get => _minNameLikeness; set => Set(ref _minNameLikeness, value); }

    /// <summary>Compare files that aren't pictures when reading contents</summary>
    public bool AnyFileType { get => _anyFileType; set => Set(ref _anyFileType, value); }

    // What the name comparison treats alike
    string _minNameLikeness = "80";
    bool _ignoreCopyMarks = true;
    bool _ignoreVersionWords = true;
    string _extraWords = "";
    string _namePatterns = "";

    public bool IgnoreCopyMarks { get => _ignoreCopyMarks; set => Set(ref _ignoreCopyMarks, value); }
    public bool IgnoreDates { get => _ignoreDates; set => Set(ref _ignoreDates, value); }
    public bool IgnoreNumbers { get => _ignoreNumbers; set => Set(ref _ignoreNumbers, value); }
    public bool IgnoreVersionWords { get => _ignoreVersionWords; set => Set(ref _ignoreVersionWords, value); }
    public string ExtraWords { get => _extraWords; set => Set(ref _extraWords, value); }
    public string NamePatterns { get => _namePatterns; set => Set(ref _namePatterns, value); }
    /// <summary>
    /// Content likeness percent as text; SearchAsync clamps it to 30–99 and uses 60% when it
    /// doesn't parse.
    /// </summary>
    string _minLikeness = "60";
    public string MinLikeness { get => _minLikeness; set => Set(ref _minLikeness, value); }

    /// <summary>Whether the results show the similar files rather than the identical ones</summary>
    public bool ShowSimilar
    {
        get => _showSimilar;
        // A real change swaps which list the table shows, so the table is rebuilt and the hint
        // text is raised.
        set { if (Set(ref _showSimilar, value)) { OnPropertyChanged(nameof(ShowIdentical)); RefreshTable(); OnPropertyChanged(nameof(ResultsHint)); } }
    }
    public bool ShowIdentical { get => !ShowSimilar; set => ShowSimilar = !value; }
    /// <summary>
    /// The list the table and the commands work on; KeepOriginal and VerifyAsync are enabled by its
    /// count.
    /// </summary>
    public ObservableCollection<DuplicateGroupItem> ShownGroups => ShowSimilar ? SimilarGroups : Groups;

    /// <summary>Similarity is offered only when a search has been made that looked for it</summary>
    public bool HasSimilarResults { get => _hasSimilarResults; private set => Set(ref _hasSimilarResults, value); }

    /// <summary>
    /// Set counts in the tab headers; they are raised by hand after Groups or SimilarGroups is
    /// replaced.
    /// </summary>
    public string IdenticalLabel => $"Identical ({Groups.Count:N0})";
    public string SimilarLabel => $"Similar ({SimilarGroups.Count:N0})";

    /// <summary>Explains how the shown results work, because similar files must never be removed by mistake</summary>
    public string ResultsHint => ShowSimilar
        ? "Similar files are usually not exact copies: an edited version, a re-saved picture or an older draft. " +
          "Every set was hash checked: files with the same SHA-256 as another file in their set are marked Identical and can be ticked; the others can't."
        : "";
    /// <summary>True when all drives are ticked, false when none are, and null when only some are.
    /// Setting it ticks or unticks every drive.</summary>
    public bool? AllDrives
    {
        // The Count check is needed because All is true on an empty list; without it, a page with
        // no drives would show the box as ticked.
        get => Drives.Count > 0 && Drives.All(d => d.IsChecked) ? true
            : Drives.Any(d => d.IsChecked) ? null : false;
        // Anything but false ticks every drive, so setting null ticks them all as well.
        set { foreach (var d in Drives) d.IsChecked = value != false; }
    }

    /// <summary>Shown in the drives panel: some drives are skipped on purpose</summary>
    string _drivesNote = "Looking for drives…";
    /// <summary>
    /// Starts as a waiting message; LoadDrivesAsync replaces it once the drives have been listed.
    /// </summary>
    public string DrivesNote { get => _drivesNote; private set => Set(ref _drivesNote, value); }

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    string _summary = "Finds files with identical contents. Choose drives or folders, then click Search.";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    string _selection = "";
    /// <summary>How many copies are ticked to go, and their size; says so before anything is removed</summary>
    public string Selection { get => _selection; private set => Set(ref _selection, value); }

    /// <summary>
    /// Adds the usual user folders and ticks only Documents and Pictures. GetFolderPath returns an
    /// empty string for a folder that doesn't exist here, and such folders are left out.
    /// </summary>
    public DuplicatesViewModel()
    {
        // The usual folders; Documents and Pictures are ticked to begin with
        foreach (var (name, folder) in new[]
        {
            ("Documents", Environment.SpecialFolder.MyDocuments),
            ("Pictures", Environment.SpecialFolder.MyPictures),
            ("Music", Environment.SpecialFolder.MyMusic),
            ("Videos", Environment.SpecialFolder.MyVideos),
            ("Desktop", Environment.SpecialFolder.Desktop)
        })
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(path)) Folders.Add(new CheckItem(path, name is "Documents" or "Pictures"));
        }
        // Downloads is built from the user profile path and is added, ticked, only if it exists on
        // disk.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) Folders.Add(new CheckItem(downloads, true));

        // Most commands are turned off while IsBusy, so a search, a check and a removal can't
        // overlap or share _cts.
        AddFolderCommand = new RelayCommand(AddFolder, () => !IsBusy);
        // Search needs at least one ticked drive or folder.
        SearchCommand = new RelayCommand(SearchAsync, () => !IsBusy && (Folders.Any(f => f.IsChecked) || Drives.Any(d => d.IsChecked)));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        KeepOriginalCommand = new RelayCommand(KeepOriginal, () => !IsBusy && ShownGroups.Count > 0);
        // These act only on identical sets, so they are turned off on the similar tab, whose files
        // aren't all copies of each other.
        SelectAllButNewestCommand = new RelayCommand(() => AutoSelect(true), () => !IsBusy && !ShowSimilar && Groups.Count > 0);
        SelectAllButOldestCommand = new RelayCommand(() => AutoSelect(false), () => !IsBusy && !ShowSimilar && Groups.Count > 0);
        ChooseMoveFolderCommand = new RelayCommand(ChooseMoveFolder, () => !IsBusy);
        RestoreCommand = new RelayCommand(() =>
        {
            if (DuplicateRestoreWindow.Show(null, MoveFolder))
                Summary = "Restored files are back where they were. Search again to see them in the results.";
        }, () => !IsBusy);
        // Runs through Bulk so the totals are rebuilt once and the buttons that depend on
        // _checkedCount are asked to check again.
        ClearSelectionCommand = new RelayCommand(() => Bulk(() => { foreach (var f in AllFiles) f.IsChecked = false; }),
            () => _checkedCount > 0);
        VerifyCommand = new RelayCommand(VerifyAsync, () => !IsBusy && ShownGroups.Count > 0);
        DeleteCommand = new RelayCommand(DeleteAsync, () => !IsBusy && _checkedCount > 0);
        OpenFolderCommand = new RelayCommand<DuplicateFileItem>(f => Elevation.ShowInExplorer(f.File.Path));
    }

    /// <summary>
    /// The flag is set before loading starts, so a second visit while the first load is still
    /// running does not list the drives twice.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_drivesLoaded) return;
        _drivesLoaded = true;
        LoadDrivesAsync();
    }

    async Task LoadDrivesAsync()
    {
        // Root of the Windows drive, for example C:\, compared with each drive's root to mark the
        // system drive; it is an empty string when there is no root.
        var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";

        // DriveInfo.GetDrives can hang for tens of seconds when a drive cannot answer, so it is
        // never called on the thread that paints this page, and never waited for indefinitely
        DriveInfo[] found;
        // The listing runs on the thread pool, and WaitAsync gives up after DriveWait with a
        // TimeoutException. The listing is then treated as empty, and the page still works with
        // folders alone.
        try { found = await Task.Run(DriveInfo.GetDrives).WaitAsync(DriveWait); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException) { found = []; }

        // Each drive is asked on its own; one that doesn't answer in time is left out
        var listed = await Task.WhenAll(found
            .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable)
            .Select(async d =>
            {
                // Each drive gets its own DriveWait limit, so a drive that doesn't answer costs at
                // most that long and turns into null instead of holding up the others.
                try { return await Task.Run(() => Describe(d, windowsRoot)).WaitAsync(DriveWait); }
                catch (TimeoutException) { return null; }
            }));
        // Drives that failed or timed out (null) are dropped, and the rest are added in order of
        // their root, ignoring case.
        foreach (var drive in listed.Where(d => d is not null).OrderBy(d => d!.Root, StringComparer.OrdinalIgnoreCase)!)
            Drives.Add(drive!);

        DrivesNote = Drives.Count == 0
            ? "No drives answered. Folders below can still be searched."
            : "Windows, program folders and every user's AppData are skipped, so Windows and your programs keep their files.";

        // Adding drives changes the three-state value computed from them, so the bound box is
        // refreshed once at the end.
        OnPropertyChanged(nameof(AllDrives));
    }

    /// <summary>
    /// Returns null for a drive that isn't ready or that throws an I/O, access or security error
    /// while being read, so one bad drive is left out instead of failing the list.
    /// </summary>
    DriveChoice? Describe(DriveInfo d, string windowsRoot)
    {
        try
        {
            if (!d.IsReady) return null;
            // A name such as D:\ becomes D: for the display label.
            var letter = d.Name.TrimEnd('\\');
            var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? (d.DriveType == DriveType.Removable ? "USB Drive" : "Local Disk") : d.VolumeLabel;
            // Percent used, for example 500 GB total with 125 GB free gives 75; a zero total gives
            // 0 instead of dividing by zero.
            var used = d.TotalSize > 0 ? 100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize : 0;
            // The last argument runs whenever the drive is ticked or unticked, so the All Drives
            // box follows single-drive changes.
            return new DriveChoice(
                d.RootDirectory.FullName,
                $"{label} ({letter})",
                $"{ByteSize.Format(d.AvailableFreeSpace)} free of {ByteSize.Format(d.TotalSize)}",
                used,
                string.Equals(d.RootDirectory.FullName, windowsRoot, StringComparison.OrdinalIgnoreCase),
                () => OnPropertyChanged(nameof(AllDrives)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    /// <summary>Called by file items when their checkbox changes</summary>
    internal void Ticked(DuplicateFileItem file, bool was)
    {
        // `was` is the previous value, so a set that doesn't change the value is ignored and the
        // totals can't be counted twice.
        if (was == file.IsChecked) return;
        _checkedCount += file.IsChecked ? 1 : -1;
        // Adds or subtracts the file's size, for example ticking a 2 MB copy and then a 3 MB copy
        // gives 2 selected · 5 MB.
        _checkedBytes += file.IsChecked ? file.File.Size : -file.File.Size;
        if (!_bulk) UpdateSelection();
    }

    /// <summary>Runs a selection change that touches many files, then updates the totals once</summary>
    void Bulk(Action change)
    {
        // The finally block clears the flag and rebuilds the totals even if the change throws. It
        // also asks WPF to check the commands again, because _checkedCount, which Clear and Delete
        // depend on, isn't a bound property.
        _bulk = true;
        try { change(); }
        finally { _bulk = false; UpdateSelection(); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Empty when nothing is ticked, so the panel shows no count at all.
    /// </summary>
    internal void UpdateSelection() =>
        Selection = _checkedCount == 0 ? "" : $"{_checkedCount:N0} selected · {ByteSize.Format(_checkedBytes)}";

    /// <summary>
    /// Several folders can be picked at once; paths already listed (ignoring case) are skipped, and
    /// new ones are added ticked.
    /// </summary>
    void AddFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Add a Folder to Search", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FolderNames)
            if (!Folders.Any(f => string.Equals(f.Name, path, StringComparison.OrdinalIgnoreCase)))
                Folders.Add(new CheckItem(path, true));
    }

    /// <summary>
    /// Folders that must not be searched or used as the move folder: system and program folders,
    /// the application data folders, this app's own folder, the .net folder under temp and the
    /// current move folder. The results are computed each time the list is enumerated.
    /// </summary>
    static IEnumerable<string> ProtectedFolders()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(Path.GetTempPath(), ".net");
        yield return string.IsNullOrWhiteSpace(Settings.Current.DuplicatesMoveFolder) ? DefaultMoveFolder : Settings.Current.DuplicatesMoveFolder;
    }

    /// <summary>
    /// Wraps the finder's groups as new items and zeroes the totals, because the new items start
    /// with nothing ticked.
    /// </summary>
    void ShowResults(IReadOnlyList<DuplicateGroup> identical, IReadOnlyList<SimilarGroup> similar, bool inDepth)
    {
        Groups = new(identical.Select(g => new DuplicateGroupItem(g, this)));
        SimilarGroups = new(similar.Select(g => new DuplicateGroupItem(g, this)));
        _checkedCount = 0;
        _checkedBytes = 0;
        HasSimilarResults = inDepth;
        // Without a content search there are no similar results, so the identical tab is forced
        // on. With one, the similar tab is chosen only when no identical sets came back, for
        // example 0 identical and 4 similar opens on Similar.
        if (!inDepth) ShowSimilar = false;
        else if (Groups.Count == 0 && SimilarGroups.Count > 0) ShowSimilar = true;
        RefreshTable();
        OnPropertyChanged(nameof(IdenticalLabel));
        OnPropertyChanged(nameof(SimilarLabel));
        UpdateSelection();
    }

    /// <summary>
    /// IsBusy is set first so the commands turn off, and the old results are cleared before
    /// anything else. InDepth is read once so that changing the choice during a search doesn't
    /// change how its results are shown.
    /// </summary>
    async Task SearchAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Scanning for Files");
        // Passing false also hides the similar tab until the new search ends.
        ShowResults([], [], false);
        _cts = new();
        var inDepth = InDepth;

        // Drive roots come before ticked folders. Minimum size: "1.5" gives 1,572,864 bytes.
        // Content likeness: "75" gives 0.75 and "10" gives 0.3. Name likeness: "40" gives 0.5.
        // Extra words are split on commas or semicolons, and patterns on line breaks or
        // semicolons. Empty pieces are dropped. Numbers are parsed with the current culture.
        var options = new DuplicateSearchOptions
        {
            Folders = [.. Drives.Where(d => d.IsChecked).Select(d => d.Root), .. Folders.Where(f => f.IsChecked).Select(f => f.Name)],
            MinSize = double.TryParse(MinSizeMb, out var mb) && mb > 0 ? (long)(mb * 1024 * 1024) : 1,
            MatchName = MatchName,
            IncludeHidden = IncludeHidden,
            Protected = [.. ProtectedFolders()],
            FindSimilar = inDepth,
            MinSimilarity = double.TryParse(MinLikeness, out var percent) ? Math.Clamp(percent, 30, 99) / 100.0 : 0.6,
            MatchNames = MatchNames,
            MinNameSimilarity = double.TryParse(MinNameLikeness, out var nameSame) ? Math.Clamp(nameSame, 50, 100) / 100.0 : 0.8,
            Names = new()
            {
                AnyFileType = AnyFileType,
                IgnoreCopyMarks = IgnoreCopyMarks,
                IgnoreDates = IgnoreDates,
                IgnoreNumbers = IgnoreNumbers,
                IgnoreVersionWords = IgnoreVersionWords,
                ExtraWords = [.. ExtraWords.Split(',', ';').Select(w => w.Trim()).Where(w => w.Length > 0)],
                Patterns = [.. NamePatterns.Split('\n', '\r', ';').Select(p => p.Trim()).Where(p => p.Length > 0)]
            },

            // The picture comparison lives in the app, so it is passed in
            PictureHash = PictureHasher.Hash
        };

        // Progress<T> is built here on the page's thread, so these updates are posted back to it
        // from the worker thread. Any stage name not listed falls to the similar-pairs text.
        var progress = new Progress<DuplicateProgress>(p =>
        {
            Summary = p.Stage switch
            {
                "FileTable" => $"Listing files in {p.Folder}… {p.FilesScanned:N0} files so far",
                "Scanning" => $"Scanning… {p.FilesScanned:N0} files so far",
                "Comparing" => $"Comparing contents… {p.Done:N0} of {p.Total:N0} candidate files",
                "Pictures" => $"Looking at pictures… {p.Done:N0} of {p.Total:N0}",
                "Hashing" => $"Checking SHA-256 hashes of similar files… {p.Done:N0} of {p.Total:N0}",
                _ => $"Comparing similar files… {p.Done:N0} of {p.Total:N0} likely pairs"
            };
            task.Title = p.Stage switch
            {
                "FileTable" or "Scanning" => "Scanning for Files",
                "Comparing" => "Comparing Files",
                "Pictures" => "Comparing Pictures",
                "Hashing" => "Checking Hashes",
                _ => "Comparing Similar Files"
            };
            // No total while listing: there's nothing to count out of yet
            if (p.Stage is "FileTable" or "Scanning") task.Percent = null;
            else task.Step(p.Done, p.Total);
        });

        try
        {
            // The whole search runs on the thread pool; cancelling the token ends it with
            // OperationCanceledException, which is caught below.
            var results = await Task.Run(() => DuplicateFinder.Search(options, progress, _cts.Token));
            ShowResults(results.Identical, results.Similar, inDepth);

            // For example, 3 identical sets with 40 MB of extra copies reads "Found 3 sets of
            // identical files using 40 MB of extra space".
            var extra = results.Identical.Count == 0 ? "No identical files found"
                : $"Found {results.Identical.Count:N0} {(results.Identical.Count == 1 ? "set" : "sets")} of identical files using {ByteSize.Format(results.Identical.Sum(g => g.WastedBytes))} of extra space";
            // Only for a content search: counts the similar sets and how many of their files share
            // a SHA-256 with another file, read from each group's IdenticalFiles.
            var similarPart = inDepth
                ? results.Similar.Count == 0 ? ", and no similar files." : $", and {results.Similar.Count:N0} {(results.Similar.Count == 1 ? "set" : "sets")} of similar files" +
                    (results.Similar.Sum(g => g.IdenticalFiles) is var verified && verified > 0
                        ? $" with {verified:N0} {(verified == 1 ? "file" : "files")} identical to another by SHA-256."
                        : " (none of them identical by SHA-256).")
                : "";
            // Skipped roots are chosen folders that lay inside a protected folder; fast and slow
            // drives say how each drive was read.
            var skipped = results.SkippedRoots > 0 ? $" {results.SkippedRoots} chosen folder(s) were skipped because Windows or a program keeps its own files there." : "";
            var fast = results.FastDrives > 0 ? $" {results.FastDrives} {(results.FastDrives == 1 ? "drive was" : "drives were")} read straight from the drive's file table." : "";
            // The Administrator hint appears only when at least one drive was read the slow way
            // and the app isn't elevated.
            var hint = results.SlowDrives > 0 && !Elevation.IsAdministrator
                ? " Restart as Administrator to read whole drives straight from their file table, which is much faster." : "";
            // Without a content search the similar part is left out and a full stop ends the first
            // sentence.
            Summary = $"{extra}{(inDepth ? similarPart : ".")} Searched {results.FilesScanned:N0} files.{fast} Tick the copies to remove, or click Keep Original.{skipped}{hint}";
        }
        catch (OperationCanceledException) { Summary = "Search cancelled."; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Works on both lists. Only tickable files count, and every file in a group is unticked before
    /// the new ticks are set.
    /// </summary>
    void KeepOriginal()
    {
        var ticked = 0; var setCount = 0;
        Bulk(() =>
        {
            foreach (var group in Groups.Concat(SimilarGroups))
            {
                var all = group.Files.Where(f => f.CanTick).ToList();

                // A similar group is not one set: only its files with the same SHA-256 are copies of each other
                List<List<DuplicateFileItem>> sets = group.IsSimilar
                    ? [.. all.GroupBy(f => f.FullHash).Where(h => h.Key is not null && h.Count() > 1).Select(h => h.ToList())]
                    : all.Count > 1 ? [all] : [];

                foreach (var file in group.Files) file.IsChecked = false;
                foreach (var files in sets)
                {
                    // Keep the likely original of each set
                    var keep = DuplicateFinder.SuggestKeep(files.Select(f => f.File).ToList());
                    // The kept file is matched by reference to the object SuggestKeep returned;
                    // every other file in the set is ticked and counted.
                    foreach (var file in files.Where(f => f.File != keep)) { file.IsChecked = true; ticked++; }
                    setCount++;
                }
            }
        });
        // The zero case names SHA-256 because a pass over only similar groups, with no shared
        // hashes, ticks nothing.
        Summary = ticked == 0
            ? "Nothing to tick: no set has two copies with the same SHA-256."
            : $"Ticked {ticked:N0} {(ticked == 1 ? "copy" : "copies")} in {setCount:N0} {(setCount == 1 ? "set" : "sets")}, keeping the likely original in each: " +
              $"the one without \"Copy\" or (1) in its name, outside Downloads, and the oldest. Nothing is removed until you click {RemoveLabel}.";
    }

    /// <summary>
    /// Acts on identical sets only. The file kept is the newest or oldest tickable copy by last
    /// write time.
    /// </summary>
    void AutoSelect(bool keepNewest)
    {
        var ticked = 0;
        Bulk(() =>
        {
            foreach (var group in Groups)
            {
                var all = group.Files.Where(f => f.CanTick).ToList();
                var keep = keepNewest ? all.MaxBy(f => f.File.LastWriteUtc) : all.MinBy(f => f.File.LastWriteUtc);
                foreach (var file in group.Files)
                {
                    // A group with fewer than two tickable files is left fully unticked, as are
                    // files that can't be ticked.
                    file.IsChecked = all.Count > 1 && file.CanTick && file != keep;
                    if (file.IsChecked) ticked++;
                }
            }
        });
        Summary = $"Ticked {ticked:N0} {(ticked == 1 ? "copy" : "copies")}, keeping the {(keepNewest ? "newest" : "oldest")} one in each set. Nothing is removed until you click {RemoveLabel}.";
    }

    // --- Checking that identical really means identical -------------

    async Task VerifyAsync()
    {
        // Takes a snapshot of the shown sets and their files before any await, so switching tabs
        // during the check doesn't change what is checked or reported.
        var sets = ShownGroups.ToList();
        var files = sets.SelectMany(s => s.Files).ToList();
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Verifying Hashes");
        _cts = new();
        var token = _cts.Token;

        // The total size is the denominator for progress; `read` is only updated on the worker
        // thread, each time one file is done.
        var bytes = files.Sum(f => f.File.Size);
        var read = 0L;
        var progress = new Progress<long>(r =>
        {
            Summary = "Checking SHA-256 hashes… " + ByteSize.Format(r) + " of " + ByteSize.Format(bytes);
            task.Step(r, bytes);
        });

        try
        {
            var hashes = await Task.Run(() =>
            {
                var result = new Dictionary<DuplicateFileItem, string?>();
                foreach (var file in files)
                {
                    // Cancellation is checked before each file, so a cancel ends the loop after
                    // the file being read is finished.
                    token.ThrowIfCancellationRequested();
                    // A null hash means the file couldn't be read, and the code below treats it as
                    // neither matching nor identical.
                    result[file] = DuplicateFinder.FullHash(file.File.Path);
                    ((IProgress<long>)progress).Report(read += file.File.Size);
                }
                return result;
            }, token);

            var verified = 0; var changed = 0;
            foreach (var set in sets)
            {
                // An identical set is checked against the hash it was found with; a copy that is
                // unreadable or now differs is marked and unticked.
                if (!set.IsSimilar)
                {
                    // What this read shows about each copy: whether it still is what was found
                    foreach (var file in set.Files)
                    {
                        var h = hashes[file];
                        var matches = h is not null && h == set.Hash;
                        file.ShowHash(h, !matches,
                            h is null ? "Couldn't be read" : matches ? "Matches" : "Changed since the search");
                        if (!matches) file.IsChecked = false;
                    }

                    // Example: four copies with three still matching gives "3 of 4 Still Match",
                    // and only one matching gives "No Longer Identical", since a lone copy has
                    // nothing to be a duplicate of.
                    var copies = set.Files.Count(f => !f.HashMismatch);
                    var identical = copies == set.Files.Count;
                    set.Badge = identical ? "SHA-256 Verified" : copies < 2 ? "No Longer Identical" : $"{copies} of {set.Files.Count} Still Match";
                    set.BadgeTip = identical
                        ? "Read again just now: every copy has SHA-256 " + set.Hash
                        : "Some copies changed since the search; they were unticked. Search again for an up-to-date list.";
                    set.BadgeWarn = !identical;
                    // These two counts feed the summary on the identical tab only.
                    if (identical) verified++; else changed++;
                }
                else
                {
                    // Within a similar set, whichever copies still match each other are shown as Identical and may be ticked
                    var alike = set.Files.Where(f => hashes[f] is not null)
                        .GroupBy(f => hashes[f]!).Where(s => s.Count() > 1).SelectMany(s => s).ToHashSet();
                    // A similar set has no single expected hash, so no file is flagged as a
                    // mismatch here; each file just shows its own hash and whether it matches
                    // another.
                    foreach (var file in set.Files)
                        file.ShowHash(hashes[file],
                            false,
                            hashes[file] is null ? "Couldn't be read" : alike.Contains(file) ? "Identical to another file here" : "Unique contents",
                            alike.Contains(file));

                    // If nothing matches now but some files did at search time, the badge warns.
                    // If neither is true, the badge is left as it was. Every similar set adds to
                    // `verified`.
                    if (alike.Count > 0) { set.Badge = $"{alike.Count} Identical"; set.BadgeTip = "Some of these files have the same SHA-256, so they are exact copies of each other and can be ticked."; set.BadgeWarn = false; }
                    else if (set.IdenticalFiles > 0) { set.Badge = "No Longer Identical"; set.BadgeTip = "Files here had the same SHA-256 when searched, but changed since; they were unticked. Search again for an up-to-date list."; set.BadgeWarn = true; }
                    verified++;
                }
            }
            // The similar tab gets a plain count, because its sets aren't expected to be
            // identical; the identical tab reports whether any set changed.
            Summary = ShowSimilar ? $"Checked {files.Count:N0} files in {sets.Count:N0} similar {(sets.Count == 1 ? "set" : "sets")}. Each file's SHA-256 is shown beside it."
                : changed == 0 ? $"Verified: all {verified:N0} {(verified == 1 ? "set is" : "sets are")} identical, byte for byte (SHA-256)."
                : $"{verified:N0} {(verified == 1 ? "set is" : "sets are")} identical (SHA-256). {changed:N0} changed since the search; their changed copies were unticked.";
        }
        catch (OperationCanceledException) { Summary = "Hash check cancelled."; }
        finally { IsBusy = false; }
    }

    // --- Removal -----------------------------------------------------------------------

    static bool StillThere(DuplicateFile f)
    {
        // A copy counts as still there only if it exists with the same length and last write time
        // as at search time; any error reading it counts as gone.
        try
        {
            var info = new FileInfo(f.Path);
            return info.Exists && info.Length == f.Size && info.LastWriteTimeUtc == f.LastWriteUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Identical groups are used whole with their search hash, or an empty string if none. Similar
    /// groups are split by the SHA-256 of their tickable, hashed files, and a hash found only once
    /// still forms its own one-file set.
    /// </summary>
    IEnumerable<(List<DuplicateFileItem> Files, string Hash)> CopySets() =>
        Groups.Select(g => (g.Files, Hash: g.Hash ?? "")).Concat(
            SimilarGroups.SelectMany(g => g.Files.Where(f => f.CanTick && f.FullHash is not null).GroupBy(f => f.FullHash!)
                .Select(h => ((List<DuplicateFileItem> Files, string Hash))([.. h], h.Key))));

    async Task DeleteAsync()
    {
        // Checked again at the moment of deletion: files may have changed since the search
        var sets = CopySets().Where(s => s.Files.Any(f => f.IsChecked)).ToList();
        // Refuses the whole removal if any set with a ticked copy has no unticked copy still on
        // disk and unchanged. For example, a set of three with two ticked and the third deleted
        // elsewhere since the search is refused.
        var broke = sets.Where(s => !s.Files.Any(f => !f.IsChecked && StillThere(f.File))).ToList();
        if (broke.Count > 0)
        {
            Dialogs.Error($"No unticked copy is left in {broke.Count} set(s), for example \"{broke[0].Files[0].Group.Header}\". Leave at least one copy unticked in each set, or search again if files changed since.");
            return;
        }

        // Each ticked, tickable copy is paired with the path of the copy that stays (SuggestKeep
        // among the unticked copies still there) and its set hash, which the mover writes to its
        // report.
        List<(DuplicateFileItem Item, string Keep, string Hash)> chosen = sets.SelectMany(s => s.Files.Where(f => f.IsChecked && f.CanTick)
            .Select(f => (f, DuplicateFinder.SuggestKeep(s.Files.Where(k => !k.IsChecked && StillThere(k.File)).Select(k => k.File).ToList()).Path, s.Hash))).ToList();

        // Nothing tickable is ticked, so there is nothing to confirm or remove.
        if (chosen.Count == 0) return;

        var size = ByteSize.Format(chosen.Sum(c => c.Item.File.Size));

        // Both settings are read before any await, so changing them during the run doesn't change
        // where files go.
        var toFolder = MoveToFolder;
        var folder = MoveFolder;
        if (toFolder)
        {
            if (!Dialogs.Confirm($"Move {chosen.Count} file(s) ({size}) to {folder}?\n\n" +
                                 $"Each file keeps its old drive and folders inside a dated folder there, " +
                                 $"with Duplicate Report.csv listing the copy that stayed and where each one was. Restore puts any of them back."))
                return;
        }
        else if (!Dialogs.Confirm($"Move {chosen.Count} file(s) ({size}) to the Recycle Bin?")) return;

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, toFolder ? "Moving Duplicates" : "Moving Files to the Recycle Bin");
        var failed = 0;
        string? batchFolder = null;
        try
        {
            await Task.Run(() =>
            {
                if (toFolder)
                {
                    // The mover reports how many are done after each file and returns the dated
                    // batch folder and the copies it couldn't move.
                    var (batch, missing) = DuplicateMover.Move(folder, [.. chosen.Select(c =>
                        (c.Item.File, c.Keep, c.Hash))], DateTime.Now,
                        done => task.Step(done, chosen.Count));
                    batchFolder = batch.Folder;
                    failed = missing.Count;
                }
                else
                {
                    // Each file goes to the Recycle Bin on its own; a file that fails is counted
                    // and the rest still go.
                    var done = 0;
                    foreach (var c in chosen)
                    {
                        var file = c.Item;
                        task.Step(done++, chosen.Count);
                        try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file.File.Path,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { Interlocked.Increment(ref failed); }
                    }
                }
            });

            // Untick what's gone, then drop it from the tables
            Bulk(() => { foreach (var group in Groups.Concat(SimilarGroups))
                     foreach (var file in group.Files.Where(f => f.IsChecked && !File.Exists(f.File.Path)).ToList()) file.IsChecked = false; });
            // After the ticks on removed files are cleared, every file no longer on disk is taken
            // out of its group, whether or not it was among those chosen.
            foreach (var group in Groups.Concat(SimilarGroups))
                group.Files.RemoveAll(f => !File.Exists(f.File.Path));

            // A set with fewer than two files left is no longer a set of duplicates, so it is
            // dropped and the table is rebuilt from the new lists.
            Groups = new(Groups.Where(g => g.Files.Count >= 2));
            SimilarGroups = new(SimilarGroups.Where(g => g.Files.Count >= 2));
            RefreshTable();

            OnPropertyChanged(nameof(IdenticalLabel));
            OnPropertyChanged(nameof(SimilarLabel));
            UpdateSelection();
            // The batch folder is named when the mover returned one; otherwise the move folder
            // itself is named.
            var target = toFolder ? batchFolder ?? folder : "the Recycle Bin";
            // The count logged is the chosen files minus the failures, for example 10 chosen with
            // 2 failed logs 8.
            ActivityLog.Write("Duplicate Finder", $"Moved {chosen.Count - failed} file(s) ({size}) to {target}");
            Summary = $"Moved {chosen.Count - failed} file(s) to {target}." +
                      (failed > 0 ? $" {failed} could not be moved." : "") +
                      (toFolder ? " Duplicate Report.csv there lists each one, and Restore puts any of them back." : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reached for I/O or access errors not handled per file, such as ones thrown by the
            // mover; the lists aren't trimmed in that case.
            Dialogs.Error("The files couldn't be moved to " + folder + ": " + ex.Message);
        }
        finally { IsBusy = false; }
    }
}
