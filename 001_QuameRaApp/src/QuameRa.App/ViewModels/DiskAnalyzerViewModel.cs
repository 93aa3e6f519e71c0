/*
 * Runs a disk-usage browser: the user picks a target, a background scan builds a tree of DiskNode
 * folders, and OpenAsync turns one node into the breadcrumb, row, file-kind and largest-file
 * collections the view binds to. ScanAsync handles the scan's lifecycle. It creates the
 * cancellation source and progress object and starts a 250 ms ticker that copies progress into the
 * status strings. Meanwhile it measures used space on whole drives so the progress percent has a
 * denominator. Opening a folder reads file lists off the UI thread, and a version counter lets
 * only the latest request fill the collections. RecycleAsync sends files to the Recycle Bin,
 * updates the scanned tree and the largest-files list, then reopens the current folder to refresh
 * its rows.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using QuameRa.App.Views;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// The disk analyser: the folder you're in, with a breadcrumb trail and a list of what's
/// inside it. Opening a folder row goes into that folder.
/// </summary>
public sealed class DiskAnalyzerViewModel : ObservableObject
{
    /// <summary>How many of a folder's own files get a row each; the rest share one row.</summary>
    private const int FilesShown = 150;
    /// <summary>Subfolders with at most this many files of their own have those files read up front.</summary>
    private const int LooseFilesRead = 500;

    /// <summary>
    /// Polls the shared progress object four times a second on the UI thread; ScanAsync starts it
    /// before the scan and stops it in its finally block.
    /// </summary>
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Replaced by each scan; CancelCommand cancels whichever source is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    private DiskScan? _scan;
    private DiskTarget? _target;
    /// <summary>
    /// Written by the scan on a worker thread and read by ShowProgress on each tick.
    /// </summary>
    private DiskScanProgress? _progress;
    private RunningTask? _task;
    /// <summary>
    /// Each OpenAsync call increments this, and a call whose read finishes after a newer call
    /// started drops its results. For example, open A (version 1) then B (version 2): if A's read
    /// finishes last, 1 != 2, so A returns without touching the view.
    /// </summary>
    private int _openVersion;

    public DiskAnalyzerViewModel()
    {
        _ticker.Tick += (_, _) => ShowProgress();
        // Rebuilds the current folder's rows when the colours change, but not during a scan.
        DiskColors.Changed += () => { if (Current is { } node && !IsScanning) _ = OpenAsync(node); };

        ChooseCommand = new RelayCommand(ChooseAsync, () => !IsScanning);
        // The null-forgiving _target relies on the CanExecute check, which requires a target to
        // exist.
        RescanCommand = new RelayCommand(() => ScanAsync(_target!), () => !IsScanning && _target is not null);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsScanning);
        // File rows have no Folder, so opening one does nothing.
        OpenCommand = new RelayCommand<DiskEntry>(e => { if (e.Folder is { } f) _ = OpenAsync(f); });
        LookInsideCommand = new RelayCommand(() => OpenAsync(SelectedEntry!.Folder!), () => SelectedEntry?.Folder is not null);
        GoToCommand = new RelayCommand<DiskNode>(n => _ = OpenAsync(n));
        UpCommand = new RelayCommand(() => OpenAsync(Current!.Parent!), () => Current?.Parent is not null);
        ShowInExplorerCommand = new RelayCommand(ShowInExplorer, () => SelectedEntry?.FullPath is not null);
        // Copies every target's path, one per line, skipping targets with no FullPath.
        CopyPathCommand = new RelayCommand(() => ClipboardHelper.CopyOrExplain(
            string.Join(Environment.NewLine, Targets.Select(t => t.FullPath).OfType<string>())),
            () => Targets.Any(t => t.FullPath is not null));
        // Needs at least one file among the targets; folder rows are never recycled.
        RecycleCommand = new RelayCommand(RecycleAsync, () => Targets.Any(t => t.File is not null) && !IsScanning);
        ShowContentsCommand = new RelayCommand(() => ShowLargest = false);
        ShowLargestCommand = new RelayCommand(() => ShowLargest = true);
    }

    public ICommand ChooseCommand { get; }
    public ICommand RescanCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand LookInsideCommand { get; }
    public ICommand GoToCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand ShowInExplorerCommand { get; }
    public ICommand CopyPathCommand { get; }
    public ICommand RecycleCommand { get; }
    public ICommand ShowContentsCommand { get; }
    public ICommand ShowLargestCommand { get; }

    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        // ShowWelcome and ShowResults derive from IsScanning and Current, so both setters raise
        // change notices for them.
        private set { if (Set(ref _isScanning, value)) { OnPropertyChanged(nameof(ShowWelcome)); OnPropertyChanged(nameof(ShowResults)); } }
    }

    /// <summary>Nothing scanned yet: the drive picker.</summary>
    public bool ShowWelcome => !IsScanning && Current is null;

    /// <summary>The last scan's results, replaced when another folder is chosen.</summary>
    public bool ShowResults => !IsScanning && Current is not null;

    public ObservableCollection<DiskNode> Trail { get; } = [];
    public ObservableCollection<DiskEntry> Entries { get; } = [];
    public ObservableCollection<DiskEntry> LargestFiles { get; } = [];
    public ObservableCollection<KindShare> Kinds { get; } = [];

    private DiskNode? _current;
    public DiskNode? Current
    {
        get => _current;
        private set { if (Set(ref _current, value)) { OnPropertyChanged(nameof(ShowWelcome)); OnPropertyChanged(nameof(ShowResults)); } }
    }

    private DiskEntry? _selectedEntry;
    public DiskEntry? SelectedEntry
    {
        get => _selectedEntry;
        set => Set(ref _selectedEntry, value);
    }

    /// <summary>
    /// What the list and the context menu act on: every row selected there, when the one
    /// being acted on is among them; otherwise just that row.
    /// </summary>
    private IReadOnlyList<DiskEntry> Targets
        => SelectedEntry is { } selected
            ? Highlighted.Count > 1 && Highlighted.Contains(selected) ? Highlighted : [selected]
            : [];

    /// <summary>The rows selected in the list.</summary>
    public IReadOnlyList<DiskEntry> Highlighted { get; set; } = [];

    private FileKind? _highlightKind;
    public FileKind? HighlightKind { get => _highlightKind; set => Set(ref _highlightKind, value); }

    private bool _showLargest;
    public bool ShowLargest { get => _showLargest; set => Set(ref _showLargest, value); }

    private string _title = "", _stats = "";
    public string Title { get => _title; private set => Set(ref _title, value); }
    public string Stats { get => _stats; private set => Set(ref _stats, value); }

    private string _driveText = "";
    /// <summary>The used / total line for the drive open, blank for a folder.</summary>
    public string DriveText { get => _driveText; private set { if (Set(ref _driveText, value)) OnPropertyChanged(nameof(HasDrive)); } }
    /// <summary>
    /// The DriveText setter raises the change notice for this property.
    /// </summary>
    public bool HasDrive => DriveText.Length > 0;
    private double _driveUsed;
    public double DriveUsed { get => _driveUsed; private set => Set(ref _driveUsed, value); }

    private string _scanStatus = "";
    public string ScanStatus { get => _scanStatus; private set => Set(ref _scanStatus, value); }
    private string _scanCounts = "", _scanFolder = "";
    public string ScanCounts { get => _scanCounts; private set => Set(ref _scanCounts, value); }
    public string ScanFolder { get => _scanFolder; private set => Set(ref _scanFolder, value); }

    private string _notice = "";
    /// <summary>A bar above the map saying what can't be seen — unreadable folders, or a
    /// scan that was cancelled.</summary>
    public string Notice { get => _notice; private set { if (Set(ref _notice, value)) OnPropertyChanged(nameof(HasNotice)); } }
    public bool HasNotice => Notice.Length > 0;

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

    private async Task ChooseAsync()
    {
        var dialog = new DiskAnalyzerPickWindow(_target) { Owner = Application.Current.MainWindow };
        // Scans only when the dialog is accepted and returns a target; the dialog is seeded with
        // the previous target.
        if (dialog.ShowDialog() == true && dialog.Target is { } target) await ScanAsync(target);
    }

    private async Task ScanAsync(DiskTarget target)
    {
        // The target is stored before scanning, so Rescan works even if this scan is cancelled or
        // fails.
        _target = target;
        OnPropertyChanged(nameof(HasTarget));
        _cts = new CancellationTokenSource();
        _progress = new DiskScanProgress();
        // The scan lambda captures this local, so it keeps reporting to its own progress object
        // even if the field is later replaced.
        var progress = _progress;

        ScanStatus = "Scanning " + target.Description;
        ScanCounts = "Starting…";
        ScanFolder = "";
        IsScanning = true;
        // Kept as a local so the finally block disposes this scan's task.
        var task = _task = BackgroundTasks.Start(this, "Scanning for Files");
        task.Rough = true;
        // Reset so ShowProgress shows no percent until the used-space measurement below succeeds;
        // an exception there leaves it at 0.
        _used = 0;
        //Measuring what's used takes a moment on the big drives, done while the scan runs.
        if (target.Roots.All(r => Path.GetPathRoot(r.Path) == r.Path))
            _ = Task.Run(() =>
            {
                // Runs only when every root is a drive root, since DriveInfo measures whole
                // drives. Used bytes are total minus free, summed over all roots.
                try { _used = target.Roots.Sum(r => { var d = new DriveInfo(r.Path); return d.TotalSize - d.TotalFreeSpace; }); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
            });
        _ticker.Start();
        try
        {
            var token = _cts.Token;
            // Cancellation surfaces as OperationCanceledException. _scan is then not reassigned,
            // so the previous results stay, and the notice mentions them only if a previous scan
            // exists.
            _scan = await Task.Run(() => DiskAnalyzer.Scan(target.Roots, progress: progress, ct: token));

            var notes = new List<string>();
            // Skipped counts the folders the scan couldn't read; the notice names the
            // administrator angle only when the app isn't elevated.
            if (_scan.Root.Skipped > 0)
                notes.Add($"{_scan.Root.Skipped:N0} folder(s) couldn't be read" + (Elevation.IsAdministrator ? "" : " without administrator rights") + ", so they're left out.");
            // Suggests elevation only when some drive in the result was scanned without FileTable.
            if (!Elevation.IsAdministrator && Drives(_scan.Root).Any(d => !d.FileTable))
                notes.Add("Run QuameRa as administrator to scan whole NTFS drives much faster.");
            Notice = string.Join(" ", notes);

            // Selection and kind highlight are cleared because they refer to the previous result's
            // rows.
            SelectedEntry = null;
            HighlightKind = null;
            await OpenAsync(_scan.Root);
            ActivityLog.Write("Disk Analyzer", $"Scanned {target.Description}: {ByteSize.Format(_scan.Root.Bytes)} in {_scan.Root.Files:N0} files ({_scan.Took.TotalSeconds:0.#} s{(Drives(_scan.Root).Any(d => d.FileTable) ? ", fast scan" : "")})");
        }
        catch (OperationCanceledException) { Notice = _scan is null ? "" : "Scan cancelled. These are the results from before."; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { Notice = "Couldn't read that: " + e.Message; }
        finally
        {
            // Runs on every outcome, so the ticker stops and the commands that depend on
            // IsScanning become available again.
            _ticker.Stop();
            IsScanning = false;
            task?.Dispose();
        }
    }

    private long _used;

    private void ShowProgress()
    {
        if (_progress is not { } p) return;
        ScanCounts = $"{p.Files:N0} files, {ByteSize.Format(p.Bytes)} so far";
        // Example: 40 GB scanned of 100 GB used gives 40. The Math.Min cap keeps the figure at 99
        // even if scanned bytes reach or pass the used figure, e.g. 120 of 100 gives 99.
        if (_task is not null && Interlocked.Read(ref _used) > 0)
            _task.Percent = Math.Min(99, 100.0 * p.Bytes / Interlocked.Read(ref _used));
        ScanFolder = p.Current;
    }

    /// <summary>Shows what's inside a folder: a row per folder, then that folder's own
    /// largest files, sized against the whole folder.</summary>
    private async Task OpenAsync(DiskNode node)
    {
        // Taken before the await so the check below can tell whether a newer open started
        // meanwhile.
        var version = ++_openVersion;
        // The folder's own files, and those of subfolders with few files of their own,
        // are read in the background.
        var (files, inside) = await Task.Run(() =>
        {
            var files = DiskAnalyzer.FilesIn(node);
            // Preloads file lists for at most 40 subfolders holding between 2 and 500 files of
            // their own. A subfolder with 1 or 600 own files gets none, so its LooseFiles stays
            // null.
            var inside = node.Children.Where(c => c.OwnFiles is > 1 and <= LooseFilesRead)
                .Take(40).ToDictionary(c => c, DiskAnalyzer.FilesIn);
            return (files, inside);
        });
        if (version != _openVersion) return; // opened something else while reading

        // Set only after the read, so the view keeps showing the previous folder while files are
        // read.
        Current = node;

        Trail.Clear();
        foreach (var n in node.Trail()) Trail.Add(n);

        // Zero-byte subfolders are dropped. The first 150 files get a row each, and any remainder
        // is folded into one Rest row: 400 files become 150 rows plus one row of 250.
        var entries = node.Children.Where(c => c.Bytes > 0)
            .Select(c => new DiskEntry(c, node.Bytes) { LooseFiles = inside.TryGetValue(c, out var f) ? f : null })
            .Concat(files.Take(FilesShown).Select(f => new DiskEntry(f, node.Bytes))).ToList();
        if (files.Count > FilesShown)
            entries.Add(DiskEntry.Rest(files.Skip(FilesShown).ToList(), node.Bytes));
        // Sorting after the Rest row is added places it among the others by its total size.
        entries.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        Entries.Clear();
        foreach (var e in entries) Entries.Add(e);
        IsEmpty = entries.Count == 0;

        Kinds.Clear();
        var total = node.KindBytes.Sum();
        // Only kinds with bytes are listed, so total is above zero whenever the loop body runs.
        foreach (var k in FileKinds.All.Where(k => node.KindBytes[(int)k] > 0).OrderByDescending(k => node.KindBytes[(int)k]))
            Kinds.Add(new KindShare(k, node.KindBytes[(int)k], 100.0 * node.KindBytes[(int)k] / total));

        LargestFiles.Clear();
        if (_scan is not null)
            foreach (var f in _scan.LargestFiles.Where(f => DiskAnalyzer.IsUnder(f.Path, node)).Take(200))
                LargestFiles.Add(new DiskEntry(f, node.Bytes));

        Title = node.IsGroup ? "All Drives" : node.IsDrive ? node.Name : node.Path;
        Stats = $"{ByteSize.Format(node.Bytes)} in {(node.Files == 1 ? "1 file" : $"{node.Files:N0} files")} and {(node.Folders == 1 ? "1 folder" : $"{node.Folders:N0} folders")}"
            + (_scan is not null && node == _scan.Root ? ", scanned in " + Took(_scan.Took) + (Drives(node).Any(d => d.FileTable) ? " with the fast scan" : "") : "");
        UpdateDrive(node);
        SelectedEntry = null;
    }

    private static IEnumerable<DiskNode> Drives(DiskNode root)
        => (root.IsGroup ? root.Children : [root]).Where(d => d.IsDrive);

    /// <summary>
    /// Under a minute shows seconds, with a 0.1 floor: 0.04 s becomes "0.1 seconds". From a minute
    /// up, 75 s becomes "1 min 15 s".
    /// </summary>
    private static string Took(TimeSpan t)
        => t.TotalSeconds < 60 ? $"{Math.Max(0.1, t.TotalSeconds):0.#} seconds" : $"{(int)t.TotalMinutes} min {t.Seconds} s";

    public bool HasTarget => _target is not null;

    private void UpdateDrive(DiskNode node)
    {
        // Cleared first so folders, unready drives and failures all end with no drive line.
        DriveText = "";
        DriveUsed = 0;
        if (!node.IsDrive) return;
        try
        {
            var d = new DriveInfo(node.Path);
            if (!d.IsReady || d.TotalSize <= 0) return;
            // Example: 500 GB total and 100 GB free gives 80 percent used.
            DriveUsed = 100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize;
            DriveText = ByteSize.Format(d.TotalFreeSpace) + " free of " + ByteSize.Format(d.TotalSize)
                + $" ({DriveUsed:0}% used)";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void ShowInExplorer()
    {
        var entry = SelectedEntry!;
        // A file row is revealed in Explorer; a non-group folder row opens if the folder still
        // exists.
        if (entry.File is { } file) Elevation.ShowInExplorer(file.Path);
        else if (entry.Folder is { IsGroup: false } folder && Directory.Exists(folder.Path))
            Elevation.OpenFolder(folder.Path);
    }

    private async Task RecycleAsync()
    {
        // Only file rows among the targets are recycled; folder targets are ignored.
        var files = Targets.Where(e => e.File is not null).ToList();
        if (files.Count == 0) return;
        var what = files.Count == 1
            ? $"{files[0].File!.Name} ({files[0].Size})"
            : $"{files.Count} files ({ByteSize.Format(files.Sum(e => e.Bytes))})";
        if (!Dialogs.Confirm($"Move {what} to the Recycle Bin?")) return;

        var moved = new List<DiskEntry>();
        foreach (var entry in files)
        {
            var file = entry.File!;
            // Each file is sent on its own. A failure, including the user cancelling the shell
            // dialog, is reported and skipped, and the rest continue.
            try { FileSystem.DeleteFile(file.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            { Dialogs.Error(file.Name + " couldn't be moved to the Recycle Bin: " + e.Message); continue; }
            moved.Add(entry);
            ActivityLog.Write("Disk Analyzer", $"Moved {file.Name} ({entry.Size}) to the Recycle Bin");

            if (_scan is not null)
            {
                // Finds the scanned node for the file's parent directory and tells it the file is
                // gone; no node found means no change.
                var folder = FolderOf(_scan.Root, Path.GetDirectoryName(file.Path) ?? "");
                folder?.FileRemoved(file);
                // The record copy swaps in a largest-files list without the removed path, compared
                // case-insensitively.
                _scan = _scan with { LargestFiles = _scan.LargestFiles.Where(f => !string.Equals(f.Path, file.Path, StringComparison.OrdinalIgnoreCase)).ToList() };
            }
        }
        // With nothing moved there is nothing to refresh or announce.
        if (moved.Count == 0) return;

        // Reopening rebuilds the rows from the updated scan data.
        if (Current is { } node) await OpenAsync(node);
        Notice = moved.Count == 1 ? $"Moved {moved[0].File!.Name} to the Recycle Bin." : $"Moved {moved.Count} files to the Recycle Bin.";
    }

    /// <summary>The folder a path is directly inside, found by walking down from the root.</summary>
    private static DiskNode? FolderOf(DiskNode root, string path)
    {
        // Example: root C:\ and path C:\a\b. The child C:\a contains the path, so the walk
        // descends into it; then child C:\a\b matches exactly, and the next pass returns it.
        // Trailing backslashes are trimmed so C:\ and C: compare equal, and group nodes never
        // match themselves.
        var node = root;
        while (true)
        {
            if (!node.IsGroup && string.Equals(node.Path.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return node;
            var child = node.Children.FirstOrDefault(c => string.Equals(c.Path.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || DiskAnalyzer.IsUnder(path, c));
            // No child equals or contains the path, so it lies outside the scanned tree.
            if (child is null) return null;
            node = child;
        }
    }
}
