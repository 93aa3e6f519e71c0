using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace QuameRa.App.Views;

// Remembers a pane splitter's position across strip/workspace switches. Set "Remember" to a
// stable name on a GridSplitter; its pane sizes are saved in the settings and restored when it
// loads, with a double-click returning to the design size.
// Other splitters carry no Remember value and keep plain XAML sizing.
public static class PaneSplitter
{
    public static readonly DependencyProperty RememberProperty =
        DependencyProperty.RegisterAttached("Remember", typeof(string), typeof(PaneSplitter),
            new PropertyMetadata(null, OnRememberChanged));

    // The splitter's own design sizes, captured on the first restore — the
    // double-click target.
    private static readonly DependencyProperty DefaultsProperty =
        DependencyProperty.RegisterAttached("Defaults", typeof(GridLength[]), typeof(PaneSplitter));

    public static string? GetRemember(DependencyObject d) => (string?)d.GetValue(RememberProperty);
    public static void SetRemember(DependencyObject d, string? value) => d.SetValue(RememberProperty, value);

    private static void OnRememberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Handlers attach only on the first assignment (old value null), so renaming later adds no
        // duplicate handlers. Non-GridSplitter targets are ignored.
        if (d is not GridSplitter splitter || e.OldValue is not null) return;
        // Restore at Loaded: the two panes' row/column definitions live in the same parent
        // Grid, so by then their original sizes are final.
        splitter.Loaded += (_, _) => Restore(splitter);
        splitter.DragCompleted += (_, _) => Save(splitter);
        splitter.MouseDoubleClick += (_, args) =>
        {
            ResetToDefault(splitter);
            args.Handled = true;
        };
    }

    // The two definitions flanking the splitter — rows under a horizontal splitter, columns
    // under a vertical one; there must be one on each side.
    private static (DefinitionBase Before, DefinitionBase After)? Pair(GridSplitter s)
    {
        if (s.Parent is not Grid grid) return null;
        // Auto direction counts as rows when the splitter stretches horizontally and is either not
        // vertically stretched or wider than tall.
        if (s.ResizeDirection == GridResizeDirection.Rows
            || (s.ResizeDirection == GridResizeDirection.Auto
                && s.HorizontalAlignment == HorizontalAlignment.Stretch
                && (s.VerticalAlignment != VerticalAlignment.Stretch || s.ActualWidth > s.ActualHeight)))
        {
            int row = Grid.GetRow(s);
            // The splitter needs a definition on each side. In the first or last row the result is
            // null, and nothing is saved or restored.
            return row > 0 && row + 1 < grid.RowDefinitions.Count
                ? (grid.RowDefinitions[row - 1], grid.RowDefinitions[row + 1]) : null;
        }

        int col = Grid.GetColumn(s);
        return col > 0 && col + 1 < grid.ColumnDefinitions.Count
            ? (grid.ColumnDefinitions[col - 1], grid.ColumnDefinitions[col + 1]) : null;
    }

    private static GridLength Get(DefinitionBase d) => d is RowDefinition r ? r.Height : ((ColumnDefinition)d).Width;
    private static double Actual(DefinitionBase d) => d is RowDefinition r ? r.ActualHeight : ((ColumnDefinition)d).ActualWidth;
    private static void Put(DefinitionBase d, GridLength size)
    {
        if (d is RowDefinition r) r.Height = size;
        else ((ColumnDefinition)d).Width = size;
    }

    private static void Restore(GridSplitter s)
    {
        // Loaded can fire again when the splitter is re-shown. Once defaults exist, restoring
        // stops here, so dragged sizes are never captured as design sizes.
        if (Pair(s) is not var (before, after) || s.GetValue(DefaultsProperty) is not null) return;

        s.SetValue(DefaultsProperty, new[] { Get(before), Get(after) });

        // With no saved entry, the design sizes from XAML stay in effect.
        if (GetRemember(s) is not string name || !Read().TryGetValue(name, out var sizes)) return;
        // The saved pixel sizes become star weights, so the panes keep the dragged ratio
        // as the window resizes.
        Put(before, new GridLength(sizes.Before, GridUnitType.Star));
        Put(after, new GridLength(sizes.After, GridUnitType.Star));
    }

    private static void Save(GridSplitter s)
    {
        if (GetRemember(s) is not string name || Pair(s) is not var (before, after)) return;
        double b = Actual(before), a = Actual(after);
        // A pane collapsed to zero is not saved, so a restore never produces a zero star weight.
        if (b <= 0 || a <= 0) return;

        // From the next restore on, the dragged sizes survive switching strips or workspaces.
        Put(before, new GridLength(b, GridUnitType.Star));
        Put(after, new GridLength(a, GridUnitType.Star));
        var all = Read();
        // Stored as whole pixels. For example, 312.6 and 487.4 become "name=313|487".
        all[name] = (Math.Round(b), Math.Round(a));
        Write(all);
    }

    private static void ResetToDefault(GridSplitter s)
    {
        // Nothing to reset until Restore has captured the design sizes at Loaded.
        if (Pair(s) is not var (before, after) || s.GetValue(DefaultsProperty) is not GridLength[] d) return;
        Put(before, d[0]);
        Put(after, d[1]);

        if (GetRemember(s) is string name)
        {
            var all = Read();
            // Settings are written only when an entry was actually removed.
            if (all.Remove(name)) Write(all);
        }
    }

    internal static Dictionary<string, (double Before, double After)> Read()
    {
        // Names match case-insensitively, so "Left" and "left" share one entry.
        var all = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        // Format is "name=before|after" joined by ';'. Malformed or non-positive entries are
        // skipped, and a later duplicate name overwrites an earlier one.
        foreach (string entry in Settings.Current.PaneSizes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] kv = entry.Split('=', 2);
            if (kv.Length != 2) continue;
            string[] sizes = kv[1].Split('|');
            if (sizes.Length == 2
                && double.TryParse(sizes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) && b > 0
                && double.TryParse(sizes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) && a > 0)
                all[kv[0].Trim()] = (b, a);
        }

        return all;
    }

    private static void Write(Dictionary<string, (double Before, double After)> all)
    {
        // Invariant culture keeps '.' as the decimal separator, matching the parse in Read
        // regardless of locale.
        Settings.Current.PaneSizes = string.Join(";", all.Select(p =>
            $"{p.Key}={p.Value.Before.ToString(CultureInfo.InvariantCulture)}|{p.Value.After.ToString(CultureInfo.InvariantCulture)}"));
        Settings.Current.Save();
    }
}
