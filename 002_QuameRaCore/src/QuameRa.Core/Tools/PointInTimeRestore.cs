using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;
using Microsoft.Win32;

namespace QuameRa.Core.Tools;

/// <summary>
/// Windows' Point-in-Time Restore: scheduled snapshots of the system
/// drive, driven by a Task Scheduler task and configured through
/// registry values under <see cref="SettingsKey"/>:
///   Active           on/off.
///   SnapshotInterval how often to snapshot, in minutes. Stock 1440.
///   MaxTimespan      how far back snapshots are kept, in minutes. Stock 4320.
///   MaxGlobalSize    space the snapshots may use, in MB.
/// Snapshots are listed from the subkeys of <see cref="SnapshotsKey"/>,
/// matched against the VSS shadow copies of the same ID.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PointInTimeRestore
{
    public const string SettingsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Recovery\PITR\Settings";

    public const string SnapshotsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Recovery\PITR\Snapshots";

    public const string TaskFolder = @"\Microsoft\Windows\Setup";

    public const string TaskName = "PITRTask";

    public const string EnabledValue = "Active";

    public const string FrequencyValue = "SnapshotInterval";

    public const string RetentionValue = "MaxTimespan";

    public const string MaxSpaceValue = "MaxGlobalSize";
    /// <summary>
    /// 1440 minutes is 24 hours and 4320 is 72, the last entries of FrequencyHours and
    /// RetentionHours.
    /// </summary>
    public const int DefaultFrequencyMinutes = 1440;
    public const int DefaultRetentionMinutes = 4320;

    /// <summary>
    /// Snapshot frequency choices in hours.
    /// </summary>
    public static readonly int[] FrequencyHours = [4, 6, 12, 16, 24];

    /// <summary>
    /// Retention choices in hours.
    /// </summary>
    public static readonly int[] RetentionHours = [4, 6, 12, 16, 24, 72];

    /// <summary>
    /// Snapshot space choices in GB; the stored value is clamped to
    /// <see cref="MinSpaceMb"/> – <see cref="MaxSpaceMb"/>.
    /// </summary>
    public static readonly int[] SpaceGb = [2, 5, 10, 15, 20, 30, 40, 50];
    /// <summary>
    /// 2048 MB and 51200 MB are 2 GB and 50 GB, the ends of SpaceGb.
    /// </summary>
    public const int MinSpaceMb = 2048;
    public const int MaxSpaceMb = 51200;

    /// <summary>
    /// "1 Hour", "4 Hours", "90 Minutes" — the wording shown for a
    /// number of minutes.
    /// </summary>
    public static string MinutesLabel(int minutes)
    {
        // 0 also lands here and reads "0 Hours". 90 gives "90 Minutes".
        if (minutes % 60 == 0)
        {
            var hours = minutes / 60;
            return hours == 1 ? "1 Hour" : $"{hours} Hours";
        }

        return $"{minutes} Minutes";
    }

    /// <summary>
    /// Default snapshot space: 1/50th of the disk in MB, at least 2 GB,
    /// at most 50 GB.
    /// </summary>
    public static int DefaultSpaceMb(long diskBytes)
    {
        // Dividing by 50 before converting to MB keeps the clamp in long, so the int cast can't
        // overflow. Example: a 256 GB drive is 274,877,906,944 bytes, /50 = 5,497,558,138,
        // /1,048,576 = 5242 MB. An unreadable drive (0) gives 2048.
        return (int)Math.Clamp(diskBytes / 50 / (1024 * 1024), MinSpaceMb, MaxSpaceMb);
    }

    /// <summary>
    /// Effective value: a positive policy value wins over a positive
    /// chosen value, which wins over <paramref name="fallback"/>.
    /// </summary>
    public static int Effective(int? policy, int? chosen, int fallback)
    {
        // Zero or negative counts as unset: Effective(0, 720, 1440) returns 720, and
        // Effective(null, null, 1440) returns 1440.
        if (policy is > 0)
            return policy.Value;

        if (chosen is > 0)
            return chosen.Value;

        return fallback;
    }

    /// <summary>
    /// How long a snapshot created at <paramref name="created"/> is kept
    /// under the retention setting.
    /// </summary>
    public static DateTime KeptUntil(DateTime created, int retentionMinutes)
    {
        return created.AddMinutes(retentionMinutes);
    }

    public static bool IsAvailable()
    {
        // The settings key alone is enough; the task is only looked up when the key is missing.
        using (var key = OpenLocalMachine(SettingsKey))
            if (key is not null)
                return true;

        try
        {
            return GetTask() is not null;
        }
        catch (COMException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The settings in force. A value under its own name is the organization's (policy); the
    /// "_UX"-suffixed one is what was chosen on this PC (see <see cref="Write"/>). Missing values
    /// fall back to Windows' stock frequency and retention and to 1/50th of the system drive.
    /// </summary>
    public static PitrSettings ReadSettings()
    {
        using var key = OpenLocalMachine(SettingsKey);
        // Only REG_DWORD values read as int. Other kinds, and a missing key, give null.
        int? Dword(string name) => key?.GetValue(name) is int v ? v : null;

        // Unlike Effective, a policy Active of 0 still wins here, because ?? only falls through to
        // the "_UX" value when the policy value is missing.
        var active = Dword(EnabledValue) ?? Dword(EnabledValue + "_UX");
        // Counts as policy when any of the four plain values exists, even at 0, though Effective
        // then ignores a 0.
        var policy = new[] { EnabledValue, FrequencyValue, RetentionValue, MaxSpaceValue }.Any(n => Dword(n) is not null);

        return new PitrSettings(
            active is > 0,
            Effective(Dword(FrequencyValue), Dword(FrequencyValue + "_UX"), DefaultFrequencyMinutes),
            Effective(Dword(RetentionValue), Dword(RetentionValue + "_UX"), DefaultRetentionMinutes),
            Effective(Dword(MaxSpaceValue), Dword(MaxSpaceValue + "_UX"), DefaultSpaceMb(SystemDriveSize())),
            policy);
    }

    /// <summary>
    /// Writes one setting as its "_UX"-suffixed DWORD under
    /// <see cref="SettingsKey"/>, after backing up that key. Returns the
    /// backup path.
    /// </summary>
    public static string Write(string name, int value)
    {
        // The backup is taken first, so if it throws, nothing is written. Only the "_UX" value is
        // written, so a policy value under the plain name keeps winning in ReadSettings.
        var backup = RegistryBackup.Save([new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64, SettingsKey)], "Point-in-Time_Restore_Settings");

        // This is the same 64-bit view that OpenLocalMachine reads. CreateSubKey creates the key
        // if it's missing.
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = hklm.CreateSubKey(SettingsKey, true)!)
            key.SetValue(name + "_UX", value, RegistryValueKind.DWord);

        ActivityLog.Write("Restore", $"Point-in-Time Restore {name}_UX set to {value} (backup {Path.GetFileName(backup)})");
        return backup;
    }

    /// <summary>
    /// Returns every snapshot under <see cref="SnapshotsKey"/> that still
    /// has a VSS shadow copy (all of them if the shadow copies can't be
    /// read), newest first, with the shadow copy's creation time and
    /// that time plus <paramref name="retentionMinutes"/>. No snapshots
    /// gives an empty list.
    /// </summary>
    public static List<PitrSnapshot> ListSnapshots(int retentionMinutes)
    {
        var ids = new List<Guid>();

        // Braces around a name are optional. Names that aren't GUIDs are skipped.
        using (var key = OpenLocalMachine(SnapshotsKey))
            if (key is not null)
                foreach (var name in key.GetSubKeyNames())
                    if (Guid.TryParse(name.Trim('{', '}'), out var g))
                        ids.Add(g);

        if (ids.Count == 0)
            return [];

        var times = ShadowCopyTimes();

        // With no shadow-copy data, every registry entry is kept with null times. Otherwise,
        // entries without a matching shadow copy are dropped.
        return ids.Where(id => times is null || times.ContainsKey(id))
            .Select(id =>
            {
                DateTime? created = times is not null && times.TryGetValue(id, out var t) ? t : null;
                return new PitrSnapshot(
                    id,
                    created,
                    created is { } c ? KeptUntil(c, retentionMinutes) : null);
            })
            .OrderByDescending(s => s.Created ?? DateTime.MinValue)
            .ToList();
    }

    /// <summary>
    /// True if at least one snapshot entry exists under
    /// <see cref="SnapshotsKey"/>.
    /// </summary>
    public static bool HasSnapshots()
    {
        // A missing key gives null, which compares as false.
        using (var key = OpenLocalMachine(SnapshotsKey))
            return key?.SubKeyCount > 0;
    }

    /// <summary>
    /// Runs the Point-in-Time Restore task now and waits, up to
    /// <paramref name="timeout"/>, for it to stop running. Returns the
    /// task's last result code (0 on success).
    /// </summary>
    public static int SnapshotNow(TimeSpan timeout, CancellationToken ct)
    {
        dynamic task = GetTask() ?? throw new InvalidOperationException("Windows' Point-in-Time Restore task isn't on this PC.");

        if (!(bool)task.Enabled)
            throw new InvalidOperationException("Windows' Point-in-Time Restore task is turned off. Turn Point-in-Time Restore on first.");

        // Flags=2: TASK_RUN_IGNORE_CONSTRAINTS.
        task.RunEx(null, 2, 0, "");

        // 4 = TASK_STATE_RUNNING. LastTaskResult is read only once the
        // task has stopped running.
        var sw = Stopwatch.StartNew();

        // The first wait comes before the first State check, so a task not yet marked running
        // isn't read as finished. Timeout and cancellation are only checked every 2 seconds, so
        // the wait can run about 2 s past the timeout.
        Thread.Sleep(2000);

        while ((int)task.State == 4 && sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(2000);
        }

        if ((int)task.State == 4)
            throw new TimeoutException("Windows is still taking the snapshot. Check back with Refresh in a few minutes.");

        return (int)task.LastTaskResult;
    }

    /// <summary>
    /// Restarts into the Windows Recovery Environment (`shutdown /r /o`).
    /// </summary>
    public static void RestartToRecovery()
    {
        // Uses the full path to shutdown.exe in the system directory. /o goes to the advanced boot
        // options, and /t 0 restarts without delay.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /o /t 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Doesn't wait for shutdown.exe to finish.
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// The Point-in-Time Restore task from Task Scheduler, or null if it
    /// isn't there.
    /// </summary>
    private static dynamic? GetTask()
    {
        // A missing ProgID throws COMException, which IsAvailable treats as unavailable. Failures
        // from Connect propagate to the caller.
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new COMException("Task Scheduler isn't available."))!;

        service.Connect();

        try
        {
            // A missing folder or task surfaces as one of these exceptions and is reported as
            // null.
            return service.GetFolder(TaskFolder).GetTask(TaskName);
        }
        catch (COMException)
        {
            return null;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creation time of each VSS shadow copy by ID; null if the WMI query
    /// fails.
    /// </summary>
    private static Dictionary<Guid, DateTime>? ShadowCopyTimes()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(@"root\cimv2", "SELECT ID, InstallDate FROM Win32_ShadowCopy");
            var times = new Dictionary<Guid, DateTime>();

            foreach (var obj in searcher.Get())
            {
                using (obj)
                {
                    // Entries lacking a parsable ID or an InstallDate are skipped. A repeated ID
                    // keeps the last one seen.
                    if (obj["ID"] is string id && Guid.TryParse(id.Trim('{', '}'), out var g)
                        && obj["InstallDate"] is string installed)
                        times[g] = System.Management.ManagementDateTimeConverter.ToDateTime(installed);
                }
            }

            return times;
        }
        catch (Exception)
        {
            // Null tells ListSnapshots to keep every registry entry rather than none.
            return null;
        }
    }

    /// <summary>
    /// The system drive's total size in bytes; 0 if it can't be read.
    /// </summary>
    private static long SystemDriveSize()
    {
        try
        {
            // If the system directory has no root, C:\ is used. A 0 result makes DefaultSpaceMb
            // give 2048.
            return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TotalSize;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Opens a subkey of the 64-bit HKLM view read-only; null if it is
    /// missing or access is denied.
    /// </summary>
    private static RegistryKey? OpenLocalMachine(string subKey)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        try
        {
            // Only SecurityException is mapped to null; other failures propagate.
            return hklm.OpenSubKey(subKey);
        }
        catch (SecurityException)
        {
            return null;
        }
    }
}

/// <summary>
/// A restore point: its sequence number, description, creation time
/// and kind.
/// </summary>
public sealed record RestorePoint(int Sequence, string Description, DateTime Created, string Kind);
