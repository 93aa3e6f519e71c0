using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameRa.App.Views;

/// <summary>The search box reused on each page — a <see cref="TextBox"/> whose text is exposed as the bindable
/// <see cref="Text"/>.</summary>
public partial class SearchBox : UserControl
{
    public SearchBox() => InitializeComponent();

    /// <summary>The bound query. Binds two-way by default, so typing updates the owning page's view model.</summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>The hint text for the box (default: "Search").</summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchBox), new PropertyMetadata("Search"));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>Gives <b>The box</b> both logical and keyboard focus.</summary>
    public void FocusBox()
    {
        Box.Focus();
        Keyboard.Focus(Box);
    }

    /// <summary>The first visible, enabled <see cref="SearchBox"/> under <paramref name="root"/>, skipping hidden
    /// subtrees. Null when there is none.</summary>
    public static SearchBox? FirstShownIn(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is SearchBox box && box.IsVisible && box.IsEnabled) return box;
            // A hidden UIElement hides its whole subtree, so it is skipped, while non-UIElement
            // children are still walked. The search is depth-first, so the first box in
            // visual-tree order wins.
            if (child is not UIElement { IsVisible: false } && FirstShownIn(child) is { } found) return found;
        }
        return null;
    }

    /// <summary>A click into the box while it isn't keyboard-focused clears it and focuses it; the click is
    /// handled here.</summary>
    private void Box_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click while the box already has keyboard focus passes through, so it can place the
        // caret or select text as usual.
        if (Box.IsKeyboardFocused) return;
        Box.Clear();
        Box.Focus();
        // Marking the event handled stops the TextBox's own mouse handling, so this click only
        // clears and focuses.
        e.Handled = true;
    }

    /// <summary>Gaining keyboard focus starts an empty query with the caret at the start.</summary>
    private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Any keyboard focus clears the box, including Tab and FocusBox, so an earlier query never
        // carries into a new edit.
        Box.Clear();
        Box.CaretIndex = 0;
    }
}
