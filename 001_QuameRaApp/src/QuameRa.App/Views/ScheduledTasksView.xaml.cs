using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

/// <summary>Code-behind for the Scheduled Tasks list — just reports the rows the user has selected to the view model.</summary>
public partial class ScheduledTasksView : UserControl
{
    public ScheduledTasksView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // OfType filters to ScheduledTaskItem rows, and ToList copies them so the view model's
        // list stays fixed until the next selection change.
        if (DataContext is ScheduledTasksViewModel vm && sender is DataGrid grid)
            vm.Highlighted = grid.SelectedItems.OfType<ScheduledTaskItem>().ToList();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
