using QuameRa.Core.Cleaning;
using QuameRa.Core.Programs;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace QuameRa.App;

/// The command line: /clean /items:..., /registry /scan-only /categories:..., /uninstall:..., /list-items,
/// /list-programs, /help and /quiet. Nothing here opens the window: it runs the work, writes the result to the
/// console that started it (when there is one), and returns an exit code.
public static class Cli
{
    /// 0 worked, or there was nothing to do. 1 some of it failed. 2 the command couldn't be run. 3 the job
    /// didn't finish: the program is still installed after its uninstaller exited.
    public const int Ok = 0, Partly = 1, BadArgs = 2, NotFinished = 3;

    private static readonly string[] Commands = [ "help", "?", "clean", "list-items", "registry", "uninstall", "list-programs" ];

    public static bool IsCommand(string[] args) => args.Any(a => Commands.Contains(Switch(a).Name));

    /// The window calls this to show the same help when there is no console.
    public static string Help => CommandLineHelp.Text(AppInfo.Name, AppInfo.VersionName, Settings.Data.Logs);

    public static int Run(string[] args)
    {
        bool onConsole = Output.Attach();
        List<(string Name, string Value)> switches = args.Select(Switch).Where(s => s.Name.Length > 0).ToList();
        string? Get(string name) => switches.FirstOrDefault(s => s.Name == name).Name is { Length: > 0 } ? switches.First(s => s.Name == name).Value : null;
        bool Has(string name) => switches.Any(s => s.Name == name);
        // Quiet: nobody is there to click, so no dialog is shown.
        bool quiet = Has("quiet");

        try
        {
            if (Has("help") || Has("?"))
            { if (onConsole) Output.Line(Help);
              else if (!quiet) { ThemeManager.Apply(); Dialogs.Info(Help, AppInfo.Name + " Command Line"); }
              return Ok; }
            if (Has("list-items")) return ListItems();
            if (Has("list-programs")) return ListPrograms();
            if (Has("clean")) return Clean(Get("items"));
            if (Has("registry")) return Registry(Has("scan-only"), Get("categories"));
            if (Get("uninstall") is { } which) return Uninstall(which, quiet);
            return Fail(BadArgs, "Nothing to do. Run QuameRa.exe /help for the switches.");
        }
        catch (Exception ex) { ActivityLog.Error("Command Line", ex); return Fail(Partly, "Error: " + ex.Message); }
        finally { Output.Done(); }
    }

    /// Says it where the running shows, and writes it down too, so a task that failed overnight leaves a trace.
    private static int Fail(int code, string message)
    { Output.Line(message); ActivityLog.Write("Command Line", message); return code; }

    private static int ListItems()
    {
        HashSet<string>? ticked = Settings.Current.CheckedTargets?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (CleanTarget t in TargetRun.Catalog().OrderBy(t => t.Group).ThenBy(t => t.Name))
        {
            bool check = ticked?.Contains(t.Id) ?? t.EnabledByDefault;
            Output.Line($"{(check ? "[x]" : "[ ]")} {t.Id,-34} {t.Group}: {t.Name}{(t.Warning.Length > 0 ? " (caution; not run from here)" : "")}");
        }
        return Ok;
    }

    /// The programs this PC can uninstall, by the name or product code /uninstall wants.
    private static int ListPrograms()
    {
        foreach (InstalledProgram p in ProgramInventory.List())
            Output.Line($"{p.Name}\t{p.Version}\t{(p.IsProductCode ? p.KeyName.ToUpperInvariant() : "")}");
        return Ok;
    }

