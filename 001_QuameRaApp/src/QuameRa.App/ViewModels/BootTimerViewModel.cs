/*
 * Times a full restart and reports what slowed it down. RestartAndTime saves a pending mark in
 * `_state`, asks for QuameRa to reopen and restarts the PC. On the first visit after that,
 * EnsureLoaded reloads `_state` and checks with RestartHappened whether the PC has restarted
 * since. If it has, MeasureAsync runs Measure off the UI thread, merges Windows' boot log, saves
 * the state and calls ShowState to refresh every bound value. `_state` is the one object that is
 * loaded from, changed in and written back to `BootProbe.StateFile`, and the commands' enabled
 * state follows IsWaiting, IsMeasuring and HasReport.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using QuameRa.Core.Startup;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

using CoreBoot = QuameRa.Core.Tools.BootTimer;

namespace QuameRa.App.ViewModels;

/// <summary>
/// EnsureLoaded reads the saved state only once, because `_loaded` is set on its first call.
/// </summary>
public sealed class BootTimerViewModel : ObservableObject, ILoadOnFirstVisit
{
    readonly StartupViewModel _startup;
    readonly Action<string> _navigate;
    /// <summary>
    /// Starts empty and is replaced in EnsureLoaded by the loaded state. Each Save writes this
    /// whole object back to StateFile.
    /// </summary>
    BootTimerState _state = new();
    /// <summary>
    /// Holds a value only while MeasureAsync runs, so CancelTiming can stop the background wait. It
    /// is null otherwise, and then `?.` skips the Cancel call.
    /// </summary>
    CancellationTokenSource? _measuring;
    BootItemViewModel? _selected;
    bool _isWaiting, _isMeasuring, _loaded;

    public ObservableCollection<BootItemViewModel> Items { get; } = [];
    public ObservableCollection<BootHistoryBar> History { get; } = [];

    /// <summary>
    /// Highlighted rows.
    /// </summary>
    public IReadOnlyList<BootItemViewModel> Highlighted { get; set; } = [];

    public BootTimerViewModel(StartupViewModel startup, Action<string> navigate)
    {
        _startup = startup;
        _navigate = navigate;
        // The can-execute lambdas read IsWaiting, IsMeasuring and HasReport. Changed calls
        // InvalidateRequerySuggested so the buttons re-check whenever those flags change.
        RestartCommand = new RelayCommand(RestartAndTime, () => !IsMeasuring && !IsWaiting);
        CancelCommand = new RelayCommand(CancelTiming, () => IsWaiting || IsMeasuring);
        RefreshCommand = new RelayCommand(RefreshWindowsLog, () => HasReport && !IsMeasuring);
        ShowInStartupCommand = new RelayCommand(ShowInStartup,
            () => Selected is { IsStartupEntry: true });
        // Enabled only while a highlighted row is a startup entry with an empty Note.
        // DisableSelected sets the Note to "Turned Off", which takes that row out of the test.
        DisableCommand = new RelayCommand(DisableSelected,
            () => Highlighted.Any(r => r is { IsStartupEntry: true, Note: "" }));
        ClearHistoryCommand = new RelayCommand(ClearHistory,
            () => HasReport || _state.History.Count > 0);
    }

    public ICommand RestartCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ShowInStartupCommand { get; }
    public ICommand DisableCommand { get; }
    public ICommand ClearHistoryCommand { get; }

    public BootItemViewModel? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public bool IsAdministrator => Elevation.IsAdministrator;
    /// <summary>
    /// Set returns whether the value really changed, so the derived flags and commands are
    /// refreshed only on an actual change.
    /// </summary>
    public bool IsWaiting { get => _isWaiting; private set { if (Set(ref _isWaiting, value)) Changed(); } }
    public bool IsMeasuring { get => _isMeasuring; private set { if (Set(ref _isMeasuring, value)) Changed(); } }
    public bool IsTiming => IsWaiting || IsMeasuring;
    public bool HasReport => _state.Last is not null;
    public bool ShowIntro => !HasReport && !IsWaiting && !IsMeasuring;
    public bool ShowReport => HasReport && !IsMeasuring;
    /// <summary>
    /// True only with two or more bars.
    /// </summary>
    public bool HasHistory => History.Count > 1;

    void Changed()
    {
        foreach (var c in new[] { nameof(IsTiming), nameof(HasReport), nameof(ShowIntro), nameof(ShowReport), nameof(HasHistory) })
            OnPropertyChanged(c);
        CommandManager.InvalidateRequerySuggested();
    }

    string _progress = "", _windowsLine = "", _summary = "";
    public string Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>
    /// These are empty strings without a report. WindowsStart and DesktopLoad show "Not Measured"
    /// when their phase is null.
    /// </summary>
    public string Total => _state.Last is { } r ? CoreBoot.Format(r.Total) : "";
    public string Shutdown => _state.Last is { } r ? CoreBoot.Format(r.ShutdownAndRestart) : "";
    public string WindowsStart => _state.Last?.WindowsStarting is { } t ? CoreBoot.Format(t) : "Not Measured";
    public string DesktopLoad => _state.Last?.DesktopLoading is { } t ? CoreBoot.Format(t) : "Not Measured";
    public string Measured => _state.Last is { } r ? $"Timed on {r.RequestedUtc.ToLocalTime():f}." : "";

    public GridLength ShutdownWidth => Star(_state.Last?.ShutdownAndRestart);
    public GridLength WindowsWidth => Star(_state.Last?.WindowsStarting);
    public GridLength DesktopWidth => Star(_state.Last?.DesktopLoading);
    /// <summary>
    /// Each phase's seconds become its star weight, floored at 0.01 so a missing phase still gets a
    /// positive weight. For example, 20 s, 30 s and null give 20*, 30* and 0.01*.
    /// </summary>
    static GridLength Star(TimeSpan? t) => new(Math.Max(t?.TotalSeconds ?? 0, 0.01), GridUnitType.Star);

    public string WindowsLine { get => _windowsLine; private set => Set(ref _windowsLine, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    // ---- Kick off the measurement ------------------------------------------

    void RestartAndTime()
    {
        if (!Dialogs.Confirm("""
            QuameRa will restart this PC now and time how long it takes to be ready again.

            Save your work and close your programs first. After you sign in, QuameRa opens by itself, waits for the PC to settle and shows the report. Restart now?
            """, "Restart and Time")) return;

        // PendingBootUtc records the current boot time, which EnsureLoaded later passes with the
        // state to RestartHappened. PendingSinceUtc becomes the report's request time.
        _state.PendingSinceUtc = DateTime.UtcNow;
        _state.PendingBootUtc = BootProbe.BootUtc;
        try
        {
            // The state is saved and reopening is switched on before Restart, so both are in place
            // across the reboot. IsWaiting is set only if Restart returned without throwing.
            Core.Tools.BootTimer.Save(BootProbe.StateFile, _state);
            BootProbe.SetReopen(true);
            ActivityLog.Write("Boot Timer", "Restarted the PC to time the start");
            BootProbe.Restart();
            IsWaiting = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            // On failure the pending marks are undone, reopening is switched off and the cleared
            // state is saved. Try swallows these steps' own file or access errors, so the error
            // dialog still appears.
            _state.PendingSinceUtc = _state.PendingBootUtc = null;
            Try(() => BootProbe.SetReopen(false));
            Try(() => Core.Tools.BootTimer.Save(BootProbe.StateFile, _state));
            Dialogs.Error($"The PC couldn't be restarted:\n\n{ex.Message}");
        }
    }

    void CancelTiming()
    {
        // Cancelling wakes the wait in Measure, which then throws OperationCanceledException that
        // EnsureLoaded swallows. The page is reset here directly instead.
        _measuring?.Cancel();
        _state.PendingSinceUtc = _state.PendingBootUtc = null;
        Try(() => BootProbe.SetReopen(false));
        Save();
        IsWaiting = false;
        IsMeasuring = false;
        ShowState();
    }

    /// <summary>
    /// Reads what was saved the first time the page is shown. After the restart Restart and Time
    /// asked for, Windows reopens QuameRa on this page, and this is where the timing goes on.
    /// </summary>
    public async void EnsureLoaded()
    {
        // The flag is set before loading, so a second visit does nothing.
        if (_loaded) return;
        _loaded = true;
        _state = CoreBoot.Load(BootProbe.StateFile);
        // Without a restart since the pending mark, only the saved report is shown. IsWaiting is
        // set when a restart was asked for but has not happened yet.
        if (!CoreBoot.RestartHappened(_state, BootProbe.BootUtc))
        {
            IsWaiting = _state.PendingSinceUtc is not null;
            ShowState();
            return;
        }
        // Reopening is switched off before measuring, whatever the outcome of the measurement.
        Try(() => BootProbe.SetReopen(false));
        IsMeasuring = true;
        try { await MeasureAsync(); }
        catch (OperationCanceledException) { }     // Cancel has already put the page back
    }

    // ---- Measure and report --------------------------------------------------

    async Task MeasureAsync()
    {
        // `_measuring` points at the same source the using declaration owns. The finally block
        // clears it before the source is disposed at the end of the method.
        using var cts = _measuring = new CancellationTokenSource();
        // Progress<T> is created on the UI thread, so each report is posted back there before it
        // sets the bound Progress text.
        var progress = new Progress<string>(s => Progress = s);
        // Falls back to the current time when no pending mark was saved.
        var since = _state.PendingSinceUtc ?? DateTime.UtcNow;
        BootReport report;
        try
        {
            var token = cts.Token;
            report = await Task.Run(() => Measure(since, progress, token));
        }
        finally
        {
            _measuring = null;
            IsWaiting = false;
            IsMeasuring = false;
        }
        // Removes history entries whose request time is within 10 hours of this one, in either
        // direction. For a 09:00 request, an 08:30 entry is removed, while one from 20:00 the day
        // before (13 h earlier) stays.
        _state.History.RemoveAll(r => Math.Abs((r.RequestedUtc - report.RequestedUtc).TotalHours) < 10);
        // The Windows log is merged into the report before Finish and Save.
        MergeWindowsLog(report);
        CoreBoot.Finish(_state, report);
        Save();
        ShowState();
    }

    // ---- Measuring, off the UI thread -----------------------------------------

    static BootReport Measure(DateTime requestedUtc, IProgress<string> progress, CancellationToken token)
    {
        var report = new BootReport { RequestedUtc = requestedUtc, BootUtc = BootProbe.BootUtc, SignInUtc = BootProbe.SignInUtc() };
        // Settling is timed only when the sign-in time is known and no more than LateAfterSignIn
        // has passed since. Otherwise ReadyUtc stays null, and ShowState adds the "opened too long
        // after sign-in" note.
        if (report.SignInUtc is { } signIn && DateTime.UtcNow - signIn <= CoreBoot.LateAfterSignIn)
        {
            // Polls once a second, for at most four minutes after sign-in.
            DateTime until = signIn + TimeSpan.FromMinutes(4);
            DateTime? calmSince = null;
            // The result of this first call is discarded.
            BootProbe.ProcessorBusy();                        // rearm the counter
            while (DateTime.UtcNow < until)
            {
                // Sleeps one second but wakes at once when cancellation is requested. The next
                // line then throws OperationCanceledException.
                token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                token.ThrowIfCancellationRequested();
                // A null reading counts as fully busy, which resets the calm streak.
                double busy = BootProbe.ProcessorBusy() ?? 1;
                // Calm is dated one second before the first quiet sample, and `??=` keeps that
                // earliest time while quiet lasts. Quiet samples at 10:00:01 through 10:00:05 give
                // calmSince 10:00:00, and the loop breaks at the 10:00:05 sample.
                if (busy < 0.15) calmSince ??= DateTime.UtcNow.AddSeconds(-1);
                else calmSince = null;
                if (calmSince is { } c && DateTime.UtcNow - c >= TimeSpan.FromSeconds(5)) break;
                progress.Report($"Waiting for the PC to settle. The processor is {busy:P0} busy, {CoreBoot.Format(DateTime.UtcNow - signIn)} after sign-in.");
            }
            // If the deadline passes without calm, the ready time is the moment the loop gave up.
            report.ReadyUtc = calmSince ?? DateTime.UtcNow;
        }
        progress.Report("Reading what each startup program used.");
        report.Items = Collect(report, BootProbe.StartupPrograms());
        return report;
    }

    /// <summary>
    /// Every startup program, plus any other program of this session that started between the sign-in
    /// (or the boot when the sign-in is unknown) and a few seconds after the PC settled.
    ///
    /// QuameRa itself is skipped, so that opening it isn't listed as a program that made the
    /// start slower.
    /// </summary>
    static List<BootItem> Collect(BootReport report, Dictionary<string, StartupItem> startup)
    {
        // Keyed by path, ignoring case, so several processes of one program merge into a single
        // row.
        var items = new Dictionary<string, BootItem>(StringComparer.OrdinalIgnoreCase);
        // The window runs from sign-in (or boot) to five seconds after ready (or now).
        DateTime windowStart = report.SignInUtc ?? report.BootUtc, windowEnd = (report.ReadyUtc ?? DateTime.UtcNow) + TimeSpan.FromSeconds(5);
        int mySession = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        string self = Environment.ProcessPath ?? "";

        foreach (var p in BootProbe.Processes())
        {
            // Skips processes with no path, those started before this boot, and QuameRa's own
            // executable.
            if (p.Path.Length == 0 || p.StartUtc < report.BootUtc || p.Path.Equals(self, StringComparison.OrdinalIgnoreCase)) continue;
            startup.TryGetValue(p.Path, out var entry);
            // A program that is not a startup entry is kept only if it runs in this session and
            // started inside the window, with five seconds of slack before its start.
            if (entry is null && (p.SessionId != mySession || p.StartUtc < windowStart - TimeSpan.FromSeconds(5) || p.StartUtc > windowEnd)) continue;
            if (!items.TryGetValue(p.Path, out var item))
            {
                // Start offset in seconds from the window start, rounded to 0.1 and clamped at 0.
                // A start 12.34 s after gives 12.3; one 3 s before gives 0.
                item = new() { Name = entry?.Name ?? ProgramName(p.Path), Kind = entry is not null ? "Startup Program" : "Other Program", Path = p.Path, StartupName = entry?.Name ?? "", StartedAfterSignIn = Math.Round(Math.Max(0, (p.StartUtc - windowStart).TotalSeconds), 1) };
                items[p.Path] = item;
            }
            // CPU and disk use are summed over all processes of the path, and the earliest start
            // is kept.
            item.CpuMs += p.CpuMs;
            item.DiskBytes += p.DiskBytes;
            double after = Math.Round(Math.Max(0, (p.StartUtc - windowStart).TotalSeconds), 1);
            if (after < item.StartedAfterSignIn) item.StartedAfterSignIn = after;
        }
        // Impact here comes from CPU and disk only, with delay 0. MergeWindowsLog recomputes it
        // once Windows reports a delay.
        foreach (var item in items.Values) item.Impact = CoreBoot.ImpactOf(item.CpuMs, item.DiskBytes, 0);
        // Startup programs are always kept. Other programs are kept only at Medium impact or
        // above.
        var rows = items.Values.Where(i => i.Kind == "Startup Program" || i.Impact >= BootImpact.Medium).ToList();

        // Startup entries with no running process are added with Impact None, so every startup
        // entry appears in the list.
        foreach (var (path, entry) in startup)
            if (!items.ContainsKey(path)) rows.Add(new() { Name = entry.Name, Kind = "Startup Program", Path = path, StartupName = entry.Name, Impact = BootImpact.None });

        return CoreBoot.Rank(rows);
    }

    static string ProgramName(string path)
    {
        // Uses the file description when it is non-blank, otherwise the file name.
        // `C:\Tools\sync.exe` without a description gives "sync".
        try { if (System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim() is { Length: > 0 } d) return d; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return Path.GetFileNameWithoutExtension(path);
    }

    // ---- Windows' own boot log ---------------------------------------------

    void RefreshWindowsLog()
    {
        // Does nothing when there is no report to add the log to.
        if (_state.Last is not { } r) return;
        MergeWindowsLog(r);
        Save();
        ShowState();
    }

    static void MergeWindowsLog(BootReport r)
    {
        // Leaves the report untouched unless the current boot matches the report's boot within
        // BootSlack.
        if ((r.BootUtc - BootProbe.BootUtc).Duration() > CoreBoot.BootSlack) return;
        var data = BootProbe.ReadWindowsLog(r.BootUtc, out bool read);
        // `|=` keeps the flag true once any read has succeeded.
        r.WindowsLogRead |= read;
        if (data is null) return;

        r.WindowsBootMs = data.BootMs;
        r.WindowsMainPathMs = data.MainPathMs;
        r.WindowsPostBootMs = data.PostBootMs;
        // Drops rows added by an earlier merge (any kind other than the two that Collect
        // produces), so repeated Refresh presses do not duplicate them.
        r.Items.RemoveAll(i => i.Kind is not ("Startup Program" or "Other Program"));
        foreach (var w in data.Items)
        {
            // Windows rows are matched by path. Rows with an empty path never match and are added
            // on their own.
            var mine = w.Path.Length > 0 ? r.Items.FirstOrDefault(i => i.Path.Equals(w.Path, StringComparison.OrdinalIgnoreCase)) : null;
            if (mine is not null)
            {
                // Keeps the larger delay and recomputes impact with it included.
                mine.DelayMs = Math.Max(mine.DelayMs, w.DelayMs);
                mine.Impact = CoreBoot.ImpactOf(mine.CpuMs, mine.DiskBytes, mine.DelayMs);
            }
            else r.Items.Add(w);
        }
        r.Items = CoreBoot.Rank(r.Items);
    }

    // ---- Showing the result --------------------------------------------------

    void ShowState()
    {
        Changed();
        foreach (var c in new[] { nameof(Total), nameof(Shutdown), nameof(WindowsStart), nameof(DesktopLoad), nameof(Measured), nameof(ShutdownWidth), nameof(WindowsWidth), nameof(DesktopWidth) })
            OnPropertyChanged(c);

        Items.Clear();
        History.Clear();

        // IsWaiting is only set true while PendingSinceUtc holds a value.
        if (IsWaiting)
            Progress = $"Waiting for the restart you started on {_state.PendingSinceUtc.Value.ToLocalTime():f}. "
                     + "If a program stopped Windows from restarting, close it and use Restart and Time again, or cancel.";

        // Without a report, the lists stay cleared.
        if (_state.Last is not { } r) return;

        foreach (var item in r.Items) Items.Add(new(item));
        // Icons are loaded by path for a snapshot of the rows and assigned to each row as they
        // arrive.
        FileIcons.LoadInto(Items.ToList(), i => i.Item.Path, (i, icon) => i.Icon = icon);

        int slow = r.Items.Count(i => i.Impact == BootImpact.High);
        Summary = r.Items.Count == 0
                      ? "Nothing slowed this start down that Windows lets QuameRa see."
                      : $"{r.Items.Count} item{(r.Items.Count == 1 ? "" : "s")}, slowest first. {slow} had a high impact. "
                        + "Turning off startup programs you don't need right away makes the next start quicker.";

        // The first matching arm wins: Windows data present, then not administrator, then log read
        // but no data, then a different boot. As administrator on the same boot with the log not
        // yet read, the default arm asks for Refresh.
        WindowsLine = (r.WindowsBootMs, IsAdministrator, r.WindowsLogRead, ((r.BootUtc - BootProbe.BootUtc).Duration() <= CoreBoot.BootSlack)) switch
        {
            ( > 0, _, _, _) => "Windows' own measurement: "
                               + $"{CoreBoot.Format(TimeSpan.FromMilliseconds(r.WindowsBootMs))} to start, "
                               + $"{CoreBoot.Format(TimeSpan.FromMilliseconds(r.WindowsMainPathMs))} until the desktop showed and "
                               + $"{CoreBoot.Format(TimeSpan.FromMilliseconds(r.WindowsPostBootMs))} more until it settled.",
            (_, false, _, _) => "Restart as Administrator to add Windows' own boot measurement and the slowdowns it noticed.",
            (_, _, true, _) => "Windows writes its own boot measurement a few minutes after startup. Press Refresh to add it.",
            (_, _, _, false) => "Windows' own measurement can only be added before the next restart.",
            _ => "Press Refresh to add Windows' own boot measurement.",
        };
        // The note is prefixed whenever settling was not timed.
        if (r.SignInUtc is null || r.ReadyUtc is null)
            WindowsLine = "QuameRa opened too long after sign-in to time the desktop settling. " + WindowsLine;

        var recent = _state.History.TakeLast(CoreBoot.HistoryKept).ToList();
        // Bar height is 90 × seconds / highest, with at least 4. With highest 60 s, a 30 s restart
        // gives 45 and a 2 s restart gives 3, which is raised to 4. Highest is never below 1.
        double highest = Math.Max(1, recent.Select(b => b.TotalSeconds).DefaultIfEmpty(1).Max());
        foreach (var b in recent)
        {
            var when = b.RequestedUtc.ToLocalTime();
            var total = CoreBoot.Format(TimeSpan.FromSeconds(b.TotalSeconds));
            History.Add(new(when.ToString("MMM d"), total, Math.Max(4, 90 * b.TotalSeconds / highest), $"{when:f}: {total}"));
        }
        OnPropertyChanged(nameof(HasHistory));
    }

    // ---- Slowdowns that are startup programs, done from this view ---------------

    void ShowInStartup()
    {
        // Switches pages first, then filters the startup list by the row's entry name.
        if (Selected is not { IsStartupEntry: true } row) return;
        _navigate("startup");
        _startup.Filter = row.Item.StartupName;
    }

    void DisableSelected()
    {
        var rows = Highlighted.Where(r => r is { IsStartupEntry: true, Note: "" }).ToList();
        if (rows.Count == 0) return;

        var startup = StartupManager.List();
        bool needsAdministrator = false;
        foreach (var row in rows)
        {
            // If no enabled entry with that name is left, the row is marked turned off without any
            // change.
            if (startup.FirstOrDefault(i => i.Enabled && i.Name == row.Item.StartupName) is not { } item) { row.Note = "Turned Off"; continue; }
            try
            {
                StartupManager.SetEnabled(item, false);
                ActivityLog.Write("Startup", $"Turned off '{item.Name}' (Boot Timer)");
                row.Note = "Turned Off";
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                needsAdministrator = true;
            }
        }
        // Refreshes the startup page so it shows the new enabled states.
        _startup.RefreshCommand.Execute(null);
        if (needsAdministrator) Elevation.OfferRestart("Changing this entry needs administrator rights.");
    }

    // ---- Housekeeping ----------------------------------------------------------

    void ClearHistory()
    {
        if (!Dialogs.Confirm("Clear the latest report and the Recent Restarts chart?", "Clear Results")) return;
        // Clearing both Last and History makes HasReport false, so the intro shows again.
        _state.Last = null;
        _state.History.Clear();
        Save();
        ShowState();
    }

    /// <summary>
    /// Write errors are swallowed, so after a failed save only the in-memory state holds the
    /// change.
    /// </summary>
    void Save() => Try(() => Core.Tools.BootTimer.Save(BootProbe.StateFile, _state));

    /// <summary>
    /// Only file, access and security exceptions are swallowed; any other exception propagates to
    /// the caller.
    /// </summary>
    static void Try(Action a)
    {
        try { a(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
