using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class SystemInfoViewModel : ObservableObject, ILoadOnFirstVisit
{
    bool _loaded;
    bool _showAdvanced;         // false = Summary (default), true = Advanced
    bool _summaryBusy;          // reading the everyday overview
    bool _advancedBusy;         // reading the detailed listing
    bool _summaryLoaded;
    bool _advancedLoaded;
    // Set when the user clicks Stop, so the panel can say "stopped" instead
    // of spinning. Cleared by Refresh, a tab change and a manual save.
    bool _stopped;
    bool _exporting;            // a save is in flight: re-entry is refused at once

    Task? _summaryTask;
    Task? _advancedTask;
    CancellationTokenSource? _cts;
    double _progressValue;
    string? _lastReport;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    // One drive that won't answer must not hold the whole tab hostage: a
    // network share on a roaming laptop, an asleep external, a card reader
    // someone forgot in a drawer. After this long it gets a line of its own
    // saying so, and the rest of the tab goes on being read.
    static readonly TimeSpan DriveWait = TimeSpan.FromSeconds(5);

    IReadOnlyList<SystemFact> _facts = System.Array.Empty<SystemFact>();
    IReadOnlyList<SystemFact> _advancedFacts = System.Array.Empty<SystemFact>();
    string _progressText = "";
    string _status = "";

    public IReadOnlyList<ReportFormatOption> ReportFormats { get; } =
        SystemReport.Formats.Select(f => new ReportFormatOption(f.Format, f.Name)).ToList();

    public SystemInfoViewModel()
    {
        // Refresh is disabled while either pass runs, and Stop is enabled only then.
        RefreshCommand = new RelayCommand(Refresh, () => !IsBusy);
        CancelCommand = new RelayCommand(Cancel, () => IsBusy);
        CopyCommand = new RelayCommand(() =>
        {
            if (ClipboardHelper.CopyOrExplain(SystemReport.ToText(CurrentFacts,
                    $"{AppInfo.Name} {AppInfo.VersionName}: System Information")))
                Status = "Copied. Paste it wherever you need it; nothing was sent anywhere.";
        }, () => CurrentFacts.Count > 0);
        // The report holds both lists, in the chosen format. Exporting before
        // the figures have arrived would save an empty report, so the button
        // waits for the data and says so while it does.
        ExportCommand = new RelayCommand(Export, () => !_exporting);
        OpenReportCommand = new RelayCommand(() =>
        {
            // The report is shown only if the file is still on disk.
            if (LastReport is not null && File.Exists(LastReport)) Elevation.ShowInExplorer(LastReport);
        });
        OpenReportsFolderCommand = new RelayCommand(() => Elevation.OpenFolder(Settings.Data.Reports));
    }

    /// <summary>
    /// Kick off the quick summary the first time the user looks at the page.
    /// Called by the shell's "first time onto a page" hook; the advanced scan
    /// stays demand-driven.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        // Only the summary starts here; the detail list waits for its tab or an export.
        _summaryTask = LoadSummaryAsync(NewToken());
    }

    /// <summary>The everyday overview (Windows, processor, memory, drives).</summary>
    public IReadOnlyList<SystemFact> Facts { get => _facts; private set { _facts = value; OnStateChanged(); } }

    /// <summary>The detailed listing (every hardware device, performance, drivers…).</summary>
    public IReadOnlyList<SystemFact> AdvancedFacts { get => _advancedFacts; private set { _advancedFacts = value; OnStateChanged(); } }

    /// <summary>What's currently on display — the active tab's list.</summary>
    public IReadOnlyList<SystemFact> CurrentFacts => ShowAdvanced ? AdvancedFacts : Facts;

    public ICommand RefreshCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand OpenReportCommand { get; }
    public ICommand OpenReportsFolderCommand { get; }

    /// <summary>True on the Advanced tab (more detail, longer to gather).</summary>
    public bool ShowAdvanced
    {
        get => _showAdvanced;
        set
        {
            // Set returns false when the value didn't change, so re-selecting the same tab starts
            // nothing.
            if (!Set(ref _showAdvanced, value)) return;
            OnPropertyChanged(nameof(ShowSummary));
            Status = "";
            // Only a list that has never loaded is read on a tab change. A loaded list is reread
            // only by Refresh.
            if (value && !_advancedLoaded && !_advancedBusy)
            {
                Stopped = false;
                _advancedTask = LoadAdvancedAsync(NewToken());
            }
            if (!value && !_summaryLoaded && !_summaryBusy)
            {
                Stopped = false;
                _summaryTask = LoadSummaryAsync(NewToken());
            }
            OnStateChanged();
        }
    }

    /// <summary>True on the Summary tab (the everyday overview).</summary>
    public bool ShowSummary { get => !ShowAdvanced; set => ShowAdvanced = !value; }

    /// <summary>True while either gathering pass is running (Refresh disabled).</summary>
    public bool IsBusy => _summaryBusy || _advancedBusy;

    /// <summary>True while the active tab's own read is running.</summary>
    public bool ShowLoading => ShowAdvanced ? _advancedBusy : _summaryBusy;

    /// <summary>True when the read was stopped and there's no list to show.</summary>
    public bool ShowStopped => !ShowLoading && _stopped && CurrentFacts.Count == 0;

    /// <summary>True when there's a list to show (not loading, not stopped).</summary>
    public bool ShowList => !ShowLoading && !ShowStopped;

    bool Stopped { get => _stopped; set { _stopped = value; OnStateChanged(); } }

    /// <summary>What the active tab is doing right now ("Reading drivers (12 of 40)…").</summary>
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }

    /// <summary>0–100 while reading the detailed listing.</summary>
    public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }

    /// <summary>The summary pass has no honest percentage, so its bar marquees.</summary>
    public bool ProgressIsIndeterminate => !ShowAdvanced;

    void OnStateChanged()
    {
        OnPropertyChanged(nameof(Facts));
        OnPropertyChanged(nameof(AdvancedFacts));
        OnPropertyChanged(nameof(CurrentFacts));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(ShowLoading));
        OnPropertyChanged(nameof(ShowStopped));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(ProgressIsIndeterminate));
        OnPropertyChanged(nameof(ProgressText));
        // The derived flags have no fields of their own, so each one is raised here. The requery
        // makes WPF re-evaluate every command's CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// One cancellation source covers both passes, so Stop ends whichever is
    /// running without the other carrying on behind it. Every new pass takes
    /// the live source (a fresh one once the old one is cancelled).
    /// </summary>
    CancellationToken NewToken()
    {
        // Passes started together share one live source. After Stop, the next pass gets a fresh
        // source, so it isn't born cancelled.
        if (_cts is null || _cts.IsCancellationRequested)
            _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    public string Status { get => _status; private set => Set(ref _status, value); }

    public string? LastReport { get => _lastReport; private set { Set(ref _lastReport, value); OnPropertyChanged(nameof(HasReport)); } }
    public bool HasReport => LastReport is not null;

    /// <summary>Where exported reports go; shown on the card so nothing is hidden.</summary>
    public string ReportsFolder => Settings.Data.Reports;

    /// <summary>The format the next report is saved in (remembered between runs).</summary>
    public ReportFormat ReportFormat
    {
        get => Settings.Current.ReportFormat;
        set
        {
            if (Settings.Current.ReportFormat == value) return;
            Settings.Current.ReportFormat = value;
            try { Settings.Current.Save(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or InvalidOperationException or IOException) { }
            OnPropertyChanged(nameof(ReportFormat));
        }
    }

    void Refresh()
    {
        Status = "";
        Stopped = false;
        var token = NewToken();
        _summaryTask = LoadSummaryAsync(token);              // always keep the lean summary ready
        // The detail list is reread only once it has been loaded before or while its tab is
        // showing; otherwise it stays demand-driven.
        if (_advancedLoaded || ShowAdvanced)
            _advancedTask = LoadAdvancedAsync(token);        // refresh the detail list too if it's in play
    }

    void Cancel()
    {
        // Both passes hold this source's token, so both end together.
        _cts?.Cancel();
        Stopped = true;
        ActivityLog.Write("System Information", "Reading was cancelled");
    }

    /// <summary>The everyday overview: Windows, the processor, memory and each drive.</summary>
    private async Task LoadSummaryAsync(CancellationToken ct)
    {
        _summaryBusy = true;
        // The background entry is disposed when the method returns, after the finally block.
        using var task = BackgroundTasks.Start(this, "Reading System Information");
        ProgressText = "Reading Windows, the processor, memory and each drive…";
        OnStateChanged();
        try
        {
            var facts = await CollectSummaryAsync(ct);
            // A result that arrives after Stop is thrown away, so the list already shown stays as
            // it was.
            ct.ThrowIfCancellationRequested();
            Facts = facts;
            _summaryLoaded = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ActivityLog.Error("System Information", ex);
            Status = "Some details couldn't be read.";
        }
        finally
        {
            // Cleared on every outcome, so a failed or stopped pass never leaves Refresh disabled.
            _summaryBusy = false;
            OnStateChanged();
        }
    }

    /// <summary>
    /// The detailed listing, gathered section by section off the UI thread.
    /// The bar shows real progress while the rows still fill in one at a time,
    /// and Stop takes effect at the next section boundary instead of spinning.
    /// </summary>
    private async Task LoadAdvancedAsync(CancellationToken ct)
    {
        _advancedBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading System Details");
        ProgressValue = 0;
        ProgressText = "Reading details…";
        OnStateChanged();

        // Progress<T> marshals to the UI thread, so the closure below never
        // touches a view-model field while another thread is updating it.
        IProgress<(string Group, int Done, int Total)> report = new Progress<(string Group, int Done, int Total)>(p =>
        {
            // A report queued before Stop can still arrive afterwards. Dropping it keeps the bar
            // and text from moving once the pass is stopped.
            if (ct.IsCancellationRequested) return;
            // Done counts finished sections and Total counts all of them, so 12 of 40 gives a bar
            // at 30 while the text reads "13 of 40", naming the section now being read. A Total of
            // 0 gives 0 rather than dividing by zero.
            ProgressValue = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
            task.Step(p.Done, p.Total);
            // An empty group name marks the step after the last section.
            ProgressText = p.Group.Length == 0
                ? "Finishing…"
                : $"Reading {p.Group} ({p.Done + 1} of {p.Total})…";
        });

        try
        {
            var facts = await Task.Run(() => SystemDetails.Collect((group, done, total) =>
            {
                report.Report((group, done, total));
            }, ct), ct).WaitAsync(ct);
            // A result that arrives after Stop is thrown away, so the list already shown stays as
            // it was.
            ct.ThrowIfCancellationRequested();
            AdvancedFacts = facts;
            _advancedLoaded = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ActivityLog.Error("System Information", ex);
            Status = "Some details couldn't be read.";
        }
        finally
        {
            _advancedBusy = false;
            OnStateChanged();
        }
    }

    /// <summary>
    /// Save both lists in the chosen format. If a pass is running, wait for it
    /// and export whatever came back rather than refusing. Reentry is refused
    /// separately.
    /// </summary>
    private async void Export()
    {
        // Set before the first await, so a second click is refused while this save is still
        // waiting on a pass.
        _exporting = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The page's own "first visit" hook may not have run if the user went
            // straight to a command, so make sure the summary pass has at least started.
            if (!_loaded) EnsureLoaded();
            // The tasks started here get the same live token as anything already running, so Stop
            // still ends them all.
            if (!_summaryLoaded && !_summaryBusy) _summaryTask = LoadSummaryAsync(NewToken());
            if (!_advancedLoaded && !_advancedBusy) _advancedTask = LoadAdvancedAsync(NewToken());
            Stopped = false;
            if (IsBusy) Status = "Reading details first…";

            // Neither load task lets an exception out except OutOfMemoryException, so a stopped or
            // failed pass just returns here.
            if (_summaryTask is not null) await _summaryTask;
            if (_advancedTask is not null) await _advancedTask;

            // The loaded flags are only ever set, never cleared. Lists from an earlier successful
            // pass therefore still count, even if the latest refresh was stopped.
            if (!_summaryLoaded || !_advancedLoaded)
            {
                Status = "Reading was stopped, so no report was saved. Click Refresh, then Export Report again.";
                return;
            }
            SaveReport();
        }
        finally
        {
            _exporting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void SaveReport()
    {
        var format = ReportFormat;
        var now = System.DateTime.Now;
        var title = $"{AppInfo.Name} {AppInfo.VersionName}: System Report for {System.Environment.MachineName}";
        try
        {
            // Summary rows come first, then the detailed rows, in the chosen format.
            var text = SystemReport.Create(format, Facts.Concat(AdvancedFacts), title, now, CurrentStyle());
            System.IO.Directory.CreateDirectory(Settings.Data.Reports);
            var path = System.IO.Path.Combine(Settings.Data.Reports, SystemReport.FileName(now, format));
            // Text formats get a UTF-8 byte order mark; HTML is written without one.
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(format != ReportFormat.Html));
            LastReport = path;
            Status = "Saved " + System.IO.Path.GetFileName(path) + " in Reports.";
            ActivityLog.Write("System Information", "Exported a " + SystemReport.Extension(format).TrimStart('.').ToUpperInvariant()
                                                  + " report: " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Status = "";
            Dialogs.Error("The report couldn't be saved in " + Settings.Data.Reports + ".\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// The colours the page is using right now, so the saved page matches it.
    /// Resources, not constants: the copy would otherwise look nothing like
    /// the screen you asked it to stand for.
    /// </summary>
    private static ReportStyle CurrentStyle()
    {
        // Only red, green and blue are kept; alpha is dropped. A missing or non-solid brush gives
        // an empty string.
        string Hex(string key) =>
            Application.Current.TryFindResource(key) is System.Windows.Media.SolidColorBrush b
                ? $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}"
                : "";
        var font = Application.Current.TryFindResource("FontBody") as System.Windows.Media.FontFamily;
        return new ReportStyle(
            Background: Hex("Bg"), Surface: Hex("Surface"), Text: Hex("Text"), Muted: Hex("Muted"),
            Line: Hex("Line"), Accent: Hex("Accent"), AccentText: Hex("AccentText"),
            Font: font?.Source ?? "");
    }

    /// <summary>
    /// The everyday overview gathered off the UI thread, in a fixed order.
    /// Drives are questioned in parallel, each on its own clock, so a drive
    /// that won't answer costs only its own line.
    /// </summary>
    private static async Task<List<SystemFact>> CollectSummaryAsync(CancellationToken ct)
    {
        // ToList forces the lazy Basics iterator inside Task.Run, so its registry and kernel reads
        // happen off the UI thread.
        var facts = await Task.Run(() => Basics().ToList(), ct).WaitAsync(ct);

        var drives = await Task.Run(DriveInfo.GetDrives, ct).WaitAsync(ct);
        var jobs = drives.Select(async d =>
        {
            // Drive "C:\" becomes "Drive C".
            var name = "Drive " + d.Name.TrimEnd('\\').TrimEnd(':');
            try
            {
                // A timeout becomes a line of its own. Cancellation is not caught here, so it ends
                // the whole WhenAll. A read that timed out keeps running on its pool thread, and
                // its result is ignored.
                var line = await Task.Run(() => DriveLine(d)).WaitAsync(DriveWait, ct);
                return (name, line);
            }
            catch (TimeoutException)
            {
                ActivityLog.Write("System Information", $"{name} didn't answer within {DriveWait.TotalSeconds:0} seconds");
                // The cast gives this branch the same tuple type as the nullable result of
                // DriveLine.
                return (name, line: (string?)"Didn't answer in time (asleep, busy or disconnected). Click Refresh to try again.");
            }
        });

        // Drives that can't be read (not ready, no access) are left out.
        facts.AddRange((await Task.WhenAll(jobs)).Where(l => l.line is not null)
                           .Select(l => new SystemFact("Drives", l.name, l.line!)));

        // Which release is running, and how, so a copied or saved figure says
        // what produced it.
        facts.Add(new SystemFact(AppInfo.Name, "Version", AppInfo.VersionName));
        facts.Add(new SystemFact(AppInfo.Name, "Install Type", InstallKinds.Describe(Integration.Kind)));
        facts.Add(new SystemFact(AppInfo.Name, ".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));
        facts.Add(new SystemFact(AppInfo.Name, "Running As", Elevation.IsAdministrator ? "Administrator" : "Standard user"));
        return facts;
    }

    /// <summary>
    /// One drive as a single line, or <c>null</c> when there's nothing to say
    /// (an empty card reader or optical drive is not ready). A drive asleep on a
    /// network share can take a while to answer <see cref="DriveInfo.IsReady"/>;
    /// the caller gives up after <see cref="DriveWait"/>.
    /// </summary>
    private static string? DriveLine(DriveInfo d)
    {
        try
        {
            if (!d.IsReady) return null;
            return $"{ByteSize.Format(d.AvailableFreeSpace)} free of {ByteSize.Format(d.TotalSize)} ({d.DriveFormat}, {d.DriveType})";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    private static IEnumerable<SystemFact> Basics()
    {
        // Real version + build from the registry (not the misleading "Version 6.2" from Environment.OSVersion).
        var build = ReadMachineValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? Environment.OSVersion.Version.Build.ToString();
        var edition = ReadMachineValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
        // Builds from 22000 on are labelled Windows 11 even where ProductName reads Windows 10.
        if (int.TryParse(build, out var b) && b >= 22000)
            edition = edition.Replace("Windows 10", "Windows 11");
        yield return new SystemFact("Windows", "Edition", edition);
        var display = ReadMachineValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        if (display != null) yield return new SystemFact("Windows", "Version", display);
        var ubr = ReadMachineValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        // Build and UBR join as, say, "22631" + "4460" → "22631.4460". Without UBR, the bare build
        // is shown.
        yield return new SystemFact("Windows", "Build", ubr != null ? build + "." + ubr : build);
        yield return new SystemFact("Windows", "Architecture", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
        // How long since the last restart.
        yield return new SystemFact("Windows", "Up Time",
            SystemReport.Uptime(TimeSpan.FromMilliseconds(Environment.TickCount64)));

        yield return new SystemFact("Computer", "Name", Environment.MachineName);
        yield return new SystemFact("Computer", "Processor",
            (ReadMachineValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "Unknown").Trim());
        yield return new SystemFact("Computer", "Logical Processors", Environment.ProcessorCount.ToString());
        if (Memory() is var (total, free))
        {
            yield return new SystemFact("Computer", "Memory", ByteSize.Format(total));
            yield return new SystemFact("Computer", "Memory Available", ByteSize.Format(free));
        }
    }

    // Reads one value under HKEY_LOCAL_MACHINE, or null when it can't be read.
    internal static string? ReadMachineValue(string key, string value)
    {
        // A missing key or value gives null through the ?. chain rather than an exception. A DWORD
        // value such as UBR comes back as decimal text.
        try { return Registry.LocalMachine.OpenSubKey(key)?.GetValue(value)?.ToString(); }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private static (long Total, long Free)? Memory()
    {
        // GlobalMemoryStatusEx requires Length to hold the struct size before the call: two uints
        // plus seven ulongs, 8 + 56 = 64 bytes.
        var s = new MemoryStatusEx { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MemoryStatusEx>() };
        // When the call fails this is null, and Basics leaves out both memory lines.
        return GlobalMemoryStatusEx(ref s) ? ((long)s.TotalPhys, (long)s.AvailPhys) : null;
    }
}

/// <summary>
/// One export format, with its own wording; shown by its label.
/// </summary>
public sealed record ReportFormatOption(ReportFormat Format, string Label)
{
    /// <summary>
    /// Combo boxes display an item through ToString.
    /// </summary>
    public override string ToString() => Label;
}
