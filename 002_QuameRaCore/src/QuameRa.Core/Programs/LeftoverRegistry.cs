using System.Runtime.Versioning;
using QuameRa.Core.RegistryTools;

namespace QuameRa.Core.Programs;

/// <summary>Finds (and removes) registry keys a program left behind, outside its uninstall entry.</summary>
[SupportedOSPlatform("windows")]
public static class LeftoverRegistry
{
    // <summary>the places a program can leave registry keys: the per-user settings, and the machine-wide settings</summary>
    private static readonly (Microsoft.Win32.RegistryHive Hive, Microsoft.Win32.RegistryView View)[] Places =
    {
        (Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default),
        (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64),
        (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
    };

    /// <summary>the registry keys that look like leftovers of this program: under a vendor folder, or named after the program</summary>
    public static List<Leftover> Find(string name, string publisher, IEnumerable<string> otherNames)
    {
        // keys that belong to another program that is still installed are not leftovers
        var others = new HashSet<string>(otherNames.SelectMany(LeftoverNames.ForProgram), StringComparer.OrdinalIgnoreCase);
        // Names another installed program would also produce are dropped, so keys that may still
        // be in use are never offered for removal.
        var names = LeftoverNames.ForProgram(name).Where(n => !others.Contains(n)).ToList();
        var vendors = LeftoverNames.ForPublisher(publisher);
        var found = new List<Leftover>();
        foreach (var (hive, view) in Places)
        {
            // Both LocalMachine views are read because 64-bit and 32-bit programs keep SOFTWARE in
            // separate branches.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            foreach (var leaf in names)
            {
                Candidate(root, hive, view, @"SOFTWARE\" + leaf);
                foreach (var vendor in vendors)
                    Candidate(root, hive, view, @"SOFTWARE\" + vendor + @"\" + leaf);
            }
        }
        // A key reached more than once, through several name variants or places, is kept once: the
        // first found, paths compared ignoring case.
        return found.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

        void Candidate(Microsoft.Win32.RegistryKey root, Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view, string sub)
        {
            // A key that can't be opened is left out rather than stopping the search.
            try
            {
                using var key = root.OpenSubKey(sub);
                if (key is null) return;
                var location = new RegistryLocation(hive, view, sub);
                found.Add(new Leftover(LeftoverKind.RegistryKey, location.DisplayKeyPath, "Registry", Key: location));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException) { }
        }
    }

    /// <summary>Backs up and removes the registry keys given. Returns the backup's file name and the keys it could not remove.</summary>
    public static (string Backup, List<string> SkippedKeys) Remove(IReadOnlyList<Leftover> keys)
    {
        var locations = keys.Where(k => k.Key is not null).Select(k => k.Key!).ToList();
        // The backup covers every key and is taken before any deletion, so it holds everything
        // that is about to go.
        var backup = RegistryBackup.Save(locations, "Uninstall_Leftovers");
        var skipped = new List<string>();
        foreach (var location in locations)
        {
            try
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(location.Hive, location.View);
                root.DeleteSubKeyTree(location.SubKey, throwOnMissingSubKey: false);

                // the vendor folder above it is removed too when it is left empty
                var parent = location.SubKey[..Math.Max(0, location.SubKey.LastIndexOf('\\'))];
                // Only a direct vendor folder such as "SOFTWARE\Vendor" above
                // "SOFTWARE\Vendor\App" is considered; SOFTWARE itself is never removed.
                if (parent.Count(c => c == '\\') == 1 && !string.Equals(parent, @"SOFTWARE", StringComparison.OrdinalIgnoreCase))
                {
                    using var parentKey = root.OpenSubKey(parent);
                    // The folder is removed only when it has no subkeys and no values left.
                    if (parentKey is { SubKeyCount: 0, ValueCount: 0 }) root.DeleteSubKey(parent, throwOnMissingSubKey: false);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException or ArgumentException)
            {
                // A key that fails is reported and the loop moves on; the backup still holds it.
                skipped.Add(location.DisplayKeyPath);
            }
        }
        return (backup, skipped);
    }
}
