/*
 * Keeps the command-line reference as data: each switch's usage forms, explanation lines and an
 * example, the two switches QuameRa sets up itself, the exit codes, the /page keys and some
 * general notes. Text flattens these lists into one plain-text page. Usage lines are indented two
 * spaces and explanation lines six, so each switch reads as a heading with its text below. Words
 * splits a command on single spaces with no quote handling, so a quoted value with a space, such
 * as /uninstall:"Program Name", comes back as two words.
 */
namespace QuameRa.Core.Util;

/// <summary>
/// The full command-line reference, built by CommandLine.ShowHelp (the /help switch) and opened in
/// Notepad from Settings > Command Line.
/// </summary>
public static class CommandLineHelp
{
    /// <summary>How the page switch is written.</summary>
    public const string PageUsage = "QuameRa.exe --page=KEY";

    /// <summary>An example of the page switch.</summary>
    public const string PageExample = "QuameRa.exe --page=rename";

    /// <summary>What the page switch does.</summary>
    public const string PageSummary = "Opens QuameRa on a page, or brings the open window there. A tool hidden in Settings > Tools still opens.";

    /// <summary>
    /// Every switch the program accepts, in the order the reference lists them, minus the two
    /// QuameRa sets up itself, which SetUpByQuameRa keeps.
    /// </summary>
    public static readonly IReadOnlyList<CliSwitch> Switches =
    [
        new(
            "clean",
            ["QuameRa.exe /clean [/items:ID,ID]"],
            [
                "Cleans the items ticked on the Cleaner page (or just the listed items) with no window.",
                "Items with a caution never run from here, the same as scheduled cleanings.",
            ],
            "QuameRa.exe /clean /items:win.usertemp,win.recyclebin"),

        new(
            "help",
            ["QuameRa.exe /help"],
            ["Shows these switches. Started without a console (from Run or a shortcut), they show in a window instead."],
            "QuameRa.exe /help"),

        new(
            "list-items",
            ["QuameRa.exe /list-items"],
            ["Lists every Cleaner item ID for /items:, marking the ones that are ticked."],
            "QuameRa.exe /list-items"),

        new(
            "list-programs",
            ["QuameRa.exe /list-programs"],
            ["Lists installed programs with their version and product code, for /uninstall:."],
            "QuameRa.exe /list-programs"),

        new(
            "registry",
            ["QuameRa.exe /registry [/scan-only] [/categories:\"Fonts,Help Files\"]"],
            [
                "Scans the registry (every check, or the ones listed) and fixes what it finds.",
                "Every fix is backed up to a .reg file first. /scan-only lists the issues and changes nothing.",
            ],
            "QuameRa.exe /registry /scan-only"),

        new(
            "uninstall",
            ["QuameRa.exe /uninstall:\"Program Name\" [/quiet]", "QuameRa.exe /uninstall:{PRODUCT-CODE-GUID} [/quiet]"],
            [
                "Backs up the program's registry entries, then runs its uninstaller and waits for it.",
                "/quiet asks it not to show anything (msiexec /x {GUID} /qn, or the program's own quiet uninstall).",
                "Leftover files aren't removed from here; use Programs > Uninstall for that.",
                "QuameRa never uninstalls itself; remove it from Control Panel.",
            ],
            "QuameRa.exe /uninstall:\"Program Name\" /quiet"),
    ];

    /// <summary>The switches QuameRa sets up itself (a scheduled cleaning, the jump lists).</summary>
    public static readonly IReadOnlyList<CliSwitch> SetUpByQuameRa =
    [
        new(
            "autoclean",
            ["QuameRa.exe /autoclean"],
            ["Cleans the ticked items with no window and no output: what Clean When Windows Starts and the jump list's Run Cleaner run."],
            "QuameRa.exe /autoclean"),

        new(
            "schedule",
            ["QuameRa.exe /schedule:ID"],
            ["Runs one scheduled cleaning, as Windows Task Scheduler does at the time you picked. Make schedules on the Cleaner page with Schedule."],
            "QuameRa.exe /schedule:ID"),
    ];

    /// <summary>What each exit code means, for a caller waiting on the program.</summary>
    public static readonly IReadOnlyList<CliExitCode> ExitCodes =
    [
        new(0, "Done."),
        new(1, "Done, with some failures (an item that couldn't be fully cleaned, a fix that didn't work)."),
        new(2, "A wrong switch, nothing found by that name, or QuameRa itself."),
        new(3, "The uninstall didn't finish: the program is still installed."),
    ];

