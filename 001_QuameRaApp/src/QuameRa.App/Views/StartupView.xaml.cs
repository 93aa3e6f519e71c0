using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

/// <summary>The Startup page: tells the view model which entries and which startup tasks are highlighted.</summary>
public partial class StartupView : UserControl
{
    public StartupView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is StartupViewModel vm && sender is DataGrid grid)
            vm.Highlighted = [.. grid.SelectedItems.OfType<StartupItemViewModel>()];
    }

    private void Tasks_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is StartupViewModel vm && sender is DataGrid grid)
            vm.HighlightedTasks = [.. grid.SelectedItems.OfType<ScheduledTaskItem>()];
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
