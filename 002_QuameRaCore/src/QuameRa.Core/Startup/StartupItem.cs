namespace QuameRa.Core.Startup;

/// <summary>
/// One entry that starts a program when someone signs in: a Run value in the registry, a shortcut
/// in a Startup folder, or a scheduled task that runs at sign-in.
/// </summary>
public sealed class StartupItem
{
    /// <summary>The entry's own name: the Run value's name, the shortcut's name, or the task's name.</summary>
    public required string Name { get; init; }

    /// <summary>The command the entry runs, as written.</summary>
    public required string Command { get; init; }

    public StartupSource Source { get; init; }

    /// <summary>The task's full path in Task Scheduler, for a scheduled task.</summary>
    public string? TaskPath { get; init; }

    /// <summary>The shortcut's full path, for an entry in a Startup folder.</summary>
    public string? FilePath { get; init; }

    /// <summary>Whether it starts; kept in step by <see cref="StartupManager.SetEnabled"/>.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Set when the list was read and the program the entry starts wasn't there.</summary>
    public bool FileMissing { get; init; }

    /// <summary>Where the entry lives, in a few words.</summary>
    public string Location => Source switch
    {
        StartupSource.UserRunKey => "Registry (You)",
        StartupSource.MachineRunKey => "Registry (All Users)",
        StartupSource.MachineRunKey32 => "Registry (All Users, 32-bit)",
        StartupSource.UserStartupFolder => "Startup Folder (You)",
        StartupSource.CommonStartupFolder => "Startup Folder (All Users)",
        _ => "Task Scheduler",
    };

    /// <summary>Where the entry lives in full: the registry key with the value's name, the shortcut's path, or the task's path.</summary>
    public string FullLocation => Source switch
    {
        StartupSource.UserRunKey => @"HKEY_CURRENT_USER\" + RunKey + @"\" + Name,
        StartupSource.MachineRunKey => @"HKEY_LOCAL_MACHINE\" + RunKey + @"\" + Name,
        StartupSource.MachineRunKey32 => @"HKEY_LOCAL_MACHINE\" + RunKey.Replace(@"Software\", @"Software\WOW6432Node\") + @"\" + Name,
        StartupSource.UserStartupFolder or StartupSource.CommonStartupFolder => FilePath ?? Name,
        _ => TaskPath ?? Name,
    };

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
}
