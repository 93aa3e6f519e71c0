namespace QuameRa.Core.Startup;

/// <summary>
/// What kind of startup source an entry is (the ways a program can start with Windows at sign-in).
/// </summary>
public enum StartupSource
{
    /// <summary>The signed-in user's own `HKCU\Run` registry list.</summary>
    UserRunKey = 0,
    /// <summary>The PC-wide 64-bit `HKLM\Run` registry list.</summary>
    MachineRunKey = 1,
    /// <summary>The PC-wide 32-bit-on-64 `Wow6432Node\Run` registry list.</summary>
    MachineRunKey32 = 2,
    /// <summary>A shortcut in the user's own Startup folder (`%appdata%\Microsoft\Windows\Start Menu\Programs\Startup`).</summary>
    UserStartupFolder = 3,
    /// <summary>A shortcut in the PC-wide Startup folder (`%programdata%\Microsoft\Windows\Start Menu\Programs\Startup`).</summary>
    CommonStartupFolder = 4,
    /// <summary>A Windows scheduled task.</summary>
    ScheduledTask = 5,
}
