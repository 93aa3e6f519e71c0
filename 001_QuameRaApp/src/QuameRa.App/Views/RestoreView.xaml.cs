using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

/// <summary>Code-behind for the restore point list — just reports the rows the user has selected to the view model.</summary>
public partial class RestoreView : UserControl
{
    public RestoreView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only RestorePointRow items are passed on, as a fresh list, so the view model never holds
        // the grid's live selection collection.
        if (DataContext is RestoreViewModel vm && sender is DataGrid grid)
            vm.Highlighted = grid.SelectedItems.OfType<RestorePointRow>().ToList();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
