using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// <b>Mass Rename</b>: list the files in a folder, say how they should be named, and rename them
/// all at once. The new name is shown before anything happens, can be undone afterwards, and never
/// touches Windows, program or AppData folders.
/// </summary>
public sealed class MassRenameViewModel : ObservableObject
{
    /// <summary>How many files a single pass will list, so an enormous folder can't hang the window.</summary>
    public const int Limit = 20000;

    /// <summary>
    /// Debounce timer for preview rebuilds: each rules change restarts it, and its Tick runs
    /// UpdatePreview once the changes stop for 150 ms.
    /// </summary>
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// Cancellation source for the current load. LoadAsync cancels the previous one before making a
    /// new one, and CancelCommand cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// For each folder the last walk reached, every entry name found there, including hidden files
    /// and subfolders. It is passed to MassRenamer.Plan with each preview so a new name can be
    /// checked against names already on disk. Keys and names compare without regard to case.
    /// </summary>
    private Dictionary<string, HashSet<string>> _existing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One row per listed file. It is cleared and refilled on each load, and UpdatePreview writes
    /// the new name, state and note back into each row.
    /// </summary>
    public ObservableCollection<RenameRow> Rows { get; } = [];

    /// <summary>The rows ticked in the listbox, so a batch command edits exactly those.</summary>
    public IList<RenameRow> Highlighted { get; set; } = Array.Empty<RenameRow>();

    /// <summary>
    /// Label pairs for the naming-rule pickers, each tying an enum value to the text shown for it.
    /// </summary>
    public IReadOnlyList<LabeledChoice<RenameCase>> CaseChoices { get; } =
    [
        new(RenameCase.Unchanged, "As Is"), new(RenameCase.Lower, "Lower Case"),
        new(RenameCase.Sentence, "Sentence Case"), new(RenameCase.Title, "Title Case"),
        new(RenameCase.Upper, "Upper Case")
    ];
    public IReadOnlyList<LabeledChoice<RenameExtension>> ExtensionChoices { get; } =
    [
        new(RenameExtension.Unchanged, "As Is"), new(RenameExtension.Change, "Change To"),
        new(RenameExtension.Lower, "Lower Case"), new(RenameExtension.Upper, "Upper Case")
    ];
    public IReadOnlyList<LabeledChoice<RenameOrder>> OrderChoices { get; } =
    [
        new(RenameOrder.Created, "Date Created"), new(RenameOrder.Modified, "Date Modified"),
        new(RenameOrder.Name, "Name"), new(RenameOrder.Size, "Size")
    ];

    /// <summary>
    /// Each pair is a caption and the pattern ExampleCommand writes into Pattern, which goes
    /// through the usual setter and schedules a preview.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Examples { get; } =
    [
        new("Folder Name and Number", "{folder} {num:3}"),
        new("Number First", "{num:2} - {name}"),
        new("Original Name", "{name}"),
        new("Photos by Date Taken", "{taken} {num:3}")
    ];

    /// <summary>What each pattern word stands for, for the help line.</summary>
    public string TokenHelp { get; } = string.Join("\n",
        MassRenamer.Tokens.Select(t => t.Word + "  " + t.Means));

