/*
 * Code-behind for the hash checker page. It links the grid to the view model in both directions:
 * selection becomes Highlighted, and the Reveal event selects and scrolls to a row. It also hands
 * dropped files to the view model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;

namespace QuameRa.App.Views;

public partial class HashCheckerView : UserControl
{
    public HashCheckerView()
    {
        InitializeComponent();
        // Reveal moves from the old view model to the new one whenever the DataContext changes.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is HashCheckerViewModel oldVm)
            {
                oldVm.Reveal -= Reveal;
            }
            if (e.NewValue is HashCheckerViewModel newVm)
            {
                newVm.Reveal += Reveal;
            }
        };
    }

    /// <summary>Selects and scrolls to the given row.</summary>
    private void Reveal(HashFileRow row)
    {
        // Clearing first leaves only the revealed row selected, even with multi-selection.
        FileGrid.SelectedItems.Clear();
        FileGrid.SelectedItem = row;
        FileGrid.ScrollIntoView(row);
    }

    private HashCheckerViewModel? Vm => DataContext as HashCheckerViewModel;

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm is { } vm && sender is DataGrid grid)
        {
            vm.Highlighted = grid.SelectedItems.OfType<HashFileRow>().ToList();
            // Row details are shown only while a single row is selected.
            var mode = grid.SelectedItems.Count == 1 ? DataGridRowDetailsVisibilityMode.VisibleWhenSelected : DataGridRowDetailsVisibilityMode.Collapsed;
            // The mode is assigned only when it differs, which avoids needless layout work on
            // every selection change.
            if (grid.RowDetailsVisibilityMode != mode)
            {
                grid.RowDetailsVisibilityMode = mode;
            }
        }
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);

    private void Page_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they show as a copy.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private async void Page_Drop(object sender, DragEventArgs e)
    {
        if (Vm is not { } vm || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        e.Handled = true;
        try
        {
            // Errors are reported in a dialog rather than escaping the async void handler.
            await vm.DropAsync(paths);
        }
        catch (Exception ex)
        {
            Dialogs.Error(ex.Message);
        }
    }
}
