namespace QuameRa.App.ViewModels;

/// <summary>
/// One accent colour in Settings › Appearance: "" is the palette's own accent, "Windows" the one Windows
/// uses, anything else a swatch. Choosing it hands it to the owner.
/// </summary>
public sealed class AccentChoice : ObservableObject
{
    private readonly Action<AccentChoice> _picked;
    private bool _isSelected;

    public AccentChoice(string name, string label, Action<AccentChoice> picked)
    {
        Name = name;
        Label = label;
        _picked = picked;
    }

    /// <summary>The name the setting keeps.</summary>
    public string Name { get; }
    public string Label { get; }

    /// <summary>The swatch's colour as #RRGGBB in the shade for the theme on screen; null for the Windows accent.</summary>
    public string? Swatch => AccentShades.Of(Name.Length == 0 ? AccentShades.SchemeSwatch(ThemeManager.ActivePalette.ToString()) ?? "" : Name)
        is { } shades ? (ThemeManager.IsDark ? shades.Dark : shades.Light) : null;

    /// <summary>Whether it is the accent in effect; becoming selected picks it.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value) && value) _picked(this); }
    }

    /// <summary>Marks it selected when it is <paramref name="currentAccent"/>, and re-reads its swatch.</summary>
    public void Refresh(string currentAccent)
    {
        Set(ref _isSelected, string.Equals(Name, currentAccent, StringComparison.OrdinalIgnoreCase), nameof(IsSelected));
        OnPropertyChanged(nameof(Swatch));
    }
}
