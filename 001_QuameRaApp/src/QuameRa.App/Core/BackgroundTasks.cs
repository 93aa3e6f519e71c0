using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace QuameRa.App;

// Every task in progress, in one list. For is how someone asks about their own task.
public static class BackgroundTasks
{
    public static ObservableCollection<RunningTask> Running { get; } = [];

    public static event Action? Changed;

    public static bool Any => Running.Count > 0;
    public static RunningTask Start(object? owner, string title)
    {
        var t = new RunningTask(owner, title);
        // OnUi waits here, so the task is already in Running by the time Start returns.
        OnUi(() =>
        {
            Running.Add(t);
            // The timer runs only while there is something to tick.
            if (!Clock.IsEnabled) Clock.Start();
            Changed?.Invoke();
        });
        return t;
    }

    internal static void End(RunningTask task) => OnUi(() =>
    {
        // A task already removed is ignored, so a second Dispose raises Changed no more.
        if (!Running.Remove(task)) return;
        if (Running.Count == 0) Clock.Stop();
        Changed?.Invoke();
    });

    // One timer on the UI thread Ticks every task, and stops when the list empties.
    private static readonly DispatcherTimer Clock = MakeClock();
    private static DispatcherTimer MakeClock()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) => { foreach (var task in Running) task.Tick(); };
        return t;
    }

    // Whichever of its tasks most recently started. Null for null.
    public static RunningTask? For(object? owner) =>
        owner is null ? null : Running.LastOrDefault(t => t.Owner == owner);

    public static bool ConfirmStop(string action = "Close")
    {
        if (!Any) return true;
        // Repeated titles are named once. "Update", "Scan", "Update" reads "Update and Scan", and
        // three names read "A, B and C".
        var names = Running.Select(t => t.Title).Distinct().ToList();
        var list = names.Count == 1 ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        // Only choosing the first button, "{action} Anyway", returns true.
        return Dialogs.Choose(MessageKind.Question,
            names.Count == 1 ? "A Task Is Still Running" : "Tasks Are Still Running",
            names.Count == 1
                ? $"A task is still running: {list}. {action} {AppInfo.Name} anyway?"
                : $"Some tasks are still running: {list}. {action} {AppInfo.Name} anyway?",
            $"{action} Anyway stops {(names.Count == 1 ? "it" : "them")} part way. Keep Open lets {(names.Count == 1 ? "it" : "them")} finish first.",
            new[] { $"{action} Anyway", "Keep Open" }, 1, 1) == 0;
    }

    // Runs a on the UI thread, waiting for it when called from another thread.
    private static void OnUi(Action a)
    {
        // With no Application, as at shutdown or outside WPF, a runs inline on the calling thread.
        var d = Application.Current?.Dispatcher;
        (d is null || d.CheckAccess() ? a : () => d.Invoke(a))();
    }
}
