/*
 * Lists the PC's drives as checkable rows and runs Windows' optimizer on the ticked ones, one
 * drive at a time. RefreshAsync fills Drives, and each row's IsChecked change re-raises AllChecked
 * so the header checkbox follows. Analyze and Optimize check for elevation, then hand their rows
 * to RunAsync with a step delegate that returns a problem message or null. IsBusy gates all four
 * commands, and CancelCommand cancels the token source that the current run created.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using QuameRa.Core.Tools;

namespace QuameRa.App.ViewModels;

public sealed class OptimizeViewModel : ObservableObject, ILoadOnFirstVisit
{
    public ObservableCollection<OptimizeRow> Drives { get; } = new();
    private CancellationTokenSource? _cts;
    private bool _loaded;

    public OptimizeViewModel()
    {
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => !IsBusy);
        // Analysis only applies to drives whose action is Defragment, so ticked TRIM-only drives
        // alone leave this disabled.
        AnalyzeCommand = new RelayCommand(() => AnalyzeAsync(),
            () => !IsBusy && Drives.Any(d => d.IsChecked && d.Drive.Action == OptimizeAction.Defragment));
        OptimizeCommand = new RelayCommand(() => OptimizeAsync(), () => !IsBusy && Drives.Any(d => d.IsChecked));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
    }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        // The refresh task is discarded, so later reloads happen only through RefreshCommand.
        _ = RefreshAsync();
    }

    public ICommand RefreshCommand { get; }
    public ICommand AnalyzeCommand { get; }
    public ICommand OptimizeCommand { get; }
    public ICommand CancelCommand { get; }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    private double _percent;
    public double Percent { get => _percent; private set => Set(ref _percent, value); }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    public bool? AllChecked
    {
        get
        {
            // Only rows that can be optimized count toward true: with two such rows both ticked it
            // is true, with one ticked it is null, and with nothing ticked it is false.
            if (Drives.Any(d => d.CanOptimize) && Drives.Where(d => d.CanOptimize).All(d => d.IsChecked)) return true;
            return Drives.Any(d => d.IsChecked) ? null : false;
        }
        set
        {
            // Both null and false clear every row, so clicking an indeterminate box unticks all.
            bool on = value == true;
            foreach (var d in Drives) d.IsChecked = on;
        }
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading Drives");
        try
        {
            Status = "Reading drives…";
            var drives = await Task.Run(DriveOptimizer.ListDrives);
            // Clearing waits until the new list has been read, so the old rows stay visible while
            // drives are being read.
            Drives.Clear();
            foreach (var d in drives.OrderBy(d => d.Root, StringComparer.OrdinalIgnoreCase))
            {
                var row = new OptimizeRow(d);
                // This keeps the tri-state header in step whenever a single row is ticked or
                // unticked.
                row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OptimizeRow.IsChecked)) OnPropertyChanged(nameof(AllChecked)); };
                Drives.Add(row);
            }
            OnPropertyChanged(nameof(AllChecked));
            Status = Drives.Count == 0 ? "No drives found." : "";
        }
        finally { IsBusy = false; }
    }

    // Defrag and TRIM both talk to Windows' own optimizer, and both refuse the unelevated version.
    private bool CheckAdmin()
    {
        if (Elevation.IsAdministrator) return true;
        Elevation.OfferRestart("Defrag and TRIM uses Windows' own optimizer, which needs administrator rights.");
        return false;
    }

    private async Task AnalyzeAsync()
    {
        if (!CheckAdmin()) return;
        var rows = Drives.Where(d => d.IsChecked && d.Drive.Action == OptimizeAction.Defragment).ToList();
        await RunAsync(rows, "Analyzing", async (row, pct, ct) =>
        {
            int? fragmented = await DriveOptimizer.AnalyzeAsync(row.Drive, pct, ct);
            // From ten per cent fragmented on, a defrag is recommended.
            row.Status = fragmented is { } v
                ? $"{v}% Fragmented" + (v >= 10 ? ", Defragment Recommended" : "")
                : "Analyzed";
            // Analysis never adds to the problem list; an unreadable result just shows as
            // "Analyzed".
            return null;
        });
    }

    private async Task OptimizeAsync()
    {
        if (!CheckAdmin()) return;
        await RunAsync(Drives.Where(d => d.IsChecked).ToList(), "Optimizing", async (row, pct, ct) =>
        {
            // Text progress from the optimizer is ignored; only the percentage reaches the row.
            int code = await DriveOptimizer.OptimizeAsync(row.Drive, pct, new Progress<string>(_ => { }), ct);
            row.Status = code == 0
                ? row.Drive.Action == OptimizeAction.Defragment ? "Defragmented"
                : row.Drive.Action == OptimizeAction.Trim ? "Trimmed" : "Optimized"
                : $"Not Finished (Code {code})";
            return code == 0 ? null
                : $"{row.Drive.Letter}: {row.Drive.ActionName} didn't finish (Windows' optimizer stopped with code {code}).";
        });
    }

    // One drive after another, so the status always names the drive actually being worked on.
    // A failing drive is noted and the rest still run.
    private async Task RunAsync(List<OptimizeRow> rows, string verb, Func<OptimizeRow, IProgress<int>, CancellationToken, Task<string?>> step)
    {
        // An empty selection returns before IsBusy is set or a token source is created.
        if (rows.Count == 0) return;
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, verb + " Drives");
        _cts = new CancellationTokenSource();
        var problems = new List<string>();
        int done = 0;
        try
        {
            foreach (var row in rows)
            {
                // Cancellation is checked between drives, and the drive in progress receives the
                // token.
                if (_cts.IsCancellationRequested) break;
                row.Status = verb + "…";
                row.Percent = 0;
                // The callbacks capture this copy instead of done, so progress reported late still
                // counts against this drive's position.
                int index = done;
                task.Step(index, rows.Count);
                var progress = new Progress<int>(v =>
                {
                    row.Percent = v;
                    row.Status = $"{verb}… {v}%";
                    // Overall progress counts finished drives plus the current fraction: with
                    // three drives and the second at 50%, it is 100 * (1 + 0.5) / 3 = 50.
                    Percent = 100.0 * (index + v / 100.0) / rows.Count;
                    task.Percent = Percent;
                    Status = $"{verb} {row.Drive.Letter}: ({row.Drive.ActionName}), drive {index + 1} of {rows.Count}";
                });
                Status = $"{verb} {row.Drive.Letter}: ({row.Drive.ActionName}), drive {index + 1} of {rows.Count}";
                try
                {
                    string? problem = await step(row, progress, _cts.Token);
                    if (problem != null) problems.Add(problem);
                    row.Percent = 100;
                }
                catch (OperationCanceledException) { row.Status = "Stopped"; }
                catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Only IO, invalid-operation and Win32 errors are caught here; any other
                    // exception leaves RunAsync, ending the run, with IsBusy still reset by the
                    // finally block.
                    row.Status = "Not Finished";
                    problems.Add(row.Drive.Letter + ": " + ex.Message);
                }
                // The count also includes drives that stopped or failed, because done moves on
                // after every attempt.
                done++;
            }
            Percent = 100;
            // Cancellation wins over problems, and problems win over the success summary, so the
            // done count is shown only for a clean run.
            Status = _cts.IsCancellationRequested ? "Stopped. Drives already finished keep their changes."
                : problems.Count > 0 ? string.Join("\n", problems)
                : $"Done. {done} {(done == 1 ? "drive" : "drives")} finished.";
        }
        finally { IsBusy = false; }
    }
}
