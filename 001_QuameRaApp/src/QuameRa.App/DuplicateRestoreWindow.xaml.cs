/*
 * Builds one checkable row for every move that DuplicateMover.List reports under the folder and
 * that hasn't been restored yet. Chosen rows go back through DuplicateMover.Restore one by one.
 * The list is then reloaded, so put-back files drop out of it. Show returns _restored, which tells
 * the caller whether at least one file went back.
 */
using System.IO;
using System.Windows;
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>One moved duplicate in the restore picker: where it was, and the copy that stayed.</summary>
public sealed class DuplicateMoveRow : ObservableObject
{
    private bool _isChecked;

    public DuplicateMoveRow(DuplicateMoveBatch batch, DuplicateMove move)
    {
        Batch = batch;
        Move = move;
    }

    public DuplicateMoveBatch Batch { get; }
    public DuplicateMove Move { get; }
    public string Name => Path.GetFileName(Move.From);
    public string Folder => Path.GetDirectoryName(Move.From) ?? "";
    public string Kept => Move.Kept;
    public string Size => ByteSize.Format(Move.Size);
    public DateTime MovedOn => Batch.MovedOn;

    /// <summary>
    /// Set raises the change notice, so ticks made by All_Click show up in the grid.
    /// </summary>
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

/// <summary>Lists the duplicates moved into dated folders under the move folder, and puts the chosen ones back where they were.</summary>
public partial class DuplicateRestoreWindow : Window
{
    private readonly string _folder;
    private readonly List<DuplicateMoveRow> _rows = new();
    /// <summary>
    /// Becomes true on the first successful restore and stays true even if later files fail.
    /// </summary>
    private bool _restored;

    private DuplicateRestoreWindow(string folder)
    {
        _folder = folder;
        InitializeComponent();
        Load();
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>Shows the picker; true when anything was put back.</summary>
    public static bool Show(Window? owner, string folder)
    {
        var w = new DuplicateRestoreWindow(folder) { Owner = owner ?? Application.Current.MainWindow };
        w.ShowDialog();
        return w._restored;
    }

    private void Load()
    {
        _rows.Clear();
        foreach (var batch in DuplicateMover.List(_folder))
            _rows.AddRange(batch.Moves.Where(m => m.RestoredOn is null).Select(m => new DuplicateMoveRow(batch, m)));
        // Clearing the source first makes the grid read _rows again, because it is the same List
        // instance and a List raises no change events.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _rows;
        // New rows start unticked, so the All box is reset to match.
        AllBox.IsChecked = false;
        Empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Subheading.Text = $"Duplicates moved to {_folder}: {TargetRun.Plural(_rows.Count, "file")}, newest first. " +
            "Restore puts a file back where it was, unless another file has taken its place since. Each dated folder there also holds Duplicate Report.csv.";
    }

    private List<DuplicateMoveRow> Picked()
    {
        var picked = _rows.Where(r => r.IsChecked).ToList();
        // Ticked rows take priority; for example, with no ticks and two rows highlighted, those
        // two are restored.
        return picked.Count > 0 ? picked : Grid.SelectedItems.OfType<DuplicateMoveRow>().ToList();
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        var on = AllBox.IsChecked == true;
        foreach (var r in _rows) r.IsChecked = on;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var rows = Picked();
        if (rows.Count == 0) return;
        if (!Dialogs.Confirm(rows.Count == 1 ? $"Put '{rows[0].Name}' back where it was?" : $"Put {rows.Count} files back where they were?", "Restore Selected"))
            return;

        var problems = new List<string>();
        foreach (var r in rows)
        {
            // A null result means the file went back; otherwise it is an error text. Each file is
            // tried on its own, so one failure doesn't stop the others.
            var error = DuplicateMover.Restore(r.Batch, r.Move, DateTime.Now);
            if (error is not null) problems.Add($"{r.Name}: {error}");
            else _restored = true;
        }
        // For example, 5 picked with 2 problems gives 3 put back, logged as one entry.
        var back = rows.Count - problems.Count;
        if (back > 0) ActivityLog.Write("Duplicate Finder", $"Put back {back} moved duplicate(s) from {_folder}");
        Load();
        if (problems.Count > 0)
            Dialogs.Error($"{problems.Count} of {rows.Count} file(s) weren't put back:\n\n" + string.Join("\n", problems.Take(10)));
        else Dialogs.Info(rows.Count == 1 ? "Put back." : $"Put back all {rows.Count}.", "Restore Selected");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Elevation.OpenFolder(_folder);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
