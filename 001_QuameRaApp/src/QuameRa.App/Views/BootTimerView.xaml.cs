/*
 * Code-behind that copies the grid's selected boot items into the view model's Highlighted list
 * and passes right-button presses to GridRightClick.
 */
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

public partial class BootTimerView : UserControl
{
    public BootTimerView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Items that are not BootItemViewModel are skipped, and nothing happens while DataContext
        // is another type.
        if (DataContext is BootTimerViewModel vm && sender is DataGrid grid)
            vm.Highlighted = [.. grid.SelectedItems.OfType<BootItemViewModel>()];
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => GridRightClick.SelectRowUnderMouse(e);
}
