/*
 * Shows and edits Windows Point-in-Time Restore settings and snapshots for a WPF view.
 * RefreshAsync reads availability, settings and the snapshot list on a worker thread through
 * PointInTimeRestore. It then fills the option lists and the backing fields directly, so loading
 * never writes values back. The Frequency, Retention, Space and Enabled setters go through Apply,
 * which writes one named value and tells the view to re-read the old value when the write is
 * refused. SnapshotAsync owns a cancellation source while it waits and then refreshes to compare
 * snapshot counts.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class PointInTimeRestoreViewModel : ObservableObject
{
    /// <summary>
    /// Cleared and refilled by RefreshAsync; each of the three option lists is rebuilt on every
    /// successful refresh.
    /// </summary>
    public ObservableCollection<PitrSnapshot> Snapshots { get; } = [];
    public ObservableCollection<Option> Frequencies { get; } = [];
    public ObservableCollection<Option> Retentions { get; } = [];
    public ObservableCollection<Option> Spaces { get; } = [];

    /// <summary>
    /// Null until a refresh succeeds. While null, Change stores a value locally without writing it,
    /// and Apply refuses everything.
    /// </summary>
    private PitrSettings? _settings;
    /// <summary>
    /// Set only while PointInTimeRestore.Write runs, so any setter reached during a write is
    /// refused instead of nesting a second write.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Exists only while SnapshotAsync runs, which is why CancelCommand checks it as well as
    /// IsBusy.
    /// </summary>
    private CancellationTokenSource? _cts;

    public PointInTimeRestoreViewModel()
    {
        RefreshCommand = new RelayCommand(RefreshAsync, () => !IsBusy);
        // Snapshot needs the feature present and turned on, Recovery only needs it present, and
        // Cancel works only during a snapshot.
        SnapshotCommand = new RelayCommand(SnapshotAsync, () => !IsBusy && IsAvailable && Enabled);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && _cts != null);
        RecoveryCommand = new RelayCommand(RestartToRecovery, () => !IsBusy && IsAvailable);
        // A URI like this can only be opened through the shell, hence UseShellExecute.
        OpenSettingsCommand = new RelayCommand(() => Process.Start(new ProcessStartInfo("ms-settings:recovery") { UseShellExecute = true }));
    }

    /// <summary>
    /// Frequency and retention are in minutes, space in megabytes.
    /// </summary>
    private int _frequency;
    private int _retention;
    private int _space;

    public int Frequency
    {
        get => _frequency;
        // The quoted name is the value passed to PointInTimeRestore.Write; the lambda builds the
        // phrase shown in Summary.
        set => Change(ref _frequency, value, "SnapshotInterval", m => $"takes a snapshot every {PointInTimeRestore.MinutesLabel(m).ToLowerInvariant()}");
    }

    public int Retention
    {
        get => _retention;
        set => Change(ref _retention, value, "MaxTimespan", m => $"keeps snapshots for {PointInTimeRestore.MinutesLabel(m).ToLowerInvariant()}");
    }

    public int Space
    {
        get => _space;
        set => Change(ref _space, value, "MaxGlobalSize", mb => $"uses up to {SpaceLabel(mb)}");
    }

    /// <summary>
    /// 2048 gives "2 GB"; 1536 gives 1.5 and "1.5 GB"; 1000 gives 0.977, which rounds to "1 GB".
    /// </summary>
    private static string SpaceLabel(int mb) => mb % 1024 == 0 ? $"{mb / 1024} GB" : $"{mb / 1024.0:0.#} GB";

    /// <summary>
    /// Unchanged and non-positive values are ignored. prop is filled by the compiler with the
    /// calling property's name, such as "Frequency".
    /// </summary>
    private void Change(ref int field, int value, string name, Func<int, string> what, [CallerMemberName] string? prop = null)
    {
        if (field == value || value <= 0) return;
        if (_settings != null && !Apply(name, value, what(value)))
        {
            // Not applied: snap back to the value in use.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => OnPropertyChanged(prop));
            return;
        }
        // Reached after a successful write, or before any settings were loaded.
        field = value;
        OnPropertyChanged(prop);
    }

    public ICommand RefreshCommand { get; }
    public ICommand SnapshotCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RecoveryCommand { get; }
    public ICommand OpenSettingsCommand { get; }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    private bool _isAvailable = true;
    public bool IsAvailable
    {
        get => _isAvailable;
        // CanChange depends on this value, so it is notified whenever the value actually changes.
        private set { if (Set(ref _isAvailable, value)) OnPropertyChanged(nameof(CanChange)); }
    }

    private bool _setByOrganization;
    public bool SetByOrganization
    {
        get => _setByOrganization;
        private set { if (Set(ref _setByOrganization, value)) OnPropertyChanged(nameof(CanChange)); }
    }

    /// <summary>
    /// Elevation.IsAdministrator raises no notification here, so this is re-read only when
    /// IsAvailable or SetByOrganization changes.
    /// </summary>
    public bool CanChange => IsAvailable && !SetByOrganization && Elevation.IsAdministrator;

    private string _summary = "Point-in-Time Restore takes a full snapshot of your " +
        "system drive on a schedule. Windows keeps each one for up to 72 hours.";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private bool _enabled;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            // Enabled is written as Active = 1 or 0. On refusal, the notification without a field
            // change sends the checkbox back.
            if (!Apply("Active", value ? 1 : 0, value ? "turned on" : "turned off"))
            {
                OnPropertyChanged(nameof(Enabled));
                return;
            }
            Set(ref _enabled, value);
        }
    }

    private bool _loaded;

    public void EnsureLoaded()
    {
        // Only the first call refreshes, even if that refresh failed.
        if (_loaded) return;
        _loaded = true;
        RefreshCommand.Execute(null);
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Reading Snapshots");
        try
        {
            var (available, settings, snapshots) = await Task.Run(() =>
            {
                // Without the feature this returns false, null settings and an empty list. The
                // listing is limited by the retention window in minutes.
                if (!PointInTimeRestore.IsAvailable()) return (false, (PitrSettings?)null, new List<PitrSnapshot>());
                var s = PointInTimeRestore.ReadSettings();
                return (true, s, PointInTimeRestore.ListSnapshots(s.RetentionMinutes));
            });

            IsAvailable = available;
            Snapshots.Clear();
            if (!available || settings is null)
            {
                Summary = "Point-in-Time Restore isn't on this PC yet. It comes with Windows " +
                    "11 24H2 or 25H2 and the June 2026 update or later. Until then, use " +
                    "the System Restore tab.";
                return;
            }

            // Setting this enables Apply. The backing fields below are assigned directly, so
            // loading does not trigger writes.
            _settings = settings;
            SetByOrganization = settings.SetByOrganization;
            _enabled = settings.Enabled;
            OnPropertyChanged(nameof(Enabled));

            // Fill the dropdowns, with the value in use always included (it may not be
            // one of the common choices).
            Fill(Frequencies, PointInTimeRestore.FrequencyHours.Select(h => h * 60), settings.FrequencyMinutes, PointInTimeRestore.MinutesLabel);
            Fill(Retentions, PointInTimeRestore.RetentionHours.Select(h => h * 60), settings.RetentionMinutes, PointInTimeRestore.MinutesLabel);
            Fill(Spaces, PointInTimeRestore.SpaceGb.Select(g => g * 1024), settings.MaxSpaceMb, SpaceLabel);
            // The lists are filled before these notifications, so they already contain the current
            // values when the bindings re-read them.
            _frequency = settings.FrequencyMinutes;
            _retention = settings.RetentionMinutes;
            _space = settings.MaxSpaceMb;
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(Retention));
            OnPropertyChanged(nameof(Space));

            // Only an administrator can list snapshots, so a zero count chooses the wording by
            // Elevation.IsAdministrator.
            foreach (var s in snapshots) Snapshots.Add(s);

            Summary = !settings.Enabled
                ? "Point-in-Time Restore is off. Turn it on and Windows starts taking " +
                  "snapshots of your system drive."
                : snapshots.Count == 0
                    ? (Elevation.IsAdministrator
                        ? "No snapshots yet. Windows takes the first one when the PC is " +
                          "idle, or use Snapshot Now."
                        : "Snapshots can only be listed with administrator rights. Use " +
                          "Restart as Administrator at the top.")
                    : $"{snapshots.Count} snapshot(s). To go back to one, use " +
                      "Restart to Recovery and pick Troubleshoot, then Point-in-Time Restore.";
        }
        catch (Exception ex)
        {
            // Errors from the worker land here before anything is cleared, so the lists keep their
            // previous contents.
            Summary = "Point-in-Time Restore could not be read: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public sealed record Option(string Label, int Value)
    {
        /// <summary>
        /// Controls that show the item itself display the label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Current is appended, duplicates dropped and the result sorted. Choices 60 and 120 with
    /// current 90 give 60, 90, 120; current 60 gives 60, 120.
    /// </summary>
    private static void Fill(ObservableCollection<Option> list, IEnumerable<int> values, int current, Func<int, string> label)
    {
        list.Clear();
        foreach (var v in values.Append(current).Distinct().Order())
            list.Add(new Option(label(v), v));
    }

    /// <summary>
    /// Returns whether the caller may keep the new value. Refuses while a write is running or
    /// before loading. Without administrator rights it offers a restart and refuses.
    /// </summary>
    private bool Apply(string name, int value, string what)
    {
        if (_applying || _settings is null) return false;
        if (!Elevation.IsAdministrator)
        {
            Elevation.OfferRestart("Changing Point-in-Time Restore needs administrator rights.");
            return false;
        }

        // Cleared in finally, so a failed write does not leave later changes blocked.
        _applying = true;
        try
        {
            PointInTimeRestore.Write(name, value);
            Summary = "Point-in-Time Restore now " + what + ". " +
                "The old settings were saved to Backups\\Registry first.";
            return true;
        }
        catch (Exception ex)
        {
            // Error dialog for a failed write; false keeps the old value in the view.
            Dialogs.Error("Windows didn't accept the change: " + ex.Message);
            return false;
        }
        finally
        {
            _applying = false;
        }
    }

    private async Task SnapshotAsync()
    {
        if (!Elevation.IsAdministrator)
        {
            Elevation.OfferRestart("Taking a snapshot needs administrator rights.");
            return;
        }

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Taking a Snapshot");
        // A new source for each run; the worker reads its token.
        _cts = new CancellationTokenSource();
        Summary = "Windows is taking a snapshot of your system drive. This can take a few " +
            "minutes; you can keep using your PC.";
        // Compared after the refresh to tell whether a snapshot was added. SnapshotNow is given a
        // 15-minute limit.
        var before = Snapshots.Count;
        try
        {
            var result = await Task.Run(() => PointInTimeRestore.SnapshotNow(TimeSpan.FromMinutes(15), _cts.Token));
            // RefreshAsync sets and clears IsBusy itself and overwrites Summary, so the snapshot
            // message is written after it returns.
            IsBusy = false;
            await RefreshAsync();
            // A non-zero result is shown as eight hex digits; 5 becomes 0x00000005.
            Summary = Snapshots.Count > before
                ? "Snapshot taken. Windows keeps it for up to " +
                  $"{PointInTimeRestore.MinutesLabel(_settings?.RetentionMinutes ?? PointInTimeRestore.DefaultRetentionMinutes).ToLowerInvariant()}, " +
                  "or less if space runs low."
                : result == 0
                    ? "Windows ran its snapshot task but didn't add a new snapshot. It may " +
                      "skip one when the last is very recent or space is low."
                    : $"Windows' snapshot task finished with error 0x{result:X8} and " +
                      "didn't add a snapshot.";
            ActivityLog.Write("Restore", Snapshots.Count > before
                ? "Point-in-Time Restore snapshot taken"
                : $"Point-in-Time Restore snapshot not added (0x{result:X8})");
        }
        catch (OperationCanceledException)
        {
            // Cancelling only stops waiting for SnapshotNow.
            Summary = "Stopped waiting. Windows may still finish the snapshot; " +
                "use Refresh to check.";
        }
        catch (Exception ex)
        {
            Summary = "Windows could not take a snapshot: " + ex.Message;
        }
        finally
        {
            // Nulling the source disables CancelCommand again.
            _cts?.Dispose();
            _cts = null;
            IsBusy = false;
        }
    }

    private void RestartToRecovery()
    {
        // Nothing happens unless the warning is confirmed.
        if (!Dialogs.Warn("Restart into Windows Recovery now? Save your work first. " +
            "Then choose Troubleshoot, then Point-in-Time Restore, and pick a snapshot.",
            "Restart to Recovery",
            "Everything changed after the snapshot you pick is lost, including files. " +
            "If your drive uses BitLocker, have your recovery key ready."))
            return;

        try
        {
            // Logged before the restart call, since that call restarts the PC.
            ActivityLog.Write("Restore", "Restarting to Windows Recovery for Point-in-Time Restore");
            PointInTimeRestore.RestartToRecovery();
        }
        catch (Exception ex)
        {
            Dialogs.Error("Windows could not restart into Recovery: " + ex.Message);
        }
    }
}
