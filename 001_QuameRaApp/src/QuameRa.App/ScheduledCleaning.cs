using System.IO;
using System.Security.Principal;
using QuameRa.Core.About;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// Runs and schedules saved cleanings through Task Scheduler. Each release channel keeps its
/// tasks in its own Task Scheduler folder.
/// </summary>
public static class ScheduledCleaning
{
    /// <summary>
    /// Prefix of the task's command-line argument; the schedule id follows it and is what Run
    /// receives.
    /// </summary>
    public const string Arg = "/schedule:";

    private static string TaskName(CleaningSchedule s) => TaskName(AppInfo.Id, s);

    /// <summary>
    /// Task path inside the channel's own folder, e.g. id "A" and schedule "7" give "A\Cleaning 7".
    /// </summary>
    private static string TaskName(string id, CleaningSchedule s) => $@"{id}\Cleaning {s.Id}";

    private static IEnumerable<string> OtherChannelNames(CleaningSchedule s) =>
        AppInfo.OtherChannels.Select(c => TaskName(AppInfo.IdFor(c), s));

    /// <summary>Administrator tasks are created at admin level so they run without UAC.</summary>
    public static bool CanRunAsAdmin => Elevation.IsAdministrator && Integration.CanSkipUac;

    public static void Register(CleaningSchedule s)
    {
        // An administrator request is dropped to a normal task when this process can't create one
        // that skips UAC.
        if (s.AsAdmin && !CanRunAsAdmin) s.AsAdmin = false;
        var xml = s.TaskXml(Integration.LaunchPath, Arg + s.Id, WindowsIdentity.GetCurrent().Name,
            $"{s.Name}: {s.Describe()}. A scheduled cleaning made in {AppInfo.Name}; change or delete it there, under Cleaner > Schedule.",
            DateTime.Now);
        // schtasks reads the file as UTF-16; the description may contain non-ASCII.
        var file = Path.Combine(Path.GetTempPath(), $"quamera-schedule-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(file, xml, System.Text.Encoding.Unicode);
            // /F replaces a task of the same name, so re-registering updates it in place.
            _ = Integration.RunSchtasks($"/Create /TN \"{TaskName(s)}\" /XML \"{file}\" /F", false);
            // SyncTasks compares this with the current launch path to find tasks that need
            // re-registering.
            s.RegisteredFor = Integration.LaunchPath;
            // A schedule keeps ONE task. Left behind, a copy under another channel's folder would
            // keep firing the same cleaning.
            foreach (var other in OtherChannelNames(s)) _ = Integration.RunSchtasks($"/Delete /TN \"{other}\" /F", true);
        }
        finally { try { File.Delete(file); } catch (IOException) { } }
    }

    public static void Unregister(CleaningSchedule s)
    {
        foreach (var name in OtherChannelNames(s).Prepend(TaskName(s))) _ = Integration.RunSchtasks($"/Delete /TN \"{name}\" /F", true);
    }

    /// <summary>
    /// Re-registers schedules whose task still points at another launch path (after a portable move
    /// or a reinstall), which also drops their copies under other channels; administrator schedules
    /// only once the process can run them without UAC.
    /// </summary>
    public static void SyncTasks()
    {
        var changed = false;
        // A schedule never registered has no RegisteredFor, so it also gets registered here.
        foreach (var s in Settings.Current.Schedules.Where(s => !string.Equals(s.RegisteredFor, Integration.LaunchPath, StringComparison.OrdinalIgnoreCase)))
        {
            // Skipped rather than registered, since Register would clear AsAdmin; the schedule
            // stays pending until an elevated run.
            if (s.AsAdmin && !CanRunAsAdmin) continue;
            Register(s);
            changed = true;
        }
        if (changed) Settings.Current.Save();
    }

    /// <summary>What a schedule may use: the catalog targets that carry no warning.</summary>
    public static IEnumerable<CleanTarget> Schedulable(IEnumerable<CleanTarget> catalog) =>
        catalog.Where(t => t.Warning.Length == 0);

    /// <summary>Runs one saved schedule over those of its targets that are still schedulable.
    /// Returns the one-line result shown to the user.</summary>
    public static string Run(string id)
    {
        var s = Settings.Current.Schedules.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (s is null) return "This schedule no longer exists.";

        var wanted = s.Targets.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Targets that now carry a warning or left the catalog are dropped without notice; ids
        // match case-insensitively.
        var items = Schedulable(TargetRun.Catalog()).Where(t => wanted.Contains(t.Id));
        var (bytes, cleared) = AutoClean.RunItems(items);
        // Time and result are saved even when nothing was cleared.
        s.LastRunUtc = DateTime.UtcNow;
        s.LastResult = ByteSize.Format(bytes) + " freed from " + TargetRun.Plural(cleared, "item");
        ActivityLog.Write("Schedule", $"Ran '{s.Name}': {s.LastResult}");
        Settings.Current.Save();
        return s.LastResult;
    }
}
