using System.Windows.Media;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class ExtensionRow : ObservableObject
{
    private ImageSource? _icon;
    private ImageSource? _browserIcon;

    public ExtensionRow(BrowserExtension e, bool removing)
    {
        Extension = e;
        Removing = removing;
    }

    /// <summary>Called with the row and the wanted state when the toggle is flipped.</summary>
    internal Action<ExtensionRow, bool>?  Toggle { get; set; }

    /// <summary>The extension's own icon, where it ships one.</summary>
    public ImageSource? Icon
    {
        get => _icon;
        // NoIcon is worked out from the icon, so its binding is told to read again when the icon
        // is set.
        set { if (Set(ref _icon, value)) OnPropertyChanged(nameof(NoIcon)); }
    }

    /// <summary>True until an icon has been read, so the placeholder shows rather than a gap.</summary>
    public bool NoIcon => _icon is null;

    /// <summary>
    /// The browser's own logo, where there is one.
    /// </summary>
    public ImageSource? BrowserIcon
    {
        get => _browserIcon;
        set { if (Set(ref _browserIcon, value)) OnPropertyChanged(nameof(NoBrowserIcon)); }
    }

    /// <summary>True until a browser logo has been read.</summary>
    public bool NoBrowserIcon => _browserIcon is null;

    public BrowserExtension Extension { get; }

    public string Browser => Extension.Browser;
    public string Profile => Extension.Profile;
    public string Name    => Extension.Name;
    public string Version => Extension.Version;
    public bool   Removing { get; }

    /// <summary>
    /// Removing, On or Off, or nothing where the state is not known.
    /// </summary>
    public string Status =>
        Removing                     ? "Removing"
        : Extension.Enabled is  true ? "On"
        : Extension.Enabled is false ? "Off"
        :                              "";

    /// <summary>
    /// The browser's page for turning its extensions on or off.
    /// </summary>
    public string ManageAt => QuameRa.Core.Tools.BrowserExtensions.ManagePage(Extension.Browser);

    /// <summary>
    /// Bound to the toggle. An extension whose state is not known counts as on.
    /// </summary>
    public bool IsOn
    {
        get => Extension.Enabled is not false;
        // The row stores no state of its own. It only passes the wish on, and IsOn changes only
        // once Extension.Enabled does. With no handler set, flipping the toggle does nothing.
        set { if (value != IsOn) Toggle?.Invoke(this, value); }
    }

    /// <summary>
    /// A row being removed can never be toggled, whatever its extension allows.
    /// </summary>
    public bool CanToggle => !Removing && ExtensionControl.CanTurnOff(Extension);

    /// <summary>What turning it off will do here, said before turning it off.</summary>
    public string ToggleTip
    {
        get
        {
            // When it cannot be toggled, the tip says why instead.
            if (!CanToggle) return ExtensionControl.WhyNot(Extension);
            return IsOn ? "On: click to turn it off" : "Off: click to turn it on";
        }
    }

    /// <summary>
    /// Every field of the extension, one per line.
    /// </summary>
    public string Details => DetailText.Lines(
        ("Name", Name), ("Browser", Browser), ("Profile", Profile),
        ("Version", Version), ("Status", Status), ("ID", Extension.Id),
        ("Folder", Extension.Folder), ("Manage at", ManageAt));
}
