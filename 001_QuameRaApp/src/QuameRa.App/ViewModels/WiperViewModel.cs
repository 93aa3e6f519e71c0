using System.Runtime.InteropServices;


using System.Windows;

using System.Runtime.CompilerServices;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Input;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>Overwrites a drive's free space, or erases whole drives that are then formatted as the user picks, and checks drive health.</summary>
public sealed partial class WiperViewModel : ObservableObject, ILoadOnFirstVisit
{
    /// <summary>The name of the secure-erase method.</summary>
    internal static readonly string SecureEraseName = WipeMethods.Name(WipeMethod.Firmware);

    /// <summary>The glyphs the result card uses.</summary>
    private const string GlyphDone = "\uE73E";
    private const string GlyphStopped = "\uE711";
    private const string GlyphFailed = "\uE783";
    private const string GlyphWarning = "\uE7BA";
    private const string GlyphCheck = "\uE9D9";
    /// <summary>The passage shown where a secure erase is explained (two places, kept in one spot).</summary>
    private const string SsdNote =
        " SSDs and NVMe drives run their own built-in secure erase instead: it wipes the data, not the drive, which keeps working and is set up again in Step 3.";

    /// <summary>What a drive's method column shows when only its partition data is removed.</summary>
    internal const string QuickName = "Partition Data Only";

    /// <summary>
    /// Replaced at the start of each job; Cancel only ever signals the newest one.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _loaded;

    /// <summary>The drives whose free space can be overwritten.</summary>
    public ObservableCollection<WipeableDrive> Drives { get; } = new();

    /// <summary>The drives Windows can see, in disk-number order, with a box to tick each.</summary>
    public ObservableCollection<WipeDiskRow> Disks { get; } = new();

    /// <summary>What gets erased: free space only, or a whole drive.</summary>
    public List<Choice<bool>> Modes { get; } = new();

    /// <summary>The method choices, in the order the drop-down lists them.</summary>
    public List<Choice<WipeMethod>> MethodChoices { get; } = new();

    /// <summary>The levels a whole-drive wipe is offered at.</summary>
    public List<Choice<WipeLevel>> LevelChoices { get; } = new();

    /// <summary>The file systems the format choice is offered in.</summary>
    public List<Choice<string>> FileSystemChoices { get; } = new();

    /// <summary>MBR or GPT.</summary>
    public List<Choice<bool>> StyleChoices { get; } = new();

    public WiperViewModel()
    {
        // Clears the result card first, so a refresh never leaves an old card beside new lists.
        RefreshCommand = new RelayCommand(delegate { ClearResult(); return RefreshAsync(); }, () => !IsBusy);
        // Any ticked row enables it, including one that can't be wiped; the wipe itself drops rows
        // with CanWipe false.
        WipeCommand = new RelayCommand(WipeAsync, () => !IsBusy && (EntireDrive ? Disks.Any(d => d.IsChecked) : SelectedDrive != null));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        CheckCommand = new RelayCommand(CheckDisksAsync,
            () => !IsBusy && EntireDrive && Disks.Any(d => d.IsChecked));
        OpenReportsCommand = new RelayCommand(() => Elevation.OpenFolder(ReportsFolder));
        UseRecommendedCommand = new RelayCommand(UseRecommended, () => !IsBusy && IsCustomFormat);
        DetailsCommand = new RelayCommand<WipeDiskRow>(row => DriveDetailsWindow.Show(row.Disk));
        CloseCardCommand = new RelayCommand(ClearResult, () => !IsWiping);
        UseGiveAwayCommand = new RelayCommand(UseGiveAway, () => !IsBusy);

        // Field initializers run before this body, so each group pre-selects the initial value:
        // Free Space Only, Dod3, the default level, NTFS and GPT.
        foreach (var (content, value) in new[] { ("Free Space Only", false), ("Entire Drive", true) })
            Modes.Add(new Choice<bool>(content, value, value == false, v => EntireDrive = v));
        // Firmware is not offered here. It is reached through the Secure level, not as a method of
        // its own.
        foreach (var value in new[] { WipeMethod.Zeros, WipeMethod.Dod3, WipeMethod.Dod7, WipeMethod.Pass30 })
            MethodChoices.Add(new Choice<WipeMethod>(WipeMethods.Name(value), value, value == Method, v => Method = v));
        foreach (var value in new[] { WipeLevel.Quick, WipeLevel.Thorough, WipeLevel.Secure })
            LevelChoices.Add(new Choice<WipeLevel>(WipeMethods.LevelName(value), value, value == Level, v => Level = v));
        foreach (var value in DiskFormat.FileSystems)
            FileSystemChoices.Add(new Choice<string>(value, value, value == FileSystem,
                v => FileSystem = v));
        foreach (var (content, value) in new[] { ("GPT", true), ("MBR", false) })
            StyleChoices.Add(new Choice<bool>(content, value, value == Gpt, v => Gpt = v));
    }

