using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;
using Microsoft.Win32;

namespace QuameRa.App;

/// <summary>
/// Everything that is not cleaning a folder: emptying Windows' own small
/// deposits one entry at a time, switching hibernation off, dropping the old
/// restore points and handing work to Windows' own cleanup tools.
///
/// Nothing is touched unless there is something to find, and a registry list
/// is copied to disk before it is changed. A failed step is reported and the
/// rest go ahead.
/// </summary>
public static class SystemTasks
{
    /// <summary>Sizes the selection.</summary>
    public sealed record Plan(long Bytes, string Note);

    /// <summary>Per-user on purpose: only the signed-in account's own history
    /// is read and cleared.</summary>
    private const string RunMruKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";

    /// <summary>
    /// Flushing the resolver cache has no managed API; dnsapi exports this call.
    /// </summary>
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern bool DnsFlushResolverCacheNative();

    /// <summary>A tool from the system directory, by its full path.</summary>
    private static string Sys(string exe) => Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>The drive Windows runs from, without a trailing backslash ("C:").</summary>
    private static string SystemDrive
        => (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');

    // ------------------------------------------------------------------ Analyze

    public static Plan Analyze(string id) => id switch
    {
        "task.hibernate"   => HibernationFile() is > 0 and var b ? new Plan(b, "Hibernation is on") : new Plan(0, "Hibernation is already off"),
        "task.shadows"     => ShadowCount() switch
                              {
                                  null           => new Plan(0, "Couldn't count shadow copies"),
                                  > 1 and var st => new Plan(0, $"{st - 1} older of {st} would be deleted"),
                                  var st         => new Plan(0, st == 1 ? "Only the newest one exists; it is kept" : "None found")
                              },
        "task.eventlogs"   => new(EventLogFiles().Sum(f => SafeLength(f)), "Application, System and Setup logs"),
        // A count of typed commands rather than a byte size: there is no size
        // worth giving for a handful of registry values.
        "task.runmru"      => RunMruCount() is var n and > 0 ? new(0, TargetRun.Plural(n, "command")) : new(0, "Nothing typed yet"),
        _ when RegistryLists.Lists.ContainsKey(id) =>
                              RegistryLists.Count(id) is var n and > 0 ? new Plan(0, TargetRun.Plural(n, "entry")) : new Plan(0, "Nothing to clear"),
        "task.envpath"     => PathCleanup.Missing().Count is var n and > 0 ? new Plan(0, TargetRun.Plural(n, "missing folder")) : new Plan(0, "Every folder exists"),
        "task.components" or "task.compactos" =>
                              // Neither of these can say what it's worth before it has been run,
                              // so the amount is only known once Windows has done the work.
                              new Plan(0, "Windows measures this when it runs"),
        var h when DiskCleanup.Handlers.ContainsKey(h) =>
                              DiskCleanup.Find(h) is null
                                  ? new Plan(0, "Not on this version of Windows")
                                  : new Plan(0, "Windows measures this when it runs"),
        _                  => new Plan(0, "Ready")
    };

    /// <summary>
    /// Arms are tried top to bottom. The RegistryLists and DiskCleanup guards match by dictionary
    /// key, and anything unmatched reports "Unknown task" with 0 bytes.
    /// </summary>
    public static (long Bytes, string Note) Run(string id, CancellationToken ct) => id switch
    {
        "task.dns"        => (0, DnsFlushResolverCache() ? "DNS cache emptied" : "Windows couldn't empty the DNS cache"),
        // The clipboard is emptied on the UI thread.
        "task.clipboard"  => (0, System.Windows.Application.Current.Dispatcher.Invoke<bool>(ClipboardHelper.Clear)
                                 ? "Clipboard emptied" : "Another program is using the clipboard"),
        "task.runmru"     => (0, ClearRunMru()),
        "task.branchcache"=> (0, Tool(Sys(@"netsh.exe"), "branchcache flush", TimeSpan.FromMinutes(2), ct) == 0
                                     ? "BranchCache emptied" : "BranchCache isn't in use on this PC"),
        // cipher /w overwrites the free space of the system drive. It can run for
        // hours; when waiting stops, cipher itself carries on to the end.
        "task.wipefree"   => Tool(Sys("cipher.exe"), $@"/w:{SystemDrive}\", TimeSpan.FromHours(48), ct) is var code && code != 0
                                 ? (0, ct.IsCancellationRequested
                                            ? "Stopped waiting; cipher finishes by itself and then gives the space back"
                                            : $"cipher reported a problem (code {code})")
                                 : (0, "Free space wiped"),
        "task.components" => Measured(() => Tool(Sys(@"Dism.exe"), "/Online /Cleanup-Image /StartComponentCleanup /NoRestart", TimeSpan.FromHours(2), ct),
                                      "Windows Update Cleanup finished", "DISM reported a problem (code {0})"),
        "task.compactos"  => Measured(() => Tool(Sys(@"compact.exe"), "/CompactOS:always", TimeSpan.FromHours(3), ct),
                                      "Windows is now compressed", "compact reported a problem (code {0})"),
        "task.hibernate"  => Measured(() => Tool(Sys(@"powercfg.exe"), "/hibernate off", TimeSpan.FromMinutes(2), ct),
                                      "Hibernation turned off", "powercfg reported a problem (code {0})"),
        "task.shadows"    => Measured(() => DeleteOlderShadows(ct),
                                      "Older shadow copies deleted", "vssadmin reported a problem (code {0})"),
        "task.eventlogs"  => ClearEventLogs(ct),
        _ when RegistryLists.Lists.ContainsKey(id) =>
                             (0, RegistryLists.Clear(id)),
        "task.envpath"    => (0, PathCleanup.Run()),
        var h when DiskCleanup.Handlers.ContainsKey(h) =>
                             DiskCleanup.Run(h, ct),
        _ => (0, "Unknown task")
    };

    /// <summary>
    /// Measures free space on the system drive around a tool, rather than adding
    /// up paths, because DISM, compact and powercfg are the ones deciding what
    /// goes. Another process writing to the same drive in that moment would be
    /// counted here.
    /// </summary>
    private static (long Bytes, string Note) Measured(Func<int> run, string done, string failed)
    {
        var before = FreeSpace();
        int code = run();

        // Clamped at 0: if other writes ate more space than the tool freed, the difference would
        // be negative. The bytes are reported on failure too, because a tool can stop after doing
        // part of its work.
        long freed = Math.Max(0, FreeSpace() - before);
        return code == 0 ? (freed, done) : (freed, string.Format(failed, code));
    }

    private static long FreeSpace()
    {
        // DriveInfo accepts the bare drive letter form ("C:"). A drive that can't be read counts
        // as 0 free.
        try { return new DriveInfo(SystemDrive).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
    }

    // ------------------------------------------------------------------ tools

    /// <summary>
    /// Runs an executable with a time limit and no window. When the limit passes
    /// or the token is cancelled, waiting stops and -1 is returned; the tool is
    /// left to finish by itself. Otherwise the exit code is whatever the tool
    /// reports; formatting it is the caller's, because what 1 means depends
    /// entirely on where the number came from.
    /// </summary>
    private static int Tool(string exe, string arguments, TimeSpan limit, CancellationToken ct)
        => Tool(exe, arguments, limit, ct, out _);

    /// <summary>
    /// As above, but keeps what the tool printed, for vssadmin, which says how
    /// many copies there are in words.
    /// </summary>
    private static int Tool(string exe, string arguments, TimeSpan limit, CancellationToken ct, out string output)
    {
        // Empty output means a tool that never ran parses as zero matches.
        output = "";
        // A tool that isn't there returns -1, the same as one that timed out, so callers treat
        // both as not having run.
        if (!File.Exists(exe)) return -1;

        var info = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,   // read, or the pipe fills and the tool stops
            RedirectStandardError = true
        };

        try
        {
            using var p = Process.Start(info);
            if (p is null) return -1;

            // Both streams are drained from the start so neither pipe can fill while the loop
            // below waits. Standard error is read only to keep its pipe moving and is then
            // dropped.
            var whatItSaid = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();

            // The limit is measured in UTC, so a clock change for daylight saving doesn't move it.
            var stopWaiting = DateTime.UtcNow + limit;
            // Polling every 500 ms means cancellation and the time limit are noticed within about
            // half a second, not only when the tool exits.
            while (!p.WaitForExit(500))
            {
                // Returning here disposes the Process object, which releases the handle but does
                // not end the tool.
                if (ct.IsCancellationRequested || DateTime.UtcNow > stopWaiting)
                {
                    // The tool is not killed: a half-finished system change is
                    // worse than one that completes on its own.
                    return -1;
                }
            }
            // The tool has exited, so its output pipe is closed and the read can complete.
            output = whatItSaid.Result;
            return p.ExitCode;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // A tool that can't be started reports -1, the same as one that timed out.
            return -1;
        }
    }

    // -------------------------------------------------- hibernation (powercfg)

    /// <summary>
    /// The size of hiberfil.sys, read from its directory entry rather than parsed
    /// out of powercfg's localised output. 0 when there is no such file,
    /// <c>null</c> when it can't be read.
    /// </summary>
    private static long? HibernationFile()
    {
        try
        {
            // SystemDrive has no trailing backslash, so one is added to make "C:\hiberfil.sys".
            var f = new FileInfo(Path.Combine(SystemDrive + @"\", "hiberfil.sys"));
            return f.Exists ? f.Length : 0;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return null; }
    }

    // ----------------------------------------------------------- shadow copies

    /// <summary>
    /// Shadow copies on the system drive, or <c>null</c> if vssadmin couldn't
    /// say - no service, no rights, or an edition that refuses to run it.
    /// Exit codes 0 and 1 are both answers (1 when there are none); the copies
    /// are counted by their ID lines in the output.
    /// </summary>
    private static int? ShadowCount()
    {
        // A timeout or a missing vssadmin (both -1) fails this test too, so they count as
        // "couldn't say". The count ignores the selection's cancellation and runs to its
        // one-minute limit.
        if (Tool(Sys(@"vssadmin.exe"), $"list shadows /for={SystemDrive}", TimeSpan.FromMinutes(1), CancellationToken.None, out var said) is not (0 or 1))
            return null;

        // Counts lines, not copies directly: three "Shadow Copy ID:" lines give 3. The match
        // ignores case.
        return Regex.Matches(said, @"Shadow Copy ID:", RegexOptions.IgnoreCase).Count;
    }

    /// <summary>
    /// Deletes every copy but the newest one, which is the one System Restore and
    /// Windows Backup are still using. This deletes one at a time, oldest first,
    /// and stops when one is left.
    /// </summary>
    private static int DeleteOlderShadows(CancellationToken ct)
    {
        // A ceiling, so a count that never drops can't loop forever.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            // A count that can't be read is passed on as code -1, which Measured turns into
            // "vssadmin reported a problem (code -1)".
            int left = ShadowCount() ?? -1;
            if (left < 0) return -1;
            // Zero or one copy left: done, and the newest is always kept.
            if (left <= 1) return 0;

            // /oldest removes a single copy per call, so the count is read again before each
            // deletion. With 4 copies: 3 deletions, 4 counts, and the loop stops at 1.
            int code = Tool(Sys(@"vssadmin.exe"), $"delete shadows /for={SystemDrive} /oldest /quiet", TimeSpan.FromMinutes(5), ct);
            // Any non-zero code ends the loop, including -1 when waiting stopped. Copies already
            // deleted stay deleted.
            if (code != 0) return code;
        }
        return 0;
    }

    // ------------------------------------------------------------- event logs

    /// <summary>
    /// The three classic logs QuameRa may clear. The estimate,
    /// the measurement and the action all read this one list.
    /// </summary>
    private static readonly string[] EventLogs = { "Application", "System", "Setup" };

    /// <summary>Disk files backing the selected classic event logs.</summary>
    private static IEnumerable<string> EventLogFiles()
        => EventLogs.Select(l => Path.Combine(Environment.SystemDirectory, @"winevt\Logs", $"{l}.evtx"));

    /// <summary>A locked or vanished log contributes 0 to the estimate.</summary>
    private static long SafeLength(string file)
    {
        try { return File.Exists(file) ? new FileInfo(file).Length : 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Each log is exported to the backup folder first; a log that could not be
    /// exported is not cleared.
    /// </summary>
    private static (long Bytes, string Note) ClearEventLogs(CancellationToken ct)
    {
        // CreateDirectory does nothing when the folder already exists.
        string dir = Settings.Data.EventLogs;
        Directory.CreateDirectory(dir);

        // What is freed is the size of the three log files before minus after.
        long before = EventLogFiles().Sum(SafeLength);
        // The logs that were not cleared, in the order they were tried.
        var held = new List<string>();

        foreach (string log in EventLogs)
        {
            // A timestamp to the second plus the log name. The three exports in one run never
            // collide, and a later run writes new files.
            string backup = Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd_HHmmss}_{log}.evtx");
            // Short-circuit order is the safeguard. The log is cleared only after the export
            // exited with 0 and its file is actually on disk. Any failure leaves that log
            // untouched and names it in held.
            if (Tool(Sys(@"wevtutil.exe"), $"epl {log} \"{backup}\"", TimeSpan.FromMinutes(5), ct) != 0
                || !File.Exists(backup)
                || Tool(Sys(@"wevtutil.exe"), $"cl {log}", TimeSpan.FromMinutes(5), ct) != 0)
                held.Add(log);
        }

        // Clamped at 0 because logs can grow between the two readings, and a locked file reads as
        // 0 both times.
        long freed = Math.Max(0, before - EventLogFiles().Sum(f => SafeLength(f)));

        return held.Count > 0
            ? (freed, "Not cleared (no copy could be saved): " + string.Join(", ", held))
            : (freed, "Cleared; copies saved in Backups\\Event Logs");
    }

    // ----------------------------------------------------------------- runmru

    /// <summary>
    /// How many values this account's Run box history holds. 0 both when there
    /// are none and when the key can't be read.
    /// </summary>
    private static int RunMruCount()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunMruKey);
            // The unnamed default value (empty name) is not one of the typed commands and is not
            // counted.
            return key is null ? 0 : key.GetValueNames().Count(n => n.Length > 0);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return 0; }
    }

    /// <summary>
    /// Saved first: a copy that could not be made means nothing is changed.
    /// </summary>
    private static string ClearRunMru()
    {
        // Checked first so an empty history writes no backup file.
        if (RunMruCount() == 0)
            return "Nothing to clear";

        try
        {
            // If saving throws, the catch below returns before the key is ever opened for writing.
            RegistryBackup.Save(
            [
                new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default, RunMruKey)
            ], "Run_History");

            // The key can vanish between the count and here. That is reported as nothing to clear,
            // although the backup has already been written.
            using var key = Registry.CurrentUser.OpenSubKey(RunMruKey, writable: true);
            if (key is null)
                return "Nothing to clear";

            // The names are taken before deleting, so deletion doesn't disturb the enumeration.
            foreach (string letter in key.GetValueNames().Where(n => n.Length > 0))
                key.DeleteValue(letter, throwOnMissingValue: false);

            return "Cleared; backup saved";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "Couldn't be backed up, so nothing was changed";
        }
    }

