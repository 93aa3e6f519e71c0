using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// Computes the SHA-256, SHA-384, SHA-512, SHA-1 and MD5 of files. Hashing is local
/// and read-only: no file is ever changed, uploaded or sent anywhere.
/// </summary>
public sealed partial class HashCheckerViewModel : ObservableObject, IFileDropTarget
{
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The folder the loaded list came from, used to match listed names to files. It is null when
    /// the hashes were pasted, cleared, or appended from lists in different folders.
    /// </summary>
    private string? _listFolder;

    /// <summary>How many files one folder may add, so an accidental drag of "Program Files" can't take forever.</summary>
    private const int FolderLimit = 5000;

    private bool _isBusy;
    private HashFileRow? _current;
    private CheckTally<HashFileRow>? _tally;
    private IReadOnlyList<ExpectedHash> _expected = Array.Empty<ExpectedHash>();

    /// <summary>Every file the checker knows about, in the order it was added.</summary>
    public ObservableCollection<HashFileRow> Files { get; } = new();

    /// <summary>The hash kinds the detail panel can show.</summary>
    public ObservableCollection<Choice<HashKind>> ShownKinds { get; } = new();

    private HashKind _shownKind = HashKind.Md5;
    public HashKind ShownKind
    {
        get => _shownKind;
        private set => Set(ref _shownKind, value);
    }

    public string ShownKindName => HashChecker.Name(ShownKind);

    private void ShowKind(HashKind kind)
    {
        ShownKind = kind;
        OnPropertyChanged(nameof(ShownKindName));
        // Every row shows the chosen kind too.
        foreach (var f in Files) f.Shown = kind;
    }

    /// <summary>FilterableListPane's view — the file list, narrowed by Filter.</summary>
    public ICollectionView View { get; }

    public ICommand AddFilesCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand LoadListCommand { get; }
    public ICommand ClearListCommand { get; }
    public ICommand ComputeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RemoveRowCommand { get; }
    public ICommand CopyShownCommand { get; }
    public ICommand CopyKindCommand { get; }
    public ICommand CopyAllCommand { get; }
    public ICommand CopyOneCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CreateHashFileCommand { get; }
    public ICommand CreateHashFileForCommand { get; }

    public HashCheckerViewModel()
    {
        View = CollectionViewSource.GetDefaultView(Files);
        // The filter reads Filter each time it runs. Changing Filter must call View.Refresh, as
        // its setter does.
        View.Filter = o => o is HashFileRow file && file.Matches(Filter);

        foreach (var kind in HashChecker.Kinds)
        {
            ShownKinds.Add(new Choice<HashKind>(HashChecker.Name(kind), kind, kind == ShownKind, ShowKind));
        }

        AddFilesCommand = new RelayCommand(AddFiles);
        AddFolderCommand = new RelayCommand(AddFolder);
        LoadListCommand = new RelayCommand(LoadList);
        ClearListCommand = new RelayCommand(() =>
        {
            // Emptying ExpectedText also nulls the folder through its setter. It is cleared here
            // first anyway.
            _listFolder = null;
            ExpectedText = "";
        }, () => ExpectedText.Length > 0);
        ComputeCommand = new RelayCommand(ComputeAsync, () => !IsBusy && Files.Any(static f => f.IsPending));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        RemoveCommand = new RelayCommand(() => Remove(Picked()), () => !IsBusy && Picked().Count > 0);
        RemoveRowCommand = new RelayCommand(() => Remove(Highlighted.ToList()), () => !IsBusy && Highlighted.Count > 0);
        CopyShownCommand = new RelayCommand(() => Copy(Highlighted, ShownKind), () => Highlighted.Any(static r => r.Hashes is not null));
        // The parameter must be a HashKind name: Enum.Parse throws on any other string.
        CopyKindCommand = new RelayCommand<string>(k => Copy(Highlighted, Enum.Parse<HashKind>(k!)));
        CopyAllCommand = new RelayCommand(CopyAll, () => Highlighted.Any(static r => r.Hashes is not null));
        CopyOneCommand = new RelayCommand<HashLine>(line => ClipboardHelper.CopyOrExplain(line!.Hash));
        ShowInFolderCommand = new RelayCommand(() => { if (Current is { } file) Elevation.ShowInExplorer(file.Path); }, () => Current is not null);
        CreateHashFileCommand = new RelayCommand(() => CreateHashFiles(Picked()), () => !IsBusy && Picked().Any(static r => r.Hashes is not null));
        // Acts on the one row given, ignoring the ticks and the selection.
        CreateHashFileForCommand = new RelayCommand<HashFileRow>(r => CreateHashFiles([r!]));
        SaveCommand = new RelayCommand(SaveChecksumFile, () => !IsBusy && Picked(all: true).Any(static r => r.Hashes is not null));
    }