    /// <summary>The file system the drive is formatted with after a whole-drive wipe.</summary>
    private string _fileSystem = "NTFS";

    /// <summary>The partition style the drive gets after a whole-drive wipe.</summary>
    private bool _gpt = true;

    /// <summary>The label to format with; follows the drive type until the user types one of their own.</summary>
    private string _label = WipeMethods.DefaultLabel(MediaKind.Unknown, true);

    /// <summary>How much erasing the drive gets, for a whole-drive wipe.</summary>
    private WipeLevel _level;

    /// <summary>What overwrites the drive.</summary>
    private WipeMethod _method = WipeMethod.Dod3;

    /// <summary>Whether the drive is left with no partitions and no format afterwards.</summary>
    private bool _leaveUninitialized;

    /// <summary>Whether the user has typed a label of their own; left alone, the label follows the drive type as the list changes.</summary>
    private bool _labelTyped;

    /// <summary>Whether the formatted drive gets a label.</summary>
    private bool _nameDrive = true;

    /// <summary>The drive the recommended format was picked for; null until one is ticked.</summary>
    private WipeDisk? _recommendedFor;

    /// <summary>The format recommended for that drive.</summary>
    private DiskFormat? _recommended;

    /// <summary>The drive whose free space gets erased.</summary>
    private WipeableDrive? _selectedDrive;

    /// <summary>Whether the whole drive is erased (true) or only its free space (false).</summary>
    private bool _entireDrive;

    /// <summary>Whether the last pass is read back after it's written.</summary>
    private bool _verify = true;

    /// <summary>Whether a drive is checked after its wipe.</summary>
    private bool _checkAfterwards;

    /// <summary>True while a check or wipe is running.</summary>
    private bool _isBusy;

    /// <summary>Progress through the current step, 0 to 100.</summary>
    private double _percent;

    /// <summary>True between a wipe's start and its result card appearing: the live panel stays up until then.</summary>
    private bool _isWiping;

    /// <summary>A wipe's result shows in a card of its own, not on the card the wipe's progress lives on.</summary>
    private bool _hasResult;

    /// <summary>The task the card follows while a wipe or check runs.</summary>
    private RunningTask? _wipeTask;
    public ObservableCollection<DriveCheckRow> HealthResults { get; } = new();

    /// <summary>What the button stopping the current job says: the wipe or the check.</summary>
    private string _stopName = "Stop the Wipe";

    /// <summary>The last wipe's outcome.</summary>
    private string _status = "";

    /// <summary>The card's title, set from code when a wipe starts and at each outcome.</summary>
    private string _wipeTitle = "";

    /// <summary>The card's secondary line: which drive the wipe is on.</summary>
    private string _wipeDrive = "";

    /// <summary>What the wipe is doing right now, shown while it runs.</summary>
    private string _wipeStep = "";

    /// <summary>The card's elapsed-time line once a wipe or check has ended.</summary>
    private string _wipeTime = "";

    /// <summary>The card's glyph.</summary>
    private string _wipeGlyph = "\uE74D";

    /// <summary>The message shown in place of the drive list (reading, nothing to erase, and so on).</summary>
    private string _listNote = "";