    // ------------------------------------------------------------- dns cache

    /// <summary>
    /// The DNS resolver cache, emptied through dnsapi. A missing entry point
    /// reports failure instead of stopping the rest of the selection.
    /// </summary>
    private static bool DnsFlushResolverCache()
    {
        try { return DnsFlushResolverCacheNative(); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    // -------------------------------------------- registry MRUs and paths

    /// <summary>
    /// History lists kept in the current user's registry: recent documents and
    /// dialog histories, typed paths and addresses, UserAssist counters, Start
    /// menu order, folder views, regedit's last key and 7-Zip's histories.
    /// Each list is backed up to its own file before it is cleared.
    /// </summary>
    private static class RegistryLists
    {
        private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";

        /// <summary>One list = one backup file. A key that does not exist is not
        /// an error for any of these.
        /// <para>
        /// <c>Values</c>, when set, names the only values that are removed, and
        /// subkeys are then left alone; otherwise every named value goes, and the
        /// subkeys too while <c>Subkeys</c> is set.
        /// </para></summary>
        public sealed record List(string Backup, Func<IEnumerable<string>> Keys, string[]? Values = null, bool Subkeys = true);

        /// <summary>
        /// Keys is a function rather than a list so that UserAssist can be enumerated when it is
        /// used. Fixed simply returns its array.
        /// </summary>
        private static Func<IEnumerable<string>> Fixed(params string[] keys) => () => keys;
        private static IEnumerable<string> Subkeys(string path)
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            // A missing parent yields no paths, which Count and Clear treat as nothing to do.
            return key?.GetSubKeyNames() ?? [];
        }

        public static readonly Dictionary<string, List> Lists = new()
        {
            ["task.explorermru"] = new("Explorer_Lists", Fixed(
                            $@"{Explorer}\RecentDocs",
                            $@"{Explorer}\ComDlg32\OpenSavePidlMRU",
                            $@"{Explorer}\ComDlg32\LastVisitedPidlMRU",
                            $@"{Explorer}\ComDlg32\OpenSaveMRU",
                            $@"{Explorer}\ComDlg32\LastVisitedMRU",
                            $@"{Explorer}\TypedPaths",
                            $@"{Explorer}\WordWheelQuery")),
            ["task.typedurls"] = new("Typed_URLs", Fixed(
                            @"Software\Microsoft\Internet Explorer\TypedURLs",
                            @"Software\Microsoft\Internet Explorer\TypedURLsTime")),
            ["task.userassist"] = new("User_Assist", () =>
                            Subkeys($@"{Explorer}\UserAssist").Select(k => $@"{Explorer}\UserAssist\{k}\Count")),
            ["task.menuorder"] = new("Menu_Order", Fixed($@"{Explorer}\MenuOrder")),
            // BagMRU and Bags belong together: both are cleared and backed up
            // in one file, so restoring it brings back the pair.
            ["task.shellbags"] = new("Folder_Views", Fixed(
                            @"Software\Microsoft\Windows\Shell\BagMRU",
                            @"Software\Microsoft\Windows\Shell\Bags",
                            @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU",
                            @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\Bags")),
            ["task.regedit"] = new("Regedit_Last_Key", Fixed(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"), ["LastKey"]),
            ["task.7zip"] = new("7-Zip_History", Fixed(@"Software\7-Zip\FM", @"Software\7-Zip\Compression"),
                            ["FolderHistory", "CopyHistory", "PathHistory", "ArcHistory"])
        };

        public static int Count(string id)
        {
            var list = Lists[id];
            try
            {
                int n = 0;
                // Keys is called each time, so UserAssist's GUID subkeys are read at this moment.
                foreach (string path in list.Keys())
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path);
                    if (key is null) continue;

                    // SubKeyCount counts only direct children. A key with 3 named values and 2
                    // subkeys counts as 5, whatever lies below the subkeys.
                    n += list.Values is { } values
                        ? values.Count(v => key.GetValue(v) is not null)
                        : key.GetValueNames().Count(v => v.Length > 0) + (list.Subkeys ? key.SubKeyCount : 0);
                }
                return n;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return 0; }
        }

        public static string Clear(string id)
        {
            // Count is also 0 when the keys can't be read. In that case no backup is written and
            // nothing is changed.
            if (Count(id) == 0)
                return "Nothing to clear";

            var list = Lists[id];
            // Listed once, so the backup and the deletions below cover the same keys, even if the
            // UserAssist subkeys change in between.
            var paths = list.Keys().ToList();

            // Saved first. A copy that could not be made means nothing is changed.
            try { RegistryBackup.Save(paths.Select(k => new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Default, k)), list.Backup); }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return "Couldn't be backed up, so nothing was changed"; }

            int locked = 0;
            foreach (string path in paths)
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    if (key is null) continue;

                    // The names are copied to an array before deleting, so the key is not changed
                    // while being enumerated. With Values set, only those names go, and an absent
                    // one is skipped.
                    foreach (string v in list.Values ?? key.GetValueNames().Where(n => n.Length > 0).ToArray())
                        key.DeleteValue(v, throwOnMissingValue: false);

                    // Only the children are deleted. The listed key itself stays, so its path is
                    // still there for the next Count.
                    if (list.Values is null && list.Subkeys)
                        foreach (string child in key.GetSubKeyNames())
                            key.DeleteSubKeyTree(child, throwOnMissingSubKey: false);
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException) { locked++; }
            }
            return locked == 0 ? "Cleared; backup saved" : "Partly cleared (some entries are in use); backup saved";
        }
    }

    /// <summary>`%PATH%` entries pointing at folders that no longer exist.</summary>
    private static class PathCleanup
    {
        private const string UserKey = "Environment";
        private const string SystemKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
        private static extern nint SendMessageTimeout(nint window, uint message, nint wParam,
            string lParam, uint flags, uint timeout, out nint result);

        /// <summary>Which `%PATH%` values to look at: the machine-wide one as
        /// well while running as administrator, only this account's otherwise.</summary>
        private static IEnumerable<(RegistryHive Hive, string Path)> Places()
            => Elevation.IsAdministrator
                ? [(RegistryHive.CurrentUser, UserKey), (RegistryHive.LocalMachine, SystemKey)]
                : [(RegistryHive.CurrentUser, UserKey)];

        /// <summary>
        /// Entries are expanded only to test them. What is written back is the stored, unexpanded
        /// text minus the missing entries.
        /// </summary>
        private static bool IsMissing(string entry)
            => QuameRa.Core.Util.PathSafety.IsMissingOnFixedDrive(Environment.ExpandEnvironmentVariables(entry));

        /// <summary>The value as it is stored (still with `%VARS%` unexpanded),
        /// and its kind, which is what has to be written back for `SystemRoot`
        /// and friends not to be turned into expanded text.</summary>
        private static (string Value, RegistryValueKind Kind)? Read(RegistryHive hive, string path)
        {
            // RegistryView.Default, the same view the backup is given in Run.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = baseKey.OpenSubKey(path);
            // DoNotExpandEnvironmentNames keeps %SystemRoot% and the like as written. A missing or
            // non-string Path value yields null and is skipped.
            if (key?.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string value)
                return null;
            return (value, key.GetValueKind("Path"));
        }

        public static IReadOnlyList<string> Missing()
        {
            try
            {
                // Used both for the estimate and as the gate in Run.
                return Places().SelectMany(p =>
                {
                    if (Read(p.Hive, p.Path) is not (string value, _))
                        return Array.Empty<string>();

                    return PathSafety.RemoveMissingPathEntries(value, IsMissing).Removed;
                }).ToList();
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return []; }
        }

        public static string Run()
        {
            // Read the places once, so the backup and the writes below agree on
            // which values they cover.
            var places = Places().ToList();

            // Nothing missing means nothing to back up or change.
            if (Missing().Count == 0)
                return "Every folder exists";

            try
            {
                // Only the "Path" value of each place is saved, and the places are the same list
                // the writes below use.
                RegistryBackup.Save(
                    places.Select(p => new RegistryLocation(p.Hive, RegistryView.Default, p.Path, "Path")),
                    "Environment_Path");
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return "Couldn't be backed up, so nothing was changed"; }

            int removed = 0;
            try
            {
                // Each value is read again just before it is written. The cleaned text comes from
                // this read, not from the Missing call above.
                foreach (var (hive, path) in places)
                {
                    if (Read(hive, path) is not (string value, var kind))
                        continue;

                    var (cleaned, gone) = PathSafety.RemoveMissingPathEntries(value, IsMissing);
                    // A value with nothing missing is not rewritten.
                    if (gone.Count == 0)
                        continue;

                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    using var key = baseKey.OpenSubKey(path, writable: true);
                    if (key is null) continue;

                    // REG_EXPAND_SZ stays REG_EXPAND_SZ. Written as REG_SZ, entries such as
                    // %SystemRoot%\system32 would stop being expanded. Any other kind is written
                    // as a plain string.
                    key.SetValue("Path", cleaned, kind == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                    removed += gone.Count;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

            // Tell running shells to re-read their environment. Without this a
            // newly started program does not see the change until the next sign-in.
            SendMessageTimeout(new nint(0xffff), 0x001A /* WM_SETTINGCHANGE */,
                               nint.Zero, "Environment", 0x0002 /*ABORTIFHUNG*/, 2000, out _);

            // Missing entries can be found while none get written, for example when a key can't be
            // opened for writing. That case says so instead of claiming a backup-and-remove.
            return removed <= 0
                ? "Nothing could be changed"
                : $"Removed {TargetRun.Plural(removed, "missing folder")}; backup saved";
        }
    }

    // -------------------------------------------------- Disk Cleanup handlers

    /// <summary>
    /// Disk Cleanup's own handlers, run one at a time through cleanmgr's
    /// sageset: the chosen handler is flagged, cleanmgr is started with that
    /// set, and every flag is removed again afterwards so the next run of
    /// cleanmgr is not changed.
    /// </summary>
    private static class DiskCleanup
    {
        public sealed record Handler(string Display, string[] Keys);

        /// <summary>
        /// One entry per set this page frees: the display string Windows shows
        /// for it, and the key names it is known by.
        /// </summary>
        public static readonly Dictionary<string, Handler> Handlers = new()
        {
            ["task.dc.defender"]     = new("Microsoft Defender Antivirus", ["Windows Defender"]),
            ["task.dc.diagviewer"]   = new("Diagnostic data viewer database files", ["Diagnostic Data Viewer database files"]),
            ["task.dc.feedbackhub"]  = new("Feedback Hub Archive log files", ["Feedback Hub Archive log files"]),
            ["task.dc.filehistory"]  = new("User file history", ["User file versions"]),
            ["task.dc.language"]     = new("Language Resource Files", ["Language Pack"]),
            ["task.dc.retaildemo"]   = new("RetailDemo Offline Content", ["RetailDemo Offline Content"]),
            ["task.dc.setup"]        = new("Temporary Setup Files", ["Temporary Setup Files"]),
            ["task.dc.wininstall"]   = new("Temporary Windows installation files", [])
        };

        private const string Root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
        /// <summary>
        /// The digits in this value name and SageRunNumber must stay the same (0617 and 617).
        /// Change one and cleanmgr's /sagerun no longer picks up the flag.
        /// </summary>
        private const string Flag = "StateFlags0617";

        /// <summary>The value that marks a handler as picked for the sageset.</summary>
        private const int Picked = 2;

        /// <summary>Resolves an indirect `@%SystemRoot%\system32\…` display
        /// string into its text.</summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string source, StringBuilder output, int size, nint reserved);

        /// <summary>64-bit view explicitly, which is the one cleanmgr reads.</summary>
        private static RegistryKey OpenRoot(bool writable)
            => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Root, writable)
               ?? throw new IOException("Disk Cleanup isn't installed");

        /// <summary>
        /// The key belonging to one of this page's own sets, matched by the
        /// shell's display string first, then by the known key names.
        /// <c>null</c> when the set is not on this version of Windows.
        /// </summary>
        public static string? Find(string id)
        {
            // Only reached for ids that Handlers contains; the callers check ContainsKey first.
            var handler = Handlers[id];
            try
            {
                using var root = OpenRoot(false);
                // Kept for the fallback match by key name below.
                string[] names = root.GetSubKeyNames();

                foreach (string name in names)
                {
                    using var cache = root.OpenSubKey(name);
                    // Handlers without a string Display value can't be matched by name and are
                    // skipped.
                    if (cache?.GetValue("Display") is not string shown) continue;

                    // A match on the shown text wins. The known key names are only a fallback, and
                    // "Temporary Windows installation files" has none, so it can only be found
                    // this way.
                    if (string.Equals(ShownName(shown), handler.Display, StringComparison.OrdinalIgnoreCase))
                        return name;
                }

                // The first known key name that exists, compared without case. Null when none
                // does.
                return handler.Keys.FirstOrDefault(k => names.Contains(k, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
        }

        public static (long Bytes, string Note) Run(string id, CancellationToken ct)
        {
            // Checked before any registry change, so no flag is written when cleanmgr is absent.
            if (!File.Exists(Sys(@"cleanmgr.exe")))
                return (0L, "Disk Cleanup isn't installed on this PC");

            string? key = Find(id);
            if (key is null)
                return (0L, "Not on this version of Windows");

            try
            {
                // Every flag is removed before one is set. A flag left behind by an earlier run
                // that was stopped part-way would otherwise add another handler to this one.
                ClearFlags();

                using (var root = OpenRoot(writable: true))
                using (var cache = root.OpenSubKey(key, writable: true))
                    cache?.SetValue(Flag, Picked, RegistryValueKind.DWord);

                // Measured after the registry setup, so only cleanmgr's own run is counted.
                long before = FreeSpace();
                int code = Tool(Sys(@"cleanmgr.exe"), $"/sagerun:{SageRunNumber}", TimeSpan.FromHours(1), ct);
                long freed = Math.Max(0, FreeSpace() - before);

                // Only -1 (not started, timed out or cancelled) counts as not finished. Every
                // other exit code from cleanmgr is reported as cleaned, and the bytes are whatever
                // free space changed by.
                return code == -1
                    ? (freed, "Disk Cleanup didn't finish")
                    : (freed, "Cleaned by Windows' Disk Cleanup");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return (0L, "Windows didn't allow Disk Cleanup to be set up");
            }
            finally { ClearFlags(); }
        }

        /// <summary>The sageset number that matches <see cref="Flag"/>.</summary>
        private const int SageRunNumber = 617;

        /// <summary>
        /// Removes the flag from every handler under VolumeCaches, not only from this page's sets.
        /// It runs before and after each run, and it does nothing if the key can't be opened.
        /// </summary>
        private static void ClearFlags()
        {
            try
            {
                using var root = OpenRoot(writable: true);
                foreach (string name in root.GetSubKeyNames())
                {
                    using var cache = root.OpenSubKey(name, writable: true);
                    cache?.DeleteValue(Flag, throwOnMissingValue: false);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }

        /// <summary>The resolved string, or the literal one if it doesn't
        /// resolve.</summary>
        private static string ShownName(string display)
        {
            // Only strings starting with '@' are indirect; anything else is already the text.
            if (!display.StartsWith('@')) return display;

            var output = new StringBuilder(512);
            // The %SystemRoot% part is expanded first. Any non-zero result keeps the literal
            // string, so the comparison simply fails.
            return SHLoadIndirectString(
                       Environment.ExpandEnvironmentVariables(display), output, output.Capacity, nint.Zero) == 0
                ? output.ToString()
                : display;
        }
    }
}
