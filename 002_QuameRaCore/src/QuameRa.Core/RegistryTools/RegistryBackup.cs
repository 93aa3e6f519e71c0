using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace QuameRa.Core.RegistryTools;

/// <summary>
/// Writes a removed registry location to a .reg file in the backup folder
/// before QuameRa deletes it from the registry.
///
/// The .reg files use the ordinary "Windows Registry Editor Version 5.00"
/// format, so they can be imported directly (double-click / reg import) to
/// put the registry back as it was.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RegistryBackup
{
    /// <summary>
    /// The folder the .reg backups are written to; "Backups" beside the
    /// application by default.
    /// </summary>
    public static string BackupFolder { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "Backups");

    private const int ErrorMoreData = 234; // ERROR_MORE_DATA

    // advapi32's RegQueryValueExW, so a value whose type RegistryKey cannot
    // report can still be read raw, with its original type number.
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(SafeRegistryHandle key, string? valueName,
        nint reserved, out uint type, byte[]? data, ref uint dataSize);

    /// <summary>
    /// Writes <paramref name="locations"/> out as one .reg file — grouped
    /// into one [key] section per registry key and view — returning its
    /// path. Call before the locations are deleted; values are written from
    /// the registry as it is right now.
    /// </summary>
    public static string Save(IEnumerable<RegistryLocation> locations, string label)
    {
        var writer = new RegFileWriter();
        // Locations are grouped by hive, view and subkey, so several values of one key share a
        // single [key] section. The same subkey in the 32- and 64-bit views gives two sections.
        foreach (var group in locations.GroupBy(
            l => (l.Hive, l.View, l.SubKey)))
        {
            // Opening the base key with the group's view makes a Registry32 location read the
            // 32-bit view. The subkey is opened read-only.
            using var baseKey = RegistryKey.OpenBaseKey(group.Key.Hive, group.Key.View);
            using var key = baseKey.OpenSubKey(group.Key.SubKey);
            if (key is null)
                continue; // already gone

            var sample = group.First();
            // One whole-key location outweighs any value locations in the same group. The full
            // subtree is written, and the single values are already inside it.
            if (group.Any(l => l.IsWholeKey))
            {
                // Back up everything under the key.
                WriteKeyRecursive(writer, key, sample.DisplayKeyPath);
                continue;
            }
            writer.BeginKey(sample.DisplayKeyPath);
            foreach (var location in group)
            {
                // Only values that still exist: a bare "name=" line is not valid .reg.
                if (key.GetValue(location.ValueName) is not null)
                    WriteValue(writer, key, location.ValueName!);
            }
        }

        Directory.CreateDirectory(BackupFolder);
        var baseName = $"{DateTime.Now:yyyy-MM-dd_HHmmss}_{label}";
        // Names run base.reg, base_1.reg, base_2.reg and so on. The filter retries only while the
        // name is taken and n is under 100, so any other IO error, or the 101st clash, propagates.
        for (int n = 0; ; n++)
        {
            string path = Path.Combine(BackupFolder,
                n == 0 ? baseName + ".reg" : $"{baseName}_{n}.reg");
            try
            {
                // CreateNew is atomic, so two backups started in the same
                // second never overwrite each other.
                using var stream = new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                // UTF-16 with a byte order mark is the encoding regedit expects for Version 5.00
                // files.
                using var file = new StreamWriter(stream, System.Text.Encoding.Unicode);
                file.Write(writer.ToString());
                return path;
            }
            catch (IOException) when (File.Exists(path) && n < 100)
            {
                // Taken — next name.
            }
        }
    }

    private static void WriteKeyRecursive(RegFileWriter writer, RegistryKey key, string displayPath)
    {
        // The section header comes before the values, and every subkey section follows its parent,
        // so an import creates parents first.
        writer.BeginKey(displayPath);
        foreach (var name in key.GetValueNames())
            WriteValue(writer, key, name);
        foreach (var subName in key.GetSubKeyNames())
        {
            // This is null when the subkey has vanished since GetSubKeyNames, and then it is
            // skipped.
            using var subKey = key.OpenSubKey(subName);
            if (subKey is not null)
                WriteKeyRecursive(writer, subKey, displayPath + "\\" + subName);
        }
    }

    /// <summary>
    /// Writes one value. A value whose kind RegistryKey reports as Unknown or
    /// None is read raw and written with its original type number
    /// (RegFileWriter.WriteRawValue); all others go through RegistryKey.GetValue
    /// without expanding environment names.
    /// </summary>
    private static void WriteValue(RegFileWriter writer, RegistryKey key, string name)
    {
        var kind = key.GetValueKind(name);
        // If the raw read fails, the value still goes through GetValue below with the Unknown or
        // None kind.
        if (kind is RegistryValueKind.Unknown or RegistryValueKind.None
            && TryReadRaw(key, name, out uint rawType, out byte[] rawData))
        {
            writer.WriteRawValue(name, rawType, rawData);
            return;
        }
        // Not expanding keeps %NAME% text as stored, so an expandable string is restored
        // unexpanded.
        writer.WriteValue(name, kind, key.GetValue(name, null,
            RegistryValueOptions.DoNotExpandEnvironmentNames));
    }

    /// <summary>
    /// Reads the value's raw bytes and type with RegQueryValueExW, sizing the
    /// buffer by querying first, retrying if it grows between the query and
    /// the read. Returns false when the value cannot be read — the caller
    /// falls back to RegistryKey.GetValue.
    /// </summary>
    private static bool TryReadRaw(RegistryKey key, string name, out uint type, out byte[] data)
    {
        data = [];
        type = 0;
        uint size = 0;
        // With a null buffer this call only reports the value's type and its size in bytes.
        int result = RegQueryValueExW(key.Handle, name, nint.Zero, out type, null, ref size);
        if (result != 0)
            return false;
        // Up to three reads are tried. Each ERROR_MORE_DATA leaves the new required size in size
        // for the next buffer.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var buffer = new byte[size];
            result = RegQueryValueExW(key.Handle, name, nint.Zero, out type, buffer, ref size);
            if (result == 0)
            {
                // The value may have shrunk since the size query, so the buffer is cut to the
                // bytes actually returned.
                data = size == buffer.Length ? buffer : buffer[..(int)size];
                return true;
            }
            if (result != ErrorMoreData) // grew between query and read: retry bigger
                return false;
        }
        // If the value is still growing after three tries, this gives up and the caller uses
        // GetValue.
        return false;
    }

    /// <summary>
    /// Every registry location this tool can change, as whole keys. Both
    /// registry views of the local machine are listed where either may hold
    /// entries.
    /// </summary>
    public static IReadOnlyList<RegistryLocation> AreasQuameRaChanges()
    {
        var locations = new List<RegistryLocation>();
        void Both(string subKey)
        {
            // The same subkey is added for both the 64-bit and the 32-bit view of the local
            // machine.
            locations.Add(new RegistryLocation(RegistryHive.LocalMachine,
                RegistryView.Registry64, subKey));
            locations.Add(new RegistryLocation(RegistryHive.LocalMachine,
                RegistryView.Registry32, subKey));
        }

        foreach (var key in new[] {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            locations.Add(new RegistryLocation(RegistryHive.CurrentUser,
                RegistryView.Default, key));
            Both(key);
        }
        Both(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs");
        locations.Add(new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved"));
        locations.Add(new RegistryLocation(RegistryHive.LocalMachine,
            RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved"));
        locations.Add(new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default,
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache"));
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            locations.Add(new RegistryLocation(hive, RegistryView.Registry64,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"));
        foreach (var subKey in new[] {
            @"SOFTWARE\Microsoft\Windows\Help", @"SOFTWARE\Microsoft\Windows\HTML Help" })
        {
            locations.Add(new RegistryLocation(RegistryHive.CurrentUser,
                RegistryView.Default, subKey));
            Both(subKey);
        }
        locations.Add(new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders"));
        locations.Add(new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default,
            @"AppEvents\Schemes\Apps"));
        locations.Add(new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder"));

        return locations;
    }
}
