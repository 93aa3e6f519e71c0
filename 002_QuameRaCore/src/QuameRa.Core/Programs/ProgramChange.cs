namespace QuameRa.Core.Programs;

/// <summary>
/// The kind of change an action on the Programs page made (rename, delete, uninstall, leftover cleanup), one per change.
/// </summary>
public enum ProgramChange
{
    /// <summary>The entry's name was changed (not its command, not its folder).</summary>
    Renamed = 1,
    /// <summary>The entry was taken off the Programs list (its folder and command were left alone).</summary>
    DeletedEntry = 0,
    /// <summary>The entry's own uninstaller ran and finished.</summary>
    Uninstalled = 2,
    /// <summary>A leftover the uninstaller missed — registry keys still pointing at its files — was removed.</summary>
    LeftoverKeys = 3,
    /// <summary>A leftover the uninstaller missed — a folder or shortcut still pointing at its files — was removed.</summary>
    LeftoverFile = 4,
    /// <summary>A leftover the uninstaller missed — an entry still set to start with the computer — was removed.</summary>
    LeftoverStartup = 5,
}