    /// <summary>FilterableListPane asks for this to highlight the file the user just added.</summary>
    public event Action<HashFileRow>? Reveal;

    public bool IsBusy
    {
        get => _isBusy;
        // ShowCompute depends on IsBusy, so it is raised together with it.
        private set { if (Set(ref _isBusy, value)) OnPropertyChanged(nameof(ShowCompute)); }
    }

    /// <summary>The Compute button, hidden while everything is already hashed.</summary>
    public bool ShowCompute => !IsBusy && Files.Any(static f => f.IsPending);

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }
    private string _summary = "Add files, or drop them here, to see their hashes. Files are only read, never changed or sent anywhere.";

    public string Filter
    {
        get => _filter;
        // SearchSummary's count comes from the view, so it is raised after the refresh.
        set { if (!Set(ref _filter, value)) return; View.Refresh(); OnPropertyChanged(nameof(SearchSummary)); }
    }
    private string _filter = "";

    /// <summary>What the search found, or "" when it has nothing to say.</summary>
    public string SearchSummary
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Filter)) return "";
            int count = View.Cast<object>().Count();
            return count == 0 ? "No file has that name or hash." : $"{count} of {Files.Count} file(s) match the search.";
        }
    }

    public string ExpectedText
    {
        get => _expectedText;
        set
        {
            // Null becomes "". Every change reparses the list and checks every row again, and
            // emptying the box drops the list folder.
            if (!Set(ref _expectedText, value ?? "")) return;
            if (_expectedText.Length == 0) _listFolder = null;
            _expected = HashChecker.ParseList(_expectedText);
            CheckAll();
        }
    }
    private string _expectedText = "";

    public string ListSummary
    {
        get => _listSummary;
        private set => Set(ref _listSummary, value);
    }
    private string _listSummary = "Paste hashes from a download page, or load a checksum file (.sha256, .md5, SHA256SUMS…). Each file is checked against them.";

    /// <summary>Every selected row.</summary>
    public IReadOnlyList<HashFileRow> Highlighted
    {
        get => _highlighted;
        // Current is set only when exactly one row is selected. None or several give null, which
        // disables Show in Folder and the detail panel.
        set { _highlighted = value; Current = value.Count == 1 ? value[0] : null; }
    }
    private IReadOnlyList<HashFileRow> _highlighted = Array.Empty<HashFileRow>();

    public HashFileRow? Current
    {
        get => _current;
        private set { if (!Set(ref _current, value)) return; OnPropertyChanged(nameof(HasCurrent)); }
    }

    public bool HasCurrent => Current is not null;

    /// <summary>The Check all box's state.</summary>
    private CheckTally<HashFileRow> Tally => _tally ??= new(Files, static r => r.IsChecked, nameof(HashFileRow.IsChecked),
        () => OnPropertyChanged(nameof(AllChecked)));

    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // null is shown when the ticked part of the list has changed on its own;
            // what a plain click means is everything in the list being checked.
            bool on = value != false;
            Tally.Bulk(() =>
            {
                // Ticking acts only on the rows the search shows.
                foreach (var row in View.Cast<HashFileRow>()) row.IsChecked = on;
                if (!on)
                {
                    // Unticking also clears the rows the search hides.
                    foreach (var f in Files) f.IsChecked = false;
                }
            });
        }
    }

    /// <summary>
    /// The rows a button acts on: what is checked, else what is selected, else (when
    /// all is asked for) every file.
    /// </summary>
    private List<HashFileRow> Picked(bool all = false)
    {
        // Ticks win over the selection, and the selection wins over everything. Without all,
        // nothing ticked or selected gives an empty list.
        var picked = Files.Where(static f => f.IsChecked).ToList();
        if (picked.Count > 0) return picked;
        if (Highlighted.Count > 0) return [.. Highlighted];
        return all ? [.. Files] : [];
    }

    private void AddFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add Files to Check", Multiselect = true, Filter = "All Files (*.*)|*.*" };
        if (dlg.ShowDialog() == true) AddPathsAsync(dlg.FileNames);
    }

    private void AddFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Add a Folder to Check", Multiselect = true };
        if (dlg.ShowDialog() == true) AddPathsAsync(dlg.FolderNames);
    }

    /// <summary>Load expected hashes from a checksum file.</summary>
    private void LoadList()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load a List of Hashes",
            Filter = "Checksum Files (*.sha256, *.sha1, *.md5, *SUMS…)|*.md5;*.sha1;*.sha256;*.sha384;*.sha512;*.md5sum;*.sha1sum;*.sha256sum;*.sha384sum;*.sha512sum;*SUMS;*SUMS.txt;*.txt|All Files (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true) LoadListAsync(dlg.FileName);
    }

    /// <summary>
    /// Files and folders are added to the list. A checksum file goes into the
    /// expected-hash box instead, even when dragged together with the files it lists.
    /// </summary>
    public async Task DropAsync(IReadOnlyList<string> paths)
    {

        // Only existing files that IsListFile accepts count as lists. Several dropped lists, or
        // text already in the box, are appended rather than replacing each other.
        var lists = paths.Where(static p => File.Exists(p) && HashChecker.IsListFile(p)).ToList();
        foreach (var list in lists) await LoadListAsync(list, append: lists.Count > 1 || ExpectedText.Length > 0);
        // The lists are taken out so they aren't hashed as ordinary files.
        await AddPathsAsync(paths.Except(lists).ToList());
    }

    private async Task LoadListAsync(string path, bool append = false)
    {
        string text;
        try
        {
            // 16L << 20 is 16,777,216 bytes. A larger file is refused before it is read.
            if (new FileInfo(path).Length > 16L << 20)
            {
                Dialogs.Error("'" + Path.GetFileName(path) + "' is too big to be a list of hashes.");
                return;
            }
            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error("'" + Path.GetFileName(path) + "' could not be read: " + ex.Message);
            return;
        }

        // The folder the named files are looked up in, kept so the files can be
        // added for checking afterwards: the list file's own directory.
        string? folder = Path.GetDirectoryName(path);

        var hashes = HashChecker.ParseList(text);
        if (hashes.Count == 0)
        {
            Dialogs.Info("No MD5, SHA-1, SHA-256, SHA-384 or SHA-512 hashes were found in '" + Path.GetFileName(path) + "'.");
            return;
        }

        // Appending a list from a different folder nulls the folder. Lists from C:\a and then C:\b
        // leave no folder to resolve names against.
        _listFolder = append && _listFolder is not null && !string.Equals(_listFolder, folder, StringComparison.OrdinalIgnoreCase) ? null : folder;
        // Appended text starts on a new line after the old text's trailing whitespace is trimmed.
        ExpectedText = append && ExpectedText.Length > 0 ? ExpectedText.TrimEnd() + Environment.NewLine + text : text;
        ActivityLog.Write("Hash Checker", $"List loaded: {Path.GetFileName(path)} ({hashes.Count} hash(es))");

        var named = new List<string>();
        foreach (var h in hashes)
        {
            // A nameless entry can't point to a file, and without a folder relative names can't be
            // resolved.
            if (h.Name is null || folder is null) continue;
            // Checksums really are written that way, with forward slashes and all.
            string rel = h.Name.Replace('/', Path.DirectorySeparatorChar);
            try
            {
                // Fully qualified names are used as they are, others relative to the list's
                // folder. A name that isn't a valid path is skipped, and only files that exist are
                // added.
                string full = Path.GetFullPath(Path.IsPathFullyQualified(rel) ? rel : Path.Combine(folder, rel));
                if (File.Exists(full)) named.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        await AddPathsAsync(named);
    }

    /// <summary>Adds the files and folders to the list, then hashes whatever is still waiting.</summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;

        // Resolve folders to their files straight away, so the user sees what was dropped.
        var known = new HashSet<string>(Files.Select(static f => f.Path), StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        HashFileRow? firstNew = null;
        foreach (var path in ExpandAll(paths, ref skipped))
        {
            if (!known.Add(path))
            {
                // A file already in the list is still revealed when nothing new came before it.
                firstNew ??= Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                continue;
            }
            var file = new HashFileRow(path, ShownKind);
            Files.Add(file);
            firstNew ??= file;
        }
        // New rows change the Check all state and whether Compute shows.
        OnPropertyChanged(nameof(AllChecked));
        OnPropertyChanged(nameof(ShowCompute));
        // The search hides files that don't match, so it is cleared to keep the
        // added file in sight.
        if (firstNew is not null)
        {
            if (Filter.Length > 0) Filter = "";
            // Scroll it into view and highlight it, so a freshly loaded file is seen.
            Reveal?.Invoke(firstNew);
        }
        if (skipped > 0) Dialogs.Info($"Only the first {FolderLimit:N0} files of a folder are added, so {skipped:N0} file(s) were left out. Add a smaller folder to check the rest.");

        // Adding files starts the hashing, unless a run is already going.
        if (!IsBusy) await ComputeAsync();
    }

    /// <summary>The files in the given paths; each folder contributes up to the limit, the rest are counted as skipped.</summary>
    private static List<string> ExpandAll(IReadOnlyList<string> paths, ref int skipped)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                files.Add(Path.GetFullPath(path));
                continue;
            }
            if (!Directory.Exists(path)) continue;

            // System files and reparse points are skipped, so a junction or link can't lead the
            // walk into another tree or round in a loop. Unreadable folders are passed over.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
            int taken = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", opts))
            {
                // The walk still counts past the limit. A folder of 5,200 files adds 5,000 and
                // counts 200 as skipped.
                if (taken++ >= FolderLimit) { skipped++; continue; }
                files.Add(file);
            }
        }
        return files;
    }

    /// <summary>Hashes are computed a file at a time, off the UI thread, reporting progress per file.</summary>
    private async Task ComputeAsync()
    {
        // Returns before IsBusy is set when nothing is waiting.
        if (!Files.Any(static f => f.IsPending)) return;
        IsBusy = true;

        using var task = BackgroundTasks.Start(this, "Computing Hashes");
        try
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            int done = 0, failed = 0;

            // Checked on every pass, so files added while hashing are picked up too.
            while (Files.FirstOrDefault(static f => f.IsPending) is { } row)
            {
                var todo = Files.Where(static f => f.IsPending).ToList();
                // The total is recomputed on every pass so files added mid-run enlarge it. With
                // three 100-byte files and one done, the total is 300 and the next file reports
                // from 100 to 200.
                long total = todo.Sum(static f => f.Bytes) + Files.Where(static f => f.DoneThisRun).Sum(static f => f.Bytes);
                long before = Files.Where(static f => f.DoneThisRun).Sum(static f => f.Bytes);

                Summary = todo.Count == 1 ? "Computing the hashes of " + row.Name + "…" : $"Computing hashes: {row.Name} ({todo.Count:N0} files to go)…";
                row.Status = "Reading…";

                try
                {
                    var hashes = await Task.Run(() =>
                        HashChecker.ComputeFile(row.Path, n => task.Step(before + n, total), token), token);
                    row.SetHashes(hashes);
                    // Each row is checked against the list as soon as it is hashed.
                    row.Check(_expected, _listFolder);
                    done++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    row.SetError(ex is UnauthorizedAccessException ? "Access denied" : ex.Message);
                    failed++;
                }
                // Marks the row's bytes as done, so later files report progress after them.
                row.DoneThisRun = true;
            }
            Summary = Files.Count == 0
                ? "No files yet."
                : $"{Files.Count(static f => f.Hashes is not null):N0} file(s) hashed" + (failed > 0 ? $", {failed:N0} couldn't be read (see Status)." : ".")
                + " Click a file to see everything about it, or right-click to copy a hash or create a hash file.";
        }
        catch (OperationCanceledException)
        {
            // The rows not hashed yet go back to waiting.
            foreach (var f in Files.Where(static f => f.IsPending)) f.Status = "Not Hashed Yet";
            Summary = "Stopped. Click Compute Hashes to finish the files that are left.";
        }
        finally
        {
            // Cleared so the next run's progress starts from zero.
            foreach (var f in Files) f.DoneThisRun = false;
            IsBusy = false;
            UpdateListSummary();
            // Command states depend on IsBusy and on the rows, so they are asked for again.
            CommandManager.InvalidateRequerySuggested();
            // The search also matches hashes, so rows that just got one may now match.
            if (Filter.Length > 0) View.Refresh();
        }
    }

    private void CheckAll()
    {
        foreach (var f in Files) f.Check(_expected, _listFolder);
        UpdateListSummary();
    }

    private void UpdateListSummary()
    {
        if (_expected.Count == 0)
        {
            // Text with nothing recognised in it gets its own message.
            ListSummary = ExpectedText.Trim().Length == 0
                ? "Paste hashes from a download page, or load a checksum file (.sha256, .md5, SHA256SUMS…). Each file is checked against them."
                : "No MD5, SHA-1, SHA-256, SHA-384 or SHA-512 hashes found in the list yet.";
            return;
        }

        var hashed = Files.Where(static f => f.Hashes is not null).ToList();
        int verified = hashed.Count(static f => f.Verdict == HashVerdict.Match);
        int problems = hashed.Count(static f => f.Verdict == HashVerdict.Mismatch);

        string s = $"{_expected.Count} hash(es) in the list. ";
        // Hashed files that neither match nor mismatch are all counted as not in the list.
        s += hashed.Count == 0 ? "Add the files to check them."
            : problems > 0 ? $"{verified} file(s) verified, {problems} {(problems == 1 ? "doesn't" : "don't")} match: {(problems == 1 ? "it differs" : "they differ")} from the listed file (damaged, changed or a different version)."
            : verified == hashed.Count ? $"All {verified} file(s) verified." : $"{verified} file(s) verified, {hashed.Count - verified} aren't in the list.";

        // Listed files that were never added, named, so a drag of the folder that
        // forgot one doesn't pass as all done.
        var missing = _expected.Where(e => e.Name is not null
            && !Files.Any(f => HashChecker.NameMatches(e, f.Path, _listFolder)))
            .Select(static e => Path.GetFileName(e.Name!.Replace('/', '\\')))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Missing files are named only once something was hashed. More than three names give a
        // count instead.
        if (missing.Count > 0 && hashed.Count > 0)
            s += missing.Count > 3 ? $" {missing.Count} listed files weren't added." : " Not added: " + string.Join(", ", missing) + ".";
        ListSummary = s;
    }

    /// <summary>Takes the given rows off the list.</summary>
    private void Remove(List<HashFileRow> rows)
    {
        // A row not in the list is simply left alone.
        foreach (var row in rows) Files.Remove(row);
        OnPropertyChanged(nameof(AllChecked));
        OnPropertyChanged(nameof(ShowCompute));
        OnPropertyChanged(nameof(SearchSummary));
        UpdateListSummary();
    }

    /// <summary>
    /// Every selected row's hash, one checksum line per row. A single row copies
    /// just its hash, so it can be pasted as-is into a download page's box.
    /// </summary>
    private static void Copy(IEnumerable<HashFileRow> rows, HashKind kind)
    {
        var picked = rows.Where(r => r.Hashes?.ContainsKey(kind) == true).ToList();
        if (picked.Count == 0) return;
        // One row copies the bare hash; several copy checksum lines.
        ClipboardHelper.CopyOrExplain(picked.Count == 1
            ? picked[0].Hashes![kind]
            : string.Join(Environment.NewLine, picked.Select(r => HashChecker.ChecksumLine(r.Hashes![kind], r.Name))));
    }

    /// <summary>Every hash of the selected files, each under the file's path.</summary>
    private void CopyAll()
    {
        var lines = new List<string>();
        foreach (var f in Highlighted.Where(static r => r.Hashes is not null))
        {
            // A blank line goes between files, never before the first.
            if (lines.Count > 0) lines.Add("");
            lines.Add(f.Path);
            lines.AddRange(f.Lines.Select(static l => l.Label + ": " + l.Hash));
        }
        if (lines.Count > 0) ClipboardHelper.CopyOrExplain(string.Join(Environment.NewLine, lines));
    }
}
