namespace QuameRa.App;

/// <summary>
/// The accent swatches: each named colour in the shade that reads on a light background and the
/// one that reads on a dark one, and which swatch is each palette's own accent. Plain colour
/// text (#RRGGBB); <see cref="ThemeManager"/> turns it into brushes.
/// </summary>
public static class AccentShades
{
    /// <summary>Every swatch by name, in the picker's order.</summary>
    internal static readonly IReadOnlyList<(string Name, string Light, string Dark)> Swatches =
    [
        ("Gold", "#A8690F", "#F2C14E"),
        ("Orange", "#C2410C", "#FB923C"),
        ("Red", "#B91C1C", "#F87171"),
        ("Pink", "#BE185D", "#F472B6"),
        ("Purple", "#7E22CE", "#C084FC"),
        ("Blue", "#2563EB", "#60A5FA"),
        ("Slate", "#48677F", "#9DB7D0"),
        ("Teal", "#0F766E", "#2DD4BF"),
        ("Green", "#15803D", "#4ADE80"),
    ];

    // Each palette's own accent, as the swatch it is.
    private static readonly Dictionary<string, string> Schemes = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(Palette.Honey)] = "Gold",
        [nameof(Palette.Classic)] = "Blue",
        [nameof(Palette.Glacier)] = "Slate",
        [nameof(Palette.Lagoon)] = "Teal",
    };

    /// <summary>The swatch a palette's own accent is, or null for a name that is no palette.</summary>
    public static string? SchemeSwatch(string paletteName) => Schemes.GetValueOrDefault(paletteName);

    /// <summary>The light and dark shades of a swatch, or null for a name that is none.</summary>
    internal static (string Light, string Dark)? Of(string name) =>
        Swatches.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Name: not null } s
            ? (s.Light, s.Dark) : null;
}
