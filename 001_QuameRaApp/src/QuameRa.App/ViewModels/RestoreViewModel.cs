/*
 * Lists Windows restore points, creates new ones and deletes any but the newest, and switches to a
 * guided dated rollback held in Pitr. RefreshAsync reads the points on a worker thread, rebuilds
 * Points and marks only the first entry as newest. CreateAsync and RemoveAsync call RestorePoints,
 * log what happened and then run RefreshAsync again. IsBusy is shared by all of them and disables
 * the refresh, create and remove commands while one runs. Ticking rows and the header checkbox
 * stay in step through each row's PropertyChanged event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// Windows restore points as their own tool: this view lists them all, lets you create one, and lets you
/// delete the old ones. The newest point always stays, so the safety net the restore points exist for
/// can't be removed by accident.
/// </summary>
public sealed class RestoreViewModel : ObservableObject, ILoadOnFirstVisit
{
    private bool _showPitr;
    private bool _isBusy;
    private bool _loaded;

    /// <summary>The guided dated rollback, shown as the second view of this page.</summary>
    public PointInTimeRestoreViewModel Pitr { get; } = new();

    /// <summary>Every restore point, newest first.</summary>
    public ObservableCollection<RestorePointRow> Points { get; } = [];

    /// <summary>The rows currently being viewed.</summary>
    public IReadOnlyList<RestorePointRow> Highlighted { get; set; } = Array.Empty<RestorePointRow>();

    private string _summary = "Restore points let Windows roll back system files and settings. Your documents are not affected.";

    public RestoreViewModel()
    {
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => !IsBusy);
        CreateCommand = new RelayCommand(() => CreateAsync(), () => !IsBusy);
        // RemoveCommand is enabled only when Picked finds a ticked or viewed row that is not the
        // newest.
        RemoveCommand = new RelayCommand(() => RemoveAsync(Picked()), () => !IsBusy && Picked().Count > 0);
        // Unlike RemoveCommand, this ignores ticked rows and acts only on the viewed ones, still
        // leaving out the newest.
        RemoveRowCommand = new RelayCommand(() => RemoveAsync(Highlighted.Where(r => !r.IsNewest).ToList()),
            () => !IsBusy && Highlighted.Any(r => !r.IsNewest));
        OpenSystemRestoreCommand = new RelayCommand(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("rstrui.exe") { UseShellExecute = true }));
        OpenProtectionCommand = new RelayCommand(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("SystemPropertiesProtection.exe") { UseShellExecute = true }));
    }

    /// <summary>Switches between the two views: every restore point Windows keeps, and the guided dated rollback.</summary>
    public bool ShowPitr
    {
        get => _showPitr;
        set
        {
            // Set returns false when the value is unchanged, so there is nothing to announce or
            // load.
            if (!Set(ref _showPitr, value)) return;
            OnPropertyChanged(nameof(ShowSystemRestore));
            // The rollback view reads its data only the first time it is shown.
            if (value) Pitr.EnsureLoaded();
        }
    }

    public bool ShowSystemRestore
    {
        get => !_showPitr;
        set => ShowPitr = !value;
    }

    public ICommand RefreshCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RemoveRowCommand { get; }
    public ICommand OpenSystemRestoreCommand { get; }
    public ICommand OpenProtectionCommand { get; }

    /// <summary>The header checkbox. The newest point is excluded: it always stays.</summary>
    public bool? AllChecked
    {
        get
        {
            // The newest row can never be ticked, so it is left out of the tri-state count.
            var deletable = Points.Where(r => !r.IsNewest).ToList();
            if (deletable.Count == 0) return false;
            // With three deletable rows and one ticked, this gives null, the indeterminate state;
            // with none deletable it is false.
            return deletable.All(r => r.IsChecked) ? true : deletable.Any(r => r.IsChecked) ? null : false;
        }
        set
        {
            // Null counts as checking, so clicking an indeterminate header ticks every deletable
            // row.
            bool check = value != false;
            // Each row change raises its own PropertyChanged, which re-announces AllChecked.
            foreach (var point in Points.Where(r => !r.IsNewest)) point.IsChecked = check;
        }
    }

    /// <summary>What a toolbar Remove acts on: whatever's ticked, else whatever's being viewed.</summary>
    private List<RestorePointRow> Picked()
    {
        var ticked = Points.Where(r => r.IsChecked && !r.IsNewest).ToList();
        // Ticked rows take priority over viewed rows; the newest row is removed from either set.
        return ticked.Count > 0 ? ticked : Highlighted.Where(r => !r.IsNewest).ToList();
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>Reading the list waits for the first visit rather than app start.</summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before the refresh runs, so a failed first read is not retried on later
        // visits.
        _loaded = true;
        RefreshCommand.Execute(null);
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading Restore Points");
        try
        {
            // The list is read on a worker thread so the UI stays responsive.
            var points = await Task.Run(RestorePoints.List);

            Points.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                // Only index 0 is protected, so whichever point RestorePoints.List returns first
                // is the one that can't be deleted.
                var row = new RestorePointRow(points[i], isNewest: i == 0);
                // Each rebuilt row gets its own handler, so ticking any row updates the header
                // checkbox.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(RestorePointRow.IsChecked)) OnPropertyChanged(nameof(AllChecked));
                };
                Points.Add(row);
            }

            OnPropertyChanged(nameof(AllChecked));
            Summary = points.Count == 0
                ? "No restore points found. System Protection may be turned off for your drives (Configure… turns it on)."
                : $"{points.Count} restore point(s). The newest one is greyed out: Windows keeps it, so you always have a way back.";
        }
        catch (Exception ex)
        {
            // A non-administrator is told the cause instead of being shown the raw exception
            // message.
            Summary = Elevation.IsAdministrator
                ? "Restore points could not be read: " + ex.Message
                : "Restore points can only be listed with administrator rights. Use Restart as Administrator at the top.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateAsync()
    {
        // Without elevation no work is started; a restart is offered instead.
        if (!Elevation.IsAdministrator)
        {
            Elevation.OfferRestart("Creating a restore point needs administrator rights.");
            return;
        }

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Creating a Restore Point");
        try
        {
            Summary = "Creating a restore point. This can take a minute…";
            // A zero return code alone doesn't prove that a point was added, so the count is
            // compared after the refresh.
            int before = Points.Count;
            uint code = await Task.Run(() => RestorePoints.CreateNow($"QuameRa {DateTime.Now:g}"));

            // RefreshAsync sets IsBusy itself and clears it again in its finally block.
            IsBusy = false;
            await RefreshAsync();

            // This replaces the refresh's summary. With code 0 and 4 points both before and after,
            // the "didn't add" text is shown.
            Summary = code != 0
                ? $"Windows could not create a restore point (error {code}). Check that System Protection is on."
                : Points.Count > before
                    ? "Restore point created. Windows keeps it until it needs the space, so it's a good way back from a big install."
                    : "Windows didn't add a new restore point. Check that System Protection is on for your system drive (Configure…).";

            ActivityLog.Write("Restore", code == 0 ? "System Restore point created" : $"System Restore point failed (error {code})");
        }
        catch (Exception ex)
        {
            Summary = "Windows could not create a restore point: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RemoveAsync(List<RestorePointRow> rows)
    {
        // An empty selection returns before any dialog is shown.
        if (rows.Count == 0) return;

        string message = rows.Count == 1
            ? $"Delete the restore point \"{rows[0].Description}\" from {rows[0].Created:g}? This can't be undone."
            : $"Delete {rows.Count} restore points? This can't be undone.";
        // The user confirms before anything is marked busy or deleted.
        if (!Dialogs.Confirm(message)) return;

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, rows.Count == 1 ? "Deleting a Restore Point" : "Deleting Restore Points");
        var failed = new List<string>();
        // Points are removed one at a time, and a failure is recorded without stopping the rest.
        foreach (var row in rows)
        {
            try
            {
                int code = await Task.Run(() => RestorePoints.Remove(row.Sequence));
                if (code == 0)
                    ActivityLog.Write("Restore", $"System Restore point deleted: {row.Description} ({row.Created:g})");
                else
                    failed.Add($"{row.Description} (error {code})");
            }
            catch (Exception ex)
            {
                failed.Add(row.Description + " (" + ex.Message + ")");
            }
        }

        // Failures are gathered and reported in a single dialog after every row has been tried.
        IsBusy = false;
        if (failed.Count > 0)
        {
            Dialogs.Error("Windows could not delete " + (failed.Count == 1 ? "this restore point" : "these restore points")
                          + ":\n\n" + string.Join("\n", failed) + "\n\nDeleting restore points needs administrator rights.");
        }

        // The list is read again even after failures, so it shows what Windows actually kept.
        await RefreshAsync();
    }
}

/// <summary>One restore point in the Restore view, with a checkbox.</summary>
public sealed class RestorePointRow : ObservableObject
{
    private bool _isChecked;

    public RestorePointRow(RestorePoint point, bool isNewest)
    {
        Point = point;
        IsNewest = isNewest;
    }

    public RestorePoint Point { get; }
    public int Sequence => Point.Sequence;
    public DateTime Created => Point.Created;
    public string Description => Point.Description;
    public string Kind => Point.Kind;

    /// <summary>The most recent point always stays. It can't be ticked for deletion.</summary>
    public bool IsNewest { get; }
    public bool CanCheck => !IsNewest;
    /// <summary>
    /// Only the newest row has details text; every other row returns null.
    /// </summary>
    public string? Details => IsNewest ? "This is your newest restore point. Windows keeps it, so it can't be deleted." : null;

    public bool IsChecked
    {
        get => _isChecked;
        // Setting true on the newest row stores false, so it can never be ticked.
        set => Set(ref _isChecked, value && !IsNewest);
    }
}
