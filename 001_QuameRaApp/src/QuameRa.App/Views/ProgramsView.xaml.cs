using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

/// <summary>Code-behind for the Programs list — just reports the rows the user has selected to the view model.</summary>
public partial class ProgramsView : UserControl
{
    public ProgramsView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItems is untyped; OfType keeps only ProgramItem rows, and ToList hands the view
        // model a copy rather than the grid's live collection.
        if (DataContext is ProgramsViewModel vm && sender is DataGrid grid)
            vm.Highlighted = grid.SelectedItems.OfType<ProgramItem>().ToList();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
