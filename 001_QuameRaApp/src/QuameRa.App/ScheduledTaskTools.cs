/*
 * Lists, deletes and restores Windows scheduled tasks through the late-bound Task Scheduler COM
 * service. ReadAll walks the folder tree from the root and sorts what it finds by name. Delete and
 * Restore first back up the task that is there now and stop if that backup fails. They then
 * connect afresh, act, and record the change in the activity log and the startup history. Failures
 * that IsSchedulerError accepts come back as message strings, and null means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using QuameRa.App.ViewModels;
using QuameRa.Core.Util;
using QuameRa.Core.Tools;

namespace QuameRa.App;

/// <summary>
/// Reads, deletes and restores Windows scheduled tasks through the Task Scheduler COM
/// object, bound late. A backup is the task definition's XML, and a restore registers
/// that XML again.
/// </summary>
public static partial class ScheduledTaskTools
{
    /// <summary>
    /// Task Scheduler API flag values: 6 is create-or-update, so registering overwrites a task of
    /// the same name. 1 is the logon type that needs a stored password.
    /// </summary>
    private const int TaskRegisterReplace = 6;
    private const int LogonPassword = 1;

    /// <summary>
    /// Creates the Task Scheduler service object and connects it to this machine.
    /// </summary>
    public static dynamic Connect()
    {
        // GetTypeFromProgID gives null when the ProgID isn't registered, so that case becomes a
        // COMException.
        var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw new COMException("Task Scheduler isn't available.");
        dynamic service = Activator.CreateInstance(type);
        // Connect with no arguments targets the local machine as the current user.
        service.Connect();
        return service;
    }

    public const string PasswordCaution = "Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. QuameRa can't put these back itself; Task Scheduler's Import Task can, if you type the account's password again.";

    public static ScheduledTaskBackups Backups => new(Settings.Data.ScheduledTasks);

    public static List<ScheduledTaskItem> ReadAll()
    {
        var all = new List<ScheduledTaskItem>();
        dynamic service = Connect();
        Walk(service.GetFolder("\\"), all);
        all.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return all;
    }

    private static void Walk(dynamic folder, List<ScheduledTaskItem> all)
    {
        string path = (string)folder.Path;
        // If a folder can't be read, its tasks added so far are kept and the rest of it,
        // subfolders included, is skipped. The walk then goes on with the sibling folders.
        try
        {
            // Flag 1 asks for hidden tasks as well.
            foreach (var task in folder.GetTasks(1))
            {
                all.Add(new ScheduledTaskItem(task, path));
            }

            foreach (var sub in folder.GetFolders(0))
            {
                Walk(sub, all);
            }
        }
        catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
        {
        }
    }

    public static string Delete(ScheduledTaskItem task)
    {
        // A non-null string from BackUp means the backup failed, so the task is left in place.
        if (BackUp(task, "Before Delete") is string problem)
        {
            return "Not deleted, because it couldn't be backed up first: " + problem;
        }

        try
        {
            dynamic service = Connect();
            dynamic folder = service.GetFolder(task.Folder);
            folder.DeleteTask(task.Name, 0);
            ActivityLog.Write("Scheduled Tasks", "Deleted task " + task.TaskPath + " (backup kept)");
            StartupHistoryStore.TaskRemoved(task);
            return null;
        }
        catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
        {
            return NeedsAdmin(e) ? "Deleting it needs administrator rights. Use Restart as Administrator at the top." : e.Message;
        }
    }

    /// <summary>
    /// Puts a backup back as a task, registered over one of the same name when it is
    /// still there. A password-protected task is refused, since a backup can't hold its
    /// password; the message says how Task Scheduler's own import can bring it back.
    /// </summary>
    public static string Restore(TaskBackup backup, ScheduledTaskItem current)
    {
        string xml;
        try
        {
            // The file is read before anything else is touched, so an unreadable backup leaves the
            // existing task as it was.
            xml = File.ReadAllText(Backups.PathOf(backup));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "The backup file can't be read: " + e.Message;
        }

        // current is null when no task of that path exists now, and then there is nothing to back
        // up.
        if (current is not null && BackUp(current, "Before Restore") is string problem)
        {
            return "Not restored, because the task there now couldn't be backed up first: " + problem;
        }

        try
        {
            dynamic service = Connect();
            dynamic folder = FolderFor(service, backup.Folder);
            dynamic definition = service.NewTask(0);
            // Assigning the XML parses it into the definition. Malformed XML throws here, before
            // anything is registered.
            definition.XmlText = xml;

            // The current task has already been backed up by this point, but nothing has been
            // replaced yet.
            if ((int)definition.Principal.LogonType == LogonPassword)
            {
                return "This task is password-protected, and a backup can't hold the password. Open Task Scheduler, choose Import Task, pick the backup file, then type the account's password.";
            }

            // The user id is used if present, otherwise the group id. Text turns empty values and
            // scheduler errors into null, so the account may be passed as null.
            string user = Text(() => definition.Principal.UserId)
                          ?? Text(() => definition.Principal.GroupId);
            // No password is given, and the backup's own logon type is reused.
            folder.RegisterTaskDefinition(backup.Name, definition, TaskRegisterReplace, user, null, (int)definition.Principal.LogonType, null);
            ActivityLog.Write("Scheduled Tasks", "Restored task " + backup.TaskPath + " from " + backup.File);
            StartupHistoryStore.TaskRestored(backup.TaskPath);
            return null;
        }
        catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
        {
            return NeedsAdmin(e) ? "Restoring it needs administrator rights. Use Restart as Administrator at the top." : e.Message;
        }
    }

    /// <summary>
    /// Opens the folder for a task path, creating each folder on the way that is missing.
    /// </summary>
    private static dynamic FolderFor(dynamic service, string path)
    {
        dynamic folder = service.GetFolder("\\");
        // For "\\A\\B" the parts are "A" then "B". The root path "\\" has no parts, so the root
        // folder itself is returned.
        foreach (string part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                folder = folder.GetFolder(part);
            }
            catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
            {
                // Any scheduler error from GetFolder is taken to mean the folder is missing. It is
                // created with a null security descriptor.
                folder = folder.CreateFolder(part, null);
            }
        }

        return folder;
    }

    private static string Text(Func<object> read)
    {
        try
        {
            return read() is string value && value.Length > 0 ? value : null;
        }
        catch (Exception e) when (ScheduledTasksViewModel.IsSchedulerError(e))
        {
            return null;
        }
    }

    private static bool NeedsAdmin(Exception e)
    {
        // 0x80070005 is the HRESULT for access denied, which COM calls can raise instead of
        // UnauthorizedAccessException.
        return e is UnauthorizedAccessException || e.HResult == unchecked((int)0x80070005);
    }
}
