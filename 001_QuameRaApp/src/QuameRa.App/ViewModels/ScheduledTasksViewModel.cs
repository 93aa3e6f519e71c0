/*
 * Backs the Scheduled Tasks tab. Refresh reads every task into _all, and Filter copies the ones to
 * show into Items, hiding Windows' own tasks unless ShowWindowsTasks is on. It then loads icons
 * and rewrites the summary. The first read waits until EnsureLoaded is called. Each action has two
 * commands: the "Selected" ones act on the ticked items in Items, and the "Row" ones act on
 * Highlighted. Delete and a confirmed restore both end by re-reading every task.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using QuameRa.Core.Tools;

namespace QuameRa.App.ViewModels;

/// <summary>Backs the Scheduled Tasks tab.</summary>
public sealed class ScheduledTasksViewModel : ObservableObject, ILoadOnFirstVisit
{
    private ScheduledTaskItem? _selected;
    private bool _loaded;
    private bool _showWindowsTasks;
    /// <summary>
    /// Built on first use through the Tally property rather than in the constructor.
    /// </summary>
    private CheckTally<ScheduledTaskItem>? _tally;

    // Every task that was read. Items holds the ones shown after Windows' own tasks are filtered out.
    private List<ScheduledTaskItem> _all = [];

    public ObservableCollection<ScheduledTaskItem> Items { get; } = [];
    /// <summary>
    /// The Row commands act on this list, and the Selected commands act on the ticked items
    /// instead.
    /// </summary>
    public IReadOnlyList<ScheduledTaskItem> Highlighted { get; set; } = [];

    public ScheduledTaskItem? Selected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>Whether Windows' own tasks are listed.</summary>
    public bool ShowWindowsTasks
    {
        get => _showWindowsTasks;
        // Filter runs again only when Set reports that the value actually changed.
        set { if (Set(ref _showWindowsTasks, value)) Filter(); }
    }

    private string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public ICommand BackUpSelectedCommand { get; }
    public ICommand DeleteSelectedCommand { get; }
    public ICommand BackUpRowCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand ShowProgramCommand { get; }
    public ICommand RefreshCommand { get; }

    public ICommand EnableSelectedCommand { get; }
    public ICommand DisableSelectedCommand { get; }
    public ICommand EnableRowCommand { get; }
    public ICommand DisableRowCommand { get; }

    public ScheduledTasksViewModel()
    {
        RefreshCommand = new RelayCommand(Refresh);
        // Can run only when at least one ticked task is currently off, so the command greys out
        // when enabling would change nothing.
        EnableSelectedCommand = new RelayCommand(
            () => SetPicked(true),
            () => Items.Any(i => i.IsChecked && !i.Enabled));
        DisableSelectedCommand = new RelayCommand(
            () => SetPicked(false),
            () => Items.Any(i => i.IsChecked && i.Enabled));
        // Only the highlighted rows that would change are passed on, copied with ToList so later
        // edits to Highlighted don't affect the loop.
        EnableRowCommand = new RelayCommand(
            () => SetRows(Highlighted.Where(i => !i.Enabled).ToList(), true),
            () => Highlighted.Any(i => !i.Enabled));
        DisableRowCommand = new RelayCommand(
            () => SetRows(Highlighted.Where(i => i.Enabled).ToList(), false),
            () => Highlighted.Any(i => i.Enabled));
        // The can-execute check lets this run only when Selected is non-null and has a program
        // path, which is what the ! operators rely on.
        OpenLocationCommand = new RelayCommand(() => Elevation.ShowInExplorer(Selected!.ProgramPath!), () => Selected is { HasProgram: true });
        // Takes the row as its parameter and does nothing for a task with no program file.
        ShowProgramCommand = new RelayCommand<ScheduledTaskItem>(t => { if (t.HasProgram) Elevation.ShowInExplorer(t.ProgramPath!); });
        BackUpSelectedCommand = new RelayCommand(() => BackUp(Items.Where(i => i.IsChecked).ToList()), () => Items.Any(i => i.IsChecked));
        DeleteSelectedCommand = new RelayCommand(() => Delete(Items.Where(i => i.IsChecked).ToList()), () => Items.Any(i => i.IsChecked));
        BackUpRowCommand = new RelayCommand(() => BackUp(Highlighted.ToList()), () => Highlighted.Count > 0);
        DeleteRowCommand = new RelayCommand(() => Delete(Highlighted.ToList()), () => Highlighted.Count > 0);
        RestoreCommand = new RelayCommand(OpenRestore);
    }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before Refresh, so later visits never reload even if the first read
        // failed; only RefreshCommand reads again.
        _loaded = true;
        Refresh();
    }

    /// <summary>
    /// Watches IsChecked on the items in Items and raises AllChecked whenever the tally changes.
    /// </summary>
    private CheckTally<ScheduledTaskItem> Tally => _tally ??= new CheckTally<ScheduledTaskItem>(Items, r => r.IsChecked, nameof(ScheduledTaskItem.IsChecked), () => OnPropertyChanged(nameof(AllChecked)));

    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // Both true and the mixed state (null) tick every row, so clicking a half-ticked
            // header ticks everything; only false clears them all.
            bool on = value != false;
            Tally.Bulk(() => { foreach (var i in Items) i.IsChecked = on; });
        }
    }

    private void Refresh()
    {
        // The whole list is replaced, so the previous item objects, their ticks and their loaded
        // icons are dropped.
        try { _all = ScheduledTaskTools.ReadAll(); }
        catch (Exception e) when (IsSchedulerError(e))
        {
            // Task Scheduler can fail in several ways; show a message instead of taking the tab down.
            _all = [];
            Summary = "Scheduled tasks couldn't be read on this PC.";
            // keepSummary stops Filter from overwriting the error message just set, while Items is
            // still emptied.
            Filter(keepSummary: true);
            return;
        }
        Filter();
    }

    /// <summary>Exceptions that mean Task Scheduler couldn't be read.</summary>
    internal static bool IsSchedulerError(Exception e) => e is COMException or UnauthorizedAccessException or InvalidCastException
        or NotImplementedException or NotSupportedException or ArgumentException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

    private void Filter(bool keepSummary = false)
    {
        Items.Clear();
        // Items is rebuilt from the same objects in _all, so switching the filter keeps each
        // task's tick and icon.
        foreach (var t in _all.Where(t => ShowWindowsTasks || !t.IsWindowsTask))
            Items.Add(t);

        OnPropertyChanged(nameof(AllChecked));
        // Icons are requested only for shown items that have a program file and no icon yet, so
        // showing a task again does not load its icon twice.
        FileIcons.LoadInto(Items.Where(i => i.NoIcon && i.HasProgram).ToList(), i => i.ProgramPath!, (i, icon) => i.Icon = icon);

        // Keeps an error message already shown in the summary.
        if (keepSummary) return;

        // For example, 40 tasks read and 30 shown gives "30 task(s) shown; 10 Windows task(s)
        // hidden." If every task is hidden, this still reports "0 task(s) shown" rather than "No
        // scheduled tasks found."
        int hidden = _all.Count - Items.Count;
        Summary = Items.Count == 0 && hidden == 0 ? "No scheduled tasks found."
            : $"{Items.Count} task(s) shown" + (hidden > 0 ? $"; {hidden} Windows task(s) hidden." : ".")
                + " Turning a task off is reversible. Deleted tasks are backed up first and can be put back with Restore.";
    }

    private void SetPicked(bool enabled) => SetRows(Items.Where(i => i.IsChecked).ToList(), enabled);

    private static void SetRows(List<ScheduledTaskItem> items, bool enabled)
    {
        // Count calls TrySetEnabled on every item without stopping at a failure, so the user gets
        // one prompt that states the total.
        int failed = items.Count(i => !i.TrySetEnabled(enabled));
        if (failed > 0)
            Elevation.OfferRestart($"{failed} task(s) need administrator rights to change.");
    }

    private void BackUp(List<ScheduledTaskItem> items)
    {
        if (items.Count == 0) return;

        if (PasswordNote(items) is { } note)
        {
            if (!Dialogs.Warn(note + " Back them up anyway?", "Password-Protected Tasks",
                "Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. QuameRa can't put these back itself; Task Scheduler's Import Task can, if you type the account's password again."))
                return;
        }

        // ScheduledTaskTools.BackUp returns null on success and error text otherwise; only the
        // failures are kept, each prefixed with its task name.
        var failures = items.Select(i => (Item: i, Error: ScheduledTaskTools.BackUp(i, "Backed Up")))
            .Where(r => r.Error != null).Select(r => $"{r.Item.Name}: {r.Error}").ToList();

        if (failures.Count > 0)
            Dialogs.Error($"{failures.Count} of {items.Count} task(s) couldn't be backed up:\n\n" + string.Join("\n", failures));
        else
            Dialogs.Info((items.Count == 1 ? $"'{items[0].Name}' is" : $"All {items.Count} tasks are") + " backed up in Backups\\Scheduled Tasks. Restore puts a task back from there.", "Back Up");
    }

    private void Delete(List<ScheduledTaskItem> items)
    {
        if (items.Count == 0) return;

        int windows = items.Count(i => i.IsWindowsTask);
        string plural = items.Count == 1 ? $"the task '{items[0].Name}'" : $"{items.Count} tasks";
        string body = $"Delete {plural}? Each one is backed up to Backups\\Scheduled Tasks first, so Restore can put it back. If you only want it to stop running, turning it off is simpler.";

        string title = "Delete Tasks";
        // With three tasks of which one is Windows' own, this reads "1 of these are Windows' own
        // tasks."; the singular wording is used only when a single task is being deleted.
        string? warning = windows == 0 ? null : (windows == 1 && items.Count == 1 ? "This is one of Windows' own tasks." : $"{windows} of these are Windows' own tasks.") +
            " Deleting them can stop Windows features like updates, backups or maintenance from working.";

        string? passwords = PasswordNote(items);
        warning = Join(warning, passwords == null ? null :
            passwords + " Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. QuameRa can't put these back itself; Task Scheduler's Import Task can, if you type the account's password again.");

        if (!Dialogs.Warn(body, title, warning)) return;

        var failures = new List<string>();
        // A failed delete does not stop the others; each error is collected for one report at the
        // end.
        foreach (var i in items)
            if (ScheduledTaskTools.Delete(i) is { } error) failures.Add($"{i.Name}: {error}");

        // The list is re-read before the error dialog appears, so the rows already reflect
        // whichever deletes succeeded.
        Refresh();
        if (failures.Count > 0)
            Dialogs.Error($"{failures.Count} of {items.Count} task(s) weren't deleted:\n\n" + string.Join("\n", failures));
    }

    /// <summary>What's said about a task's saved password, if it has one</summary>
    private static string? PasswordNote(List<ScheduledTaskItem> items)
    {
        int protectedCount = items.Count(i => i.UsesPassword);
        // The singular wording is used only when exactly one task was chosen and it is protected;
        // otherwise the note says "n of these".
        return protectedCount == 0 ? null : protectedCount == 1 && items.Count == 1 ? "This task is password-protected." : $"{protectedCount} of these tasks are password-protected.";
    }

    /// <summary>
    /// Returns whichever text is non-null, or both separated by a blank line, or null when neither
    /// exists, so Warn then gets no extra warning.
    /// </summary>
    private static string? Join(string? first, string? second) => first is null ? second : second is null ? first : first + "\n\n" + second;

    private void OpenRestore()
    {
        // The restore window receives every task read, including hidden Windows ones, and the list
        // is re-read only when Show returns true.
        if (ScheduledTaskRestoreWindow.Show(Application.Current.MainWindow, _all))
            Refresh();
    }
}
