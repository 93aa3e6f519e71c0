using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace QuameRa.App.Views;

/// <summary>
/// Screen readers announce "button" with no name when a control has no text
/// and no explicit name. This pass names any control still unnamed when it
/// first lays out: from its own content, else from the label beside it,
/// else from its tooltip, else (for a TextBox) from its Tag text.
/// </summary>
public static class AccessibleNames
{
    /// <summary>
    /// Class handlers cannot be removed, so a second registration would run every handler twice;
    /// the flag makes repeated calls harmless.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
            return;
        _registered = true;

        // SizeChanged fires on the first layout and again on every resize. The Checked flag makes
        // only the first one count.
        foreach (var type in new[]
        {
            typeof(ButtonBase), typeof(TextBox), typeof(PasswordBox), typeof(ComboBox), typeof(Slider),
        })
            EventManager.RegisterClassHandler(type, FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnFirstLayout));
    }

    /// <summary>
    /// Per-control marker that the control has been looked at, so each control is named at most
    /// once.
    /// </summary>
    private static readonly DependencyProperty CheckedProperty =
        DependencyProperty.RegisterAttached("Checked", typeof(bool), typeof(AccessibleNames), new PropertyMetadata(false));

    private static void OnFirstLayout(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Control control || (bool)control.GetValue(CheckedProperty))
            return;
        // Set before naming, so a control that fails to be named, or is laid out again, is never
        // tried twice.
        control.SetValue(CheckedProperty, true);

        // Names set in XAML, through LabeledBy, or by a binding are left alone.
        if (HasName(control))
            return;
        // A control that cannot be named is left unnamed rather than failing the layout pass.
        try { Name(control); }
        catch (InvalidOperationException) { }
    }

    private static bool HasName(Control c) =>
        !string.IsNullOrWhiteSpace(AutomationProperties.GetName(c))
        || AutomationProperties.GetLabeledBy(c) is not null
        || BindingOperations.IsDataBound(c, AutomationProperties.NameProperty);

    private static void Name(Control c)
    {
        // A ContentControl whose content is readable text is already named;
        // one whose content is a container is named after the texts inside it.
        if (c is ContentControl host)
        {
            if (host.Content is string text && IsReadable(text)) return;
            if (host.Content is TextBlock textBlock && IsReadable(textBlock.Text)) return;
            if (host.Content is DependencyObject { } content
                && TextsIn(content) is { Count: > 0 } texts)
            {
                BindToTexts(c, texts);
                return;
            }
        }

        // A checkbox in a grid cell is named after its column header, else
        // after the row's text. Rows are recycled, so the name is recomputed
        // whenever the row's DataContext changes.
        if (c is CheckBox && FindParent<DataGridCell>(c) is { } cell)
        {
            NameInCell(c, cell);

            // The name is recomputed at Loaded priority so that the recycled row's cells hold
            // their new content first. The flag means Name runs once per control, so this handler
            // is added only once.
            c.DataContextChanged += (_, _) => c.Dispatcher.BeginInvoke(new Action(() =>
                NameInCell(c, cell)), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // Controls other than buttons, and toggle buttons without content, are
        // named by the label beside them; a caption under that label becomes
        // the help text.
        if ((c is not ButtonBase || c is ToggleButton { Content: null }) && LabelBeside(c) is { } label)
        {
            // A binding, not a copy, so the name follows the label when its text changes.
            BindingOperations.SetBinding(c, AutomationProperties.NameProperty,
                new Binding(nameof(TextBlock.Text)) { Source = label.Title });
            if (label.Caption is { } caption && string.IsNullOrEmpty(AutomationProperties.GetHelpText(c)))
                BindingOperations.SetBinding(c, AutomationProperties.HelpTextProperty,
                    new Binding(nameof(TextBlock.Text)) { Source = caption });
            return;
        }

        if (c.ToolTip is string || BindingOperations.IsDataBound(c, FrameworkElement.ToolTipProperty))
        {
            // Bound to ToolTip so the name tracks a tooltip that is bound or changed later.
            BindingOperations.SetBinding(c, AutomationProperties.NameProperty,
                new Binding(nameof(ToolTip)) { Source = c });
            return;
        }

        // The last resort. It is set once and not bound, so later changes to Tag are not seen.
        if (c is TextBox && c.Tag is string tag && IsReadable(tag))
            AutomationProperties.SetName(c, tag);
    }

    /// <summary>
    /// Binds the name to the joined texts of the given TextBlocks.
    /// </summary>
    private static void BindToTexts(Control c, IReadOnlyList<TextBlock> texts)
    {
        // A MultiBinding re-joins the texts whenever any one of them changes.
        MultiBinding multi = new() { Converter = JoinTexts.Instance };
        foreach (TextBlock text in texts)
            multi.Bindings.Add(new Binding(nameof(TextBlock.Text)) { Source = text });
        BindingOperations.SetBinding(c, AutomationProperties.NameProperty, multi);
    }

    private static void NameInCell(Control box, DataGridCell cell) =>
        AutomationProperties.SetName(box, CellName(cell, box));

    private static string CellName(DataGridCell cell, Control box)
    {
        // The column header, when it is text; else the first text in the row.
        if (cell.Column?.Header is string header && IsReadable(header))
            return header;

        // Columns are taken in display order, and the checkbox's own cell is skipped. A row
        // showing "report.pdf" gives "Select report.pdf".
        if (FindParent<DataGridRow>(cell) is { } row
            && FindParent<DataGrid>(cell) is { } grid)
            foreach (DataGridColumn column in grid.Columns.OrderBy(col => col.DisplayIndex))
                if (column.GetCellContent(row) is { } content && content != box
                    && TextIn(content) is { Length: > 0 } subject)
                    return $"Select {subject}";

        return "Select";
    }

    /// <summary>
    /// The visible, non-icon TextBlocks in an element's tree: logical children
    /// first, the visual tree only where there are none.
    /// </summary>
    private static List<TextBlock> TextsIn(DependencyObject root)
    {
        List<TextBlock> found = [];

        void Walk(DependencyObject d)
        {
            if (d is UIElement element && element.Visibility == Visibility.Collapsed)
                return;

            if (d is TextBlock block)
            {
                // Bound TextBlocks are kept even while they are empty, because their text may
                // arrive later. JoinTexts drops unreadable values when it joins.
                if (!IsIconFont(block) && (IsReadable(block.Text)
                    || BindingOperations.IsDataBound(block, TextBlock.TextProperty)))
                    found.Add(block);
                return;
            }

            // The visual tree is walked only where there are no logical children. This keeps the
            // same text from being counted twice through a template.
            List<DependencyObject> children = [.. LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()];
            foreach (DependencyObject child in children)
                Walk(child);

            if (children.Count == 0 && d is System.Windows.Media.Visual)
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
                    Walk(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
        }

        Walk(root);
        return found;
    }

    /// <summary>
    /// Returns an empty string, never null, when nothing is readable. Callers test Length.
    /// </summary>
    private static string? TextIn(DependencyObject root) =>
        string.Join(" ", TextsIn(root).Where(t => IsReadable(t.Text)).Select(t => t.Text.Trim()));

    /// <summary>
    /// Icon glyph fonts (the Fluent and MDL2 icon families).
    /// </summary>
    private static bool IsIconFont(TextBlock tb) =>
        tb.FontFamily?.Source is { } family
        && (family.Contains("Icons") || family.Contains("MDL2"));

    /// <summary>
    /// Readable text holds a letter or digit outside the Private Use Area,
    /// where icon glyphs live.
    /// </summary>
    private static bool IsReadable(string s) => !string.IsNullOrWhiteSpace(s)
        && s.Any(ch => char.IsLetterOrDigit(ch) && (ch is < '\uE000' or > '\uF8FF'));

    private static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        // Starts at the parent, so d itself never matches. Only visual parents are followed.
        for (DependencyObject? p = VisualTreeHelper.GetParent(d); p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is T t)
                return t;
        return null;
    }

    /// <summary>
    /// Joins the readable texts of a multi-binding with spaces.
    /// </summary>
    private sealed class JoinTexts : IMultiValueConverter
    {
        public static readonly JoinTexts Instance = new();

        /// <summary>
        /// Values that are not strings, and texts without a letter or digit, are dropped.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            string.Join(" ", values.OfType<string>().Where(IsReadable).Select(v => v.Trim()));

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// A label's title and the optional caption under it.
    /// </summary>
    private record Label(TextBlock Title, TextBlock? Caption);

    /// <summary>
    /// The label beside a control in its parent panel: the nearest readable
    /// TextBlock, or panel of TextBlocks, before or after it with no other
    /// control in between.
    /// </summary>
    private static Label? LabelBeside(Control c)
    {
        // Only a direct Panel parent is searched. A control wrapped in a Border or similar gets no
        // label.
        if (VisualTreeHelper.GetParent(c) is not Panel panel)
            return null;

        List<UIElement> siblings = [.. panel.Children.OfType<UIElement>()];

        // In a Grid, only the control's own row.
        if (panel is Grid)
            siblings = [.. siblings.Where(s => Grid.GetRow(s) == Grid.GetRow(c))];

        int at = siblings.IndexOf(c);
        if (at < 0)
            return null;

        // The nearest label on either side; a control between them ends the search.
        for (int i = at - 1; i >= 0; i--)
        {
            // Any control in between ends the search on that side, so a label belonging to a
            // neighbour is never taken.
            if (siblings[i] is Control)
                break;
            if (LabelIn(siblings[i]) is { } label)
                return label;
        }
        for (int i = at + 1; i < siblings.Count; i++)
        {
            if (siblings[i] is Control)
                break;
            if (LabelIn(siblings[i]) is { } label)
                return label;
        }

        return null;
    }

    /// <summary>
    /// Title text, plus the caption under it when the label is a panel of
    /// TextBlocks.
    /// </summary>
    private static Label? LabelIn(UIElement element)
    {
        // Collapsed labels are ignored; Hidden ones still count.
        if (element.Visibility == Visibility.Collapsed)
            return null;

        if (element is TextBlock alone)
            return IsReadable(alone.Text) ? new Label(alone, null) : null;

        if (element is not Panel panel)
            return null;

        List<TextBlock> texts = [.. panel.Children.OfType<TextBlock>().Where(t => IsReadable(t.Text))];
        // The first readable TextBlock is the title and the second the caption. Any further
        // TextBlocks are ignored.
        return texts.Count > 0 ? new Label(texts[0], texts.Count > 1 ? texts[1] : null) : null;
    }
}
