/*
 * Lists the biggest files under a chosen folder and lets the user send checked or selected ones to
 * the Recycle Bin. A search checks that the folder exists and is not protected. It then runs
 * LargeFileFinder on a background task with the chosen minimum size, a cap of 500 results and a
 * cancellation token, and loads the results into Found as rows. IsBusy turns off browse, search
 * and both remove commands while work runs, and turns on cancel, which signals the search through
 * the shared _cts. Removal asks first, moves the files on a background task, then drops each row
 * whose file no longer exists.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using QuameRa.App.Models;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// Finds the biggest files under a folder. Searching only lists them, so it runs straight
/// away; removing them asks first and sends them to the Recycle Bin.
/// </summary>
public sealed class LargeFilesViewModel : ObservableObject
{
    /// <summary>
    /// Replaced at the start of each search, so CancelCommand only reaches the most recent one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Passed to the finder as the result cap; a result count equal to it tells the summary that
    /// the list may have been cut short.
    /// </summary>
    private const int Limit = 500;
    private LargeFileItem? _selected;
    private string _root;
    private bool _isBusy;
    private CheckTally<LargeFileItem>? _tally;

    public ObservableCollection<LargeFileItem> Found { get; } = new();
    public ObservableCollection<Choice<long>> MinSizes { get; } = new();
    /// <summary>
    /// Starts at 100 MiB (104,857,600 bytes), matching the 100 MB choice that the constructor marks
    /// as picked.
    /// </summary>
    private long _minBytes = 100L * 1024 * 1024;
    /// <summary>Rows the View should show selected.</summary>
    public IReadOnlyList<LargeFileItem> Highlighted { get; set; } = Array.Empty<LargeFileItem>();

    public LargeFilesViewModel()
    {
        _root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        foreach (var (label, megabytes) in new (string, long)[]
        { ("50 MB", 50), ("100 MB", 100), ("500 MB", 500), ("1 GB", 1024) })
        {
            // Megabytes become bytes here, so "1 GB" gives 1024 × 1024 × 1024 = 1,073,741,824.
            // Choosing an entry only stores its value; it takes effect on the next search.
            MinSizes.Add(new(label, megabytes * 1024 * 1024, megabytes == 100,
                v => { _minBytes = v; }));
        }

        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        SearchCommand = new RelayCommand(SearchAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Root));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        RemoveCommand = new RelayCommand(() => RemoveAsync(Found.Where(f => f.IsChecked).ToList()),
            () => !IsBusy && Found.Any(f => f.IsChecked));

        // The row's own Remove / Show buttons act on the selected rows.
        RemoveRowCommand = new RelayCommand(() => RemoveAsync(Highlighted.ToList()), () => !IsBusy && Highlighted.Count > 0);
        ShowRowCommand = new RelayCommand(() => { var f = Highlighted.FirstOrDefault(); if (f != null) Elevation.ShowInExplorer(f.Path); }, () => Highlighted.Count > 0);
    }

    public ICommand BrowseCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RemoveRowCommand { get; }
    public ICommand ShowRowCommand { get; }

    public LargeFileItem? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public string Root
    {
        get => _root;
        set => Set(ref _root, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    private string _summary = "Finds the biggest files in a folder. Windows, program folders, and hidden or system files are skipped.";
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>
    /// Built lazily over Found. It reports the checked state of the rows and raises AllChecked
    /// whenever a row's IsChecked changes.
    /// </summary>
    private CheckTally<LargeFileItem> Tally =>
        _tally ??= new(Found, r => r.IsChecked, nameof(LargeFileItem.IsChecked),
            () => OnPropertyChanged(nameof(AllChecked)));

    /// <summary>Tri-state like the other tools' select-all boxes.</summary>
    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // Both true and the indeterminate null tick every row; only false clears them all.
            var on = value != false;
            // Runs inside Bulk so that many row changes are handled as one update rather than one
            // per row.
            Tally.Bulk(() => { foreach (var f in Found) f.IsChecked = on; });
        }
    }

    /// <summary>Folders that must never be searched — deleting from them would break Windows.</summary>
    private static IEnumerable<string> ProtectedFolders()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a Folder to Search" };
        if (dialog.ShowDialog() == true) Root = dialog.FolderName;
    }

    /// <summary>
    /// Replaces every row. AllChecked is raised because the checked state changes with the row set
    /// even when no row's flag was touched.
    /// </summary>
    private void Show(IEnumerable<LargeFile> files)
    {
        Found.Clear();
        foreach (var f in files) Found.Add(new(f));
        OnPropertyChanged(nameof(AllChecked));
    }

    private async Task SearchAsync()
    {
        if (!Directory.Exists(Root))
        {
            Summary = "That folder doesn't exist.";
            return;
        }

        // Refuses a root that LargeFileFinder judges protected against the same folder list. That
        // list is also passed to the finder so it can be kept out of the search below the root.
        if (LargeFileFinder.IsProtected(Root, ProtectedFolders()))
        {
            Summary = "Windows and program folders need their files, so they aren't searched. Choose " +
                      "another folder.";
            return;
        }

        IsBusy = true;
        var task = BackgroundTasks.Start(this, "Searching for Large Files");
        try
        {
            // Clears the old results before the new search, so a cancelled or failed search leaves
            // an empty list rather than stale rows.
            Show(Array.Empty<LargeFile>());
            _cts = new();
            Summary = "Searching " + Root + "…";
            try
            {
                // Root, the size and the token are copied into locals so the background search
                // does not read properties the UI may change while it runs.
                var root = Root;
                var min = _minBytes;
                var token = _cts.Token;
                var result = await Task.Run(
                    () => LargeFileFinder.Find(root, min, Limit, ProtectedFolders(), token));
                Show(result);
                Summary = result.Count == 0
                    ? "No files that big were found."
                    : $"Found {result.Count:N0} file(s) taking {ByteSize.Format(result.Sum(f => f.Size))}" +
                      (result.Count == Limit ? $" (the {Limit} biggest are shown)." : ".") +
                      " Tick any you no longer need.";
            }
            catch (OperationCanceledException) { Summary = "Search cancelled."; }
            finally { IsBusy = false; }
        }
        finally { task.Dispose(); }
    }

    /// <summary>
    /// Used by both remove commands: the checked rows or the View's selected rows.
    /// </summary>
    private async Task RemoveAsync(List<LargeFileItem> chosen)
    {
        if (chosen.Count == 0) return;
        var label = chosen.Count == 1 ? $"'{chosen[0].Name}'" : $"{chosen.Count} files";
        if (!Dialogs.Confirm($"Move {label} ({ByteSize.Format(chosen.Sum(f => f.Bytes))}) to the Recycle Bin?")) return;
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Moving Files to the Recycle Bin");
        try
        {
            int moved = 0, skipped = 0;
            await Task.Run(() =>
            {
                foreach (var f in chosen)
                {
                    // Reports progress before each file, so for 3 files the steps are 0, 1 and 2
                    // of 3.
                    task.Step(moved + skipped, chosen.Count);
                    try
                    {
                        // Recycle Bin, not gone for good — the task's ask already said so.
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f.Path,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                        moved++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
                    {
                        // A file that is locked, denied or whose deletion is cancelled counts as
                        // skipped, and the loop goes on with the rest.
                        skipped++;
                    }
                }
            });

            // Rows are dropped only once their file is really gone, so skipped files stay listed.
            // This runs after the background loop has finished, outside Task.Run.
            foreach (var f in chosen.Where(f => !File.Exists(f.Path))) Found.Remove(f);
            OnPropertyChanged(nameof(AllChecked));
            Summary = $"Moved {moved} file(s) to the Recycle Bin." + (skipped > 0 ? $" {skipped} were skipped (in use or protected)." : "");
        }
        finally { IsBusy = false; }
    }
}
