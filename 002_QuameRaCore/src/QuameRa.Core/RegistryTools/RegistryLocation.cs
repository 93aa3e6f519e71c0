using Microsoft.Win32;

namespace QuameRa.Core.RegistryTools;

/// <summary>
/// One registry target: a hive, the view (32/64 bit) it lives in, a
/// subkey, and optionally a value name (null means the whole key).
/// SubKey is relative to the hive; the display path names the hive
/// explicitly.
/// </summary>
public sealed record RegistryLocation(RegistryHive Hive, RegistryView View, string SubKey,
    string? ValueName = null)
{
    /// <summary>
    /// An empty ValueName names the key's default value, not the whole key. Only null means the
    /// whole key.
    /// </summary>
    public bool IsWholeKey => ValueName is null;
    /// <summary>
    /// Hives without a listed name fall back to the enum's own name.
    /// </summary>
    public string HiveName => Hive switch
    {
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
        RegistryHive.Users => "HKEY_USERS",
        RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
        _ => Hive.ToString(),
    };

    /// <summary>
    /// The hive name plus the subkey exactly as a registry editor shows
    /// it, so a listed entry can be opened in one by hand. The view goes
    /// inside the path for software keys of the 32-bit view — how
    /// regedit's Wow6432Node paths read.
    /// </summary>
    public string DisplayKeyPath
    {
        get
        {
            string keyPath = SubKey;
            // Example: LocalMachine, Registry32, "Software\Classes\X" shows as
            // HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Classes\X. Paths already under WOW6432Node
            // are left alone, so the node is never doubled.
            if (View == RegistryView.Registry32
                && Hive == RegistryHive.LocalMachine
                && keyPath.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase)
                && !keyPath.StartsWith(@"SOFTWARE\WOW6432Node", StringComparison.OrdinalIgnoreCase))
            {
                keyPath = @"SOFTWARE\WOW6432Node\"
                    + keyPath[9..];    // after "SOFTWARE\"
            }
            return HiveName + @"\" + keyPath;
        }
    }

    public override string ToString() =>
        ValueName is null ? DisplayKeyPath : $"{DisplayKeyPath} : "
            + (ValueName.Length == 0 ? "(Default)" : ValueName);
}
