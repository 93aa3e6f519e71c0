using System.Windows.Media;
using QuameRa.Core.Cleaning;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One selectable cleaning action. Size and Status live here rather than in the
/// catalogue so nothing has to build a new object every time they change.
/// </summary>
public sealed class CleanTargetItem : ObservableObject
{
    private bool _isChecked;
    private ImageSource? _groupIcon;
    private string _status = "";
    private string _size = "";

    public CleanTargetItem(CleanTarget target, bool isChecked)
    {
        Run = new TargetRun(target);
        _isChecked = isChecked;
    }

    /// <summary>The run state for this target.</summary>
    public TargetRun Run { get; }

    public CleanTarget Target => Run.Target;
    public string Group => Target.Group;
    public string Name => Target.Name;

    /// <summary>
    /// Description gets a fixed suffix for targets that need administrator rights.
    /// </summary>
    public string Description => Target.Description + (Target.RequiresAdmin ? " (Needs administrator.)" : "");

    /// <summary>
    /// An empty warning means there is none, and then no prefix is added.
    /// </summary>
    public string Warning => Target.Warning.Length > 0 ? "Caution: " + Target.Warning : "";
    public bool HasWarning => Target.Warning.Length > 0;

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public string Size
    {
        get => _size;
        set => Set(ref _size, value);
    }

    /// <summary>
    /// When this was last cleaned, from the run record. It reads the clock at the
    /// moment it is asked.
    /// </summary>
    public string LastCleaned => CleanerHistory.Describe(Settings.Current.History[Target.Id], DateTime.Now);

    /// <summary>Raises the notification, after the record has been rewritten.</summary>
    public void RefreshLastCleaned() => OnPropertyChanged(nameof(LastCleaned));

    /// <summary>Bytes the current scan found, kept as a number so the header can total it.</summary>
    public long Found { get; set; }

    /// <summary>The icon the whole group shares.</summary>
    public ImageSource? GroupIcon
    {
        get => _groupIcon;
        set
        {
            // NoGroupIcon depends on the icon, so it is raised along with it.
            if (Set(ref _groupIcon, value)) OnPropertyChanged(nameof(NoGroupIcon));
        }
    }

    /// <summary>Whether the row shows its own icon instead of the group's.</summary>
    public bool NoGroupIcon => _groupIcon is null;

    /// <summary>
    /// Advanced targets get a different glyph from the others.
    /// </summary>
    public string GroupGlyph => Target.Advanced ? "\uE8B7" : "\uE774";

    /// <summary>
    /// A null or blank search matches every row. The description searched leaves out the
    /// administrator suffix.
    /// </summary>
    public bool Matches(string? search) =>
        string.IsNullOrWhiteSpace(search)
        || Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Group.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Target.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase);
}
