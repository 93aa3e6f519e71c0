using System.Diagnostics;
using System.Runtime.Versioning;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;
using Microsoft.Win32;

namespace QuameRa.Core.Programs;

/// <summary>Reads the programs that Windows's own uninstall list shows, from the registry.</summary>
[SupportedOSPlatform("windows")]
public static class ProgramInventory
{
    /// <summary>
    /// The same path in both views; the view chooses the 64-bit or 32-bit branch.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Every installed program, for this user and for the whole machine, sorted by name.</summary>
    public static List<InstalledProgram> List()
    {
        var result = new List<InstalledProgram>();
        // The order matters: the first copy is kept, so a 64-bit machine entry wins over a 32-bit
        // one or a per-user one. Copies match on lower-cased name and exact version, so two
        // versions of one program both stay.
        Read(result, RegistryHive.LocalMachine, RegistryView.Registry64);
        Read(result, RegistryHive.LocalMachine, RegistryView.Registry32);
        Read(result, RegistryHive.CurrentUser, RegistryView.Registry64);

        // the same program can be listed twice (once per view); the first one found is kept
        return result
            .GroupBy(p => (p.Name.ToLowerInvariant(), p.Version))
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Runs the program's own uninstaller.</summary>
    /// <returns>The started process, or null if there is nothing to run.</returns>
    public static Process? StartUninstall(InstalledProgram program)
    {
        // a simple product code can be uninstalled by msiexec directly — this works even where the
        // command line the entry has was damaged (a trimmed name with no quotes), which is how such
        // entries end up failing with "file not found"
        string file, args;
        // msiexec is used only for a Windows Installer entry whose key is a product code; anything
        // else runs the entry's own command with environment variables expanded.
        if (!program.IsWindowsInstaller || !program.IsProductCode)
        {
            (file, args) = CommandLine.Split(Environment.ExpandEnvironmentVariables(program.UninstallString ?? ""));
        }
        else
        {
            // KeyName is the product code itself, braces included.
            args = $@"/x {program.KeyName}";
            file = "msiexec.exe";
        }
        // An empty command gives null. Shell execute lets Windows find the file and ask for
        // elevation where it needs it.
        return file.Length == 0 ? null : Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
    }

    /// <summary>Runs the program's quiet uninstaller, with no windows, where there is one.</summary>
    public static Process? StartQuietUninstall(InstalledProgram program)
    {
        string file, args;
        if (!program.IsWindowsInstaller || !program.IsProductCode)
        {
            (file, args) = CommandLine.Split(Environment.ExpandEnvironmentVariables(program.QuietUninstallString ?? ""));
        }
        else
        {
            // /qn shows no interface, and /norestart stops the uninstall from restarting the
            // machine.
            args = $@"/x {program.KeyName} /qn /norestart";
            file = "msiexec.exe";
        }
        return file.Length == 0 ? null : Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
    }

    /// <summary>Whether a program can be uninstalled without any of its own programs showing.</summary>
    public static bool CanUninstallQuietly(InstalledProgram program)
        => (program.IsWindowsInstaller && program.IsProductCode) || !string.IsNullOrWhiteSpace(program.QuietUninstallString);

    /// <summary>Whether a program's entry is still in the registry — works where the entry has no valid uninstall command</summary>
    public static bool IsStillInstalled(InstalledProgram program)
    {
        using var root = RegistryKey.OpenBaseKey(program.Location.Hive, program.Location.View);
        using var key = root.OpenSubKey(program.Location.SubKey);
        return key is not null;
    }

    /// <summary>Saves a restorable copy of a program's registry keys, so the deletion can be undone.</summary>
    public static string? BackupBeforeUninstall(InstalledProgram program, IEnumerable<RegistryLocation> extraKeys)
        => RegistryBackup.Save(extraKeys.Prepend(program.Location), "Before_Uninstall");

    /// <summary>
    /// Runs the program's own repair, for when the program has gone wrong and needs putting right rather
    /// than removing. Returns null when the program has no repair option.
    /// </summary>
    public static Process? StartRepair(InstalledProgram program)
    {
        // A program with no repair command gets null without anything being started.
        if (program.RepairCommand() is not var (file, args)) return null;
        return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
    }

    /// <summary>
    /// Changes the name a program's entry shows, as it is in Windows's installed programs list.
    /// The former name is backed up first, so the change can be undone. Returns the backup file's name.
    /// </summary>
    public static string Rename(InstalledProgram program, string newName)
    {
        // Trimmed before the check, so a name of spaces alone is refused.
        newName = newName.Trim();
        if (newName.Length == 0) throw new ArgumentException("The new name can't be empty.", nameof(newName));

        // The backup is saved before the key is opened, so it exists even if the entry has gone
        // and the method throws.
        var backup = RegistryBackup.Save(new[] { program.Location }, "Rename");
        using var root = RegistryKey.OpenBaseKey(program.Location.Hive, program.Location.View);
        using var key = root.OpenSubKey(program.Location.SubKey, writable: true)
                        ?? throw new InvalidOperationException("This program's entry is no longer there.");
        // Only DisplayName changes; every other value is left as it was.
        key.SetValue("DisplayName", newName, RegistryValueKind.String);
        return backup;
    }

    /// <summary>
    /// Takes the program away from Windows's installed programs list WITHOUT running its uninstaller,
    /// by removing its entry (backed up first). Its own files are left where they are — this is for a
    /// program whose uninstaller is broken or gone, or false information. Returns the backup's file name.
    /// </summary>
    public static string RemoveEntry(InstalledProgram program)
    {
        var backup = RegistryBackup.Save(new[] { program.Location }, "Remove_Program_Entry");
        using var root = RegistryKey.OpenBaseKey(program.Location.Hive, program.Location.View);
        // An entry that is already gone is not an error.
        root.DeleteSubKeyTree(program.Location.SubKey, throwOnMissingSubKey: false);
        return backup;
    }

    // <summary>One part of the registry that lists the programs Windows knows about.</summary>
    private static void Read(List<InstalledProgram> result, RegistryHive hive, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var uninstall = root.OpenSubKey(UninstallKey);
        // A hive or view with no Uninstall key adds nothing.
        if (uninstall is null) return;

        foreach (var keyName in uninstall.GetSubKeyNames())
        {
            using var key = uninstall.OpenSubKey(keyName);
            // A subkey removed between listing and opening is skipped.
            if (key is null) continue;

            var name = key.GetValue("DisplayName")?.ToString();
            // Entries without a display name are left out.
            if (string.IsNullOrWhiteSpace(name)) continue;

            // parts of Windows itself are not shown
            if (key.GetValue("SystemComponent") is int system && system == 1) continue;

            // an entry that belongs to another one is not a program of its own
            if (key.GetValue("ParentKeyName") != null) continue;

            // updates and hotfixes are not programs
            if (key.GetValue("ReleaseType")?.ToString() is "Update" or "Hotfix" or "Security Update") continue;

            // EstimatedSize is in kilobytes. Widening to long first keeps large sizes right:
            // 3,000,000 KB becomes 3,072,000,000 bytes, which is past the int range.
            var size = key.GetValue("EstimatedSize") is int kilobytes ? (long)kilobytes * 1024 : 0;

            result.Add(new InstalledProgram
            {
                Name = name.Trim(),
                Publisher = key.GetValue("Publisher")?.ToString()?.Trim() ?? "",
                Version = key.GetValue("DisplayVersion")?.ToString()?.Trim() ?? "",
                InstallDate = ParseDate(key.GetValue("InstallDate")?.ToString()),
                SizeBytes = size,
                UninstallString = key.GetValue("UninstallString")?.ToString() ?? "",
                QuietUninstallString = key.GetValue("QuietUninstallString")?.ToString() ?? "",
                ModifyPath = key.GetValue("ModifyPath")?.ToString() ?? "",
                InstallLocation = key.GetValue("InstallLocation")?.ToString() ?? "",
                DisplayIcon = key.GetValue("DisplayIcon")?.ToString() ?? "",
                KeyName = keyName,
                IsWindowsInstaller = key.GetValue("WindowsInstaller") is int logged && logged == 1,
                NoRepair = key.GetValue("NoRepair") is int barred && barred == 1,
                NoModify = key.GetValue("NoModify") is int frozen && frozen == 1,
                PerUser = hive == RegistryHive.CurrentUser,
                Is32Bit = view == RegistryView.Registry32,
                Location = new RegistryLocation(hive, view, UninstallKey + @"\" + keyName)
            });
        }
    }

    /// <summary>
    /// The icon Windows Installer recorded for a program — a real .exe or .ico the product came with, which
    /// is what most entries lack, and without which the program shows a blank sheet. Blank if there is none.
    /// </summary>
    public static string InstallerProductIcon(InstalledProgram program)
    {
        // Only product-code entries have a Windows Installer Products key to look in.
        if (!program.IsProductCode) return "";
        var packed = PackProductCode(program.KeyName);
        // The machine-wide key is tried first; the first non-empty ProductIcon wins.
        foreach (var (hive, sub) in new[]
        {
            (RegistryHive.LocalMachine, @"SOFTWARE\Classes\Installer\Products\" + packed),
            (RegistryHive.CurrentUser, @"Software\Microsoft\Installer\Products\" + packed)
        })
        {
            // A key that can't be read moves on to the next place.
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = root.OpenSubKey(sub);
                if (key?.GetValue("ProductIcon") is string icon && icon.Length > 0) return icon;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { continue; }
        }
        return "";
    }

    /// <summary>
    /// Windows Installer keeps a product under a key made of its GUID with most of it reversed, which is the
    /// part of Uninstall's `{GUID}` that a complete product gets. Returns "" if the GUID is not the shape it expects.
    /// </summary>
    public static string PackProductCode(string productCode)
    {
        string Rev(string s) => new string(s.Reverse().ToArray());
        var h = productCode.Trim('{', '}').Replace("-", "");
        // Braces and dashes are stripped first. Only the length is checked, so any 32 characters
        // pass.
        if (h.Length != 32) return "";
        var sb = new System.Text.StringBuilder(32);
        // Example: {12345678-9ABC-DEF0-1234-56789ABCDEF0} gives 87654321 CBA9 0FED, then the
        // remaining pairs swapped, 21436587A9CBED0F, for 87654321CBA90FED21436587A9CBED0F.
        sb.Append(Rev(h[..8])).Append(Rev(h[8..12])).Append(Rev(h[12..16]));
        for (var i = 16; i < 32; i += 2) sb.Append(h[i + 1]).Append(h[i]);
        return sb.ToString().ToUpperInvariant();
    }

    // <summary>Windows writes the install date as yyyyMMdd, or not at all.</summary>
    internal static DateTime? ParseDate(string? s) => DateTime.TryParseExact(s?.Trim(), "yyyyMMdd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
        ? d : null;
}
