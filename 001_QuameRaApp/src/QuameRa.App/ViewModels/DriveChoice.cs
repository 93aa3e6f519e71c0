/*
 * Holds one drive's fixed display values and a tick state, and runs the callback given at
 * construction only when Set reports that the tick changed.
 */
namespace QuameRa.App.ViewModels;

/// <summary>One fixed drive the scan can be limited to.</summary>
public sealed class DriveChoice : ObservableObject
{
    /// <summary>
    /// Supplied by whoever creates the choice and run after each reported change to IsChecked, but
    /// never during construction.
    /// </summary>
    private readonly Action _changed;
    private bool _isChecked;

    public DriveChoice(string root, string label, string detail, double usedPercent, bool isWindows, Action changed)
    {
        Root = root;
        Label = label;
        Detail = detail;
        UsedPercent = usedPercent;
        IsWindows = isWindows;
        _changed = changed;
    }

    public string Root { get; }
    public string Label { get; }
    public string Detail { get; }
    public double UsedPercent { get; }
    public bool IsWindows { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set { if (Set(ref _isChecked, value)) _changed(); }
    }
}
