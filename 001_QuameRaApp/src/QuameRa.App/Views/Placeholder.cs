using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuameRa.App.Views;

// Placeholder text for an ItemsControl: shown while the list is empty, hidden while there
// are rows. Set it on the list itself:
//
//   <ListView views:Placeholder.Text="{Binding EmptyPlaceholder}" />
//
// The text is drawn by an adorner over the list, so it never takes part in the host's
// layout. While the text shows, the list gets a minimum height so the message has room;
// the list's own MinHeight is saved on the way in and restored on the way out.
public static class Placeholder
{
    // Minimum height given to an empty list while the placeholder shows.
    private const double ListRoom = 48;
    // A table also needs room for its header row, so it gets more than ListRoom.
    private const double TableRoom = 96;

    /// <summary>
    /// Defaults to "", so a list without the property never shows a placeholder.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Placeholder),
            new PropertyMetadata("", OnTextChanged));

    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached("Adorner", typeof(TextAdorner), typeof(Placeholder), new PropertyMetadata(null));

    private static readonly DependencyProperty SavedMinHeightProperty =
        DependencyProperty.RegisterAttached("SavedMinHeight", typeof(double?), typeof(Placeholder), new PropertyMetadata(null));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list)
            return;

        // A null or empty old value means the handlers have not been attached yet.
        if (e.OldValue as string is null or "")
        {
            list.Loaded += (_, _) => Update(list);
            list.IsVisibleChanged += (_, _) => Update(list);
            ((System.Collections.Specialized.INotifyCollectionChanged)list.Items).CollectionChanged += (_, _) => Update(list);
        }

        Update(list);
    }

    private static void Update(ItemsControl list)
    {
        string text = GetText(list) ?? "";
        // Shows only for a visible list with no items and non-empty text.
        bool show = list.IsVisible && list.Items.Count == 0 && text.Length > 0;

        // The adorner lives in the list's adorner layer, never in the host's layout, and is
        // created only once there is something to show.
        var adorner = (TextAdorner?)list.GetValue(AdornerProperty);
        if (adorner is null)
        {
            if (!show) return;
            // GetAdornerLayer returns null before the list sits under an adorner layer. The Loaded
            // and IsVisibleChanged handlers retry later.
            if (AdornerLayer.GetAdornerLayer(list) is not { } layer) return;
            adorner = new TextAdorner(list);
            layer.Add(adorner);
            list.SetValue(AdornerProperty, adorner);
        }
        adorner.Text = text;
        adorner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // While the placeholder shows, the list gets a minimum height so the text has room;
        // the original minimum is restored once it hides.
        double? saved = (double?)list.GetValue(SavedMinHeightProperty);
        // The original is saved only once, so repeated updates while showing never overwrite it
        // with the raised value.
        if (show && saved is null)
        {
            list.SetValue(SavedMinHeightProperty, list.MinHeight);
            // Max keeps a larger existing minimum. For example, 30 becomes 48 (96 for a DataGrid),
            // while 120 stays 120.
            list.MinHeight = System.Math.Max(list.MinHeight, list is DataGrid ? TableRoom : ListRoom);
        }
        else if (!show && saved is double original)
        {
            list.MinHeight = original;
            list.ClearValue(SavedMinHeightProperty);
        }
    }

    private sealed class TextAdorner : Adorner
    {
        private readonly TextBlock _text;
        private readonly TextBlock _icon;
        private readonly StackPanel _panel;

        public TextAdorner(UIElement list) : base(list)
        {
            // MaxWidth, or the text can't wrap — the stack measures the panel with the
            // list's width, so without a ceiling a long text lays out on one wide line.
            _text = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 460 };
            // A glyph above the message marks the list as empty rather than failed to load.
            _icon = new TextBlock
            {
                Text = "\uE8FD", FontSize = 26, Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8)
            };
            _panel = new StackPanel();
            // Clicks pass through the message to the list underneath.
            IsHitTestVisible = false;
            _icon.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
            _icon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            _text.SetResourceReference(FrameworkElement.StyleProperty, "Caption");
            _text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            _panel.Children.Add(_icon);
            _panel.Children.Add(_text);
            // Together with VisualChildrenCount and GetVisualChild, this makes the panel part of
            // the adorner's visual tree so it renders.
            AddVisualChild(_panel);
        }

        public string Text { set => _text.Text = value; }

        /// <summary>
        /// Depth-first search for the column header presenter. Returns 0 when there is none, for
        /// example before the template is applied.
        /// </summary>
        private static double HeaderHeight(DependencyObject grid)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(grid); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(grid, i);
                if (child is System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter header)
                    return header.ActualHeight;
                double found = HeaderHeight(child);
                // A header with zero height counts as not found, and the search continues.
                if (found > 0) return found;
            }
            return 0;
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _panel;

        // The adorner takes the size of the adorned list.
        protected override Size MeasureOverride(Size constraint)
        {
            Size list = AdornedElement.RenderSize;
            // The glyph yields on short panels: below 110 px of panel it would
            // crowd the message out of the shared height, so the message stands alone.
            double panel = list.Height - (AdornedElement is DataGrid ? HeaderHeight(AdornedElement) : 0);
            // For example, a 150 px DataGrid with a 40 px header leaves 110 px, so the glyph
            // shows.
            _icon.Visibility = panel >= 110 ? Visibility.Visible : Visibility.Collapsed;
            // Leaves 16 px on each side. A 500 px wide list gives the panel 468 px.
            _panel.Measure(new Size(System.Math.Max(0, list.Width - 32), System.Math.Max(0, list.Height)));
            return list;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size list = AdornedElement.RenderSize;
            Size panel = _panel.DesiredSize;
            // The space beneath a grid's column headers — where the message belongs.
            double top = (AdornedElement is DataGrid ? HeaderHeight(AdornedElement) : 0);
            double panelHeight = list.Height - top;
            // Tall panels centre the message in the space below the header; short ones place
            // it near the top with at most 14 px of space above.
            bool comfortable = panelHeight >= 160;
            // For example, 200 px of space and a 60 px panel give a push of 70. 100 px of space
            // gives min(14, 40) = 14, and 70 px of space gives 10.
            double push = comfortable ? (panelHeight - panel.Height) / 2
                : System.Math.Min(14, System.Math.Max(0, panelHeight - panel.Height));
            double y = top + push;
            // Max(0) keeps the panel from starting left of or above the list when it is larger
            // than the list.
            _panel.Arrange(new Rect(System.Math.Max(0, (list.Width - panel.Width) / 2), System.Math.Max(0, y), panel.Width, panel.Height));
            return list;
        }
    }
}