    /// <summary>
    /// Reads the drives on the first visit only. The task is discarded, so FirstReadAsync has to
    /// catch everything itself.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        _ = FirstReadAsync();
    }

    private async Task FirstReadAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // RefreshAsync sets IsBusy before its try, so a throw there would otherwise leave
            // every command disabled.
            IsBusy = false;
            ListNote = "Drives couldn't be read: " + ex.Message + " Press Refresh to try again.";
            ActivityLog.Error("Drive Wiper", ex);
        }
    }

    public WipeLevel Level
    {
        get => _level;
        private set
        {
            // Each row shows the method its drive will actually get, which depends on both the
            // level and the method.
            Set(ref _level, value);
            OnPropertyChanged(nameof(ShowSecurity));
            OnPropertyChanged(nameof(ShowVerify));
            OnPropertyChanged(nameof(MethodHint));
            OnPropertyChanged(nameof(ShowGiveAwayButton));
            foreach (WipeDiskRow row in Disks)
                row.Method = MethodFor(row.Disk);
        }
    }

    private IEnumerable<MediaKind> TickedKinds => Disks.Where(d => d.IsChecked).Select(d => d.Disk.Kind);

    public string GiveAwayTitle => WipeMethods.GiveAwayTitle(TickedCount);

    public string GiveAwayText => WipeMethods.GiveAwayAdvice(TickedKinds);

    public bool ShowGiveAwayButton => !WipeMethods.SuitsGivingAway(Level, TickedKinds);

    private void UseGiveAway()
    {
        WipeLevel level = WipeMethods.GiveAwayLevel(TickedKinds);
        // A secure-level wipe is not left on Zeros: the Dod3 choice is ticked before the level
        // choice.
        if (level == WipeLevel.Secure && Method == WipeMethod.Zeros)
        {
            foreach (var choice in MethodChoices)
                choice.IsSelected = choice.Value == WipeMethod.Dod3;
        }
        foreach (var choice in LevelChoices)
            choice.IsSelected = choice.Value == level;
    }

    public bool ShowSecurity => !EntireDrive || Level == WipeLevel.Secure;

    public bool ShowVerify => EntireDrive && Level != WipeLevel.Quick;

    public bool LeaveUninitialized
    {
        get => _leaveUninitialized;
        set
        {
            Set(ref _leaveUninitialized, value);
            OnPropertyChanged(nameof(FormatEnabled));
        }
    }

    public bool FormatEnabled => !LeaveUninitialized;

    public string FileSystem
    {
        get => _fileSystem;
        private set
        {
            Set(ref _fileSystem, value);
            OnRecommendChanged();
            OnPropertyChanged(nameof(LabelLimit));
        }
    }

    public bool Gpt
    {
        get => _gpt;
        private set
        {
            Set(ref _gpt, value);
            OnRecommendChanged();
        }
    }

    public string Label
    {
        get => _label;
        set
        {
            // Any set through this property counts as the user's own label, which stops Recommend
            // replacing it. SetLabel skips the flag.
            _labelTyped = true;
            SetLabel(value);
        }
    }

    private void SetLabel(string value)
    {
        Set(ref _label, value, nameof(Label));
        OnPropertyChanged(nameof(LabelBox));
    }

    /// <summary>The label box's text: empty while the drive isn't to be named.</summary>
    public string LabelBox
    {
        // The label is kept while naming is off and shows again when naming is turned back on.
        get => NameDrive ? Label : "";
        set
        {
            // Text typed while naming is off is dropped.
            if (NameDrive) Label = value;
        }
    }

    public bool NameDrive
    {
        get => _nameDrive;
        set
        {
            Set(ref _nameDrive, value);
            OnPropertyChanged(nameof(LabelBox));
        }
    }

    public int LabelLimit => DiskFormat.LabelLimit(FileSystem);

    /// <summary>The format a whole-drive wipe leaves; null when the drive is left uninitialized.</summary>
    private DiskFormat? Format => LeaveUninitialized ? null : new DiskFormat(FileSystem, Gpt, NameDrive ? Label : "");

    private void Recommend(WipeDisk d)
    {
        _recommendedFor = d;
        _recommended = WipeMethods.Recommended(d.Kind, d.Removable, d.Size, Label);
        // Only a label that still follows the drive type is replaced.
        if (!_labelTyped)
            SetLabel(WipeMethods.DefaultLabel(d.Kind, d.Removable));
        foreach (var choice in StyleChoices)
            choice.IsRecommended = choice.Value == _recommended.Gpt;
        foreach (var choice in FileSystemChoices)
            choice.IsRecommended = choice.Value == _recommended.FileSystem;
        // Ticking a drive resets the style and file system to its recommendation, even if the user
        // had changed them.
        UseRecommended();
    }

    private void UseRecommended()
    {
        DiskFormat? f = _recommended;
        if (f == null) return;
        foreach (var choice in StyleChoices)
            choice.IsSelected = choice.Value == f.Gpt;
        foreach (var choice in FileSystemChoices)
            choice.IsSelected = choice.Value == f.FileSystem;
        OnRecommendChanged();
    }

    private void OnRecommendChanged()
    {
        OnPropertyChanged(nameof(RecommendTitle));
        OnPropertyChanged(nameof(RecommendText));
        OnPropertyChanged(nameof(IsCustomFormat));
    }

    public string RecommendTitle
    {
        get
        {
            WipeDisk? d = _recommendedFor;
            if (d == null) return "Recommended Format for Each Drive Type";
            return $"Recommended for {d.Name} ({d.KindName}, {ByteSize.Format(d.Size)})";
        }
    }

    public string RecommendText
    {
        get
        {
            WipeDisk? d = _recommendedFor;
            if (d == null || _recommended == null)
                return "Ticking a drive picks its format for you: flash drives get MBR with FAT32 (32 GB or smaller) or exFAT; SSDs and internal hard drives get GPT with NTFS; other USB drives get GPT with exFAT.";
            return WipeMethods.RecommendedWhy(d.Kind, d.Removable, d.Size) +
                   (IsCustomFormat
                       ? " You changed it, so your own choice will be used."
                       : " It was picked when you ticked the drive, and the choices marked Recommended below show it. You can still change them.");
        }
    }

    public bool IsCustomFormat
    {
        get
        {
            DiskFormat? f = _recommended;
            // Only the style and file system count; a changed label doesn't make the format
            // custom.
            return f != null && (f.Gpt != Gpt || f.FileSystem != FileSystem);
        }
    }

    public ICommand UseRecommendedCommand { get; }
    public ICommand CloseCardCommand { get; }
    public ICommand UseGiveAwayCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand WipeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand OpenReportsCommand { get; }
    public ICommand DetailsCommand { get; }

    private static string ReportsFolder => Path.Combine(Settings.Data.Reports, "Integrity Check");

    public WipeableDrive? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            Set(ref _selectedDrive, value);
            OnPropertyChanged(nameof(DriveNote));
        }
    }

    public bool EntireDrive
    {
        get => _entireDrive;
        private set
        {
            Set(ref _entireDrive, value);
            OnPropertyChanged(nameof(DriveNote));
            OnPropertyChanged(nameof(MethodHint));
            OnPropertyChanged(nameof(ShowSecurity));
            OnPropertyChanged(nameof(ShowVerify));
        }
    }

    public WipeMethod Method
    {
        get => _method;
        private set
        {
            Set(ref _method, value);
            OnPropertyChanged(nameof(DriveNote));
            OnPropertyChanged(nameof(MethodHint));
            foreach (WipeDiskRow row in Disks)
                row.Method = MethodFor(row.Disk);
        }
    }

    public bool Verify
    {
        get => _verify;
        set
        {
            Set(ref _verify, value);
            OnPropertyChanged(nameof(MethodHint));
        }
    }

    public bool CheckAfterwards
    {
        get => _checkAfterwards;
        set => Set(ref _checkAfterwards, value);
    }

    /// <summary>
    /// Computed from the collection, so OnHealthResultsChanged must be called after each change to
    /// HealthResults.
    /// </summary>
    public bool HasHealthResults => HealthResults.Count > 0;

    public bool ShowOpenReports => HasResult && HasHealthResults;

    private void OnHealthResultsChanged()
    {
        OnPropertyChanged(nameof(HasHealthResults));
        OnPropertyChanged(nameof(ShowOpenReports));
    }

    public string StopName
    {
        get => _stopName;
        private set => Set(ref _stopName, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public double Percent
    {
        get => _percent;
        private set => Set(ref _percent, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsWiping
    {
        get => _isWiping;
        private set
        {
            Set(ref _isWiping, value);
            OnPropertyChanged(nameof(ShowWipeCard));
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(ShowOpenReports));
        }
    }

    public bool HasResult
    {
        // Hidden while a job runs, even if the last result flag is still set.
        get => _hasResult && !IsWiping;
        private set
        {
            Set(ref _hasResult, value);
            OnPropertyChanged(nameof(ShowWipeCard));
            OnPropertyChanged(nameof(ShowOpenReports));
        }
    }

    public bool ShowWipeCard => IsWiping || HasResult;

    public RunningTask? WipeTask
    {
        get => _wipeTask;
        private set => Set(ref _wipeTask, value);
    }

    public string WipeTitle
    {
        get => _wipeTitle;
        private set => Set(ref _wipeTitle, value);
    }

    public string WipeDrive
    {
        get => _wipeDrive;
        private set => Set(ref _wipeDrive, value);
    }

    public string WipeStep
    {
        get => _wipeStep;
        private set => Set(ref _wipeStep, value);
    }

    public string WipeTime
    {
        get => _wipeTime;
        private set => Set(ref _wipeTime, value);
    }

    public string WipeGlyph
    {
        get => _wipeGlyph;
        private set => Set(ref _wipeGlyph, value);
    }

    /// <summary>Puts a wipe or check on the card and clears the last result.</summary>
    private void BeginWipe(RunningTask task, string title, string drive)
    {
        Status = "";
        HealthResults.Clear();
        OnHealthResultsChanged();
        StopName = "Stop the Wipe";
        WipeTime = "";
        WipeStep = "Starting…";
        WipeDrive = drive;
        WipeTitle = title;
        WipeGlyph = "\uE74D";
        WipeTask = task;
        // Cleared before IsWiping turns on. While both update, the card is never shown with an old
        // result.
        HasResult = false;
        IsWiping = true;
    }

    /// <summary>Turns the card into a result card with its title, glyph and elapsed time.</summary>
    private void EndWipe(string title, string glyph)
    {
        RunningTask? task = WipeTask;
        if (task != null)
            WipeTime = "Took " + ProgressClock.FormatElapsed(DateTime.UtcNow - task.Started);
        WipeTitle = title;
        WipeGlyph = glyph;
        WipeStep = "";
        WipeTask = null;
        // Set before IsWiping turns off, so ShowWipeCard stays true across the switch.
        HasResult = true;
        IsWiping = false;
    }

    public string ListNote
    {
        get => _listNote;
        private set => Set(ref _listNote, value);
    }

    public int TickedCount => Disks.Count(d => d.IsChecked);

    public string? SelectedWarning => WipeMethods.SelectedWarning(TickedCount);

    public bool ShowSelectedWarning => SelectedWarning != null;

    private void OnTickedChanged()
    {
        OnPropertyChanged(nameof(AllChecked));
        OnPropertyChanged(nameof(TickedCount));
        OnPropertyChanged(nameof(SelectedWarning));
        OnPropertyChanged(nameof(ShowSelectedWarning));
        OnPropertyChanged(nameof(GiveAwayTitle));
        OnPropertyChanged(nameof(GiveAwayText));
        OnPropertyChanged(nameof(ShowGiveAwayButton));
    }

    /// <summary>The select-all box: true when every drive that can be wiped is ticked, false when none is, null in between.</summary>
    public bool? AllChecked
    {
        get
        {
            // With no wipeable drive this never returns true. Ticked rows that can't be wiped
            // still make it null.
            if (Disks.Any(d => d.CanWipe) && Disks.Where(d => d.CanWipe).All(d => d.IsChecked))
                return true;
            return Disks.Any(d => d.IsChecked) ? null : false;
        }
        set
        {
            // A null from the box unticks everything. Every row is set, including ones that can't
            // be wiped.
            bool ticked = value.GetValueOrDefault();
            foreach (WipeDiskRow row in Disks)
                row.IsChecked = ticked;
        }
    }

    public string MethodHint
    {
        get
        {
            if (EntireDrive && Level == WipeLevel.Quick)
                return "Quick only removes the partition tables (MBR or GPT) and boot sectors, in seconds. The drive looks empty, but recovery tools could still find the old files, so use it only for a drive you're keeping.";
            if (EntireDrive && Level == WipeLevel.Thorough)
                return "Thorough writes zeros once over every sector of hard drives and flash drives (NIST SP 800-88 Clear), which is enough for any modern drive. SSDs and NVMe drives run their own built-in secure erase instead: it wipes the data, not the drive, which keeps working and is set up again in Step 3.";
            string hint = Method switch
            {
                WipeMethod.Zeros => "One pass of zeros (NIST SP 800-88 Clear) is enough for any modern hard drive and is the quickest.",
                WipeMethod.Dod3 => "DoD 5220.22-M: zeros, then ones, then random data." + (EntireDrive && Verify ? " The last pass is read back to check it." : ""),
                WipeMethod.Dod7 => "DoD 5220.22-M ECE: the three DoD passes, a random pass, then the three DoD passes again. Takes about seven times as long.",
                _ => "30 passes: the DoD pattern (zeros, ones, random) ten times over. It isn't a published standard and no modern drive needs it; it takes about 30 times as long as one pass."
            };
            // Only a whole-drive wipe adds the note, because only there can an SSD's built-in
            // erase be used.
            return hint + (EntireDrive ? SsdNote : "");
        }
    }

    public string DriveNote
    {
        get
        {
            if (EntireDrive)
                return "Everything on the ticked drives is destroyed and can't be recovered. Drives that hold Windows, QuameRa, your user folder or programs can't be ticked.";
            WipeableDrive? drive = SelectedDrive;
            if (drive == null) return "";
            // The SSD caution is shown only for the free-space wipe of an SSD or NVMe drive.
            bool ssd = drive.Kind is MediaKind.Ssd or MediaKind.NvmeSsd;
            return ByteSize.Format(drive.Free) + " of free space on " + drive.Letter + ": will be overwritten. Your files are not touched." +
                   (ssd ? " This is an SSD: Windows already clears deleted data on it in the background, so overwriting free space mostly adds wear." : "");
        }
    }

    /// <summary>The method a drive's row shows at the current level and method.</summary>
    private string MethodFor(WipeDisk d) =>
        WipeMethods.ForLevel(Level, d.Kind, Method) is WipeMethod m ? WipeMethods.Name(m) : QuickName;

    private string AfterText
    {
        get
        {
            DiskFormat? f = Format;
            if (f == null)
                return "Afterwards: no partitions and no MBR or GPT at all. Windows will ask to initialize it, like a new drive.";
            return "Afterwards: one " + f.PartitionStyle + " partition, formatted " + f.FileSystem +
                   (f.SafeLabel.Length > 0 ? " and named " + f.SafeLabel + "." : ", with no name.");
        }
    }

    /// <summary>Reads the drives and disks again and rebuilds both lists.</summary>
    private async Task RefreshAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading Drives");
        ListNote = "Reading drives…";
        try
        {
            // Each listing fails on its own, so one can still fill its list. If both fail, only
            // the disks' message is kept.
            var (drives, disks, error) = await Task.Run(() =>
            {
                var foundDrives = new List<WipeableDrive>();
                var foundDisks = new List<WipeDisk>();
                string? message = null;
                try
                {
                    foundDrives = DriveWiper.ListDrives();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    message = ex.Message;
                }
                try
                {
                    foundDisks = DriveWiper.ListDisks();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EntryPointNotFoundException)
                {
                    message = ex.Message;
                }
                return (foundDrives, foundDisks, message);
            });

            Drives.Clear();
            foreach (WipeableDrive drive in drives)
                Drives.Add(drive);
            // Prefers a drive that allows an entire-drive wipe, and falls back to the first listed
            // drive.
            SelectedDrive = Drives.FirstOrDefault(d => d.CanWipeEntireDrive) ?? Drives.FirstOrDefault();

            Disks.Clear();
            foreach (WipeDisk disk in disks.OrderBy(d => d.Number))
            {
                var row = new WipeDiskRow(disk) { Method = MethodFor(disk), Status = disk.Reason ?? "Ready" };
                // The handler captures this row. Only ticking calls Recommend, so the most
                // recently ticked drive's recommendation wins.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != "IsChecked") return;
                    OnTickedChanged();
                    if (row.IsChecked) Recommend(row.Disk);
                };
                Disks.Add(row);
            }
            // Raised once after the rebuild, since clearing and adding rows fires no IsChecked
            // change.
            OnTickedChanged();

            // A read error outranks an empty list, and an empty list outranks a list with nothing
            // wipeable.
            ListNote = error != null ? "Drives couldn't be read: " + error
                : Disks.Count == 0 ? "No drives found."
                : Disks.Any(d => d.CanWipe) ? ""
                : "Only drives Windows or QuameRa need are attached. Plug in the drive you want to erase and press Refresh.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task WipeAsync()
    {
        if (EntireDrive)
            await WipeDisksAsync();
        else
            await WipeFreeSpaceAsync();
    }
}
