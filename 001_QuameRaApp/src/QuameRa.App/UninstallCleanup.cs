using QuameRa.Core.About;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Util;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace QuameRa.App;

/// Removes the Windows integration and the scheduled cleanings when the app is uninstalled.
/// Uninstall: --uninstall-user undoes the per-user changes, --uninstall-system the rest.
public static class UninstallCleanup
{
   public const string
      UserArg = "--uninstall-user",
      SystemArg = "--uninstall-system";

   [DllImport("msi.dll", CharSet = CharSet.Unicode)]
   private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

   /// Our own UpgradeCode - so only a real MSI install, never a copy named the same.
   public const string UpgradeCode = "{B2BD887F-AF40-4BAB-BF5B-668111F792A1}";

   /// Is a newer Brinetec already installed and on its way? Then this is an update replacing us -
   /// and its first act is to remove the old version ("MajorUpgrade"), which would otherwise
   /// undo the integration the new one sets up a second later. So do nothing at all: the new
   /// version owns the integration from here on.
   private static bool IsUpgrading()
   {
      try {
         var count = 0;
         // Room for a product code of 38 characters plus the terminator. The loop stops at the
         // first nonzero result, so count is the number of related products.
         var code = new StringBuilder(39);
         while(MsiEnumRelatedProducts(UpgradeCode, 0, (uint)count, code) == 0) count++;

         // Installed now, the one upgrading us included - more than one means just that.
         return count > 1;
      }
      catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException) {
         return false;   // no Windows Installer at all - nobody to upgrade
      }
   }

   /// <summary>
   /// Only the first argument decides, compared case-insensitively.
   /// </summary>
   public static bool IsCleanupArg(string[] args)
      => args.Length > 0 && (args[0].Equals(UserArg, StringComparison.OrdinalIgnoreCase) || args[0].Equals(SystemArg, StringComparison.OrdinalIgnoreCase));

   /// Runs before any window appears - an uninstall that flashes the program open is ugly.
   /// But the deletion prompt is a window too, so then the cleaning runs once the app has
   /// started, and the app closes after it: the prompt appears with the right theme and
   /// without a second instance starting up underneath.
   public static bool TryRunWithoutWindow(string[] args)
   {
      if(!IsCleanupArg(args)) return false;

      if(IsUpgrading())
         return true;   // an update, not an uninstall - see IsUpgrading

      // System cleanup touches only machine-wide state. It loads no settings and never prompts.
      if(args[0].Equals(SystemArg, StringComparison.OrdinalIgnoreCase)) {
         Try(DeleteScheduledTasks);
         Try(DriverTools.RemoveSafeModeStart);
         return true;
      }

      var (uiLevel, delete) = Read(args);
      // An explicit choice needs no window, but the prompt does, so return false and let the
      // started app run TryRun with the right theme.
      if(delete is null && uiLevel > 2) return false;

      Try(() => {
         Settings.Load();
         RunForUser(uiLevel, delete);
      });
      return true;
   }

   /// Fallback for old registrations: still an uninstall, but it costs a flash of the window.
   public static bool TryRun(string[] args)
   {
      if(!IsCleanupArg(args)) return false;

      if(IsUpgrading())
         return true;   // an update, not an uninstall - see IsUpgrading

      var (uiLevel, delete) = Read(args);
      Try(() => RunForUser(uiLevel, delete));
      return true;
   }

   private static (int uiLevel, bool? delete) Read(string[] args)
   {
      // A missing or unparseable level counts as 5, which is above 2 and so allows the prompt;
      // "--uninstall-user 2" never asks.
      var uiLevel = args.Length > 1 && int.TryParse(args[1], out var parsed) ? parsed : 5;
      // "1" means delete and any other non-empty value means keep. A missing or empty value leaves
      // the choice open (null).
      bool? delete = args.Length > 2 && args[2].Length > 0 ? args[2] == "1" : null;

      return (uiLevel, delete);
   }

   private static void RunForUser(int uiLevel, bool? delete)
   {
      Try(() => Integration.SetCleanOnStartup(false));
      Try(() => Integration.SetRecycleBinMenu(false));
      Try(() => BootProbe.SetReopen(false));
      Try(Integration.RemoveOtherChannelEntries);

      // The update work folders of every channel go, this channel's own included.
      foreach(var id in AppInfo.OtherChannels.Select(AppInfo.IdFor).Prepend(AppInfo.Id))
         Try(() => {
            var work = Path.Combine(Path.GetTempPath(), id + "-Update");
            if(Directory.Exists(work)) Directory.Delete(work, recursive: true);
         });

      Settings.PrepareDataFolders();
      var data = Settings.Data;
      // No data folder means there is nothing to delete or ask about.
      if(!Directory.Exists(data.Root)) return;

      // No backups, logs or reports means nothing to ask about: gone.
      if(!Directory.EnumerateFiles(data.Root, "*", SearchOption.AllDirectories).Any()) {
         Try(data.DeleteAll);
         return;
      }

      // An explicit choice always wins. Without one, the prompt appears only above level 2;
      // otherwise the data is kept.
      var deleteData = delete ?? (uiLevel > 2 && Ask(data));

      // It is written before the folder goes.
      ActivityLog.Write("Uninstall", $"{AppInfo.Name} {AppInfo.VersionName} was uninstalled; " +
                        $"backups, logs and reports {(deleteData ? "deleted." : $"kept in {data.Root}.")}");

      if(deleteData) Try(data.DeleteAll);
   }

   /// Undoes the Windows integration and unregisters the schedules before uninstalling;
   /// returns whether administrator schedules had to stay.
   public static bool RemoveWindowsChanges()
   {
      var settings = Settings.Current;
      Try(() => Integration.SetCleanOnStartup(false));
      Try(() => Integration.SetRecycleBinMenu(false));
      Try(() => BootProbe.SetReopen(false));
      Try(Integration.RemoveOtherChannelEntries);

      settings.CleanOnStartup = false;
      settings.RecycleBinMenu = false;

      var keptSchedules = false;
      // A snapshot, because schedules are removed from the live list inside the loop.
      foreach(var schedule in settings.Schedules.ToList()) {

         // Administrator schedules cannot be removed without being administrator - those stay.
         if(schedule.AsAdmin && !Elevation.IsAdministrator) {
            keptSchedules = true;
            continue;
         }

         Try(() => ScheduledCleaning.Unregister(schedule));
         // Removed from the settings even when unregistering failed, since Try swallows the error.
         settings.Schedules.Remove(schedule);
      }
      // Every channel's tasks, the other ones included.
      if(Elevation.IsAdministrator) {
         Try(DeleteScheduledTasks);
         Try(DriverTools.RemoveSafeModeStart);
      }

      // Saved so that the removed schedules and switches stay off.
      settings.Save();

      ActivityLog.Write("Settings", "Removed QuameRa's Windows changes before uninstalling" + (keptSchedules ? " (administrator schedules kept)" : ""));
      return keptSchedules;
   }

   private static bool Ask(DataFolders data)
   {
      ThemeManager.Apply();
      return Dialogs.Choose(MessageKind.Question, "Remove Backups, Logs and Reports Too?",
         $"{AppInfo.Name} is being removed. Its backups, activity logs and reports are in:\n\n{data.Root}\n\n" +
         "Delete them as well, so nothing is left behind?",
         "Registry backups let you undo registry fixes. Keep them if you might still need them.",
         new[] { "Delete Them", "Keep Them" }, 1, 1) == 0;
   }

   /// Deletes the other channels' tasks and this channel's own too.
   private static void DeleteScheduledTasks()
   {
      foreach(var id in AppInfo.OtherChannels.Select(AppInfo.IdFor).Prepend(AppInfo.Id))
         Try(() => DeleteScheduledTasks(id));
   }

   /// <summary>
   /// Deletes the tasks in the channel's own Task Scheduler folder, then the folder itself.
   /// </summary>
   private static void DeleteScheduledTasks(string id)
   {
      var type = Type.GetTypeFromProgID("Schedule.Service");
      if(type is null) return;

      dynamic service = Activator.CreateInstance(type)!;
      service.Connect();

      dynamic folder = service.GetFolder("\\");

      // No folder of this channel means no tasks to remove.
      dynamic own;
      // A missing folder shows up as a COMException.
      try { own = service.GetFolder("\\" + id); }
      catch(COMException) { return; }

      foreach(dynamic task in own.GetTasks(1))
         own.DeleteTask(task.Name, 0);

      // The folder is deleted only after its tasks, so it is empty by then.
      folder.DeleteFolder(id, 0);
   }

   /// <summary>
   /// Every step runs on its own, so one failure never stops the rest.
   /// </summary>
   private static void Try(Action action)
   {
      try {
         action();
      }
      catch(Exception) {
         // Best effort - nothing worth stopping the uninstall for
      }
   }
}
