using System.IO;
using QuameRa.App.ViewModels;
using QuameRa.Core.Util;

namespace QuameRa.App;

public static partial class ScheduledTaskTools
{
    /// <summary>
    /// Saves the task's definition, the XML Task Scheduler exports for it, in
    /// Backups\Scheduled Tasks with the reason it was taken. Returns what went wrong, or null.
    /// </summary>
    public static string? BackUp(ScheduledTaskItem task, string reason)
    {
        try
        {
            var file = Backups.Save(task.TaskPath, task.ReadXml() ?? "", task.Program, reason, DateTime.Now);
            ActivityLog.Write("Scheduled Tasks", $"Backed up task {task.TaskPath} to {file} ({reason})");
            return null;
        }
        catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
        {
            return NeedsAdmin(e) ? "Reading it needs administrator rights. Use Restart as Administrator at the top." : e.Message;
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            return "The backup couldn't be saved: " + e.Message;
        }
    }
}
