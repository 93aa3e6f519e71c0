using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Tools;

namespace QuameRa.App;

/// <summary>
/// The Windows side of the Driver Cleaner: the driver store's packages and the devices that use
/// them, the leftovers on disk and in the registry, Windows Update's driver installs, and the
/// restart into Safe Mode and back.
/// </summary>
public static class DriverTools
{
    /// <summary>The RunOnce value that opens the Driver Cleaner in Safe Mode. The "*" makes Windows run it there too.</summary>
    private const string SafeModeStartName = "*QuameRa Driver Cleaner";
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

    private const string UpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string UpdatePolicyValue = "ExcludeWUDriversInQualityUpdate";
    private const string DriverSearchKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
    private const string DriverSearchValue = "SearchOrderConfig";

    private const int CleanBoot = 67;   // SM_CLEANBOOT: 0 normal start, 1 Safe Mode, 2 Safe Mode with networking

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>True when Windows was started in Safe Mode.</summary>
    public static bool IsSafeMode => OperatingSystem.IsWindows() && GetSystemMetrics(CleanBoot) != 0;

    /// <summary>Every driver package added to the driver store (the oem*.inf files), read from its INF.</summary>
    public static List<DriverPackage> ListPackages()
    {
        var packages = new List<DriverPackage>();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        if (!Directory.Exists(folder)) return packages;
        foreach (var file in Directory.EnumerateFiles(folder, "oem*.inf"))
        {
            try { packages.Add(InfReader.Parse(Path.GetFileName(file), File.ReadAllText(file))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return packages;
    }

    /// <summary>
    /// The graphics adapters, and the Realtek sound cards, with the driver each one has installed.
    /// </summary>
    public static List<GraphicsAdapter> ListAdapters()
    {
        var adapters = new List<GraphicsAdapter>();
        foreach (var device in SignedDrivers("DeviceName, DeviceID, DeviceClass, DriverProviderName, DriverVersion, DriverDate",
                     "DeviceClass = 'DISPLAY' OR DeviceClass = 'MEDIA'"))
        {
            var provider = device["DriverProviderName"] as string ?? "";
            var vendor = DriverCleaner.VendorFromHardwareId(device["DeviceID"] as string ?? "") ?? DriverCleaner.VendorFromProvider(provider);
            // Sound: only the cards the cleaner handles, not the graphics cards' own HDMI audio.
            if (string.Equals(device["DeviceClass"] as string, "MEDIA", StringComparison.OrdinalIgnoreCase) && vendor != DriverVendor.Realtek)
                continue;
            var date = device["DriverDate"] as string ?? "";
            adapters.Add(new GraphicsAdapter(
                device["DeviceName"] as string ?? "", vendor, provider, device["DriverVersion"] as string ?? "",
                date.Length >= 8 && DateTime.TryParseExact(date[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                    ? day.ToShortDateString() : ""));
        }
        return adapters;
    }

    /// <summary>The published names (oem12.inf) of the packages a device here uses now.</summary>
    public static HashSet<string> PackagesInUse() =>
        SignedDrivers("InfName", null).Select(d => d["InfName"] as string ?? "").Where(n => n.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Win32_PnPSignedDriver's rows; none when WMI can't be asked.</summary>
    private static List<ManagementBaseObject> SignedDrivers(string fields, string? where)
    {
        var rows = new List<ManagementBaseObject>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT {fields} FROM Win32_PnPSignedDriver" + (where is null ? "" : " WHERE " + where));
            foreach (var row in searcher.Get()) rows.Add(row);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        return rows;
    }

    /// <summary>The folder a leftover names on this PC, or null when its root isn't known here.</summary>
    public static string? FolderPath(DriverLeftover leftover)
    {
        var root = leftover.Root switch
        {
            "LocalLow" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow"),
            "SystemDrive" => Path.GetPathRoot(Environment.SystemDirectory),
            _ => Enum.TryParse<Environment.SpecialFolder>(leftover.Root, out var folder) ? Environment.GetFolderPath(folder) : null,
        };
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, leftover.Relative);
    }

    /// <summary>
    /// The registry keys a leftover names that are there: for the local machine both the 64-bit
    /// key and its 32-bit (WOW6432Node) twin.
    /// </summary>
    public static IEnumerable<RegistryLocation> ExistingKeys(DriverLeftover leftover)
    {
        var machine = leftover.Root == "HKLM";
        var hive = machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        RegistryView[] views = machine && Environment.Is64BitOperatingSystem
            ? [RegistryView.Registry64, RegistryView.Registry32] : [RegistryView.Default];
        var found = new List<RegistryLocation>();
        foreach (var view in views)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(leftover.Relative);
                if (key is not null) found.Add(new RegistryLocation(hive, view, leftover.Relative));
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return found;
    }

    /// <summary>
    /// Backs the keys up to one .reg file, then deletes them. Returns the backup's path and the
    /// keys that couldn't be deleted.
    /// </summary>
    public static (string Backup, List<string> Failed) RemoveKeys(IReadOnlyList<RegistryLocation> keys)
    {
        var backup = RegistryBackup.Save(keys, "Driver_Cleaner");
        var failed = new List<string>();
        foreach (var key in keys)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(key.Hive, key.View);
                root.DeleteSubKeyTree(key.SubKey, throwOnMissingSubKey: false);
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException or ArgumentException)
            {
                failed.Add(key.DisplayKeyPath);
            }
        }
        return (backup, failed);
    }

    /// <summary>Copies a package out of the driver store into <paramref name="folder"/>, so it can be installed again.</summary>
    public static bool ExportPackage(string publishedName, string folder)
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        return Run("pnputil.exe", out _, "/export-driver", publishedName, folder) == 0;
    }

    /// <summary>Removes a package from the driver store, taking it off the devices that use it.</summary>
    public static bool DeletePackage(string publishedName) =>
        Run("pnputil.exe", out _, "/delete-driver", publishedName, "/uninstall", "/force") is 0 or 3010;   // 3010: done, restart needed

    /// <summary>
    /// Whether Windows Update may install drivers: not when the policy leaves drivers out of
    /// updates, or device installation is set never to search Windows Update.
    /// </summary>
    public static bool WindowsUpdateInstallsDrivers
    {
        get
        {
            try
            {
                using var policy = Registry.LocalMachine.OpenSubKey(UpdatePolicyKey);
                using var search = Registry.LocalMachine.OpenSubKey(DriverSearchKey);
                return policy?.GetValue(UpdatePolicyValue) is not 1 && search?.GetValue(DriverSearchValue) is not 0;
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                return true;
            }
        }
    }

    /// <summary>Lets Windows Update install drivers, or stops it. Needs administrator rights; false when it failed.</summary>
    public static bool SetWindowsUpdateInstallsDrivers(bool on)
    {
        try
        {
            using (var policy = Registry.LocalMachine.CreateSubKey(UpdatePolicyKey))
            {
                if (on) policy.DeleteValue(UpdatePolicyValue, throwOnMissingValue: false);
                else policy.SetValue(UpdatePolicyValue, 1, RegistryValueKind.DWord);
            }
            using var search = Registry.LocalMachine.CreateSubKey(DriverSearchKey);
            search.SetValue(DriverSearchValue, on ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets Windows to start in Safe Mode from the next restart on, and QuameRa to open on the
    /// Driver Cleaner there. Needs administrator rights.
    /// </summary>
    public static bool ScheduleSafeMode()
    {
        if (Run("bcdedit.exe", out _, "/set", "{current}", "safeboot", "minimal") != 0) return false;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RunOnceKey);
            key.SetValue(SafeModeStartName, $"\"{Integration.LaunchPath}\" --page=drivers");
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Safe Mode still starts; QuameRa is then opened from the Start menu.
        }
        return true;
    }

    /// <summary>Sets Windows to start normally again. False when Safe Mode is still set.</summary>
    public static bool ClearSafeMode()
    {
        RemoveSafeModeStart();
        if (Run("bcdedit.exe", out _, "/deletevalue", "{current}", "safeboot") == 0) return true;
        // bcdedit fails too when there was nothing to delete.
        return Run("bcdedit.exe", out var entry, "/enum", "{current}") == 0
               && !entry.Split('\n').Any(line => line.TrimStart().StartsWith("safeboot ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Takes away the entry that opens QuameRa in Safe Mode, where it is there and may be.</summary>
    public static void RemoveSafeModeStart()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RunOnceKey, writable: true);
            key?.DeleteValue(SafeModeStartName, throwOnMissingValue: false);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
    }

    /// <summary>
    /// Restarts Windows now, or shuts it down, optionally into the firmware's setup. Out of Safe
    /// Mode first: false, and nothing happens, when that can't be cleared.
    /// </summary>
    public static bool Restart(bool shutDown, bool firmwareSetup)
    {
        if (IsSafeMode && !ClearSafeMode()) return false;
        string[] args = [shutDown ? "/s" : "/r", "/t", "0"];
        return Run("shutdown.exe", out _, firmwareSetup ? [.. args, "/fw"] : args) == 0;
    }

    /// <summary>Opens System Configuration (msconfig), where Safe Mode can be switched off by hand.</summary>
    public static bool OpenSystemConfiguration()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msconfig.exe")) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Runs one of Windows' tools from System32 without a window; -1 when it couldn't start.</summary>
    private static int Run(string exe, out string output, params string[] args)
    {
        output = "";
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info);
            if (process is null) return -1;
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return -1;
        }
    }
}
