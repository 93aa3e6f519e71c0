using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using QuameRa.App.ViewModels;
using QuameRa.Core.Programs;

namespace QuameRa.App;

/// <summary>One row of the programs history: a change, when it was made, and whether it can still be put back.</summary>
public sealed class ProgramHistoryRow : ObservableObject
{
    bool _isChecked;

    /// <summary>The history entry this row is a view of.</summary>
    public ProgramRecord Record { get; }

    public ProgramHistoryRow(ProgramRecord record) => Record = record;

    public DateTime When => Record.When;
    public string What => Record.What;
    /// <summary>
    /// The version is added only when there is one.
    /// </summary>
    public string Program => Record.Version.Length > 0 ? $"{Record.Program} {Record.Version}" : Record.Program;
    /// <summary>
    /// Line breaks are flattened so the detail fits in one grid row.
    /// </summary>
    public string Detail => Record.Detail.Replace('\n', ' ');
    /// <summary>
    /// A change that has been put back once can't be put back again.
    /// </summary>
    public bool CanRestore => Record.Restorable && Record.RestoredOn is null;

    public string Status => Record.RestoredOn is { } on ? $"Restored {on:g}" : Record.Restorable ? "Can Be Restored" : "";

    /// <summary>Matches the search against the program, the change and its detail.</summary>
    public bool Matches(string search) =>
        string.IsNullOrWhiteSpace(search)
        || Program.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Record.Publisher.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || What.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Detail.Contains(search, StringComparison.CurrentCultureIgnoreCase);

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

/// <summary>
/// Everything the Programs page has changed - renames, deleted entries, uninstalls and removed leftovers -
/// so a change can be put back from the backup taken before it.
/// </summary>
public partial class ProgramHistoryWindow : Window
{
    private readonly List<ProgramHistoryRow> _rows = new();
    private readonly ICollectionView _view;
    private bool _restored;

    private ProgramHistoryWindow()
    {
        InitializeComponent();

        // _rows is a plain list, so the view only sees changes after Refresh, which Load calls.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is ProgramHistoryRow r && r.Matches(Search.Text);
        // The filter runs again on every change to the search text.
        DependencyPropertyDescriptor
            .FromProperty(Views.SearchBox.TextProperty, typeof(Views.SearchBox))
            .AddValueChanged(Search, delegate { _view.Refresh(); });

        Grid.ItemsSource = _view;
        Load();
        SourceInitialized += delegate { ThemeManager.ApplyTitleBar(this); };
    }

    /// <summary>Opens the window; returns true when something was restored, so the caller knows to refresh.</summary>
    public static new bool Show()
    {
        var w = new ProgramHistoryWindow { Owner = Application.Current.MainWindow };
        w.ShowDialog();
        // True when at least one restore succeeded, even if others failed.
        return w._restored;
    }

    private void Load()
    {
        _rows.Clear();
        // Newest first.
        _rows.AddRange(ProgramHistoryStore.Current.Records.OrderByDescending(r => r.When).Select(r => new ProgramHistoryRow(r)));
        _view.Refresh();

        // The rows are rebuilt unticked, so the header box is cleared to match.
        AllBox.IsChecked = false;
        Subheading.Text = $"Every change the Programs page has made: {_rows.Count} in all, {_rows.Count(r => r.CanRestore)} can be put back. " +
            "Renamed and deleted entries and removed registry keys come back from the .reg backup taken before the change; " +
            "removed startup entries come back through the startup history, and files and folders from the Recycle Bin.";
    }

    // The changes to act on: the ticked ones, or - with nothing ticked - the selected row(s).
    private List<ProgramHistoryRow> Picked()
    {
        var ticked = _rows.Where(r => r.IsChecked).ToList();
        // Ticks win over the selection, so a selected but unticked row is ignored while anything
        // is ticked.
        return ticked.Count > 0 ? ticked : Grid.SelectedItems.OfType<ProgramHistoryRow>().ToList();
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        bool on = AllBox.IsChecked == true;
        // Only rows the search lets through are changed. Hidden rows keep their ticks and still
        // count in Picked.
        foreach (ProgramHistoryRow r in _view) r.IsChecked = on;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var picked = Picked();
        if (picked.Count == 0) return;

        var restorable = picked.Where(r => r.CanRestore).ToList();
        if (restorable.Count == 0)
        {
            Dialogs.Info(picked.Any(r => r.Record.RestoredOn is not null)
                ? "Those changes were put back already."
                : "Those changes can't be put back: an uninstall is undone by installing the program again.", null);
            return;
        }

        string what = restorable.Count == 1 ? "'" + restorable[0].What + "' of " + restorable[0].Program : $"{restorable.Count} changes";
        if (!Dialogs.Confirm("Put back " + what + "?", null)) return;

        var failures = new List<string>();
        bool denied = false;
        // Every row is tried even after a failure, and the failures are gathered for one message.
        foreach (ProgramHistoryRow row in restorable)
        {
            try
            {
                if (ProgramHistoryStore.Restore(row.Record)) _restored = true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                denied = true;
                failures.Add(row.Program + ": " + ex.Message);
            }
            catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
            {
                failures.Add(row.Program + ": " + ex.Message);
            }
        }

        // Reloading shows the new statuses and clears all ticks.
        Load();

        // One denial is enough to offer the restart. The message then lists every failure, not
        // just the denied ones.
        if (denied)
            Elevation.OfferRestart("Putting back a change to a program installed for all users needs administrator rights.\n\n" + string.Join("\n", failures));
        else if (failures.Count > 0)
            Dialogs.Error("Some changes couldn't be put back:\n\n" + string.Join("\n", failures), null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
