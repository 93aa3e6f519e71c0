namespace QuameRa.App;

/// <summary>
/// The accent setting's rules. "" is the palette's own accent, "Windows" the one Windows uses,
/// anything else a swatch from <see cref="AccentShades"/>. No WPF here: these are plain names.
/// </summary>
public static class AccentColors
{
    /// <summary>The accent Windows itself uses.</summary>
    public const string Windows = "Windows";

    // What older versions wrote for the palette's own accent and for the Windows one.
    private static readonly string[] OldOwn = ["Default", "Theme", "Palette", "Scheme"];
    private static readonly string[] OldWindows = ["System", "Windows Accent"];

    /// <summary>
    /// The accents a palette offers besides its own: the Windows accent and every swatch except
    /// the one the palette already is.
    /// </summary>
    public static IEnumerable<string> NamesFor(Palette p)
    {
        var own = AccentShades.SchemeSwatch(p.ToString());
        return AccentShades.Swatches.Select(s => s.Name)
            .Where(n => !n.Equals(own, StringComparison.OrdinalIgnoreCase))
            .Prepend(Windows);
    }

    /// <summary>
    /// The accent in effect under a palette: the saved one when the palette offers it, else ""
    /// (the palette's own), which is also what choosing the palette's own swatch amounts to.
    /// </summary>
    public static string Effective(string accent, Palette p) =>
        NamesFor(p).FirstOrDefault(n => n.Equals(accent.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";

    /// <summary>
    /// A saved accent in today's form: names in their own spelling, the older words for the
    /// palette's own and the Windows accent, a palette's name (accents were once named after them)
    /// as its swatch, a #RRGGBB colour as the swatch of that shade. Anything else is "".
    /// </summary>
    public static string Migrate(string accent)
    {
        var value = accent.Trim();
        if (value.Length == 0 || OldOwn.Contains(value, StringComparer.OrdinalIgnoreCase)) return "";
        if (value.Equals(Windows, StringComparison.OrdinalIgnoreCase)
            || OldWindows.Contains(value, StringComparer.OrdinalIgnoreCase)) return Windows;
        if (AccentShades.SchemeSwatch(value) is { } swatch) return swatch;
        var match = AccentShades.Swatches.FirstOrDefault(s =>
            s.Name.Equals(value, StringComparison.OrdinalIgnoreCase)
            || s.Light.Equals(value, StringComparison.OrdinalIgnoreCase)
            || s.Dark.Equals(value, StringComparison.OrdinalIgnoreCase));
        return match.Name ?? "";
    }
}
