/*
 * A modal dialog that lists every record in StartupHistoryStore, with removed entries first, and
 * filters the list as the search text changes. Rows live in _rows and are shown through the
 * default collection view, whose filter reads the search box. Restore and Forget act on the ticked
 * rows, or on the grid selection when nothing is ticked. Each action calls Load afterwards to
 * rebuild the rows from the store. Show reports whether at least one restore succeeded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using QuameRa.Core.Startup;

namespace QuameRa.App;

/// <summary>
/// Everything startup has ever contained, including what QuameRa has removed - so a
/// disabled item or a task QuameRa deleted weeks ago can still be put back.
/// </summary>
public partial class StartupHistoryWindow : Window
{
    private readonly List<StartupHistoryRow> _rows = new();
    private readonly ICollectionView _view;
    /// <summary>
    /// Set by any single successful restore, even if others in the same batch fail; Show returns
    /// it.
    /// </summary>
    private bool _restored;

    private StartupHistoryWindow()
    {
        InitializeComponent();

        _view = CollectionViewSource.GetDefaultView(_rows);
        // The filter is only re-run when the view is refreshed, so the text-change hook below
        // calls Refresh on every keystroke.
        _view.Filter = o => o is StartupHistoryRow r && r.Matches(Search.Text);
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(Views.SearchBox.TextProperty, typeof(Views.SearchBox))
            .AddValueChanged(Search, delegate { _view.Refresh(); });

        Grid.ItemsSource = _view;
        // Has to run after _view is assigned, because Load refreshes the view.
        Load();
        SourceInitialized += delegate { ThemeManager.ApplyTitleBar(this); };
    }

    /// <summary>Opens the window; returns true when something was restored, so the caller knows to refresh.</summary>
    public static bool Show(Window owner)
    {
        var w = new StartupHistoryWindow { Owner = owner ?? Application.Current.MainWindow };
        w.ShowDialog();
        return w._restored;
    }

    private void Load()
    {
        _rows.Clear();
        // For example, a removed entry dated last week sorts before one removed last year, and
        // both come before any entry still in startup. Entries with no RemovedOn fall back to
        // MinValue, so they sort last within their group. Ties are broken by name, ignoring case.
        var ordered = StartupHistoryStore.Current.Records
            .OrderBy(r => !r.IsRemoved ? 1 : 0)                     // removed entries first
            .ThenByDescending(r => r.RemovedOn ?? System.DateTime.MinValue)
            .ThenBy(r => r.Name, System.StringComparer.CurrentCultureIgnoreCase);
        _rows.AddRange(ordered.Select(r => new StartupHistoryRow(r)));
        _view.Refresh();

        // The rows are new objects with nothing ticked, so the select-all box is cleared to match
        // them.
        AllBox.IsChecked = false;
        int removed = _rows.Count(r => r.Record.IsRemoved);
        Subheading.Text = $"Every startup entry QuameRa has seen, and every scheduled task that starts with Windows: {_rows.Count} in all, {removed} removed. " +
            "Entries are recorded each time the Startup page is opened or refreshed, and a removed entry or deleted task can be put back. " +
            "QuameRa backs up an entry before it removes one.";
    }

    // The entries to act on: the ticked ones, or - with nothing ticked - the selected row(s).
    private List<StartupHistoryRow> Picked()
    {
        var ticked = _rows.Where(r => r.IsChecked).ToList();
        return ticked.Count > 0 ? ticked : Grid.SelectedItems.OfType<StartupHistoryRow>().ToList();
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        bool on = AllBox.IsChecked == true;
        // Iterates the view rather than _rows, so only the rows passing the current search filter
        // are ticked or unticked.
        foreach (StartupHistoryRow r in _view) r.IsChecked = on;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var picked = Picked();
        if (picked.Count == 0) return;

        var restorable = picked.Where(r => StartupHistory.CanRestore(r.Record)).ToList();
        // This branch runs when none of the picked rows pass CanRestore.
        if (restorable.Count == 0)
        {
            // The message says the entries are still in startup only when every picked row is not
            // removed. Otherwise it says there is no saved copy.
            Dialogs.Info(picked.All(r => !r.Record.IsRemoved)
                ? "Those entries are still in startup, so there is nothing to restore."
                : "Those entries can't be restored: QuameRa has no saved copy of them.", null);
            return;
        }

        string what = restorable.Count == 1 ? "'" + restorable[0].Name + "'" : $"{restorable.Count} entries";
        if (!Dialogs.Confirm("Put " + what + " back in startup? Each comes back on or off, as it was.", null)) return;

        var failures = new List<string>();
        foreach (StartupHistoryRow row in restorable)
        {
            try
            {
                StartupHistoryStore.Restore(row.Record);
                _restored = true;
            }
            catch (System.Exception ex) when (ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // This failure is recorded and the loop goes on, so the remaining entries are
                // still attempted.
                failures.Add(row.Name + ": needs administrator rights (use Restart as Administrator at the top).");
            }
            catch (System.IO.IOException ex)
            {
                failures.Add(row.Name + ": " + ex.Message);
            }
        }

        // Take a fresh picture, so what was just put back shows as in startup again.
        StartupHistoryStore.Record(StartupManager.List());
        // Rebuilds the rows from the updated store, so the counts in the subheading reflect the
        // restore.
        Load();

        if (failures.Count > 0)
            Dialogs.Error("Some entries couldn't be restored:\n\n" + string.Join("\n", failures), null);
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        var picked = Picked();
        if (picked.Count == 0) return;

        string what = picked.Count == 1 ? "'" + picked[0].Name + "'" : $"{picked.Count} records";
        if (!Dialogs.Confirm("Forget " + what + "? They leave this history and can no longer be restored " +
            "from it. Startup itself isn't changed.", null)) return;

        // Only history records are dropped here; startup itself is left untouched, and Load then
        // shows the shorter list.
        StartupHistoryStore.Forget(picked.Select(r => r.Record));
        Load();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
