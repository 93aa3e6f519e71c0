namespace QuameRa.App;

public sealed class NotConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Null or a non-bool counts as false and gives true. Negation undoes itself, so ConvertBack
    /// can use the same expression.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
}

public sealed class NotVisibilityConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Null or a non-bool leaves the element visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is bool b && b ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// How many tile columns fit: the width divided by the column width given as the parameter, one or two.
/// Two when the width or the parameter can't be read.
/// </summary>
public sealed class TileColumnsConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string parameter fails the parse and gives 2. A column of zero or less
        // also gives 2, so the division never runs with it.
        if (value is not double width || !double.TryParse(parameter as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double column) || column <= 0)
            return 2;
        // Truncates, then clamps to 1..2. With a column of 320, a width of 700 gives 2.18 and so
        // 2, 250 gives 0 and so 1, and 1000 gives 3 and so 2.
        return Math.Clamp((int)(width / column), 1, 2);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>One line of the About dialog's credits: what is used, what for, under which license, and where it comes from.</summary>
public sealed record Credit(string Name, string Use, string License, string Url);

public static class Credits
{
    public static IReadOnlyList<Credit> All { get; } = new Credit[]
    {
        new Credit("Fredoka", "The font for all text, Regular and SemiBold, built into the app with its license", "SIL Open Font License 1.1", "https://github.com/hafontia/Fredoka-One"),
        new Credit(".NET and WPF", "The runtime and user interface framework", "MIT License", "https://github.com/dotnet/wpf"),
        new Credit("WiX Toolset", "Builds the MSI installer (not part of the app itself)", "Microsoft Reciprocal License", "https://wixtoolset.org"),
        new Credit("Segoe Fluent Icons", "Icons, from the font that comes with Windows (not bundled)", "Part of Windows", "https://learn.microsoft.com/windows/apps/design/style/segoe-fluent-icons-font"),
    };
}
