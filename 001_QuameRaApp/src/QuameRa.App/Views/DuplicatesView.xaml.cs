/*
 * Code-behind that opens a duplicate file's folder when its grid row is double-clicked. Double
 * clicks on buttons inside the row are left alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

public partial class DuplicatesView : UserControl
{
    public DuplicatesView() => InitializeComponent();

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The walk goes up the visual tree and stops at the first element that isn't a Visual.
        for (DependencyObject? element = e.OriginalSource as DependencyObject; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : null)
        {
            if (element is System.Windows.Controls.Primitives.ToggleButton or System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
            if (element is DataGridRow { Item: DuplicateFileItem file } && DataContext is DuplicatesViewModel viewModel)
            {
                viewModel.OpenFolderCommand.Execute(file);
                // Marking the event handled stops the double click from being processed further.
                e.Handled = true;
                return;
            }
        }
    }
}
