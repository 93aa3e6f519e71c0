using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using QuameRa.Core.RegistryTools;
namespace QuameRa.Core.Tools;

/// <summary>Windows restore points, the safety net: save the state before a
/// risky sweep, put the PC back if something later goes wrong.</summary>
[SupportedOSPlatform("windows")]
public static class RestorePoints
{
    /// <summary>
    /// The SystemRestore WMI class lives in root\default, not in the usual root\cimv2 namespace.
    /// </summary>
    private const string Scope = @"\\.\root\default";

    /// <summary>Windows only lets one restore point be taken per window of
    /// time unless this value says otherwise.</summary>
    private const string FrequencyKey =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string FrequencyValue = "SystemRestorePointCreationFrequency";

    /// <summary>srclient.dll deletes a restore point by its sequence number
    /// and returns the status code.</summary>
    [DllImport("srclient.dll")]
    private static extern int SRRemoveRestorePoint(int dwRPNum);

    /// <summary>WMI. Every property is copied out into the record, newest first.</summary>
    public static List<RestorePoint> List()
    {
        var scope = new ManagementScope(Scope);
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(
            "SELECT * FROM SystemRestore"));
        var points = new List<RestorePoint>();
        foreach (ManagementObject row in searcher.Get())
        using (row)
            points.Add(new(
                Convert.ToInt32(row["SequenceNumber"]),
                row["Description"]?.ToString() ?? "",
                row["CreationTime"] is string t ? ManagementDateTimeConverter.ToDateTime(t) : DateTime.MinValue,
                KindName(Convert.ToInt32(row["RestorePointType"]))));
        // Points without a CreationTime get DateTime.MinValue, so they sort last.
        return points.OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>Asks WMI for a "settings changed" restore point.</summary>
    public static uint Create(string description)
    {
        using var sr = new ManagementClass(new ManagementScope(Scope), new ManagementPath("SystemRestore"), null);
        // Type 12 is the "Settings changed" kind that KindName names. The WMI result is passed
        // back unchanged as the status code.
        return Convert.ToUInt32(sr.InvokeMethod("CreateRestorePoint", new object[] { description, 12, 100 }));
    }

    /// <summary>A sweep run twice in a short time must not fail on the second
    /// restore point. So the creation frequency is set to 0 ("whenever asked")
    /// for the length of the call and put back after; an existing value is
    /// backed up first.</summary>
    public static uint CreateNow(string description)
    {
        // Uses the 64-bit view so that a 32-bit process writes the key Windows reads, not its
        // WOW6432Node copy.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Creates the key if it is missing. Writing under HKLM needs administrator rights.
        using var key = hklm.CreateSubKey(FrequencyKey, true)!;
        // Null means the value did not exist. In that case there is nothing to back up, and the
        // finally block deletes it again.
        var was = key.GetValue(FrequencyValue);
        if (was is not null)
            RegistryBackup.Save([new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64, FrequencyKey, FrequencyValue)],
                "System_Restore_Frequency");
        // Set before the call so Windows does not silently skip a point taken soon after the last
        // one.
        key.SetValue(FrequencyValue, 0, RegistryValueKind.DWord);
        // The finally block runs even when Create throws, so the frequency value is always put
        // back or removed.
        try { return Create(description); }
        finally { if (was is null) key.DeleteValue(FrequencyValue, false); else key.SetValue(FrequencyValue, was, RegistryValueKind.DWord); }
    }

    /// <summary>srclient.dll, directly; returns its status code.</summary>
    public static int Remove(int sequence) => SRRemoveRestorePoint(sequence);

    /// <summary>A readable name for a restore point type; anything unknown
    /// is "Restore point".</summary>
    private static string KindName(int type) => type switch
    {
        0 => "Application installed",
        1 => "Application removed",
        7 => "System checkpoint",
        10 => "Device driver installed",
        12 => "Settings changed",
        13 => "Cancelled operation",
        _ => "Restore point",
    };
}
