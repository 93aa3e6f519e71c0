namespace QuameRa.App.ViewModels;

/// <summary>
/// One entry of the sidebar: the page's title, icon glyph and view model, an optional badge, and
/// its key (empty for the footer pages, which can't be pinned). Selecting it opens the page.
/// </summary>
public sealed class NavPage(string title, string glyph, object content, Action<NavPage> navigated, string badge, string key)
    : ObservableObject
{
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public object Content { get; } = content;
    public string Badge { get; } = badge;
    public bool HasBadge => Badge.Length > 0;
    public string Key { get; } = key;

    /// <summary>Tools can be pinned, moved and hidden; the footer pages can't.</summary>
    public bool CanPin => Key.Length > 0;

    private bool _isFavorite;
    public bool IsFavorite { get => _isFavorite; set => Set(ref _isFavorite, value); }

    private bool _isDragging;

    /// <summary>Being dragged to another place in the sidebar.</summary>
    public bool IsDragging { get => _isDragging; set => Set(ref _isDragging, value); }

    private bool _isSelected;

    /// <summary>The page on show; selecting it navigates there.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (Set(ref _isSelected, value) && value) navigated(this);
        }
    }
}
