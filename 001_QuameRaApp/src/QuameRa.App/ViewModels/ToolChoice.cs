using QuameRa.Core.Tools;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One tool, for the checklist: the icon tile it draws, its name, and whether
/// it's shown. The badge may be empty.
/// </summary>
public sealed class ToolChoice(string key, string title, string glyph, string badge) : ObservableObject
{
    private bool _isShown=true;
    public string Key { get; }=key;
    public string Title { get; }=title;
    public string Glyph { get; }=glyph;
    public string Badge { get; }=badge;
    public bool HasBadge => Badge.Length>0;

    /// <summary>The checkbox's label.</summary>
    public string SwitchName => "Show "+Title+" in the Sidebar";

    /// <summary>
    /// Checked means shown; the setting stores the opposite, whether the tool is hidden.
    /// </summary>
    public bool IsShown
    {
        get => _isShown;
        set
        {
            // An unchanged value writes nothing to the setting.
            if (!Set(ref _isShown, value)) return;
            MainViewModel.SetToolHidden(Key, !value);
        }
    }
    /// <summary>
    /// Takes the stored state without writing it back, unlike the IsShown setter.
    /// </summary>
    public void Refresh(bool shown)
    {
        if (_isShown==shown) return;
        _isShown=shown;
        OnPropertyChanged(nameof(IsShown));
    }
}
