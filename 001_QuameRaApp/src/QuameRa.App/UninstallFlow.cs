using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using QuameRa.Core.Programs;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// The decisions of the uninstall view: which places count as others' and which do not, which path an app leaves
/// behind, whether the app's own uninstaller is still going, and removing what was chosen.
/// </summary>
public static class UninstallFlow
{
    /// <summary>The places to search.</summary>
    public static LeftoverPlaces Places(InstalledProgram program, IEnumerable<InstalledProgram> allPrograms)
    {
        // GetFolderPath gives an empty string for a folder this system lacks, which is why every
        // list below drops empty entries.
        string Get(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

        string user = Get(Environment.SpecialFolder.UserProfile);
        string local = Get(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Get(Environment.SpecialFolder.ApplicationData);

        // Every entry that shares this program's Location is left out of the others, not just the
        // program itself.
        List<InstalledProgram> other = allPrograms.Where(p => p.Location != program.Location).ToList();

        (string Path, string Label) app(string path, string where) => (path, where);

        return new LeftoverPlaces
        {
            AppFolders = new[]
            {
                app(Get(Environment.SpecialFolder.ProgramFiles),   "Program Files"),
                app(Get(Environment.SpecialFolder.ProgramFilesX86), "Program Files (x86)"),
                app(Get(Environment.SpecialFolder.CommonApplicationData),      "ProgramData"),
                app(roaming,                      @"AppData\Roaming"),
                app(local,                        @"AppData\Local"),
                app(Path.Combine(local, "Programs"),            @"AppData\Local\Programs"),
                app(string.IsNullOrEmpty(user) ? "" : Path.Combine(user, "AppData", "LocalLow"),     @"AppData\LocalLow")
            }.Where(a => !string.IsNullOrEmpty(a.Path)).ToList(),
            StartMenus = new[]
            {
                Get(Environment.SpecialFolder.Programs),
                Get(Environment.SpecialFolder.CommonPrograms)
            }.Where(s => s.Length > 0).ToList(),
            Desktops = new[]
            {
                Get(Environment.SpecialFolder.DesktopDirectory),
                Get(Environment.SpecialFolder.CommonDesktopDirectory)
            }.Where(s => s.Length > 0).ToList(),
            Protected = new[]
            {
                Get(Environment.SpecialFolder.Windows),
                user,
                Get(Environment.SpecialFolder.CommonProgramFiles),
                Get(Environment.SpecialFolder.CommonProgramFilesX86),
                Path.Combine(local, "Microsoft"),
                Path.Combine(roaming, "Microsoft"),
                Path.Combine(local, "Packages"),
                Path.Combine(local, "Temp"),
                Path.GetTempPath(),
                AppContext.BaseDirectory,
                // ProgramData holds a lot apps should not take down with them.
                Path.Combine(Get(Environment.SpecialFolder.CommonApplicationData), "Microsoft"),
                // The setup engines' package cache.
                Path.Combine(Get(Environment.SpecialFolder.CommonApplicationData), "Package Cache")
            }.Where(s => !string.IsNullOrEmpty(s)).ToList(),
            OtherPrograms = other.SelectMany(p => new[] { p.InstallLocation, p.UninstallerFolder })
                                 .Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
            OtherNames = other.Select(p => p.Name).ToList()
        };
    }

    /// <summary>
    /// The folder an app answers for: the install location the registry names, if any; otherwise the folder of
    /// the app's uninstaller, but only when it lies inside a standard install root; otherwise nothing.</summary>
    public static string InstallFolder(InstalledProgram p)
    {
        if (!string.IsNullOrWhiteSpace(p.InstallLocation)) return p.InstallLocation;

        // The registry knows nothing about the folder. The app's own remover usually still does.
        string found = p.UninstallerFolder;
        // GetFullPath throws on an empty string, so an empty uninstaller folder must return before
        // the root test.
        if (found.Length == 0) return "";

        // Roots are trimmed and both sides made full so IsInside compares like with like. An empty
        // root is skipped, since GetFullPath would throw on it.
        bool standard = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
        }.Any(r => r.Length > 0 && LeftoverFinder.IsInside(Path.GetFullPath(found), Path.TrimEndingDirectorySeparator(Path.GetFullPath(r))));

        // A bare drive, ProgramData itself, a download folder and such are refused.
        return standard ? found : "";
    }

    /// <summary>
    /// What is left behind: the files and folders first and then the registry.</summary>
    public static List<Leftover> Scan(InstalledProgram program, LeftoverPlaces places)
    {
        List<Leftover> found = LeftoverFinder.FindFiles(program.Name, program.Publisher,
                                                        InstallFolder(program), places);
        found.AddRange(LeftoverRegistry.Find(program.Name, program.Publisher, places.OtherNames));

        return found;
    }

    /// <summary>
    /// The startup entries whose file has gone and lay inside one of the given folders: what the app left
    /// behind. These need no name, and the normal search cannot find them, which is why this is a separate pass.
    /// <para>An entry is counted only when its target is a full path whose file is already missing.</para></summary>
    public static List<Leftover> DeadStartupEntries(IEnumerable<string> folders)
    {
        // A relative folder would resolve against the current directory, so only fully qualified
        // ones become roots.
        var roots = folders.Where(Path.IsPathFullyQualified)
            .Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f))).ToList();
        var found = new List<Leftover>();

        // With no roots the startup list is never read, so no history is recorded either.
        if (roots.Count == 0) return found;

        var all = StartupManager.List();
        // The history is recorded for every entry read, not only for the dead ones.
        StartupHistoryStore.Record(all);

        foreach (StartupItem item in all)
        {
            // The name with the arguments stripped - a startup command is mostly as quoted:
            //   "C:\Program Files\Stardock\WindowBlinds\Stardock.WindowBlinds.exe" -svinc
            string command = CommandLine.CheckablePath(Environment.ExpandEnvironmentVariables(item.Command));
            // A command that is empty or relative cannot be placed inside a root.
            if (command.Length == 0 || !Path.IsPathFullyQualified(command)) continue;
            // A target that still exists means the entry still works, and only missing targets
            // count.
            if (File.Exists(command)) continue;

            string target = Path.GetFullPath(command);
            if (roots.Any(r => LeftoverFinder.IsInside(target, r))) found.Add(new Leftover(
                LeftoverKind.StartupEntry, item.Name + " (" + item.Location + ")", "Startup",
                Item: item));
        }

        return found;
    }

    /// <summary>What came of doing it.</summary>
    public sealed record RemoveResult(int Removed, List<string> Failed, string? RegistryBackup,
                                      List<Leftover> Done);

    /// <summary>Whether a program's own uninstaller is still running, or has only just finished.</summary>
    /// <remarks>A process counts when its name looks like an uninstaller's, or when it was started no earlier
    /// than two seconds before <paramref name="since"/> and runs out of the Temp folder.</remarks>
    public static bool UninstallHelperRunning(DateTime since)
    {
        // GetTempPath ends with a separator, so the StartsWith below matches only files inside
        // Temp and not a sibling folder whose name begins the same way.
        string temp = Path.GetFullPath(Path.GetTempPath());

        foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
        {
            // Every process handle is disposed, including the ones that do not match and the one
            // returned from inside the loop.
            using (process)
            {
                try
                {
                    string name = process.ProcessName;

                    // The name test comes first because it needs no access rights. StartTime and
                    // MainModule throw for processes of other users, which the catch below
                    // swallows.
                    if (name.Equals("Un", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Au_", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Un_", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("_iu", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("unins", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("uninst", StringComparison.OrdinalIgnoreCase)) return true;

                    // The two seconds allow for a helper started just before since was taken: with
                    // since at 12:00:05, a Temp process started at 12:00:03 still counts. The
                    // comparison ignores DateTime.Kind and StartTime is local time, so since has
                    // to be local as well.
                    if (process.StartTime >= since.AddSeconds(-2) &&
                        process.MainModule?.FileName is { } file &&
                        file.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return true;
                }
                // Can't see a process of another user's, or one gone when it was looked at: nothing to do with it.
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                                             or NotSupportedException) { }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the chosen leftovers: registry keys first, then startup entries, then files and folders to the
    /// Recycle Bin, and at last a publisher's folder that was left empty by them.</summary>
    public static RemoveResult Remove(IReadOnlyList<Leftover> chosen, IReadOnlyList<string> publishers)
    {
        int done = 0;
        var failed = new List<string>();
        var result = new List<Leftover>();
        string? backup = null;

        // Registry keys first, all in one pass with one backup.
        var keys = chosen.Where(c => c.Kind == LeftoverKind.RegistryKey).ToList();
        if (keys.Count > 0)
        {
            try
            {
                (backup, List<string> keyFailures) = LeftoverRegistry.Remove(keys);
                // Failures come back as DisplayKeyPath strings: 3 keys with 1 failure add 2 to
                // done.
                done += keys.Count - keyFailures.Count;
                failed.AddRange(keyFailures);
                result.AddRange(keys.Where(k => !keyFailures.Contains(k.Key.DisplayKeyPath)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // When the whole batch throws, every key counts as failed and the backup stays
                // null.
                failed.AddRange(keys.Select(k => k.Path));
            }
        }

        // Startup entries go through the startup manager, and the history notes each one.
        foreach (Leftover c in chosen.Where(c => c.Kind == LeftoverKind.StartupEntry && c.Item is StartupItem))
        {
            // An entry counts as done only when Delete returns without throwing.
            try   { StartupItem item = (StartupItem)c.Item!; StartupHistoryStore.Removed(item, StartupManager.Delete(item)); done++; result.Add(c); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException
                                         or OperationCanceledException) { failed.Add(c.Path); }
        }

        // Files and folders next, to the Recycle Bin.
        var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Kinds other than RegistryKey, StartupEntry, Folder and Shortcut are not removed by this
        // method.
        foreach (Leftover c in chosen.Where(c => c.Kind is LeftoverKind.Folder or LeftoverKind.Shortcut))
        {
            try
            {
                if (c.Kind == LeftoverKind.Folder)
                {
                    // Something already gone is skipped, counted neither as done nor as failed.
                    if (!Directory.Exists(c.Path)) continue;

                    if (new DirectoryInfo(c.Path).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        failed.Add(c.Path);                   // Delete would follow it inside
                        continue;
                    }

                    // With OnlyErrorDialogs, a user who cancels an error dialog raises
                    // OperationCanceledException, which counts as a failure.
                    FileSystem.DeleteDirectory(c.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                else
                {
                    if (!File.Exists(c.Path)) continue;

                    FileSystem.DeleteFile(c.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }

                done++;
                result.Add(c);
                // A parent is noted only after a successful delete, so only folders that actually
                // lost something are offered for cleanup.
                string? parent = Path.GetDirectoryName(c.Path);
                if (parent is not null) parents.Add(parent);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException
                                         or System.Security.SecurityException)
            {
                failed.Add(c.Path);
            }
        }

        // A publisher's folder that held what was removed above goes too, but only when it is now empty.
        foreach (string parent in parents.Where(p => publishers.Contains(Path.GetFileName(p),
                                                                         StringComparer.OrdinalIgnoreCase)))
        {
            try
            {
                var info = new DirectoryInfo(parent);
                if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // Any entry still inside, even one the user kept, keeps the publisher's folder.
                if (info.EnumerateFileSystemInfos().Any()) continue;

                // A failure here is ignored and is neither counted nor listed.
                FileSystem.DeleteDirectory(parent, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                         or OperationCanceledException) { }
        }

        return new RemoveResult(done, failed, backup, result);
    }
}
