using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

/// <summary>Code-behind for the Registry issue list — just reports the rows the user has selected to the view model.</summary>
public partial class RegistryView : UserControl
{
    public RegistryView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // OfType drops anything that isn't an IssueItem, and ToList gives the view model a copy
        // that later grid selection changes won't alter.
        if (DataContext is RegistryViewModel vm && sender is DataGrid grid)
            vm.Highlighted = grid.SelectedItems.OfType<IssueItem>().ToList();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
