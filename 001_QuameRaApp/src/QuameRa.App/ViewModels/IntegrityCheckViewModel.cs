/*
 * Runs a set of Windows integrity checks and repairs, each shown on its own card: drive error
 * history, drive health and the last memory test are read without administrator rights, while
 * drive file system, component store and system file checks run chkdsk, dism and sfc and need
 * them. Most commands go through Run, which holds one busy flag, one cancellation source and one
 * background task entry for the whole operation. Each check starts its card, streams the tool's
 * output into a shared, capped Details buffer through RunTool, turns the exit code or output into
 * a result, saves a report and finishes the card. While Run is active, card changes are mirrored
 * onto the background task by FollowCard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class IntegrityCheckViewModel : ObservableObject, ILoadOnFirstVisit
{
    /// <summary>
    /// Replaced at the start of every Run, so a Stop from an earlier run can't cancel the next one.
    /// It stays null until the first Run, which is why StopCommand and RunTool both allow for null.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Set only while Run is active and cleared in its finally block; FollowCard does nothing while
    /// it is null.
    /// </summary>
    private RunningTask _task;
    /// <summary>
    /// Makes EnsureLoaded load the drive list only once.
    /// </summary>
    private bool _loaded;

    public IntegrityCheckViewModel()
    {
        // Every command that starts work is disabled while IsBusy is true. Run calls
        // CommandManager.InvalidateRequerySuggested when it ends so these predicates are checked
        // again.
        CheckEverythingCommand = new RelayCommand(CheckEverythingAsync, () => !IsBusy);
        // Repairs pass canStop: false to Run, so Stop stays disabled during them.
        StopCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && CanStop);
        OpenReportsCommand = new RelayCommand(() => Elevation.OpenFolder(ReportsFolder));
        RestartCommand = new RelayCommand(RestartNow, () => !IsBusy);
        // These three go straight into Run. The repair commands point at methods that first check
        // rights and show a warning, and only then call Run themselves.
        CheckHistoryCommand = new RelayCommand(() => Run(CheckHistoryAsync), () => !IsBusy);
        CheckDisksCommand = new RelayCommand(() => Run(CheckDisksAsync), () => !IsBusy);
        RefreshDrivesCommand = new RelayCommand(RefreshDrivesAsync, () => !IsBusy);
        // Both file system commands also need at least one ticked drive. FileSystemAsync later
        // drops any ticked row whose CanCheck is false.
        CheckFileSystemCommand = new RelayCommand(
            () => Run(() => FileSystemAsync(false)), () => !IsBusy && Drives.Any(d => d.IsChecked));
        RepairFileSystemCommand = new RelayCommand(
            RepairFileSystemAsync, () => !IsBusy && Drives.Any(d => d.IsChecked));
        TestMemoryCommand = new RelayCommand(TestMemory, () => !IsBusy);
        CheckMemoryCommand = new RelayCommand(() => Run(CheckMemoryAsync), () => !IsBusy);
        CheckComponentStoreCommand = new RelayCommand(
            () => Run(() => ComponentStoreAsync(false)), () => !IsBusy);
        RepairComponentStoreCommand = new RelayCommand(RepairComponentStoreAsync, () => !IsBusy);
        CheckSystemFilesCommand = new RelayCommand(
            () => Run(() => SystemFilesAsync(false)), () => !IsBusy);
        RepairSystemFilesCommand = new RelayCommand(RepairSystemFilesAsync, () => !IsBusy);

        // The card instances are get-only and are never replaced, so subscribing once here covers
        // every later run.
        foreach (var card in Cards)
        {
            card.PropertyChanged += (_, e) => FollowCard(card, e.PropertyName);
        }
    }

    /// <summary>
    /// Acts only on the card that is running and only while Run holds a task. When a card starts,
    /// the task title is built from CanStop: stoppable runs are checks and non-stoppable runs are
    /// repairs, for example "Repairing Windows System Files". The percentage is cleared so the new
    /// check doesn't show the last one's value. After that, percent changes are passed on only once
    /// RunTool has set HasPercent. When IsRunning turns false, the first guard returns, so
    /// finishing leaves the task as it was.
    /// </summary>
    private void FollowCard(IntegrityCard card, string property)
    {
        if (_task == null || !card.IsRunning) return;
        if (property == nameof(IntegrityCard.IsRunning))
        {
            _task.Title = (CanStop ? "Checking " : "Repairing ") + card.Title;
            _task.Percent = null;
        }
        else if (property == nameof(IntegrityCard.Percent) && card.HasPercent)
        {
            _task.Percent = card.Percent;
        }
    }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        // The load is fire-and-forget, so EnsureLoaded returns before the drive list is filled.
        _ = RefreshDrivesAsync();
    }

    /// <summary>
    /// OpenReportsCommand opens this subfolder. Save passes the parent Reports path to SaveReport.
    /// </summary>
    private static string ReportsFolder => System.IO.Path.Combine(Settings.Data.Reports, "Integrity Check");

    public bool IsAdministrator => Elevation.IsAdministrator;

    /// <summary>
    /// Used for the event query and the card messages. The History card's description spells out 30
    /// as literal text, so change both together.
    /// </summary>
    private const int HistoryDays = 30;

    /// <summary>
    /// Card titles are reused as the Details heading, in status text, in saved reports and in
    /// activity log entries.
    /// </summary>
    public IntegrityCard ComponentStore { get; } = new(
        "Windows Component Store",
        "Where Windows keeps clean copies of its own files. Windows System Files repairs come "
        + "from here, so repair this first when they can't be fixed. Repair may download clean "
        + "copies from Windows Update.");
    public IntegrityCard DiskHealthCard { get; } = new(
        "Drive Health",
        "Each drive keeps its own health report: whether it expects to fail, its temperature, how "
        + "worn it is and errors it couldn't correct. Read-only.");
    public IntegrityCard FileSystem { get; } = new(
        "Drive File System",
        "Looks for file system errors on the ticked drives while you keep working. Repair fixes "
        + "them; the Windows drive is repaired at the next restart, other drives right away.");
    public IntegrityCard History { get; } = new(
        "Drive Error History",
        "Reads the drive and file system errors Windows logged in the last 30 days: bad blocks, "
        + "drives that stopped answering, damaged file systems. Read-only.");
    public IntegrityCard Memory { get; } = new(
        "Memory Test",
        "Faulty memory causes random crashes and damaged files. Windows' Memory Diagnostic tests "
        + "it during a restart; Check Last Result shows what it found.");
    public IntegrityCard SystemFiles { get; } = new(
        "Windows System Files",
        "Checks every protected Windows file against Windows' own record. Repair puts back a "
        + "clean copy of any that are damaged or changed. Your files and programs aren't touched.");

    /// <summary>Every check's card.</summary>
    private IntegrityCard[] Cards => [ComponentStore, DiskHealthCard, FileSystem, History, Memory, SystemFiles];

    /// <summary>
    /// Filled by RefreshDrivesAsync. Each refresh builds new rows, so earlier ticks are lost.
    /// </summary>
    public ObservableCollection<FileSystemRow> Drives { get; } = new();
    public ObservableCollection<DiskHealth> Disks { get; } = new();
    public ObservableCollection<DriveEventGroup> Events { get; } = new();
    /// <summary>
    /// These two aren't raised automatically. CheckDisksAsync and CheckHistoryAsync raise them
    /// after refilling their collections.
    /// </summary>
    public bool HasDisks => Disks.Count > 0;
    public bool HasEvents => Events.Count > 0;

    public ICommand CheckEverythingCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand OpenReportsCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand CheckHistoryCommand { get; }
    public ICommand CheckDisksCommand { get; }
    public ICommand RefreshDrivesCommand { get; }
    public ICommand CheckFileSystemCommand { get; }
    public ICommand RepairFileSystemCommand { get; }
    public ICommand TestMemoryCommand { get; }
    public ICommand CheckMemoryCommand { get; }
    public ICommand CheckComponentStoreCommand { get; }
    public ICommand RepairComponentStoreCommand { get; }
    public ICommand CheckSystemFilesCommand { get; }
    public ICommand RepairSystemFilesCommand { get; }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    private bool _canStop;
    public bool CanStop { get => _canStop; private set => Set(ref _canStop, value); }
    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }
    private bool _restartNeeded;
    /// <summary>
    /// Only Save sets this, and only to true, so once a repair is scheduled the restart prompt
    /// stays for the life of this view model.
    /// </summary>
    public bool RestartNeeded { get => _restartNeeded; private set => Set(ref _restartNeeded, value); }

    private bool _lookForBadSectors;
    /// <summary>
    /// Read when a file system repair runs. It changes the chkdsk arguments, the warning text and
    /// the action name in the report.
    /// </summary>
    public bool LookForBadSectors { get => _lookForBadSectors; set => Set(ref _lookForBadSectors, value); }

    private string _detailsTitle = "Details";
    public string DetailsTitle { get => _detailsTitle; private set => Set(ref _detailsTitle, value); }
    private string _details = "Windows' own messages from each check show here.";
    public string Details { get => _details; private set => Set(ref _details, value); }
    /// <summary>
    /// Written from whatever thread the tool reports on and read on the UI thread, so every access
    /// takes a lock on it.
    /// </summary>
    private readonly List<string> _output = new();

    /// <summary>
    /// True when every available drive is ticked, false when none are, and null when only some
    /// are, so the checkbox reads as a third state. Setting it ticks or clears everything.
    /// </summary>
    public bool? AllDrivesChecked
    {
        get
        {
            // Only drives with CanCheck decide the true case, but any ticked row decides between
            // null and false. For example, with three rows of which two can be checked: both
            // ticked gives true, one ticked gives null, none ticked gives false. If no row can be
            // checked, one ticked row gives null.
            if (!Drives.Any(d => d.CanCheck) || !Drives.Where(d => d.CanCheck).All(d => d.IsChecked))
            {
                return Drives.Any(d => d.IsChecked) ? null : false;
            }
            return true;
        }
        set
        {
            // This includes rows that can't be checked. A null coming back from a three-state
            // checkbox clears everything, because only true ticks.
            foreach (var row in Drives)
                row.IsChecked = value == true;
        }
    }

    private async Task Run(Func<Task> work, bool canStop = true)
    {
        // Returns at once if something is already running. The combined and chained runs therefore
        // call the check methods directly inside a single Run rather than nesting Run calls.
        if (IsBusy) return;
        IsBusy = true;
        CanStop = canStop;
        // The same object goes to _task for FollowCard and to a using variable, so the background
        // entry is disposed when Run ends, however it ends.
        using var task = _task = BackgroundTasks.Start(this, canStop ? "Checking Integrity" : "Repairing Windows");
        _cts = new CancellationTokenSource();
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here. Cards still marked running are closed as NotRun
            // so none is left spinning. Other exceptions pass through the finally block, which
            // still clears the busy state.
            foreach (var card in Cards.Where(c => c.IsRunning))
                card.Finish(IntegrityResult.NotRun, "Stopped before it finished.", "Tried");
            Status = "Stopped.";
        }
        finally
        {
            IsBusy = false;
            CanStop = false;
            _task = null;
            // Commands don't see IsBusy change by themselves, so this asks WPF to check their
            // predicates again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Empties the buffer before the first line of a new tool run, so Details shows only the
    /// current run.
    /// </summary>
    private void BeginDetails(string title)
    {
        lock (_output) _output.Clear();
        DetailsTitle = "Details: " + title;
        Details = "";
    }

    /// <summary>
    /// Progress lines take one slot. For example, "10%" then "20%" leaves only "20%", while
    /// "Scanning" then "10%" keeps both lines. The buffer is capped at 400 lines: adding a 401st
    /// drops the oldest.
    /// </summary>
    private void AddDetail(string line)
    {
        lock (_output)
        {
            // Percentages repeat the same line over and over: each one replaces the last, so
            // the panel settles on a count instead of scrolling endlessly.
            if (_output.Count > 0 && IntegrityCheck.PercentOf(line) != null && IntegrityCheck.PercentOf(_output[^1]) != null)
                _output[^1] = line;
            else
                _output.Add(line);
            if (_output.Count > 400) _output.RemoveRange(0, _output.Count - 400);
        }
        // May be called off the UI thread, so the text is rebuilt from the whole buffer on the
        // dispatcher. If there is no Application, the buffer still grows but Details isn't
        // updated.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            lock (_output) Details = string.Join(Environment.NewLine, _output);
        });
    }

    /// <summary>
    /// True when the checks can run. When they can't, administrator rights are the one thing
    /// stopping them, so it's offered instead of a message the user has to act on.
    /// </summary>
    private bool CheckAdmin(string what)
    {
        // Used by the repair commands before they show any dialog. When rights are missing,
        // Elevation.OfferRestart is called and the repair stops.
        if (Elevation.IsAdministrator) return true;
        Elevation.OfferRestart(what + " uses Windows' own tool, which needs administrator rights.");
        return false;
    }

    /// <summary>
    /// fresh is false for every chkdsk drive after the first, so a multi-drive run shares one
    /// Details log. The command line is echoed first as a "&gt; " line. Progress&lt;int&gt; runs
    /// its callback on the context it was created on, so when RunTool is called from the UI thread,
    /// card and status updates land there. input is handed to RunAsync unchanged. The token falls
    /// back to None when no Run has created a source.
    /// </summary>
    private async Task<ToolRun> RunTool(IntegrityCard card, string exe, string[] args, string what,
        string input = null, bool fresh = true)
    {
        if (fresh) BeginDetails(card.Title);
        AddDetail("> " + exe + " " + string.Join(" ", args));
        var progress = new Progress<int>(v =>
        {
            card.HasPercent = true;
            card.Percent = v;
            Status = $"{card.Title}: {what}… {v}%";
        });
        Status = card.Title + ": " + what + "…";
        return await IntegrityCheck.RunAsync(exe, args, new LineReport(AddDetail), progress,
            _cts?.Token ?? CancellationToken.None, input);
    }

    /// <summary>
    /// An IO or access error while writing the report is ignored, so the card still finishes and
    /// the activity log entry is still written. A RepairScheduled result turns on the restart
    /// prompt.
    /// </summary>
    private void Save(IntegrityCard card, string what, ToolRun run, IntegrityResult result)
    {
        try
        {
            IntegrityCheck.SaveReport(Settings.Data.Reports, card.Title, what, run.Lines, result, DateTime.Now);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
        }
        ActivityLog.Write("Integrity Check", $"{card.Title}: {what}, {IntegrityResultText.Name(result)} (exit code {run.ExitCode})");
        if (result == IntegrityResult.RepairScheduled) RestartNeeded = true;
    }

    // ----- one button, every check -----

    private Task CheckEverythingAsync() => Run(async () =>
    {
        // The three read-only checks run first because they don't need administrator rights.
        // Everything runs inside one Run, so one Stop cancels the remaining checks.
        await CheckHistoryAsync();
        await CheckDisksAsync();
        await CheckMemoryAsync();
        // Without rights, the summaries are written straight onto the three admin cards and the
        // method returns, so CheckAdminQuiet is never reached.
        if (!Elevation.IsAdministrator)
        {
            // Without administrator rights these three checks can't run: say so on their cards.
            foreach (var card in new[] { FileSystem, ComponentStore, SystemFiles })
                card.Summary = "Needs administrator rights. Use Restart as Administrator, then check again.";
            Status = "Done. Three checks need administrator rights; restart QuameRa as administrator to run them.";
            return;
        }
        // Checks only the ticked drives. If none are ticked, the file system card is left as it
        // was.
        await FileSystemAsync(false);
        await ComponentStoreAsync(false);
        await SystemFilesAsync(false);
        // Counts across all six cards, including any card this pass skipped, which keeps its
        // earlier result. For example, history ProblemsFound plus system files RepairRecommended
        // gives "Done. 2 checks found something worth a look."
        var problems = Cards
            .Count(c => c.Result is IntegrityResult.ProblemsFound or IntegrityResult.RepairRecommended);
        Status = problems == 0 ? "Done. No problems found." : $"Done. {problems} {(problems == 1 ? "check found something" : "checks found something")} worth a look.";
    });

    // ----- read only -----

    private async Task CheckHistoryAsync()
    {
        var card = History;
        card.Start($"Reading the drive problems Windows logged in the last {HistoryDays} days…");
        Status = "Reading Windows' System log…";
        // The log query runs off the UI thread. A null result means the log couldn't be read,
        // which is different from an empty result.
        var raw = await Task.Run(() => IntegrityCheck.QueryEvents(IntegrityCheck.DriveEventQueryArgs(HistoryDays)));
        // Cleared before the null check, so a failed read also empties the list.
        Events.Clear();
        if (raw == null)
        {
            History.Finish(IntegrityResult.CouldNotRun, "Windows' System log couldn't be read. Try again as administrator.", "Checked");
        }
        else
        {
            foreach (var group in IntegrityCheck.ParseDriveEvents(raw)) Events.Add(group);
            var total = Events.Sum(e => e.Count);
            // Any NTFS event, or a Disk event with ID 7, 51, 52 or 154, makes the result
            // RepairRecommended. Any other logged event gives ProblemsFound, and no events gives
            // NoProblems.
            var bad = Events.Any(e => e.Source == "NTFS" || (e.Source == "Disk" && e.EventId is 7 or 51 or 52 or 154));
            History.Finish(total == 0 ? IntegrityResult.NoProblems : bad ? IntegrityResult.RepairRecommended : IntegrityResult.ProblemsFound,
                total == 0 ? $"No drive problems logged in the last {HistoryDays} days."
                           : $"{total} drive {(total == 1 ? "problem" : "problems")} logged in the last {HistoryDays} days. Unplugging a USB drive without ejecting it shows up here too.",
                "Checked");
        }
        // Raised on both paths, because Events was cleared either way.
        OnPropertyChanged(nameof(HasEvents));
        Status = "";
    }

    private async Task CheckDisksAsync()
    {
        DiskHealthCard.Start("Asking each drive for its own health report…");
        Status = "Reading drive health…";
        // An empty list means Windows reported no drives at all. It becomes CouldNotRun rather
        // than NoProblems.
        var disks = await Task.Run(IntegrityCheck.ReadDiskHealth);
        Disks.Clear();
        foreach (var disk in disks) Disks.Add(disk);
        OnPropertyChanged(nameof(HasDisks));
        if (disks.Count == 0)
        {
            DiskHealthCard.Finish(IntegrityResult.CouldNotRun, "Windows didn't share any drive health on this PC.", "Checked");
        }
        else
        {
            // Worst first: RepairRecommended, then ProblemsFound. CouldNotRun applies only when
            // every drive gave it, and anything else is NoProblems. So one CouldNotRun drive plus
            // one NoProblems drive gives NoProblems, and the message still counts both drives as
            // healthy.
            var worst = disks.Select(d => d.Result).Contains(IntegrityResult.RepairRecommended)
                ? IntegrityResult.RepairRecommended
                : disks.Any(d => d.Result == IntegrityResult.ProblemsFound)
                    ? IntegrityResult.ProblemsFound
                    : disks.All(d => d.Result == IntegrityResult.CouldNotRun)
                        ? IntegrityResult.CouldNotRun
                        : IntegrityResult.NoProblems;
            // Appended to every summary when running without administrator rights.
            var detail = Elevation.IsAdministrator ? "" : " Temperature, wear and errors show when QuameRa runs as administrator.";
            DiskHealthCard.Finish(worst,
                (worst switch
                {
                    IntegrityResult.RepairRecommended => "A drive reports it is failing. Back up its files now.",
                    IntegrityResult.ProblemsFound => "A drive is worth watching. See the list below.",
                    IntegrityResult.NoProblems => $"All {disks.Count} {(disks.Count == 1 ? "drive reports" : "drives report")} healthy.",
                    _ => "The drives didn't share their health.",
                }) + detail,
                "Checked");
        }
        Status = "";
    }

    // ----- drive file system -----

    private async Task RefreshDrivesAsync()
    {
        // Drives are listed off the UI thread. The system drive is the root of the system
        // directory, with a fallback to "C:\\" if that root is null. It marks which row is the
        // Windows drive.
        var drives = await Task.Run(DriveOptimizer.ListDrives);
        var systemDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        Drives.Clear();
        foreach (var drive in drives.OrderBy(d => d.Root, StringComparer.OrdinalIgnoreCase))
        {
            var row = new FileSystemRow(drive, drive.Root.Equals(systemDrive, StringComparison.OrdinalIgnoreCase));
            // Each row passes tick changes on, so the three-state "all drives" checkbox follows
            // individual ticks.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FileSystemRow.IsChecked)) OnPropertyChanged(nameof(AllDrivesChecked)); };
            Drives.Add(row);
        }
        // Raised once more after the rebuild, because replacing the rows changes the combined
        // state even if no tick event fires.
        OnPropertyChanged(nameof(AllDrivesChecked));
    }

    private async Task RepairFileSystemAsync()
    {
        if (!CheckAdmin("Drive File System"))
        {
            return;
        }
        // The warning lists every ticked row, but FileSystemAsync then repairs only ticked rows
        // that also have CanCheck.
        var rows = Drives.Where(d => d.IsChecked).ToList();
        if (rows.Count == 0) return;
        var names = string.Join(", ", rows.Select(r => r.Drive.Letter + ":"));
        // Splits the ticked drives by where the repair happens. The Windows drive is in use, so
        // its repair is deferred to the next restart; other drives are locked and repaired now.
        // Each group adds its own sentence to the warning.
        var restartNeeded = rows.Where(r => r.IsWindowsDrive).ToList();
        var inUse = rows.Where(r => !r.IsWindowsDrive).ToList();
        var message = $"QuameRa will ask Windows to find and fix file system errors on {names}.";
        if (restartNeeded.Count > 0)
            message += " The Windows drive is in use, so its repair runs the next time the PC restarts, before Windows starts.";
        if (inUse.Count > 0)
            message += $" {string.Join(", ", inUse.Select(r => r.Drive.Letter + ":"))} {(inUse.Count == 1 ? "is" : "are")} locked while it's repaired, so close any files open on {(inUse.Count == 1 ? "it" : "them")} first.";
        var detail = LookForBadSectors
            ? "Look for Bad Sectors reads every part of the drive. On a large hard drive this can "
              + "take several hours, and it can't be stopped once started."
            : "A repair can't be stopped once started. Files Windows can't save are moved to a "
              + "found.000 folder on the drive.";
        if (!Dialogs.Warn(message, "Repair Drive File System", detail))
        {
            return;
        }
        // canStop is false because a chkdsk repair can't be interrupted. Rights were already
        // confirmed by CheckAdmin, so FileSystemAsync skips its own check when repair is true.
        await Run(() => FileSystemAsync(true), canStop: false);
    }

    private async Task FileSystemAsync(bool repair)
    {
        // A plain check without rights marks the card NotRun through CheckAdminQuiet. A repair
        // relies on the CheckAdmin call made before its dialog.
        if (!repair && !CheckAdminQuiet(FileSystem)) return;
        var rows = Drives.Where(d => d.IsChecked && d.CanCheck).ToList();
        // With nothing to do, the card isn't started, so it keeps its previous result.
        if (rows.Count == 0) return;
        FileSystem.Start(repair ? "Repairing…" : "Checking…");
        var results = new List<IntegrityResult>();
        var done = 0;
        foreach (var row in rows)
        {
            done++;
            var what = repair ? (LookForBadSectors ? "Repair and Look for Bad Sectors" : "Repair") : "Check";
            row.Status = repair ? "Repairing…" : "Checking…";
            FileSystem.Summary = $"{(repair ? "Repairing" : "Checking")} {row.Drive.Letter}: (drive {done} of {rows.Count})…";
            var args = IntegrityCheck.ChkdskArgs(
                row.Drive.Letter, row.Drive.Format, repair, LookForBadSectors, row.IsWindowsDrive);
            try
            {
                var run = await RunTool(FileSystem, "chkdsk.exe", args, what + " " + row.Drive.Letter + ":",
                    repair ? "Y\r\nY\r\n" : null, fresh: done == 1);
                // Whether Windows queued the repair for restart is read after chkdsk exits.
                // ReadChkdsk combines it with the exit code and the repair flag.
                var scheduled = repair && IntegrityCheck.IsScheduledAtRestart(row.Drive.Letter);
                var result = IntegrityCheck.ReadChkdsk(run.ExitCode, repair, scheduled);
                row.Result = result;
                row.Status = result switch
                {
                    IntegrityResult.NoProblems => "No Problems",
                    IntegrityResult.Repaired => "Repaired",
                    IntegrityResult.RepairScheduled => "Repairs at Next Restart",
                    IntegrityResult.RepairRecommended => repair ? "Problems Remain" : "Problems Found, Repair Recommended",
                    _ => "Couldn't Check (Code " + run.ExitCode + ")",
                };
                Save(FileSystem, what + " " + row.Drive.Letter + ":", run, result);
                results.Add(result);
            }
            catch (OperationCanceledException)
            {
                row.Status = "Stopped";
                throw;
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // A start failure counts only against this drive; the loop goes on with the next
                // one. Nothing is saved for it, and its message goes to Details.
                row.Status = "Couldn't Check";
                row.Result = IntegrityResult.CouldNotRun;
                results.Add(IntegrityResult.CouldNotRun);
                AddDetail(ex.Message);
            }
        }
        // Worst first: RepairRecommended, RepairScheduled, CouldNotRun, Repaired, then NoProblems.
        // For example, drive C scheduled and drive D repaired gives RepairScheduled, so the
        // summary talks about the restart.
        var worst = results.Contains(IntegrityResult.RepairRecommended) ? IntegrityResult.RepairRecommended
            : results.Contains(IntegrityResult.RepairScheduled) ? IntegrityResult.RepairScheduled
                : results.Contains(IntegrityResult.CouldNotRun) ? IntegrityResult.CouldNotRun
                    : results.Contains(IntegrityResult.Repaired) ? IntegrityResult.Repaired
                        : IntegrityResult.NoProblems;
        FileSystem.Finish(worst, worst switch
        {
            IntegrityResult.RepairRecommended => repair ? "Some problems couldn't be fixed. Back up the drive's files; it may be failing." : "Problems found. Tick the drive and choose Repair.",
            IntegrityResult.RepairScheduled => "The Windows drive is repaired the next time the PC restarts.",
            IntegrityResult.CouldNotRun => "A drive couldn't be checked. See Details.",
            IntegrityResult.Repaired => "Errors were found and fixed.",
            _ => $"No file system errors on {rows.Count} {(rows.Count == 1 ? "drive" : "drives")}.",
        }, repair ? "Repaired" : "Checked");
        Status = "";
    }

    /// <summary>
    /// Used by the checks: without administrator rights the card says so instead of offering
    /// a restart.
    /// </summary>
    private bool CheckAdminQuiet(IntegrityCard card)
    {
        // Leaves the card finished with a note instead of opening a dialog, so a combined run
        // isn't interrupted by prompts.
        if (Elevation.IsAdministrator) return true;
        card.Finish(IntegrityResult.NotRun, "Needs administrator rights. Use Restart as Administrator, then check again.", "Tried");
        return false;
    }

    // ----- memory and the Windows store -----

    private void TestMemory()
    {
        // Doesn't go through Run: it only launches Windows' tool and doesn't wait for it. The
        // result is read later by CheckMemoryAsync.
        if (!Dialogs.Confirm(
                "Windows' Memory Diagnostic tests this PC's memory during a restart, before "
                + "Windows starts (10 to 20 minutes, longer with a lot of memory). It asks "
                + "whether to restart now or at the next start. Save your work first. "
                + "Afterwards, come back here and choose Check Last Result.",
                "Test Memory"))
        {
            return;
        }
        try
        {
            // Shell execution lets Windows handle the tool's own elevation and its restart prompt.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(IntegrityCheck.Sys("mdsched.exe")) { UseShellExecute = true });
            ActivityLog.Write("Integrity Check", "Memory Test: opened Windows' Memory Diagnostic");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Error code 1223 is passed over silently; any other Win32 failure is shown to the
            // user.
            if (ex.NativeErrorCode != 1223)
                Dialogs.Error("Windows' Memory Diagnostic couldn't be opened: " + ex.Message);
        }
    }

    private async Task CheckMemoryAsync()
    {
        Memory.Start("Looking for the last Memory Diagnostic result…");
        var raw = await Task.Run(() => IntegrityCheck.QueryEvents(IntegrityCheck.MemoryQueryArgs));
        // A null raw result means the log couldn't be read. A null parse result means the log was
        // read but held no memory test result.
        var result = raw is null ? null : IntegrityCheck.ParseMemoryResult(raw);
        if (raw is null)
        {
            Memory.Finish(IntegrityResult.CouldNotRun, "Windows' System log couldn't be read.", "Checked");
        }
        else if (result is null)
        {
            Memory.Finish(IntegrityResult.NotRun, "No memory test has run on this PC yet. Choose Test Memory to run one.", "Checked");
        }
        else if (result.ErrorsFound)
        {
            // The D format prints the test date as a long date in the current culture.
            Memory.Finish(IntegrityResult.RepairRecommended, $"The memory test on {result.When:D} found errors. A memory module may be failing; test again, then try one module at a time.", "Checked");
        }
        else
        {
            Memory.Finish(IntegrityResult.NoProblems, $"The memory test on {result.When:D} found no errors.", "Checked");
        }
    }

    private async Task RepairComponentStoreAsync()
    {
        if (!CheckAdmin("Windows Component Store"))
        {
            return;
        }
        // The warning runs only after rights are confirmed, so declining it leaves nothing
        // started.
        if (!Dialogs.Warn(
                "QuameRa will ask Windows to repair the store it keeps clean copies of "
                + "its own files in (System Files repairs come from here). This takes 10 to "
                + "30 minutes.",
                "Repair Windows Component Store",
                "Windows may download clean copies from Windows Update, so stay online. A repair "
                + "can't be stopped once started."))
        {
            return;
        }
        await Run(() => ComponentStoreAsync(true), canStop: false);
    }

    private async Task ComponentStoreAsync(bool repair)
    {
        if (!repair && !CheckAdminQuiet(ComponentStore)) return;
        var what = repair ? "Repair" : "Check";
        ComponentStore.Start(repair ? "Repairing. This can take 10 to 30 minutes…" : "Checking. This can take 5 to 15 minutes…");
        ToolRun run;
        try
        {
            // dism's arguments differ only by repair. On a start failure the card becomes
            // CouldNotRun, no report is saved and Status isn't cleared here.
            run = await RunTool(ComponentStore, "dism.exe", IntegrityCheck.DismArgs(repair), what);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AddDetail(ex.Message);
            ComponentStore.Finish(IntegrityResult.CouldNotRun,
                "Windows' dism.exe couldn't be started on this PC. See Details.",
                repair ? "Tried" : "Checked");
            return;
        }
        // Unlike sfc, the dism result uses both the exit code and the output lines.
        var result = IntegrityCheck.ReadDism(run.ExitCode, run.Lines, repair);
        Save(ComponentStore, what, run, result);
        ComponentStore.Finish(result,
            result switch
            {
                IntegrityResult.NoProblems => repair ? "Repair finished. Nothing was left to fix." : "No damage found.",
                IntegrityResult.Repaired => "Damage was found and repaired. Repair Windows System Files next.",
                IntegrityResult.RepairScheduled => "Restart the PC to finish the repair.",
                IntegrityResult.RepairRecommended => repair
                    ? "Windows couldn't get clean copies to repair with. Check the internet connection and try again. " + IntegrityCheck.DismError(run.Lines)
                    : "Damage found. Choose Repair.",
                IntegrityResult.Finished => "Finished. See Details for Windows' message.",
                _ => $"Windows' tool stopped with code {run.ExitCode}. See Details.",
            },
            repair ? "Repaired" : "Checked");
        Status = "";
    }

    private async Task RepairSystemFilesAsync()
    {
        if (!CheckAdmin("Windows System Files"))
        {
            return;
        }
        if (!Dialogs.Confirm(
                "QuameRa will ask Windows to check every protected Windows file and put back "
                + "a clean copy of any that are damaged or changed. This takes 10 to 30 minutes "
                + "and can't be stopped once started. Your own files, settings and programs "
                + "aren't touched.",
                "Repair Windows System Files"))
        {
            return;
        }
        // Everything runs in one non-stoppable Run. sfc repairs first. If it still reports
        // RepairRecommended and the user agrees, dism repairs the store, and sfc runs again only
        // if the store repair ended NoProblems or Repaired. Each tool run starts a fresh Details
        // log, so Details ends up showing only the last tool's output.
        await Run(async () =>
        {
            await SystemFilesAsync(true);
            if (SystemFiles.Result == IntegrityResult.RepairRecommended
                && Dialogs.Confirm(
                    "Windows couldn't fix some files because its own clean copies are damaged too. "
                    + "Repair the Windows Component Store (Windows may download clean copies from "
                    + "Windows Update), then repair System Files again?",
                    "Repair Further"))
            {
                await ComponentStoreAsync(true);
                if (ComponentStore.Result is IntegrityResult.NoProblems or IntegrityResult.Repaired)
                    await SystemFilesAsync(true);
            }
        }, canStop: false);
    }

    private async Task SystemFilesAsync(bool repair)
    {
        if (!repair && !CheckAdminQuiet(SystemFiles)) return;
        var what = repair ? "Repair" : "Check";
        SystemFiles.Start(repair ? "Repairing. This can take 10 to 30 minutes…" : "Checking. This can take 5 to 15 minutes…");
        ToolRun run;
        try
        {
            run = await RunTool(SystemFiles, "sfc.exe", IntegrityCheck.SfcArgs(repair), what);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AddDetail(ex.Message);
            SystemFiles.Finish(IntegrityResult.CouldNotRun, "Windows' sfc.exe couldn't be started on this PC. See Details.", repair ? "Tried" : "Checked");
            return;
        }
        // The sfc result is read from its output lines alone; the exit code isn't used.
        var result = IntegrityCheck.ReadSfc(run.Lines, repair);
        Save(SystemFiles, what, run, result);
        SystemFiles.Finish(result,
            result switch
            {
                IntegrityResult.NoProblems => "No damaged or changed Windows files.",
                IntegrityResult.Repaired => "Damaged files were found and repaired.",
                IntegrityResult.RepairScheduled => "Restart the PC to finish the repair, then check again.",
                IntegrityResult.RepairRecommended => repair
                    ? "Some files couldn't be repaired. Repair the Windows Component Store, then repair System Files again."
                    : "Damaged or changed files found. Choose Repair.",
                IntegrityResult.Finished => "Finished. See Details for Windows' message.",
                _ => "Windows couldn't run the check. Restart the PC and try again.",
            },
            repair ? "Repaired" : "Checked");
        Status = "";
    }

    private void RestartNow()
    {
        // Runs only after the user confirms, and logs the restart before calling Restart.
        if (!Dialogs.Confirm("Restart the PC now to finish the repairs? Save your work first.", "Restart Now")) return;
        ActivityLog.Write("Integrity Check", "Restarted to finish repairs");
        DriverTools.Restart(shutDown: false, firmwareSetup: false);
    }

    /// <summary>A progress target that passes each line straight on, on the thread it came from.</summary>
    private sealed class LineReport(Action<string> report) : IProgress<string>
    {
        /// <summary>
        /// Calls the callback straight away on whatever thread RunAsync reports from, without
        /// marshalling. This is why AddDetail locks its buffer and hands the text to the dispatcher
        /// itself.
        /// </summary>
        public void Report(string value) => report(value);
    }
}
