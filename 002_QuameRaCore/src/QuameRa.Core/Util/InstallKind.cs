namespace QuameRa.Core.Util;

/// <summary>
/// How the program is installed on this machine.
/// </summary>
public enum InstallKind
{
    /// <summary>A portable copy.</summary>
    Portable,
    /// <summary>Installed with the installer (a per-user or all-users install).</summary>
    Installed,
    /// <summary>Installed from the Microsoft Store.</summary>
    Store,
}
