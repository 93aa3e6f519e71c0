using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuameRa.App.ViewModels;

namespace QuameRa.App.Views;

public partial class MassRenameView : UserControl
{
    public MassRenameView()
    {
        InitializeComponent();

        // The subfolder column appears only while the view model's flag is set;
        // the flag can already be set when the view model is attached, so both directions matter.
        DataContextChanged += (_, e) =>
        {
            // Unhook the previous view model so a replaced model no longer toggles this view's
            // column.
            if (e.OldValue is INotifyPropertyChanged oldModel) oldModel.PropertyChanged -= OnViewModelChanged;
            if (e.NewValue is INotifyPropertyChanged newModel) newModel.PropertyChanged += OnViewModelChanged;
            ShowSubfolderColumn();
        };
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MassRenameViewModel.ShowSubfolder)) ShowSubfolderColumn();
    }

    private void ShowSubfolderColumn()
    {
        SubfolderColumn.Visibility = DataContext is MassRenameViewModel { ShowSubfolder: true }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Adds a filename token at the pattern box's caret (or in place of its selection) and
    /// returns focus to the box with the caret after the token.
    /// </summary>
    private void InsertToken(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string token }) return;

        // The clamp keeps Insert in range if the caret index ever exceeds the current text length.
        int at = Math.Clamp(PatternBox.CaretIndex, 0, PatternBox.Text.Length);
        if (PatternBox.SelectionLength > 0)
        {
            // A selection is replaced: the token goes where the selection started, after the
            // selected text is removed.
            at = PatternBox.SelectionStart;
            PatternBox.Text = PatternBox.Text.Remove(at, PatternBox.SelectionLength);
        }

        PatternBox.Text = PatternBox.Text.Insert(at, token);
        PatternBox.Focus();
        // The caret lands just past the token. For example, an insert at 3 of a 6-character token
        // leaves the caret at 9.
        PatternBox.CaretIndex = at + token.Length;
    }

    // Mirror the grid's selected rows into the view model.
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new list is built on every change, and it is empty when no rows are selected.
        if (DataContext is MassRenameViewModel vm)
            vm.Highlighted = Grid.SelectedItems.OfType<RenameRow>().ToList();
    }

    /// <summary>
    /// This is the tunnelling (Preview) stage, so the row is selected before the grid handles the
    /// right-click itself.
    /// </summary>
    private void Grid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        GridRightClick.SelectRowUnderMouse(e);
    }
}
