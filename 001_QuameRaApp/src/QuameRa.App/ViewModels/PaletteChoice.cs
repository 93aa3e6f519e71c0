namespace QuameRa.App.ViewModels;

/// <summary>
/// One colour scheme in Settings › Appearance: its name and a few words about it, and whether Supporter
/// still has to unlock it. It reads as chosen while it is the palette on screen; choosing it hands it to
/// the owner, which opens Settings › Supporter instead while it is locked.
/// </summary>
public sealed class PaletteChoice : ObservableObject
{
    private readonly Action<PaletteChoice> _picked;

    public PaletteChoice(Palette palette, string name, string detail, bool isLocked, Action<PaletteChoice> picked)
    {
        Palette = palette;
        Name = name;
        Detail = detail;
        IsLocked = isLocked;
        _picked = picked;
    }

    public Palette Palette { get; }
    public string Name { get; }
    public string Detail { get; }
    public bool IsLocked { get; }

    /// <summary>The palette's own accent as #RRGGBB, for its swatch.</summary>
    public string? Swatch => AccentShades.Of(AccentShades.SchemeSwatch(Palette.ToString()) ?? "") is { } shades
        ? (ThemeManager.IsDark ? shades.Dark : shades.Light) : null;

    /// <summary>True while this is the palette on screen; becoming selected picks it.</summary>
    public bool IsSelected
    {
        get => ThemeManager.ActivePalette == Palette;
        set
        {
            if (value && !IsSelected) _picked(this);
            Refresh();
        }
    }

    /// <summary>Re-reads whether it is the palette on screen, and its swatch's shade.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Swatch));
    }
}
