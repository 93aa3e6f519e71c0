namespace QuameRa.Core.Programs;

/// <summary>
/// The kinds of leftover an uninstaller can leave behind.
/// </summary>
public enum LeftoverKind
{
    /// <summary>A folder.</summary>
    Folder = 0,
    /// <summary>A shortcut.</summary>
    Shortcut = 1,
    /// <summary>A registry key.</summary>
    RegistryKey = 2,
    /// <summary>An entry set to start with the computer.</summary>
    StartupEntry = 3,
}