    /// <summary>
    /// Order matters here: the rule fields are restored before _refresh exists, and the commands
    /// are built last.
    /// </summary>
    public MassRenameViewModel()
    {
        _ = Tally;          // so the check-all box reacts when a file is added by hand

        // The backing fields are written directly, not through the properties. Each setter calls
        // RulesChanged, which uses _refresh, and that timer is not created until below.
        RenameRules remembered = Settings.Current.MassRename;
        _pattern = remembered.Pattern;
        _find = remembered.Find;
        _replace = remembered.Replace;
        _matchCase = remembered.MatchCase;
        _useRegex = remembered.UseRegex;
        _case = remembered.Case;
        _extension = remembered.Extension;
        _newExtension = remembered.NewExtension;
        _tidySpaces = remembered.TidySpaces;
        _start = remembered.Start;
        _step = remembered.Step;
        _digits = remembered.Digits;
        _order = remembered.Order;

        // The starting folder is the user's Pictures folder, whatever the last session used.
        _folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        // Typing in the boxes redraws on a short pause, not on every key.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // Stopping inside Tick makes the timer fire once per pause rather than every 150 ms.
        _refresh.Tick += (_, _) => { _refresh.Stop(); UpdatePreview(); };

        // The CanExecute lambdas depend on IsBusy, Folder, ReadyCount, CanUndo and Selected.
        // UpdatePreview asks WPF to requery them after ReadyCount changes.
        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        LoadCommand = new RelayCommand(LoadAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Folder));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        RenameCommand = new RelayCommand(RenameAsync, () => !IsBusy && ReadyCount > 0);
        UndoCommand = new RelayCommand(UndoAsync, () => !IsBusy && CanUndo);
        ResetCommand = new RelayCommand(ResetRules, () => !IsBusy);
        // The command parameter is the pattern text from an Examples entry. The setter turns null
        // into an empty pattern.
        ExampleCommand = new RelayCommand<string>(p => Pattern = p!);
        // Opens the selected row's file location through Elevation.ShowInExplorer, and does
        // nothing when no row is selected.
        ShowRowCommand = new RelayCommand(() => { if (Selected is { } r) Elevation.ShowInExplorer(r.Path); }, () => Selected is not null);
        CheckRowsCommand = new RelayCommand(() => SetChecked(true), () => Selected is not null);
        UncheckRowsCommand = new RelayCommand(() => SetChecked(false), () => Selected is not null);
    }

    public ICommand BrowseCommand { get; }
    public ICommand LoadCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand ExampleCommand { get; }
    public ICommand ShowRowCommand { get; }
    public ICommand CheckRowsCommand { get; }
    public ICommand UncheckRowsCommand { get; }

    private RenameRow? _selected;
    public RenameRow? Selected { get => _selected; set => Set(ref _selected, value); }

    private bool _isBusy;
    /// <summary>
    /// While true, every command that changes files or reloads is disabled, and only CancelCommand
    /// is enabled.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    private string _summary = "Choose a folder and select Load Files. Nothing is renamed until you select Rename, and every new name is shown here first.";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private string _folder;
    public string Folder { get => _folder; set => Set(ref _folder, value); }

    private string _filter = "";
    public string Filter { get => _filter; set => Set(ref _filter, value); }

    private bool _includeSubfolders;
    public bool IncludeSubfolders { get => _includeSubfolders; set => Set(ref _includeSubfolders, value); }

    // ------------------------------------------------------------------ Naming rules

    private string _pattern;
    /// <summary>"{folder} {num:3}" and the like. Empty means the base name is left as it is.</summary>
    public string Pattern { get => _pattern; set { if (Set(ref _pattern, value ?? "")) RulesChanged(); } }

    private string _find;
    public string Find { get => _find; set { if (Set(ref _find, value ?? "")) RulesChanged(); } }

    private string _replace;
    public string Replace { get => _replace; set { if (Set(ref _replace, value ?? "")) RulesChanged(); } }

    private bool _matchCase;
    public bool MatchCase { get => _matchCase; set { if (Set(ref _matchCase, value)) RulesChanged(); } }

    private bool _useRegex;
    public bool UseRegex { get => _useRegex; set { if (Set(ref _useRegex, value)) RulesChanged(); } }

    private RenameCase _case;
    public RenameCase Case { get => _case; set { if (Set(ref _case, value)) RulesChanged(); } }

    private RenameExtension _extension;
    public RenameExtension Extension
    {
        get => _extension;
        // ChangingExtension is computed from Extension, so its change is raised here by hand. The
        // view can then show or hide the new-extension box.
        set { if (Set(ref _extension, value)) { OnPropertyChanged(nameof(ChangingExtension)); RulesChanged(); } }
    }
    public bool ChangingExtension => Extension == RenameExtension.Change;

    private string _newExtension;
    public string NewExtension { get => _newExtension; set { if (Set(ref _newExtension, value ?? "")) RulesChanged(); } }

    private bool _tidySpaces;
    public bool TidySpaces { get => _tidySpaces; set { if (Set(ref _tidySpaces, value)) RulesChanged(); } }

    private int _start;
    public int Start { get => _start; set { if (Set(ref _start, value)) RulesChanged(); } }

    private int _step;
    public int Step { get => _step; set { if (Set(ref _step, value)) RulesChanged(); } }

    private int _digits;
    /// <summary>
    /// Values are held to 1–12 before being stored, so setting 0 stores 1 and setting 15 stores 12.
    /// </summary>
    public int Digits { get => _digits; set { if (Set(ref _digits, Math.Clamp(value, 1, 12))) RulesChanged(); } }

    private RenameOrder _order;
    public RenameOrder Order { get => _order; set { if (Set(ref _order, value)) RulesChanged(); } }

    /// <summary>
    /// Builds a new snapshot on each read. UpdatePreview hands it to the planner, and RenameAsync
    /// saves it to settings.
    /// </summary>
    public RenameRules Rules => new()
    {
        Pattern = Pattern, Find = Find, Replace = Replace, MatchCase = MatchCase, UseRegex = UseRegex,
        Case = Case, Extension = Extension, NewExtension = NewExtension, TidySpaces = TidySpaces,
        Start = Start, Step = Step, Digits = Digits, Order = Order
    };

    // ------------------------------------------------------------------ Checking

    private CheckTally<RenameRow>? _tally;
    /// <summary>
    /// Created on first use and kept. Its callback runs when ticks change: it refreshes AllChecked
    /// and schedules a preview, because the unticked rows' paths feed the reserved names.
    /// </summary>
    private CheckTally<RenameRow> Tally
        => _tally ??= new CheckTally<RenameRow>(Rows, r => r.IsChecked, nameof(RenameRow.IsChecked), () =>
        {
            OnPropertyChanged(nameof(AllChecked));
            RulesChanged();      // the summary counts the ticked files
        });

    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // Clicking while some are ticked unticks them all, otherwise ticks them all.
            bool on = value != false;
            Tally.Bulk(() => { foreach (RenameRow r in Rows) r.IsChecked = on; });
        }
    }

    // ------------------------------------------------------------------ The list

    private int _readyCount;
    /// <summary>
    /// Number of rows the last preview marked Ready. RenameCommand stays disabled while it is 0.
    /// </summary>
    public int ReadyCount { get => _readyCount; private set => Set(ref _readyCount, value); }
    /// <summary>
    /// The subfolder column is worth showing only for a deep load where at least one file sits
    /// below the chosen folder.
    /// </summary>
    public bool ShowSubfolder => IncludeSubfolders && Rows.Any(r => r.Subfolder.Length > 0);

    /// <summary>Tick-box checks refresh the preview so the summary counts the ticked files.</summary>
    private void RulesChanged()
    {
        // Held back for a moment so typing in a box does not compile the pattern on every key.
        _refresh.Stop();
        // Restarting resets the 150 ms wait, so a burst of changes produces one preview after the
        // last one.
        _refresh.Start();
    }

    private void SetChecked(bool on)
    {
        // Prefers the rows highlighted in the list, then the single selected row, then nothing.
        IList<RenameRow> rows = Highlighted.Count > 0 ? Highlighted
            : Selected is { } one ? new[] { one } : Array.Empty<RenameRow>();
        // The loop walks a copy of the list, so the list itself is not enumerated while the rows
        // change.
        Tally.Bulk(() => { foreach (RenameRow r in rows.ToList()) r.IsChecked = on; });
    }

    private void ResetRules()
    {
        var fresh = new RenameRules();
        // Each assignment goes through its setter and calls RulesChanged, but the debounce folds
        // them into a single preview.
        Pattern = fresh.Pattern; Find = fresh.Find; Replace = fresh.Replace; MatchCase = fresh.MatchCase;
        UseRegex = fresh.UseRegex; Case = fresh.Case; Extension = fresh.Extension; NewExtension = fresh.NewExtension;
        TidySpaces = fresh.TidySpaces; Start = fresh.Start; Step = fresh.Step; Digits = fresh.Digits; Order = fresh.Order;
    }

    // ------------------------------------------------------------------ Loading

    private static IEnumerable<string> ProtectedFolders()
    {
        // GetFolderPath can give an empty string for a folder the machine lacks, which is why
        // every caller drops empty entries.
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData");
        yield return AppContext.BaseDirectory;
        yield return Settings.Data.Root;
    }

    /// <summary>Why <paramref name="folder"/> can't be renamed in, or <c>null</c> if it can.</summary>
    private static string? WhyNotAllowed(string folder)
    {
        string full;
        // A malformed path becomes a message for the user instead of an exception.
        try { full = Path.GetFullPath(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "That isn't a folder path."; }

        if (!Directory.Exists(full)) return "That folder doesn't exist.";

        // A drive root compares equal to its own root, so a path like "D:\" is refused while
        // "D:\Photos" gets through.
        string? drive = Path.GetPathRoot(full);
        if (drive is not null && string.Equals(Path.TrimEndingDirectorySeparator(drive), Path.TrimEndingDirectorySeparator(full), StringComparison.OrdinalIgnoreCase))
            return "Choose a folder, not a whole drive.";

        foreach (string guarded in ProtectedFolders().Where(p => !string.IsNullOrEmpty(p)))
        {
            // IsInside catches folders beneath a guarded one. The equality test catches the
            // guarded folder itself, compared without a trailing separator.
            if (PathSafety.IsInside(full, guarded) || string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(guarded), StringComparison.OrdinalIgnoreCase))
                return "Windows, program folders, AppData and QuameRa's own folders need their file names, so they can't be renamed here.";
        }
        return null;
    }

    private void Browse()
    {
        // Opens the dialog in the current folder when that folder still exists. Cancelling leaves
        // Folder as it was and loads nothing.
        var dialog = new OpenFolderDialog { Title = "Choose a Folder to Rename Files In" };
        if (Directory.Exists(Folder)) dialog.InitialDirectory = Folder;
        if (dialog.ShowDialog() != true) return;
        Folder = dialog.FolderName;
        // Picking a folder starts a load right away. The task is not awaited.
        _ = LoadAsync();
    }

    private static IReadOnlyList<string> FilterPatterns(string filter)
    {
        // Example: "jpg; .png, *.tif,JPG" gives "*.jpg", "*.png", "*.tif". The duplicate "JPG" is
        // dropped by the case-insensitive Distinct. An empty or blank filter gives the single
        // pattern "*".
        string[] parts = filter.Split([';', ',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts
            .Select(p => p.Contains('*') || p.Contains('?') ? p
                       : p.StartsWith('.') ? "*" + p : "*." + p)
            .DefaultIfEmpty("*")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task LoadAsync()
    {
        // Cancels any load still running, so only the newest one fills the list.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        IsBusy = true;
        RunningTask? task = BackgroundTasks.Start(this, "Loading Files to Rename");

        try
        {
            // Folder, the subfolder choice and the filter are copied before any await. Edits made
            // while the walk runs therefore don't mix into this load.
            string root = Folder;
            bool deep = IncludeSubfolders;
            IReadOnlyList<string> patterns = FilterPatterns(Filter);
            Summary = $"Loading files in {root}…";

            string? problem = WhyNotAllowed(root);
            // A refused folder empties the list and shows the reason as the summary.
            if (problem is not null) { Rows.Clear(); ReadyCount = 0; Summary = problem; return; }

            // Anything that can't be renamed safely: Windows, Program Files, AppData, and this
            // app's own folders. Skipped, not renamed, however deep the walk gets.
            var guarded = ProtectedFolders().Where(p => !string.IsNullOrEmpty(p)).ToList();

            // The walk runs on the thread pool. Cancelling it throws OperationCanceledException,
            // handled by the catch below.
            var walked = await Task.Run(() => Read(root, deep, patterns, guarded, token), token);
            List<RenameFile> files = walked.files; bool hitLimit = walked.hitLimit;

            // The name map is replaced in the same step as the rows, so previews check against
            // names from this walk.
            _existing = walked.existing;
            Rows.Clear();
            // GetRelativePath gives "." for a file directly in the chosen folder, which is stored
            // as an empty Subfolder. Deeper files get a path such as "2023\Trip".
            foreach (RenameFile f in files) Rows.Add(new RenameRow(f) { Subfolder = Path.GetRelativePath(root, f.Folder) is var sub && sub != "." ? sub : "" });
            OnPropertyChanged(nameof(ShowSubfolder));
            // Cleared here and then recomputed by the UpdatePreview call below.
            ReadyCount = 0;

            string where = deep ? "and its subfolders" : "";
            Summary = files.Count == 0
                ? "No matching files there." + (patterns.Count == 1 && patterns[0] == "*" ? "" : " Check the file filter.")
                : $"{files.Count:N0} files loaded {where}. Look through the new names below, then select Rename.";
            if (hitLimit) Summary += $" Only the first {Limit:N0} are listed; run it again for the rest.";
            _takenRead = false;      // the new files' dates taken aren't read yet
            UpdatePreview();
        }
        catch (OperationCanceledException) { Rows.Clear(); Summary = "Stopped before everything was read. Nothing was changed."; }
        finally { IsBusy = false; task?.Dispose(); }
    }

    /// <summary>Files and the names already taken in every folder the walk reached. Run off the UI thread.</summary>
    private static (List<RenameFile> files, Dictionary<string, HashSet<string>> existing, bool hitLimit) Read(
        string root, bool deep, IReadOnlyList<string> patterns, List<string> guarded, CancellationToken token)
    {
        // Depth-first walk using a stack of folders still to read, starting with root.
        var files = new List<RenameFile>();
        var existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(root);
        bool hitLimit = false;

        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string folder = pending.Pop();

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set is registered before the folder is read, so a folder that can't be read
            // still appears in the map, with no names.
            existing[folder] = names;

            var info = new DirectoryInfo(folder);

            IEnumerable<FileSystemInfo> children;
            try
            {
                // ToList forces the enumeration inside the try, so read errors are caught here.
                // AttributesToSkip set to None overrides the default skipping of hidden and system
                // entries, so their names still reach the set.
                children = info.EnumerateFileSystemInfos("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None
                }).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { continue; }

            foreach (FileSystemInfo child in children)
            {
                // Every entry is recorded, including hidden files, subfolders and files the filter
                // rejects, because any of them can block a new name.
                names.Add(child.Name);

                bool hidden = (child.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                if (child is DirectoryInfo sub)
                {
                    // Descends only on a deep load, and never into hidden or system folders,
                    // reparse points (junctions and symlinks), or guarded folders.
                    if (deep && !hidden && (sub.Attributes & FileAttributes.ReparsePoint) == 0
                        && !guarded.Any(g => PathSafety.IsInside(sub.FullName, g)
                                             || string.Equals(sub.FullName, Path.TrimEndingDirectorySeparator(g), StringComparison.OrdinalIgnoreCase)))
                        pending.Push(sub.FullName);
                    continue;
                }

                if (hidden || child is not FileInfo file) continue;
                if (!patterns.Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, file.Name))) continue;

                // Past the limit, matching files are no longer listed, but the walk goes on so the
                // name map still covers every folder.
                if (files.Count >= Limit) { hitLimit = true; continue; }

                // The date taken starts as null. ReadTakenAsync fills it in only when the pattern
                // asks for it.
                files.Add(new RenameFile(file.FullName, file.Length, file.LastWriteTime, file.CreationTime, null));
            }
        }
        return (files, existing, hitLimit);
    }

    /// <summary>Works out every new name from the current rules. Cheap enough to run on every keystroke.</summary>
    private void UpdatePreview()
    {
        // With nothing listed there is nothing to plan. ReadyCount is still reset so RenameCommand
        // disables.
        if (Rows.Count == 0) { ReadyCount = 0; return; }

        // The "shot day" needs the picture's own date, which costs a file read per picture, so
        // it's only done once that pattern word is actually used.
        if (MassRenamer.UsesTaken(Pattern) && !_takenRead)
        {
            // The flag is set before the read starts, so previews during the read don't start more
            // reads. LoadAsync clears it for new files.
            _takenRead = true;
            _ = ReadTakenAsync();
        }

        // Files left ticked out of the rename still take their old name, which has to be
        // counted so another file can't be given it.
        var reserved = new HashSet<string>(Rows.Where(r => !r.IsChecked).Select(r => r.Path), StringComparer.OrdinalIgnoreCase);

        // Each file goes to the planner, including unticked ones. Their paths also sit in the
        // reserved set.
        var plan = MassRenamer.Plan(Rows.Select(r => r.File), Rules, _existing, reserved);
        Dictionary<string, RenamePlanItem> byPath = plan.ToDictionary(p => p.File.Path, StringComparer.OrdinalIgnoreCase);

        foreach (RenameRow r in Rows)
        {
            // The indexer needs the plan to hold an item for every row's path.
            RenamePlanItem item = byPath[r.Path];
            r.NewName = item.NewName;
            r.State = item.State;
            r.Note = item.Note;
        }

        ReadyCount = plan.Count(p => p.State == RenameState.Ready);
        int blocked = plan.Count(p => p.State == RenameState.Problem);
        Summary = $"{Rows.Count:N0} file(s) loaded. {ReadyCount:N0} will be renamed" +
                  (blocked > 0 ? $", {blocked:N0} can't be (see Status) and will keep their names." : ".");
        // ReadyCount may have changed, so WPF is asked to recheck RenameCommand and the others.
        CommandManager.InvalidateRequerySuggested();
    }

    private bool _takenRead;

    /// <summary>Reads each picture's own date off the UI thread, then works the new names out again.</summary>
    private async Task ReadTakenAsync()
    {
        // Keeps the exact row files read, so each result can be matched back to its row.
        List<RenameFile> files = Rows.Select(r => r.File).ToList();
        List<DateTime?> taken = await Task.Run(() => files.Select(f => PictureDates.Taken(f.Path)).ToList());

        // Only rows that still hold the very file that was read get its date.
        for (int i = 0; i < files.Count && i < Rows.Count; i++)
        {
            // A reload or an earlier update may have replaced a row's file object. In that case
            // the date is dropped rather than written onto a different file. The `with` expression
            // makes a copy that carries the date.
            if (ReferenceEquals(Rows[i].File, files[i]))
                Rows[i].File = files[i] with { Taken = taken[i] };
        }
        UpdatePreview();
    }

    // ------------------------------------------------------------------ Rename and Undo

    private async Task RenameAsync()
    {
        // Any pending debounced preview is run now, so the Ready states match the current rules
        // before rows are chosen.
        _refresh.Stop();
        UpdatePreview();

        // Only rows both ticked and marked Ready are renamed. Ticked rows with a problem are
        // counted only for the warning.
        List<RenameRow> chosen = Rows.Where(r => r.IsChecked && r.State == RenameState.Ready).ToList();
        if (chosen.Count == 0) return;

        int blocked = Rows.Count(r => r.IsChecked && r.State == RenameState.Problem);
        string caution = blocked > 0 ? $" {blocked:N0} with a problem will keep their names." : "";
        if (!Dialogs.Confirm($"Rename {chosen.Count:N0} file(s)?{caution} You can put the names back with Undo Last Rename.",
                "Rename Files"))
            return;

        // The rules are saved as soon as the user confirms, so the next session opens with them.
        Settings.Current.MassRename = Rules;
        Settings.Current.Save();

        IsBusy = true;
        RunningTask? task = BackgroundTasks.Start(this, "Renaming Files");
        try
        {
            Summary = $"Renaming {chosen.Count:N0} file(s)…";
            // Each move keeps the file in its own folder and changes only its name.
            List<RenameMove> moves = chosen.Select(r => new RenameMove(r.Path, Path.Combine(r.File.Folder, r.NewName))).ToList();
            string journal = JournalPath;

            // The journal file written at JournalPath is what UndoAsync later loads.
            RenameOutcome outcome = await Task.Run(() => MassRenamer.Rename(moves, journal));

            ActivityLog.Write("Mass Rename", $"Renamed {outcome.Done.Count} file(s) in {Folder}" +
                                             (outcome.Failed.Count > 0 ? $", {outcome.Failed.Count} couldn't be renamed" : ""));
            // The list is reloaded before the report is written, so the report replaces the load's
            // own summary.
            await ReloadAfter();
            Summary = Report("Renamed", outcome);
        }
        finally { IsBusy = false; OnPropertyChanged(nameof(CanUndo)); task?.Dispose(); }
    }

    private async Task UndoAsync()
    {
        RenameJournal? journal = RenameJournal.Load(JournalPath);
        if (journal is null || journal.Moves.Count == 0)
        {
            // An empty or unreadable journal is deleted, so CanUndo turns false and the Undo
            // button disables.
            RenameJournal.Delete(JournalPath);
            OnPropertyChanged(nameof(CanUndo));
            Summary = "There's no rename to undo.";
            return;
        }

        IReadOnlyList<string> folders = journal.Moves.Select(m => Path.GetDirectoryName(m.From)!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The folder is named in the prompt only when every move came from one folder.
        string where = folders.Count == 1 ? " in " + folders[0] : "";
        if (!Dialogs.Confirm($"Put back the old names of {journal.Moves.Count:N0} file(s) renamed {journal.When:g}{where}?", "Undo Last Rename"))
            return;

        IsBusy = true;
        RunningTask? task = BackgroundTasks.Start(this, "Undoing the Last Rename");
        try
        {
            string path = JournalPath;
            // The journal path goes to Undo with the journal itself.
            RenameOutcome outcome = await Task.Run(() => MassRenamer.Undo(journal, path));
            ActivityLog.Write("Mass Rename", $"Undo put back {outcome.Done.Count} name(s)" +
                                             (outcome.Failed.Count > 0 ? $", {outcome.Failed.Count} couldn't be put back" : ""));
            await ReloadAfter();
            Summary = Report("Put back", outcome);
        }
        finally { IsBusy = false; OnPropertyChanged(nameof(CanUndo)); task?.Dispose(); }
    }

    /// <summary>Re-reads the folder so the list shows the new names, if it's still allowed to.</summary>
    private async Task ReloadAfter()
    {
        // No reload if the list is empty or the folder is now refused.
        if (Rows.Count == 0 || WhyNotAllowed(Folder) is not null) return;
        // LoadAsync's finally clears IsBusy when it ends, so IsBusy is set back to true until the
        // caller's own finally clears it.
        IsBusy = false;
        await LoadAsync();
        IsBusy = true;
    }

    private static string Report(string verb, RenameOutcome outcome)
    {
        // Example: 3 done and 1 failed gives "Renamed 3 file name(s). 1 couldn't be changed, for
        // example a.jpg: <reason>". Only the first failure is named.
        string text = $"{verb} {outcome.Done.Count:N0} file name(s).";
        if (outcome.Failed.Count == 0) return text;
        (string path, string why) = outcome.Failed[0];
        return text + $" {outcome.Failed.Count:N0} couldn't be changed, for example {Path.GetFileName(path)}: {why}";
    }

    private static string JournalPath => Path.Combine(Settings.Data.MassRename, "last-rename.json");
    /// <summary>
    /// Undo is offered whenever a journal file exists on disk. This is checked on each read, which
    /// is why rename and undo raise it afterwards.
    /// </summary>
    public bool CanUndo => File.Exists(JournalPath);
}
