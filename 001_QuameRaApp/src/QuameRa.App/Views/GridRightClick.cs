using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameRa.App.Views;

/// <summary>
/// Makes context menus reflect the file under the cursor: a right click first selects the row it
/// lands on (plain selection, mimicking a left click) so menu verbs act on it, and one outside
/// any row clears the selection instead.
/// </summary>
public static class GridRightClick
{
    /// <summary>
    /// Selects the row under the cursor, or clears the selection when right-clicking empty space
    /// (so context menus can't act on files that are no longer under the cursor). Call from a
    /// grid's <c>PreviewMouseRightButtonDown</c>.
    /// </summary>
    public static void SelectRowUnderMouse(MouseButtonEventArgs e)
    {
        // Walks up from the clicked element. Non-Visual elements such as text runs use the logical
        // parent, because VisualTreeHelper.GetParent only accepts visuals.
        for (DependencyObject? element = e.OriginalSource as DependencyObject; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is DataGridRow row)
            {
                // Clicking an unselected row in Extended mode drops the old selection first, like
                // a left click. Right-clicking an already selected row keeps a multi-selection
                // intact.
                if (!row.IsSelected && ItemsControl.ItemsControlFromItemContainer(row) is DataGrid { SelectionMode: DataGridSelectionMode.Extended } grid)
                {
                    grid.UnselectAll();
                }
                row.IsSelected = true;
                row.Focus();
                return;
            }
        }
        // Reached only when no row was hit, such as blank grid space.
        for (DependencyObject? element = e.OriginalSource as DependencyObject; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is DataGrid grid)
            {
                grid.UnselectAll();
                return;
            }
        }
    }
}
