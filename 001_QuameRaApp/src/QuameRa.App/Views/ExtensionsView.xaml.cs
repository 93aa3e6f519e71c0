/*
 * Code-behind that mirrors grid selection into the view model and selects rows on right click.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;

namespace QuameRa.App.Views;

public partial class ExtensionsView : UserControl
{
    public ExtensionsView() => InitializeComponent();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ExtensionsViewModel vm && sender is DataGrid grid)
        {
            // Each change replaces the list with the ExtensionRow items currently selected.
            vm.Highlighted = grid.SelectedItems.OfType<ExtensionRow>().ToList();
        }
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => GridRightClick.SelectRowUnderMouse(e);
}
