using System.Runtime.InteropServices;

namespace QuameRa.Core.Startup;

public static partial class ShellLink
{
    /// <summary>The shell's shortcut object (CLSID_ShellLink), created and then used through <see cref="IShellLinkW"/>.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }
}
