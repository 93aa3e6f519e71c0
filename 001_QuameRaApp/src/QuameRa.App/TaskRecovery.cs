/*
 * Lists the saved scheduled-task backups in a searchable, checkable grid and puts the chosen ones
 * back through ScheduledTaskTools.Restore. Each TaskBackupRow pairs a backup with the task
 * scheduled at the same path now, found through a case-insensitive lookup built once from the
 * tasks passed to Show. Restore acts on the ticked rows, or on the grid selection when none is
 * ticked, refuses two backups of one path, and skips password-protected ones after a warning. Show
 * tells the caller whether any task came back.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using QuameRa.App.ViewModels;
using QuameRa.App.Views;
using QuameRa.Core.Tools;

namespace QuameRa.App;

/// <summary>One row of the restore picker: a saved task backup and the task scheduled under its
/// path now, if any.</summary>
public sealed class TaskBackupRow : ObservableObject
{
    /// <summary>
    /// Null until UsesPassword is first read; after that it holds the answer, so each row reads its
    /// backup file at most once.
    /// </summary>
    private bool? _usesPassword;
    private bool _isChecked;

    public TaskBackupRow(TaskBackup backup, ScheduledTaskItem? current)
    {
        Backup = backup;
        Current = current;
    }

    public TaskBackup Backup { get; }

    /// <summary>The task as Task Scheduler knows it now, or null if it has been deleted since.</summary>
    public ScheduledTaskItem? Current { get; }
    public string Name => Backup.Name;
    public string Folder => Backup.Folder;
    public string Program => Backup.Program;
    public DateTime SavedAt => Backup.SavedAt;
    public string Reason => Backup.Reason;
    /// <summary>
    /// Password protection outranks the other states: such a backup reads "Needs Password" whether
    /// its task is still scheduled or deleted.
    /// </summary>
    public string Status => UsesPassword ? "Needs Password" : Current is null ? "Deleted" : "Still Scheduled";

    /// <summary>True when the backup's XML is of a password-protected task. Read from the file once;
    /// false when the file can't be read.</summary>
    public bool UsesPassword => _usesPassword ??= Read() is { } xml && ScheduledTaskBackups.UsesPassword(xml);

    /// <summary>
    /// Returns null instead of throwing when the backup file is missing or unreadable; UsesPassword
    /// turns that into false and caches it.
    /// </summary>
    private string? Read()
    {
        try { return File.ReadAllText(ScheduledTaskTools.Backups.PathOf(Backup)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The picker's search filter over name, folder and program.</summary>
    public bool Matches(string search) => string.IsNullOrWhiteSpace(search) ||
        Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
        Folder.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
        Program.Contains(search, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>The checkbox shared with the grid.</summary>
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

public partial class ScheduledTaskRestoreWindow : Window
{
    private readonly List<TaskBackupRow> _rows = new();
    private readonly ICollectionView _view;
    private readonly Dictionary<string, ScheduledTaskItem> _current;
    private bool _restored;

    private ScheduledTaskRestoreWindow(IEnumerable<ScheduledTaskItem> current)
    {
        // Tasks sharing a path, ignoring case, keep only the first, so building the dictionary
        // can't fail on a duplicate key.
        _current = current.GroupBy(t => t.TaskPath, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Search, Grid, AllBox and the other named controls exist only after this call, so it
        // comes before any line that touches them.
        InitializeComponent();
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is TaskBackupRow r && r.Matches(Search.Text);
        // The filter reads Search.Text only when the view refreshes, so every change to the search
        // text forces a refresh.
        DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox))
            .AddValueChanged(Search, (_, _) => _view.Refresh());
        Grid.ItemsSource = _view;
        // Load refreshes _view, so it runs only once the view and its filter are in place.
        Load();
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    public static bool Show(Window? owner, IEnumerable<ScheduledTaskItem> current)
    {
        var w = new ScheduledTaskRestoreWindow(current) { Owner = owner ?? Application.Current.MainWindow };
        w.ShowDialog();
        return w._restored;
    }

    private void Load()
    {
        _rows.Clear();
        // A backup whose task path has no current task gets null, which shows as "Deleted".
        _rows.AddRange(ScheduledTaskTools.Backups.List()
            .Select(b => new TaskBackupRow(b, _current.GetValueOrDefault(b.TaskPath))));
        _view.Refresh();
        // The rows are rebuilt unticked, so the select-all box is cleared to match.
        AllBox.IsChecked = false;
        Empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Subheading.Text = $@"Every scheduled task saved in Backups\Scheduled Tasks: {TargetRun.Plural(_rows.Count, "backup")}, A to Z. " +
            "Tasks are saved there before QuameRa deletes them and whenever you choose Back Up. Restore puts a task back in its old folder; if a task of that name is scheduled now, it " +
            "is backed up and then replaced. The files are the same XML Task Scheduler's Import Task reads. Password-protected tasks (Needs Password) may not back up or restore here; use Task Scheduler's Import Task for those.";
    }

    private List<TaskBackupRow> Picked()
    {
        var picked = _rows.Where(r => r.IsChecked).ToList();
        // Ticked rows win; highlighted rows count only when nothing is ticked.
        return picked.Count > 0 ? picked : Grid.SelectedItems.OfType<TaskBackupRow>().ToList();
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        var on = AllBox.IsChecked == true;
        // Walks the filtered view, so only rows passing the current search change; hidden rows
        // keep their ticks and still count in Picked.
        foreach (TaskBackupRow r in _view) r.IsChecked = on;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var rows = Picked();
        if (rows.Count == 0) return;
        // Only one backup per task path may go back in a single restore; the first path found with
        // two ticked is named in the message.
        var twoOfOne = rows.GroupBy(r => r.Backup.TaskPath, StringComparer.OrdinalIgnoreCase)
                           .FirstOrDefault(g => g.Count() > 1);
        if (twoOfOne is not null)
        {
            Dialogs.Info($"Two backups of '{twoOfOne.First().Name}' are ticked. Tick just the one to put back.", "Restore Selected");
            return;
        }
        var passworded = rows.Where(r => r.UsesPassword).ToList();
        // When every pick is password-protected nothing is left to restore, so only the
        // explanation is shown.
        if (passworded.Count == rows.Count)
        {
            Dialogs.Info((rows.Count == 1 ? "This task is password-protected." : "These tasks are password-protected.") +
                " Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. QuameRa " +
                "can't put these back itself; Task Scheduler's Import Task can, if you type the account's password again.\n\nIn Task Scheduler choose Action > Import Task and pick the file from Open Backups Folder.", "Password-Protected Tasks");
            return;
        }
        // Skip the password-protected few and put the rest back, rather than failing the whole batch.
        if (passworded.Count > 0)
        {
            // Example: three picks with one password-protected asks "Restore the other 2?";
            // declining cancels the whole restore.
            if (!Dialogs.Warn($"{passworded.Count} of these tasks are password-protected and will be skipped. Restore the other {rows.Count - passworded.Count}?", "Password-Protected Tasks",
                "Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. QuameRa can't put these back " +
                "itself; Task Scheduler's Import Task can, if you type the account's password again.")) return;
            rows = rows.Where(r => !r.UsesPassword).ToList();
        }
        var what = rows.Count == 1 ? $"the task '{rows[0].Name}'" : $"{rows.Count} tasks";
        // Counts picks whose task is still scheduled; one pick alone reads "It is", while 1 of 3
        // reads "1 of them are".
        var still = rows.Count(r => r.Current is not null);
        if (!Dialogs.Confirm($"Restore {what} from the backup?" +
            (still == 0 ? "" : $"\n\n{(still == 1 && rows.Count == 1 ? "It is" : $"{still} of them are")} still scheduled. The task there now is backed up first, then replaced with the backup."),
            "Restore Selected")) return;

        var problems = new List<string>();
        foreach (var r in rows)
        {
            // Restore returns null on success or an error message; failures are collected so the
            // rest of the batch still runs.
            var error = ScheduledTaskTools.Restore(r.Backup, r.Current);
            if (error is not null) problems.Add($"{r.Name}: {error}");
            else _restored = true;
        }
        // The window closes as soon as any task came back, before the result dialog; if every
        // restore failed it stays open behind the error.
        if (_restored) Close();
        if (problems.Count > 0)
            Dialogs.Error($"{problems.Count} of {rows.Count} task(s) weren't restored:\n\n" + string.Join("\n", problems));
        else Dialogs.Info(rows.Count == 1 ? "Restored." : $"Restored all {rows.Count}.", "Restore Selected");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Elevation.OpenFolder(ScheduledTaskTools.Backups.Folder);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
