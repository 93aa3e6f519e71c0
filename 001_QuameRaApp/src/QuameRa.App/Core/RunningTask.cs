using System.Windows;
using QuameRa.App.ViewModels;
using QuameRa.Core.Util;

namespace QuameRa.App;

// One task in progress. Rough marks its percentage and time as estimates only.
public sealed class RunningTask : ObservableObject, IDisposable
{
    public DateTime Started { get; } = DateTime.UtcNow;
    private readonly ProgressClock _clock;

    // Created only by BackgroundTasks.Start.
    internal RunningTask(object? owner, string title)
    {
        Owner = owner;
        _title = title;
        // The clock counts from the same Started instant the task reports.
        _clock = new ProgressClock(Started);
    }

    private bool _rough;
    public bool Rough
    {
        get => _rough;
        set => OnUi(() =>
        {
            // Set is false when the value is unchanged, so no notifications go out for a no-op.
            if (!Set(ref _rough, value)) return;
            OnPropertyChanged(nameof(PercentText));
            OnPropertyChanged(nameof(TimeText));
        });
    }

    public string TimeText => _clock.Text(DateTime.UtcNow, Rough);

    // Called on the shared one-second Clock tick in BackgroundTasks. Only TimeText changes with time.
    internal void Tick() => OnPropertyChanged(nameof(TimeText));

    // Who started this task. BackgroundTasks.For picks out the latest task of one owner.
    public object? Owner { get; }

    private string _title;
    public string Title
    {
        get => _title;
        set => OnUi(() => Set(ref _title, value));
    }

    // Null means running with no known progress. Clamped here, so nothing where it is set
    // needs to remember to clamp.
    private double? _percent;
    public double? Percent
    {
        get => _percent;
        set => OnUi(() =>
        {
            // 104.7 becomes 100 and -2 becomes 0. Null stays null.
            var clamped = value is { } p ? Math.Clamp(p, 0, 100) : (double?)null;
            if (!Set(ref _percent, clamped)) return;
            // The clock only ever sees 0-100 or null, so its estimate never works from an
            // overshoot.
            _clock.Report(clamped, DateTime.UtcNow);
            OnPropertyChanged(nameof(TimeText));
            OnPropertyChanged("HasPercent");
            OnPropertyChanged(nameof(NoPercent));
            OnPropertyChanged(nameof(PercentValue));
            OnPropertyChanged(nameof(PercentText));
        });
    }

    public bool NoPercent => _percent is null;
    // 0 when the percentage is not known.
    public double PercentValue => Percent ?? 0;

    /// <summary>
    /// Floor keeps 99.9 at "99%" until the task really reaches 100. Rough gives "~42%".
    /// </summary>
    public string PercentText => Percent is { } p ? $"{(Rough ? "~" : "")}{Math.Floor(p):0}%" : "";

    // done/total, where a total of zero means not known and never a percentage.
    public void Step(long done, long total) => Percent = total > 0 ? 100.0 * done / total : null;

    /// <summary>
    /// Removes the task from BackgroundTasks.Running. Disposing again does nothing more.
    /// </summary>
    public void Dispose() => BackgroundTasks.End(this);

    // Runs a on the UI thread, where these properties are read.
    // Off the UI thread it posts and returns without waiting.
    private static void OnUi(Action a)
    {
        // BeginInvoke does not wait, so right after a setter runs off the UI thread, the getter
        // can still return the old value.
        var d = Application.Current?.Dispatcher;
        (d is null || d.CheckAccess() ? a : () => d.BeginInvoke(a))();
    }
}