    /// /items:A,B cleans the named items; without it, the items ticked in the window (or the defaults) are cleaned.
    /// Items with a caution are skipped either way: they are cleaned from the Cleaner page.
    private static int Clean(string? items)
    {
        IReadOnlyList<CleanTarget> catalog = TargetRun.Catalog();
        IEnumerable<CleanTarget> chosen;
        if (items is not null)
        {
            HashSet<string> wanted = items.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (wanted.Count == 0) return Fail(BadArgs, "Name at least one item: /items:ID,ID. Run /list-items for the IDs.");
            List<string> unknown = wanted.Where(w => !catalog.Any(t => t.Id.Equals(w, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count > 0) return Fail(BadArgs, "Unknown item(s): " + string.Join(", ", unknown) + ". Run /list-items for the IDs.");
            chosen = catalog.Where(t => wanted.Contains(t.Id));
        }
        else
        {
            HashSet<string>? ticked = Settings.Current.CheckedTargets?.ToHashSet(StringComparer.OrdinalIgnoreCase);
            chosen = catalog.Where(t => ticked?.Contains(t.Id) ?? t.EnabledByDefault);
        }

        long freed = 0L;
        int cleaned = 0, unfinished = 0;
        foreach (CleanTarget target in chosen.ToList())
        {
            if (target.Warning.Length > 0) { Output.Line($"Skipped {target.Group}: {target.Name} (has a caution; clean it from the Cleaner page)"); continue; }
            try
            {
                TargetRun run = new(target);
                (long bytes, int errors, string detail) = run.Clean(CancellationToken.None);
                Output.Line($"{target.Group}: {target.Name}: {detail}{(bytes > 0 ? ", " + ByteSize.Format(bytes) + " freed" : "")}");
                if (!run.Ran) continue; // Not run, so nothing to tally or record.
                Settings.Current.History.Record(target.Id, DateTime.UtcNow, bytes);
                freed += bytes; cleaned++;
                if (errors > 0) unfinished++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unfinished++; Output.Line($"{target.Group}: {target.Name}: {ex.Message}"); }
        }
        Settings.Current.Save();

        string summary = $"Cleaned {TargetRun.Plural(cleaned, "item")} from the command line, {ByteSize.Format(freed)} freed.";
        Output.Line(summary);
        ActivityLog.Write("Cleaner", summary);
        return unfinished == 0 ? Ok : Partly;
    }

    /// /registry scans and fixes what it finds (with a backup); /scan-only only reports; /categories:A,B narrows to those checks.
    private static int Registry(bool scanOnly, string? categories)
    {
        string[] all = RegistryScanner.Categories;
        HashSet<string> wanted;
        if (categories is null) wanted = [.. all];
        else
        {
            string[] asked = categories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<string> unknown = asked.Where(a => !all.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
            if (unknown.Count > 0) return Fail(BadArgs, $"Unknown check(s): {string.Join(", ", unknown)}. The checks are: {string.Join(", ", all)}.");
            wanted = [.. all.Where(c => asked.Contains(c, StringComparer.OrdinalIgnoreCase))];
        }

        List<RegistryIssue> found = RegistryScanner.Scan(wanted);
        foreach (RegistryIssue issue in found) Output.Line($"{issue.Category}: {issue.Description}  [{issue.Location.DisplayKeyPath}]");
        if (found.Count == 0 || scanOnly)
        {
            string summary = "Registry scan from the command line found " + TargetRun.Plural(found.Count, "issue") +
                             (scanOnly && found.Count > 0 ? "; nothing was changed (/scan-only)" : "") + ".";
            Output.Line(summary); ActivityLog.Write("Registry", summary); return Ok;
        }

        (string? backup, int fixedCount, List<string> skipped) = RegistryScanner.Fix(found, true);
        foreach (string s in skipped) Output.Line("Couldn't fix: " + s);
        string done = "Fixed " + TargetRun.Plural(fixedCount, "registry issue") + " from the command line." + (backup is null ? "" : " Backup: " + backup);
        Output.Line(done); ActivityLog.Write("Registry", done);
        return skipped.Count > 0 ? Partly : Ok;
    }

    /// /uninstall:"Program Name" (or /uninstall:{PRODUCT-CODE}), with /quiet for a task that has nobody to click.
    /// The product code is matched first, then the name. The program's registry entries are backed up before
    /// its own uninstaller runs; nothing left behind is removed here.
    private static int Uninstall(string which, bool quiet)
    {
        if (which.Length == 0) return Fail(BadArgs, "Name the program: /uninstall:\"Program Name\" or /uninstall:{PRODUCT-CODE}.");

        List<InstalledProgram> programs = ProgramInventory.List();
        List<InstalledProgram> picked = programs.Where(p => p.KeyName.Equals(which, StringComparison.OrdinalIgnoreCase)).ToList();
        if (picked.Count == 0) picked = programs.Where(p => p.Name.Equals(which, StringComparison.OrdinalIgnoreCase)).ToList();
        if (picked.Count == 0) return Fail(BadArgs, $"No installed program is called '{which}'. Run /list-programs for the names and product codes.");
        if (picked.Count > 1)
            return Fail(BadArgs, $"{picked.Count} programs are called '{which}'. Use the product code instead:\n" +
                                 string.Join("\n", picked.Select(m => $"  {m.Name} {m.Version}  {m.KeyName}")));
        InstalledProgram target = picked[0];
        if (SelfGuard.IsQuameRa(target))
            return Fail(BadArgs, "QuameRa can't uninstall itself. To remove it, open Control Panel > Programs and Features " +
                "(or Settings > Apps > Installed apps), choose QuameRa and click Uninstall. That way its own uninstall removes " +
                "its scheduled tasks and Windows entries and asks about your backups.");
        if (!target.CanUninstall) return Fail(BadArgs, $"'{target.Name}' has no uninstaller.");
        if (quiet && !ProgramInventory.CanUninstallQuietly(target))
            return Fail(BadArgs, $"'{target.Name}' doesn't offer a quiet uninstall. Run it without /quiet.");

        Output.Line($"Backing up the registry entries of '{target.Name}'...");
        IEnumerable<RegistryLocation> own = UninstallFlow.Scan(target, UninstallFlow.Places(target, programs))
            .Where(l => l.Key is not null).Select(l => l.Key!);
        string? backup = ProgramInventory.BackupBeforeUninstall(target, own);
        DateTime started = DateTime.Now;
        Process? uninstaller = quiet ? ProgramInventory.StartQuietUninstall(target) : ProgramInventory.StartUninstall(target);
        try
        {
            if (uninstaller is null) return Fail(BadArgs, $"'{target.Name}' has no uninstaller.");
            Output.Line($"Waiting for the '{target.Name}' uninstaller...");
            uninstaller.WaitForExit();
            int? exit = TryExitCode(uninstaller);

            DateTime give_up_at = DateTime.Now.AddMinutes(30);
            int idle = 0;
            while (ProgramInventory.IsStillInstalled(target) && DateTime.Now < give_up_at && idle < 5)
            {
                idle = UninstallFlow.UninstallHelperRunning(started) ? 0 : idle + 1;
                System.Threading.Thread.Sleep(1000);
            }
            if (ProgramInventory.IsStillInstalled(target))
                return Fail(NotFinished, $"'{target.Name}' is still installed (the uninstaller exited with code {exit?.ToString() ?? "unknown"}). Backup: {backup}");

            ProgramHistoryStore.Add(ProgramChange.Uninstalled, target, "Removed by its own uninstaller (command line)", backup, null);
            string summary = $"Uninstalled '{target.Name}' from the command line. Backup: {backup}";
            Output.Line(summary); ActivityLog.Write("Programs", summary);
            return Ok;
        }
        finally { uninstaller?.Dispose(); }
    }

    private static int? TryExitCode(Process p)
    { try { return p.ExitCode; } catch (InvalidOperationException) { return null; } }

    private static (string Name, string Value) Switch(string arg)
    {
        if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-')) return ("", "");
        string body = arg.TrimStart('/', '-');
        int at = body.IndexOfAny([':', '=']);
        return at >= 0 ? (body[..at].ToLowerInvariant(), body[(at + 1)..].Trim('"')) : (body.ToLowerInvariant(), "");
    }

    /// <summary>
    /// Writes to the console of the process that started this one, when there is such a console.
    /// Without one, nothing is written.
    /// </summary>
    private static class Output
    {
        private static bool _on;

        public static bool Attach()
        {
            // Attach to the parent's console and check that standard output is usable; start on a fresh line.
            try
            {
                AttachConsole(unchecked((int)0xFFFFFFFF));
                nint h = GetStdHandle(-11);
                _on = h != IntPtr.Zero && h != new IntPtr(-1);
                if (_on) Console.WriteLine();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException) { _on = false; }
            return _on;
        }

        public static void Line(string text) { if (_on) { try { Console.WriteLine(text); } catch (IOException) { _on = false; } } }
        public static void Done() { if (_on) { try { Console.Out.Flush(); } catch (IOException) { } } }

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId); // -1: the parent process's console
        [DllImport("kernel32.dll")] private static extern nint GetStdHandle(int handle);             // -11: the standard output
    }
}
