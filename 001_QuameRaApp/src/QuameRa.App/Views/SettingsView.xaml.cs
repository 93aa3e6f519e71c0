using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using QuameRa.App.ViewModels;
using QuameRa.Core.Util;

namespace QuameRa.App.Views;

/// <summary>Code-behind for the behaviours XAML can't express: indexing the labels of each settings page for
/// search, filtering the section list by the query, the search box's keys, arrow-key swatch selection and
/// committing the text-size slider.</summary>
public partial class SettingsView : UserControl
{
    private bool _indexed;

    public SettingsView()
    {
        InitializeComponent();

        ((CollectionViewSource)Resources["GroupedSections"]).Filter += (_, e) =>
            e.Accepted = e.Item is not SettingsSection section || Vm is not { } vm || section.Matches(vm.SearchQuery);

        DataContextChanged += (_, e) =>
        {
            // Unhooking the old view model stops a replaced DataContext from still refreshing this
            // view.
            if (e.OldValue is SettingsViewModel oldVm) oldVm.PropertyChanged -= VmChanged;
            if (e.NewValue is SettingsViewModel newVm) newVm.PropertyChanged += VmChanged;
        };
    }

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    /// <summary>On a new query, indexes the pages the first time, re-filters the nav list and reports
    /// whether anything is left.</summary>
    private void VmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.SearchQuery) || Vm is not { } vm) return;
        // Page templates are loaded once, on the first query change, not when the view is built.
        if (!_indexed) Index(vm);

        ICollectionView view = ((CollectionViewSource)Resources["GroupedSections"]).View;
        view.Refresh();
        vm.NoMatches = view.IsEmpty;
    }

    /// <summary>Collects the visible labels of each section's page template, plus the option lists the
    /// templates only bind to, and sets each section's search hint.</summary>
    private void Index(SettingsViewModel vm)
    {
        // Set before the loop, so a page that throws is not retried on later queries.
        _indexed = true;
        foreach (SettingsSection section in vm.Sections)
        {
            if (section.Context is DocumentViewModel) continue;
            if (Resources[section.Key + "Page"] is not DataTemplate template) continue;
            try
            {
                var labels = new List<string>();
                Collect(template.LoadContent(), labels);
                // LoadContent builds the page without a data context, so bound option lists yield
                // no text; their labels are added from the view model.
                if (section.Key == "updates")
                    labels.AddRange(vm.UpdateIntervals.Select(i => i.Label));
                if (section.Key == "tools")
                    labels.AddRange(vm.ToolChoices.Select(t => t.Title));
                if (section.Key == "commandline")
                    labels.AddRange(vm.CliSwitches.Concat(vm.CliSetUpSwitches).Select(c => "/" + c.Name).Append("--page="));
                section.Labels = labels;
            }
            catch (Exception ex) when (ex is XamlParseException || ex is InvalidOperationException)
            {
                // A page that fails to load stays unindexed.
            }
        }

        foreach (SettingsSection section in vm.Sections)
            section.SearchHint = string.Join(" · ", SettingsSearch.Hints(vm.SearchQuery, section.Labels, 2));
    }

    /// <summary>Walks the logical tree, adding the text of text blocks and string content that holds a letter.</summary>
    private static void Collect(object node, List<string> labels)
    {
        if (node is TextBlock block)
        {
            // Only top-level Run inlines count, so LineBreak adds nothing and text inside a
            // Hyperlink is not collected.
            string text = block.Inlines.Count > 0
                ? string.Concat(block.Inlines.OfType<Run>().Select(r => r.Text))
                : block.Text;
            // Text with no letter, such as numbers or symbols alone, is not indexed.
            if (text.Any(char.IsLetter)) labels.Add(text.Trim());
            // Returning here keeps a TextBlock's inlines from being walked and counted again.
            return;
        }

        // Only string content is added; element content is reached by the logical-tree walk below.
        if (node is ContentControl { Content: string content } && content.Any(char.IsLetter))
            labels.Add(content.Trim());

        if (node is DependencyObject obj)
            foreach (object child in LogicalTreeHelper.GetChildren(obj))
                Collect(child, labels);
    }

    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        if (e.Key == Key.Escape)
        {
            // Escape clears the query.
            vm.SearchQuery = "";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter opens the first section matching the query.
            SettingsSection? first = vm.Sections.FirstOrDefault(s => s.Matches(vm.SearchQuery));
            // With no match, Enter is left unhandled.
            if (first != null)
            {
                first.IsSelected = true;
                e.Handled = true;
            }
        }
    }

    /// <summary>When a swatch's radio button takes keyboard focus while an arrow key is held, it is checked,
    /// so arrow-key navigation selects the swatch it moves onto.</summary>
    private void SwatchFocused(object? sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.OriginalSource is not RadioButton swatch) return;
        // Focus gained by Tab or by the mouse leaves the check state alone.
        if (Keyboard.IsKeyDown(Key.Left) || Keyboard.IsKeyDown(Key.Right) ||
            Keyboard.IsKeyDown(Key.Up) || Keyboard.IsKeyDown(Key.Down))
            swatch.IsChecked = true;
    }

    /// <summary>Pushes the slider's value to its source once a thumb drag ends.</summary>
    private void TextSizeDragCompleted(object sender, DragCompletedEventArgs e) =>
        (sender as Slider)?.GetBindingExpression(RangeBase.ValueProperty)?.UpdateSource();

    /// <summary>Pushes the slider's value to its source on each change once loaded, except while the thumb
    /// is being dragged, which commits on release.</summary>
    private void TextSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made before the slider is loaded are not pushed back to the source.
        if (sender is not Slider { IsLoaded: true } slider) return;
        // While the thumb is being dragged nothing is pushed; TextSizeDragCompleted commits the
        // final value.
        if (slider.Template?.FindName("Thumb", slider) is Thumb { IsDragging: true }) return;
        slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateSource();
    }
}