    /// <summary>The page keys /page accepts, in sidebar order (UiLaunch.KeyFor/TitleFor).</summary>
    public static readonly IReadOnlyList<CliPage> Pages =
    [
        new("about", "About"),
        new("boottimer", "Boot Timer"),
        new("extensions", "Browser Extensions"),
        new("cleaner", "Cleaner"),
        new("optimize", "Defrag and TRIM"),
        new("disk", "Disk Analyzer"),
        new("wiper", "Drive Wiper"),
        new("drivers", "Driver Cleaner"),
        new("duplicates", "Duplicate Finder"),
        new("emptyfolders", "Empty Folders"),
        new("hash", "Hash Checker"),
        new("integrity", "Integrity Check"),
        new("largefiles", "Large Files"),
        new("rename", "Mass Rename"),
        new("programs", "Programs"),
        new("registry", "Registry"),
        new("tasks", "Scheduled Tasks"),
        new("settings", "Settings"),
        new("startup", "Startup"),
        new("sysinfo", "System Information"),
        new("restore", "System Restore"),
    ];

    /// <summary>The Settings pages /page also accepts; each settings page has its own sidebar item (UiLaunch.KeyFor/TitleFor).</summary>
    public static readonly IReadOnlyList<CliPage> SettingsPages =
    [
        new("advanced", "Settings > Advanced"),
        new("appearance", "Settings > Appearance"),
        new("application", "Settings > Application"),
        new("cleaning", "Settings > Cleaning"),
        new("commandline", "Settings > Command Line"),
        new("feedback", "Settings > Contact & Feedback"),
        new("faq", "Settings > FAQ"),
        new("general", "Settings > General"),
        new("privacy", "Settings > Privacy Policy"),
        new("backups", "Settings > Registry"),
        new("supporter", "Settings > Supporter"),
        new("terms", "Settings > Terms of Use"),
        new("tools", "Settings > Tools"),
        new("updates", "Settings > Updates"),
        new("story", "Settings > Why It Was Made"),
    ];

    /// <summary>The general notes after the switch list (how to run it, writing tools).</summary>
    public static readonly IReadOnlyList<string> Notes =
    [
        "Run it as administrator to clean, fix or uninstall anything shared by all users. Nothing asks for the rights from here; without them, those items are left as they are.",
        "QuameRa is a window program, so Command Prompt doesn't wait for it: start it with start /wait and then read %ERRORLEVEL%, or in PowerShell use Start-Process with -Wait -PassThru and read ExitCode.",
        "Switches start with / or -, and take their value after : or = (/items:ID or -items=ID).",
        "Hiding a tool in Settings > Tools only takes it off the sidebar: the command line, scheduled cleanings and Clean When Windows Starts keep working.",
    ];

    /// <summary>Command-line words of one run: a switch and its values, not the path.</summary>
    public static IReadOnlyList<string> Words(string command) =>
        command.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The reference as plain text, not colour-coded, for Notepad.</summary>
    public static string Text(string appName, string versionName, string logsFolder)
    {
        // The page is built as a title, each switch's usages and lines (its example is not
        // printed), the self-set-up switches, the page switch with only the keys of Pages and
        // SettingsPages, an exit-code summary, the notes and the log folder. The exit-code line
        // lowercases each meaning's first letter, drops its trailing period and joins the meanings
        // with "; ", giving "Exit codes: 0 done; 1 done, with some failures (...); ..." with one
        // closing period. Each meaning must be non-empty, because Meaning[0] is read directly.
        List<string> lines =
        [
            $"{appName} {versionName} command line",
            "",
            .. Switches.SelectMany(s => s.Usages.Select(u => $"  {u}")
                .Concat(s.Lines.Select(l => $"      {l}"))),
            "",
            "Set up by QuameRa itself:",
            .. SetUpByQuameRa.SelectMany(s => s.Usages.Select(u => $"  {u}")
                .Concat(s.Lines.Select(l => $"      {l}"))),
            "",
            $"  {PageUsage}",
            $"      {PageSummary}",
            $"      Pages: {string.Join(", ", Pages.Select(p => p.Key))}.",
            $"      Settings pages: {string.Join(", ", SettingsPages.Select(p => p.Key))}.",
            "",
            $"Exit codes: {string.Join("; ", ExitCodes.Select(c => $"{c.Code} {char.ToLowerInvariant(c.Meaning[0])}{c.Meaning.TrimEnd('.')[1..]}"))}.",
            .. Notes,
            $"Everything is also written to the activity log ({logsFolder}).",
        ];
        // The lines are joined with Environment.NewLine, and the empty strings in the list become
        // blank separator lines. No line break follows the final log-folder line.
        return string.Join(Environment.NewLine, lines);
    }
}
