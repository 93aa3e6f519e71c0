using QuameRa.App.Models;
using QuameRa.App.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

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
            if (DataContext is LargeFilesViewModel vm && sender is DataGrid dg)
                vm.Highlighted = dg.SelectedItems.OfType<LargeFileItem>().ToList();
        }

        private void Grid_PreviewMouseRightButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            GridRightClick.SelectRowUnderMouse(e);
        }
    }
}
