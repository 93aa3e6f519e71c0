/*
 * Code-behind that turns input on the disk view into view-model actions. Legend hover sets or
 * clears HighlightKind, and grid selection fills Highlighted. A double-click opens a folder or
 * runs ShowInExplorerCommand, and the mouse back button or Backspace runs UpCommand.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

public partial class DiskAnalyzerView : UserControl
{
    public DiskAnalyzerView() => InitializeComponent();

    private DiskAnalyzerViewModel? Vm => DataContext as DiskAnalyzerViewModel;

    private void Legend_MouseEnter(object sender, MouseEventArgs e)
    {
        // Entering a legend entry highlights its kind, and leaving resets it to null, so the two
        // handlers work as a pair.
        if (Vm is { } vm && sender is FrameworkElement { DataContext: KindShare ks })
            vm.HighlightKind = ks.Kind;
    }

    private void Legend_MouseLeave(object sender, MouseEventArgs e)
    {
        if (Vm is { } vm) vm.HighlightKind = null;
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm is { } vm && sender is DataGrid g)
            vm.Highlighted = [.. g.SelectedItems.OfType<DiskEntry>()];
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => GridRightClick.SelectRowUnderMouse(e);

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // This acts on SelectedEntry, not the row under the mouse. An entry with a Folder is
        // opened with the entry as the parameter.
        if (Vm is not { } vm || vm.SelectedEntry is not { } en) return;
        if (en.Folder is not null) vm.OpenCommand.Execute(en);
        else if (vm.ShowInExplorerCommand.CanExecute(null)) vm.ShowInExplorerCommand.Execute(null);
    }

    private void View_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.XButton1 && Vm is { } vm && vm.UpCommand.CanExecute(null))
        {
            vm.UpCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Backspace typed into a TextBox is left alone, so editing text never navigates up.
        if (e.Key == Key.Back && e.OriginalSource is not TextBox
            && Vm is { } vm && vm.UpCommand.CanExecute(null))
        {
            vm.UpCommand.Execute(null);
            e.Handled = true;
        }
    }
}
