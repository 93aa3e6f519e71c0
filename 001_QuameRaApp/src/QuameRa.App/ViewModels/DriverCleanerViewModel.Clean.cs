/*
 * CleanAsync removes the ticked items' driver packages, folders and registry keys in a fixed
 * order: restore point unless in Safe Mode, optional export of the packages, package deletion,
 * folder deletion, then key removal with its backup. Each step runs on the thread pool and adds
 * what it couldn't remove to one list of failure texts. That list feeds the log line, the status
 * count and AskToRestart. IsBusy is cleared before the page is refreshed, and the method returns
 * early with nothing removed when nothing is ticked, rights are missing, the warning is declined
 * or the restore point fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActivityLog = QuameRa.Core.Util.ActivityLog;

namespace QuameRa.App.ViewModels;

public sealed partial class DriverCleanerViewModel
{
    /// <summary>
    /// Removes the ticked packages, folders and keys: a restore point first and a copy of the
    /// packages when asked, a .reg backup of the keys always. Then offers the restart that finishes it.
    /// </summary>
    private async Task CleanAsync()
    {
        // An item can carry a package, a folder and a key at once. With nothing ticked there is
        // nothing to do.
        var picked = Items.Where(i => i.IsChecked).ToList();
        if (picked.Count == 0) {
            return;
        }
        // Rights are checked before the warning, so nobody confirms a clean that can't run.
        if (!Elevation.IsAdministrator) {
            Elevation.OfferRestart("Removing drivers needs administrator rights.");
            return;
        }
        if (!Dialogs.Warn($"Remove {TargetRun.Plural(picked.Count, "item")} from {VendorName}?", "Clean Drivers",
                IsSafeMode ? null : "Windows isn't in Safe Mode, so a driver in use is removed while it runs: the screen may flicker"
                                    + " or the sound stop until the restart. Save your work first.")) {
            return;
        }

        // An item with more than one of these lands in each list it has.
        var packages = picked.Where(i => i.Package is not null).Select(i => i.Package!).ToList();
        var folders = picked.Where(i => i.Folder is not null).Select(i => i.Folder!).ToList();
        var keys = picked.Where(i => i.Key is not null).Select(i => i.Key!).ToList();
        var failed = new List<string>();
        var backup = "";

        IsBusy = true;
        try {
            // The using releases the background task on every exit, the early returns below
            // included.
            using var task = BackgroundTasks.Start(this, "Cleaning Drivers");
            // Safe Mode can't make a restore point; the restart into it made one.
            if (CreateRestorePoint && !IsSafeMode && !await MakeRestorePointAsync()) {
                // A failed restore point stops the clean before anything is removed; finally still
                // clears IsBusy.
                return;
            }
            if (BackUpPackages && packages.Count > 0) {
                Status = "Backing up the driver packages…";
                // One folder per run, named by the local time to the second and the vendor, so
                // runs don't mix their copies. Each package gets a subfolder named by its
                // published name without the extension.
                var folder = Path.Combine(Settings.Data.Drivers, $"{DateTime.Now:yyyy-MM-dd_HHmmss} {VendorName}");
                var notSaved = await Task.Run(() => packages.Where(p => !DriverTools.ExportPackage(p.PublishedName,
                    Path.Combine(folder, Path.GetFileNameWithoutExtension(p.PublishedName)))).ToList());
                // Only the first five names are listed. Declining returns before anything is
                // deleted.
                if (notSaved.Count > 0 && !Dialogs.Warn(TargetRun.Plural(notSaved.Count, "driver package") + " couldn't be backed up: "
                        + string.Join(", ", notSaved.Take(5).Select(p => p.PublishedName)) + ". Remove them anyway?", "Clean Drivers")) {
                    return;
                }
            }

            Status = "Removing the driver packages…";
            foreach (var package in packages) {
                // Packages go one at a time. A failed one records its description and published
                // name, and the loop goes on.
                if (!await Task.Run(() => DriverTools.DeletePackage(package.PublishedName))) {
                    failed.Add(package.Description + " (" + package.PublishedName + ")");
                }
            }

            Status = "Removing the leftovers…";
            // The Where keeps the folders whose delete threw, so the list holds the failed paths.
            // ToList makes the deletes run inside Task.Run.
            failed.AddRange(await Task.Run(() => folders.Where(folder => {
                try {
                    Directory.Delete(folder, recursive: true);
                    return false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    return true;
                }
            }).ToList()));
            if (keys.Count > 0) {
                try {
                    // RemoveKeys gives back the backup file's path and the keys it couldn't
                    // remove.
                    var (saved, notRemoved) = await Task.Run(() => DriverTools.RemoveKeys(keys));
                    backup = saved;
                    failed.AddRange(notRemoved);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // No backup, so the keys stay.
                    failed.AddRange(keys.Select(k => k.DisplayKeyPath + " (not backed up: " + ex.Message + ")"));
                }
            }

            // The logged count is picked items minus failure texts. Safe Mode and the backup path
            // are added only when they apply.
            ActivityLog.Write("Driver Cleaner", $"Removed {picked.Count - failed.Count} of {TargetRun.Plural(picked.Count, "item")} from {VendorName}"
                + (IsSafeMode ? " in Safe Mode" : "") + (backup.Length > 0 ? "; registry backup " + backup : ""));
        }
        finally {
            IsBusy = false;
        }

        // Reached only after the try ran to its end.
        JustCleaned = true;
        await RefreshAsync();
        Status = $"Removed {picked.Count - failed.Count} of {TargetRun.Plural(picked.Count, "item")}. Restart Windows to finish.";
        AskToRestart(failed);
    }
}
