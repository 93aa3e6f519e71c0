using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One startup entry, shaped for the page: its name, command, location, icon,
/// and whether it came back after being removed.
/// </summary>
public sealed class StartupItemViewModel : ObservableObject
{
    private string? _details;
    public StartupItemViewModel(StartupItem item)
    {
        Item=item;
        var record=StartupHistoryStore.Find(item);
        // Only a record that has come back at least once counts; otherwise Returned stays null and
        // the note stays empty.
        Returned=record is { TimesReturned: >0 }? record: null;
    }
    public StartupItem Item { get; }
    public string Name => Item.Name;
    public string Command => Item.Command;
    public string Location => Item.Location;
    /// <summary>
    /// A missing program file takes priority over the came-back note.
    /// </summary>
    public string Note => Item.FileMissing? "Program not found": Returned is null? "": "Came back after removal";
    public StartupRecord? Returned { get; }
    /// <summary>
    /// Built on first read and cached for the life of this object.
    /// </summary>
    public string Details => _details??=DetailText.Lines(
        ("Name",Name),
        ("Command",Command),
        ("Starts",FileIcons.ProgramOf(Command)),
        ("Publisher",Publisher()),
        ("Location",Item.FullLocation),
        ("Note",Note),
        ("Came Back",StartupHistoryRow.ReturnedText(Returned)));
    private string Publisher()
    {
        try
        {
            var program=FileIcons.ProgramOf(Command);
            // Empty when the program file is absent, has no company name, or can't be read.
            return File.Exists(program)? FileVersionInfo.GetVersionInfo(program).CompanyName?.Trim()??"": "";
        }
        catch(Exception ex) when(ex is IOException
            or UnauthorizedAccessException or ArgumentException) { return ""; }
    }
    private ImageSource? _icon;
    public ImageSource? Icon { get => _icon; set { if(Set(ref _icon,value)) OnPropertyChanged(nameof(NoIcon)); } }
    /// <summary>
    /// Depends on _icon, so the Icon setter raises its change as well.
    /// </summary>
    public bool NoIcon => _icon==null;

    /// <summary>Matches the find bar's filter.</summary>
    public bool Matches(string search)=>string.IsNullOrWhiteSpace(search)
        ||Name.Contains(search,StringComparison.CurrentCultureIgnoreCase)
        ||Command.Contains(search,StringComparison.CurrentCultureIgnoreCase)
        ||Location.Contains(search,StringComparison.CurrentCultureIgnoreCase);

    private bool _isChecked;
    /// <summary>The tick an entry carries when a button should act on just the ticked entries instead of every highlighted one.
    /// Bindable, so the checkbox beside the name works like any other.</summary>
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked,value); }


    public bool Enabled
    {
        get => Item.Enabled;
        // Only a refusal offers the restart; other exceptions still propagate.
        set { if(!TrySetEnabled(value)) Elevation.OfferRestart("Changing this entry needs administrator rights."); }
    }

    /// <summary>
    /// Flips an entry without asking for confirmation and without restarting over a refusal; the caller handles the ones that came back refused.
    /// </summary>
    public bool TrySetEnabled(bool value)
    {
        // Setting the current state counts as success and logs nothing.
        if(value==Item.Enabled) return true;
        try
        {
            StartupManager.SetEnabled(Item,value);
            ActivityLog.Write("Startup",$"Turned {(value? "on": "off")} '{Item.Name}'");
            return true;
        }
        catch(Exception ex) when(ex is UnauthorizedAccessException or System.Security.SecurityException) { return false; }
        finally { OnPropertyChanged(nameof(Enabled)); }
    }
}
