namespace QuameRa.App.ViewModels;

/// <summary>
/// One option of a radio-style choice (a segment, a swatch): its label, its value, whether it is
/// the one chosen and whether it is the recommended one. Choosing it hands its value on.
/// <see cref="LabeledChoice{T}"/> is the plain pair for drop-down lists, which keep their own selection.
/// </summary>
public sealed class Choice<T> : ObservableObject
{
    private readonly Action<T> _chosen;
    private bool _isSelected;
    private bool _isRecommended;

    public Choice(string label, T value, bool isSelected, Action<T> chosen)
    {
        Label = label;
        Value = value;
        _isSelected = isSelected;
        _chosen = chosen;
    }

    public string Label { get; }

    public T Value { get; }

    /// <summary>Becoming selected passes <see cref="Value"/> to the owner; being unselected says nothing.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (Set(ref _isSelected, value) && value) _chosen(Value);
        }
    }

    public bool IsRecommended
    {
        get => _isRecommended;
        set => Set(ref _isRecommended, value);
    }

    public override string ToString() => Label;
}
