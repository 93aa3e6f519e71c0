/*
 * Code-behind that copies the grid's current selection into the view model's Highlighted list, and
 * passes right-button presses to a shared helper before the grid handles them.
 */
using QuameRa.App.Models;
using QuameRa.App.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuameRa.App.Views
{
    public partial class LargeFilesView : UserControl
    {
        public LargeFilesView()
        {
            InitializeComponent();
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The update is skipped when DataContext is not a LargeFilesViewModel; OfType drops
            // rows of other types, and ToList hands over a new list rather than the live
            // selection.
            if (DataContext is LargeFilesViewModel vm && sender is DataGrid dg)
                vm.Highlighted = dg.SelectedItems.OfType<LargeFileItem>().ToList();
        }

        private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The tunnelling Preview event fires before the grid's own right-button handling.
            GridRightClick.SelectRowUnderMouse(e);
        }
    }
}
