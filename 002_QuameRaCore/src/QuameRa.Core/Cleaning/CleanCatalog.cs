/*
 * Assembles every cleanable item for a Windows PC and puts the list in display order. Build calls
 * one builder per area in turn: Windows folders, browsers grouped by profile layout, installed
 * apps, advanced items and tasks, then Downloads split by file type. Each builder yields
 * CleanTarget records that carry CleanRule paths, patterns, age limits and per-file predicates,
 * and the app and browser builders first check that their data folders exist. The path helpers
 * resolve special folders at call time, and SafeDirectories lists subfolders without letting
 * access errors escape to callers. Order sorts the combined list, and callers can sort it again
 * after a scan by passing each target's byte count.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Cleaning;

/// <summary>
/// Builds every place QuameRa knows how to clean.
/// </summary>
/// <remarks>
/// <para>Every path here is somewhere software writes cache, logs, staging files or history.
/// Saved passwords, form data and personal downloads are only offered behind the
/// advanced/danger gate.</para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class CleanCatalog
{
    /// <summary>The group name used for every item behind the advanced/danger gate.</summary>
    public const string AdvancedGroup = "Advanced Cleaning";

    // Vista and later give every special folder a "known folder" ID, which is the only way
    // to find Downloads: the folder can be moved anywhere and Desktop.ini can rename it.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out string path);

    /// <summary>
    /// Everything, in display order, with the age limit applied to the temp items.
    /// </summary>
    /// <param name="tempMinAge">
    /// Only temp files older than this. <see langword="null"/> removes every file.
    /// </param>
    /// <param name="recycleBinMinAge">
    /// Only Recycle Bin items deleted more than this long ago. <see langword="null"/> empties
    /// the whole bin.
    /// </param>
    public static IReadOnlyList<CleanTarget> Build(TimeSpan? tempMinAge = null, TimeSpan? recycleBinMinAge = null)
    {
        // Each AddRange enumerates its builder at once, so every Directory.Exists check and folder
        // listing in the builders runs during this Build call. The rules hold the paths as they
        // were found at that moment, and a folder created afterwards is not picked up until Build
        // runs again.
        var list = new List<CleanTarget>();
        // The two age limits reach only the Windows builder here, and tempMinAge also goes to the
        // advanced builder below. Null for either means no age limit at all, which matches the
        // defaults of Build's parameters.
        list.AddRange(WindowsTargets(tempMinAge, recycleBinMinAge));

        // Browsers that share Chromium's layout share every path below: only the root
        // folder, the process name and the display name differ.
        list.AddRange(ChromiumTargets("Google Chrome", "chrome", "chrome",
            Local(@"Google\Chrome\User Data"),
            AppFiles("Google Chrome")));
        // Each of these calls yields nothing when its User Data folder is absent, so a browser
        // that isn't installed adds no items and no group to the list.
        list.AddRange(ChromiumTargets("Microsoft Edge", "msedge", "msedge",
            Local(@"Microsoft\Edge\User Data"),
            AppFiles("Microsoft Edge")));
        // The id argument becomes the prefix of every item id the builder yields, as in <id>.cache
        // or <id>.passwords, so giving each call its own id keeps item ids apart between browsers.
        list.AddRange(ChromiumTargets("Brave", "brave", "brave",
            Local(@"BraveSoftware\Brave-Browser\User Data"),
            AppFiles("Brave")));
        // The last argument is the list of executables that shows the browser is installed.
        // AppFiles looks it up by display name, so that name must match a case of its switch
        // exactly, or the list comes back empty.
        list.AddRange(ChromiumTargets("Vivaldi", "vivaldi", "vivaldi",
            Local(@"Vivaldi\User Data"),
            AppFiles("Vivaldi")));
        // The five-argument overload passes the process name as the id as well. The roaming folder
        // feeds the cookie, session, backup, crash, preference, form and password items, while the
        // local folder feeds only the cache item.
        list.AddRange(FirefoxTargets("Mozilla Firefox", "firefox",
            Roaming(@"Mozilla\Firefox\Profiles"),
            Local(@"Mozilla\Firefox\Profiles"),
            AppFiles("Mozilla Firefox")));

        // Floorp is a Firefox fork: same profile format, Floorp's paths.
        list.AddRange(FirefoxTargets("Ablaze Floorp", "floorp",
            Roaming(@"Floorp\Profiles"),
            Local(@"Floorp\Profiles"),
            AppFiles("Ablaze Floorp")));

        // Mullvad Browser has an installed and a portable layout.
        list.AddRange(MullvadTargets());

        // Helium is Chromium-based and keeps its data under the imput folder.
        list.AddRange(ChromiumTargets("Helium", "helium", "chrome",
            Local(@"imput\Helium\User Data"),
            AppFiles("Helium")));

        // Opera writes its profile straight into its roaming folder, not a "User Data" one,
        // and GX is Opera's gaming edition kept apart, folders included.
        list.AddRange(OperaTargets("Opera", "opera", "Opera Stable"));
        // Each OperaTargets call checks its own edition folders, so either edition can appear
        // without the other, each in its own group.
        list.AddRange(OperaTargets("Opera GX", "operagx", "Opera GX Stable"));

        // Waterfox is Firefox tweaked for privacy, under its own names.
        list.AddRange(FirefoxTargets("Waterfox", "waterfox",
            Roaming(@"Waterfox\Profiles"),
            Local(@"Waterfox\Profiles"),
            AppFiles("Waterfox")));

        // AppTargets yields items only for apps whose data folder (or executable, for one of them)
        // is found, and each item lands in a group named after its app.
        list.AddRange(AppTargets());
        // The advanced builder gets the same tempMinAge, so its temp-folder items use the same age
        // limit and the same description wording as the standard temp items.
        list.AddRange(AdvancedTargets(tempMinAge));

        // Downloads sort into one item per file type, each its own tickable target,
        // all behind the danger gate - what's in there is the user's.
        list.AddRange(DownloadsTargets());

        // The list is sorted only here. LINQ's OrderBy is stable, so any items whose keys all tie
        // keep the order in which they were added above.
        return Order(list);
    }

    /// <summary>
    /// Display order: the standard items first, the advanced ones after. Within each, groups
    /// come by their largest value, Windows first, then by name; inside a group ticked items
    /// come first, then the most valuable, then by name.
    /// Without a scan every value is zero.
    /// </summary>
    public static IReadOnlyList<CleanTarget> Order(IEnumerable<CleanTarget> targets)
        => Order(targets, _ => 0);

    /// <summary>Display order with each target carrying a value.</summary>
    /// <param name="value">
    /// Bytes attributed to a target, after the scan.
    /// </param>
    /// <param name="windowsFirst">
    /// <see langword="false"/> lets the Windows group sort like any other group.
    /// </param>
    /// <param name="ticked">
    /// Which targets are currently ticked; they come first within their group.
    /// </param>
    public static IReadOnlyList<CleanTarget> Order(
        IEnumerable<CleanTarget> targets, Func<CleanTarget, long> value,
        bool windowsFirst = true, Func<CleanTarget, bool>? ticked = null)
    {
        // The targets are copied to a list once, so the group values and the sort below read the
        // same items, even when targets is a lazy sequence that would otherwise be enumerated
        // twice.
        var shown = targets.ToList();
        // A group's value is the largest value among its members. For example, Windows items worth
        // 300, 0 and 1200 bytes give the Windows group 1200, so it sorts ahead of a group whose
        // best item is 900, even if that group's total is larger. GroupBy never makes an empty
        // group, so Max always has an item.
        var groupValue = shown.GroupBy(t => t.Group).ToDictionary(g => g.Key, g => g.Max(value));

        // The keys apply in turn. Standard items come before advanced ones, since false sorts
        // before true. Groups then go by descending largest value. Windows moves ahead only of
        // groups whose largest value ties with its own, which is every group under the all-zero
        // overload. Ties after that go by group name, ignoring case, then ticked items first, then
        // larger values, then name. With windowsFirst false, the Windows group competes on value
        // and name alone.
        return shown
            .OrderBy(t => t.Advanced)
            .ThenByDescending(t => groupValue[t.Group])
            .ThenBy(t => windowsFirst && t.Group == "Windows" ? 0 : 1)
            .ThenBy(t => t.Group, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(t => ticked?.Invoke(t) == true ? 0 : 1)
            .ThenByDescending(value)
            .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The executables that show whether a browser is on the PC; empty for a name it doesn't know.
    /// </summary>
    public static string[] AppFiles(string browser)
    {
        // The switch compares display names exactly and with case. The paths are candidates built
        // from special folders on each call, and nothing here checks which of them exist.
        return browser switch
        {
            "Google Chrome" =>
            [
                ProgramFiles(@"Google\Chrome\Application\chrome.exe"),
                ProgramFilesX86(@"Google\Chrome\Application\chrome.exe"),
                Local(@"Google\Chrome\Application\chrome.exe"),
            ],
            "Microsoft Edge" =>
            [
                ProgramFilesX86(@"Microsoft\Edge\Application\msedge.exe"),
                ProgramFiles(@"Microsoft\Edge\Application\msedge.exe"),
            ],
            "Brave" =>
            [
                ProgramFiles(@"BraveSoftware\Brave-Browser\Application\brave.exe"),
                Local(@"BraveSoftware\Brave-Browser\Application\brave.exe"),
            ],
            "Vivaldi" =>
            [
                Local(@"Vivaldi\Application\vivaldi.exe"),
                ProgramFiles(@"Vivaldi\Application\vivaldi.exe"),
            ],
            "Mozilla Firefox" => [ProgramFiles(@"Mozilla Firefox\firefox.exe"), ProgramFilesX86(@"Mozilla Firefox\firefox.exe")],

            "Ablaze Floorp" =>
            [
                ProgramFiles(@"Ablaze Floorp\floorp.exe"),
                Local(@"Ablaze Floorp\floorp.exe"),
                ProgramFilesX86(@"Ablaze Floorp\floorp.exe"),
            ],
            "Helium" =>
            [
                Local(@"imput\Helium\Application\chrome.exe"),
                ProgramFiles(@"imput\Helium\Application\chrome.exe"),
            ],
            "Opera" => [Local(@"Programs\Opera\opera.exe"), ProgramFiles(@"Opera\opera.exe")],
            "Opera GX" => [Local(@"Programs\Opera GX\opera.exe"), ProgramFiles(@"Opera GX\opera.exe")],
            "Waterfox" => [ProgramFiles(@"Waterfox\waterfox.exe"), Local(@"Waterfox\waterfox.exe")],
            "Mullvad Browser" =>
            [
                // The installer's Release folder, or the portable copy on the Desktop.
                Local(@"Mullvad\MullvadBrowser\Release\mullvadbrowser.exe"),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    @"Mullvad Browser\Browser\mullvadbrowser.exe"),
            ],

            _ => [],
        };
    }

    /// <summary>
    /// The path helpers resolve their special folder on every call and join the relative part with
    /// Path.Combine, so the paths follow the user account the process runs under.
    /// </summary>
    private static string Local(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), rel);

    /// <summary>
    /// ApplicationData is the roaming per-user folder, and LocalApplicationData in Local is the
    /// per-machine one. Several apps here split their data between the two, so rules pick each one
    /// explicitly.
    /// </summary>
    private static string Roaming(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), rel);

    private static string WinDir(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), rel);

    /// <summary>
    /// Takes the root of the system directory's path: C:\Windows\system32 gives C:\. The literal
    /// fallback is used only if GetPathRoot returns null.
    /// </summary>
    private static string SystemDrive => Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";

    private static string ProgramFiles(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), rel);

    /// <summary>
    /// The 32-bit program folder. Candidate lists often try it alongside ProgramFiles because an
    /// app may be installed in either.
    /// </summary>
    private static string ProgramFilesX86(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), rel);

    /// <summary>
    /// CommonApplicationData is the machine-wide data folder shared by all users, unlike the
    /// per-user Local and Roaming folders.
    /// </summary>
    private static string ProgramData(string rel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), rel);

    // ---------- Windows ----------

    private static IEnumerable<CleanTarget> WindowsTargets(TimeSpan? tempMinAge, TimeSpan? recycleBinMinAge)
    {
        // AgeText turns the temp age limit into a phrase that is added to the temp item
        // descriptions, such as " that are more than 7 days old", or into nothing when there is no
        // limit.
        var age = AgeText(tempMinAge);
        // One array is shared as AppFiles by every Windows item below. It names only the Explorer
        // executable in the Windows folder.
        var appFiles = new[] { WinDir("explorer.exe") };

        // The rules come from UserTempRules and are empty when %TEMP% points somewhere that
        // doesn't look like a temp folder; the item is still listed but then has no rule.
        yield return new CleanTarget
        {
            Id = "win.usertemp",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Temporary Files (User)",
            EnabledByDefault = true,
            Description = "Files in your %TEMP% folder" + age + ".",
            Rules = UserTempRules(tempMinAge),
        };

        // The machine temp folder needs admin rights. Its single rule takes every file, including
        // those in subfolders, that is older than the same temp age limit the user temp item uses.
        yield return new CleanTarget
        {
            Id = "win.systemtemp",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Temporary Files (Windows)",
            EnabledByDefault = true,
            RequiresAdmin = true,
            Description = "Files in C:\\Windows\\Temp" + age + ".",
            Rules = [new CleanRule(WinDir("Temp"), "*", true, tempMinAge)],
        };

        // This item has no rules. Kind RecycleBin marks it for emptying the bin rather than
        // matching files, and recycleBinMinAge only chooses which of the two description texts it
        // shows.
        yield return new CleanTarget
        {
            Id = "win.recyclebin",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Recycle Bin",
            EnabledByDefault = true,
            Kind = CleanTargetKind.RecycleBin,
            Description = recycleBinMinAge is null
                ? "Empties the Recycle Bin on all drives."
                : "Items deleted more than 24 hours ago, on all drives.",
        };

        // Only files matching thumbcache_*.db directly in the Explorer folder match. The
        // iconcache_*.db files in the same folder belong to the advanced icon-cache item instead.
        yield return new CleanTarget
        {
            Id = "win.thumbcache",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Thumbnail Cache",
            EnabledByDefault = true,
            Description = "Explorer thumbnail databases. Windows rebuilds them as needed; files in use are skipped.",
            Rules =
            [
                new CleanRule(Local(@"Microsoft\Windows\Explorer"), "thumbcache_*.db", false),
            ],
        };

        // Reports are kept both in the machine-wide ProgramData folder and in the user's local
        // folder, so the archive and the queue folder are covered in each of the two places.
        yield return new CleanTarget
        {
            Id = "win.wer",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Windows Error Reports",
            EnabledByDefault = true,
            Description = "Archived and queued crash reports.",
            Rules =
            [
                new CleanRule(ProgramData(@"Microsoft\Windows\WER\ReportArchive")),
                new CleanRule(ProgramData(@"Microsoft\Windows\WER\ReportQueue")),
                new CleanRule(Local(@"Microsoft\Windows\WER\ReportArchive")),
                new CleanRule(Local(@"Microsoft\Windows\WER\ReportQueue")),
            ],
        };

        // The dumps are in three places: the single MEMORY.DMP file in the Windows folder, the
        // .dmp files in Minidump, and the per-app CrashDumps folder in the user's local data.
        // RequiresAdmin applies to the whole item, though only the first two rules lie under the
        // Windows folder.
        yield return new CleanTarget
        {
            Id = "win.dumps",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Memory Dumps",
            EnabledByDefault = true,
            RequiresAdmin = true,
            Description = "System crash dumps and per-app crash dumps.",
            Rules =
            [
                new CleanRule(WinDir(""), "MEMORY.DMP", false),
                new CleanRule(WinDir("Minidump"), "*.dmp", false),
                new CleanRule(Local("CrashDumps")),
            ],
        };

        // This is off by default. The description warns that clearing it costs a brief stutter in
        // games while the shaders are rebuilt.
        yield return new CleanTarget
        {
            Id = "win.d3dcache",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "DirectX Shader Cache",
            EnabledByDefault = false,
            Description = "Compiled shaders. Games may stutter briefly while it is rebuilt.",
            Rules = [new CleanRule(Local("D3DSCache"))],
        };

        // The OneDay limit keeps packages downloaded within the last day, which lowers the chance
        // of removing one that an update in progress is still using.
        yield return new CleanTarget
        {
            Id = "win.update",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Windows Update Download Cache",
            EnabledByDefault = false,
            RequiresAdmin = true,
            Description = "Already-installed update packages. Skip this if an update is in progress.",
            Rules = [new CleanRule(WinDir(@"SoftwareDistribution\Download"), minAge: OneDay)],
        };

        // The cache lies under the NetworkService profile inside the Windows folder, which is why
        // this item carries RequiresAdmin.
        yield return new CleanTarget
        {
            Id = "win.deliveryopt",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Delivery Optimization Cache",
            EnabledByDefault = false,
            RequiresAdmin = true,
            Description = "Update files Windows keeps to share with other PCs.",
            Rules = [new CleanRule(WinDir(@"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"))],
        };

        // Only the .lnk files directly in Recent match. The AutomaticDestinations and
        // CustomDestinations subfolders there belong to the advanced jump-list item.
        yield return new CleanTarget
        {
            Id = "win.recent",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Recent Documents List",
            EnabledByDefault = false,
            Description = "Shortcuts behind File Explorer's 'Recent' list. The documents themselves are not touched.",
            Rules = [new CleanRule(Roaming(@"Microsoft\Windows\Recent"), "*.lnk", false)],
        };

        // The broken-shortcut test is the one the Startup tab uses.
        yield return new CleanTarget
        {
            Id = "win.startmenulinks",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Start Menu Shortcuts",
            EnabledByDefault = false,
            Description = "Start menu shortcuts whose program or file is gone. Shortcuts to network or removable drives are kept.",
            Rules =
            [
                new CleanRule(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "*.lnk",
                    true, null, false, QuameRa.Core.Startup.ShellLink.IsBroken),
                new CleanRule(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "*.lnk",
                    true, null, false, QuameRa.Core.Startup.ShellLink.IsBroken),
            ],
        };
        // The same broken-shortcut predicate is used as for the Start menu item, but these rules
        // look only in the desktop folders themselves, not their subfolders. Both the user's
        // desktop and the all-users desktop are checked.
        yield return new CleanTarget
        {
            Id = "win.desktoplinks",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Desktop Shortcuts",
            EnabledByDefault = false,
            Description = "Desktop shortcuts whose program or file is gone. Shortcuts to network or removable drives are kept.",
            Rules =
            [
                new CleanRule(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "*.lnk",
                    false, files: QuameRa.Core.Startup.ShellLink.IsBroken),
                new CleanRule(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "*.lnk",
                    false, files: QuameRa.Core.Startup.ShellLink.IsBroken),
            ],
        };

        // The base of the Widgets board's embedded web view data. The rules below take only its
        // cache and shader folders, and leave the rest of that profile alone.
        var widgets = Local(@"Packages\MicrosoftWindows.Client.WebExperience_cw5n1h2txyewy\LocalState\EBWebView");
        yield return new CleanTarget
        {
            Id = "win.widgets",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Windows Widgets Cache",
            EnabledByDefault = false,
            Description = "Pictures and pages the Widgets board saved. Widgets downloads them again; files in use are skipped.",
            Rules =
            [
                new CleanRule(Path.Combine(widgets, @"Default\Cache")),
                new CleanRule(Path.Combine(widgets, @"Default\Code Cache")),
                new CleanRule(Path.Combine(widgets, @"Default\GPUCache")),
                new CleanRule(Path.Combine(widgets, @"ShaderCache")),
                new CleanRule(Path.Combine(widgets, @"GrShaderCache")),
            ],
        };

        // The whole wpnidm folder is one rule. The description's claim that unread notifications
        // and settings are kept rests on those living outside this folder.
        yield return new CleanTarget
        {
            Id = "win.notifications",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Windows Notifications",
            EnabledByDefault = false,
            Description = "Pictures saved with past notifications. Notifications you haven't read and your notification settings are kept.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows\Notifications\wpnidm"))],
        };

        // This is a single rule for the whole GameExplorer folder and has no age limit.
        yield return new CleanTarget
        {
            Id = "win.gameexplorer",
            Group = "Windows",
            AppFiles = appFiles,
            Name = "Game Explorer Cache",
            EnabledByDefault = false,
            Description = "Game pictures and details older versions of Windows saved for the Games folder.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows\GameExplorer"))],
        };
    }

    /// <summary>
    /// These are fixed limits for items that keep recent files whatever the user's temp setting is.
    /// OneDay is used for update and driver downloads, and OneWeek for logs and unpacked
    /// installers.
    /// </summary>
    private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);
    private static readonly TimeSpan OneWeek = TimeSpan.FromDays(7);

    /// <summary>
    /// Worked cases: 7 days gives " that are more than 7 days old". 1 day gives "...1 day old",
    /// because the s needs at least 2 days. 12 hours falls to the hours branch and gives " that are
    /// more than 12 hours old". Null gives no text at all.
    /// </summary>
    private static string AgeText(TimeSpan? age) => age is { } value && value.TotalDays >= 1
        ? $" that are more than {value.TotalDays:0} day{(value.TotalDays >= 2 ? "s" : "")} old"
        : age is null ? "" : $" that are more than {age.Value.TotalHours:0} hours old";

    /// <summary>
    /// The user's temp folder, but only when %TEMP% looks like a temp folder: one named Temp or
    /// Tmp, or a numbered session folder inside Temp. Anything else yields no rule.
    /// </summary>
    private static CleanRule[] UserTempRules(TimeSpan? minAge)
    {
        // GetTempPath ends with a backslash. Trimming it lets GetFileName return the last folder
        // name instead of nothing.
        var temp = Path.GetTempPath().TrimEnd('\\');
        var last = Path.GetFileName(temp);
        // Worked cases: ...\AppData\Local\Temp ends in Temp and matches. ...\Temp\2 ends in 2,
        // which parses as a number, and its parent is Temp, so it matches too. C:\Scratch passes
        // neither test and gets no rule, so a %TEMP% pointed at an ordinary folder is never
        // emptied.
        var looksLikeTemp = last.Equals("Temp", StringComparison.OrdinalIgnoreCase)
            || last.Equals("Tmp", StringComparison.OrdinalIgnoreCase)
            || (int.TryParse(last, out _)
                && Path.GetFileName(Path.GetDirectoryName(temp) ?? "").Equals("Temp", StringComparison.OrdinalIgnoreCase));
        // The one rule takes every file in and under the temp folder that is older than minAge; a
        // null minAge puts no age limit on it.
        return looksLikeTemp ? [new CleanRule(temp, "*", true, minAge)] : [];
    }

    /// <summary>
    /// Lists the immediate subfolders of root, or none when root is missing or can't be read. Many
    /// rule lists below are built from this listing.
    /// </summary>
    private static IReadOnlyList<string> SafeDirectories(string root)
    {
        try
        {
            // The collection expression copies the lazy enumeration into a list inside the try.
            // Errors raised while walking the folder are therefore caught here rather than later,
            // inside a caller's LINQ chain.
            return Directory.Exists(root) ? [.. Directory.EnumerateDirectories(root)] : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only I/O, access and security errors become an empty list; any other exception still
            // reaches the caller.
            return [];
        }
    }

    // ---------- Chromium-based browsers ----------

    /// <summary>
    /// Each Chromium profile folder: Default, Profile 1, Profile 2... and the Guest one.
    /// Everything Chromium keeps is stored per profile, so every rule below is repeated
    /// for each of them. System Profile is not a profile the user opens, so it is left out.
    /// </summary>
    private static IEnumerable<string> ChromiumProfiles(string userData)
    {
        // Only immediate subfolders are examined.
        foreach (var dir in SafeDirectories(userData))
        {
            var name = Path.GetFileName(dir);
            // Names are compared ordinally and with case. Default, Profile 1 and Guest Profile
            // pass, while System Profile, any other folder, or a lower-case default do not.
            if (name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal) || name == "Guest Profile")
                yield return dir;
        }
    }

    /// <summary>
    /// This is an iterator, so nothing here runs until the caller enumerates it. The existence
    /// check then ends it with no items when the User Data folder is absent.
    /// </summary>
    private static IEnumerable<CleanTarget> ChromiumTargets(string browser, string id, string process,
        string userData, params string[] appFiles)
    {
        if (!Directory.Exists(userData)) yield break;

        // The profiles are listed once and kept in a list, so every item below is built from the
        // same set of profile folders.
        var profiles = ChromiumProfiles(userData).ToList();
        // All items from one browser share this one-element process array as their
        // BlockingProcesses.
        var blocking = new[] { process };

        // Every cache a Chromium build keeps: the network cache on disk, V8's compiled-script
        // cache, the service worker cache storage and the GPU shader caches.
        yield return new CleanTarget
        {
            Id = $"{id}.cache",
            Group = browser,
            AppFiles = appFiles,
            Name = "Internet Cache",
            EnabledByDefault = true,
            BlockingProcesses = blocking,
            Description = "Cached pages, images, scripts and GPU shader caches. Sign-ins are kept.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "Cache")),
                new(Path.Combine(p, "Code Cache")),
                new(Path.Combine(p, "GPUCache")),
                new(Path.Combine(p, @"Service Worker\CacheStorage")),
            }),
            new(Path.Combine(userData, "ShaderCache")),
            new(Path.Combine(userData, "GrShaderCache"))],
        };

        // History and Visited Links only forget pages; bookmarks and passwords live elsewhere.
        yield return new CleanTarget
        {
            Id = $"{id}.history",
            Group = browser,
            AppFiles = appFiles,
            Name = "Browsing History",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Visited sites and download history. Bookmarks and passwords are kept.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(p, "History", false),
                new(p, "History-journal", false),
                new(p, "Visited Links", false),
            })],
        };

        // Cookies sit in each profile's Network subfolder. Both the cookie database and its
        // -journal file are listed for every profile, as file-only rules.
        yield return new CleanTarget
        {
            Id = $"{id}.cookies",
            Group = browser,
            AppFiles = appFiles,
            Name = "Cookies",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Signs you out of websites.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "Network"), "Cookies", false),
                new(Path.Combine(p, "Network"), "Cookies-journal", false),
            })],
        };

        // Metrics are usage statistics written to disk.
        yield return new CleanTarget
        {
            Id = $"{id}.metrics",
            Group = browser,
            AppFiles = appFiles,
            Name = "Metrics Temp Files",
            EnabledByDefault = true,
            BlockingProcesses = blocking,
            Description = "Usage statistics the browser keeps on disk before it sends or drops them.",
            Rules =
            [
                new(Path.Combine(userData, "BrowserMetrics"), "*.pma"),
                new(userData, "BrowserMetrics-spare.pma", false),
            ],
        };

        // Sessions is the tabs and windows saved to come back after a restart, plus the
        // "current" and "last" session files Chromium keeps beside it.
        yield return new CleanTarget
        {
            Id = $"{id}.session",
            Group = browser,
            AppFiles = appFiles,
            Name = "Session",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "The tabs and windows saved to reopen next time. The browser starts with a new tab instead.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "Sessions")),
                new(p, "Current Session", false),
                new(p, "Current Tabs", false),
                new(p, "Last Session", false),
                new(p, "Last Tabs", false),
            })],
        };

        // There is one rule per profile, matching only Bookmarks.bak, so the Bookmarks file beside
        // it is left alone.
        yield return new CleanTarget
        {
            Id = $"{id}.bookmarksbackup",
            Group = browser,
            AppFiles = appFiles,
            Name = "Bookmarks Backup",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "The spare copy of your bookmarks the browser saves. Your bookmarks themselves are kept.",
            Rules = [.. profiles.Select(p => new CleanRule(p, "Bookmarks.bak", false))],
        };

        // Form data sits behind the advanced gate because Web Data also holds payment
        // cards and the search engines the user added on that profile.
        yield return new CleanTarget
        {
            Id = $"{id}.formdata",
            Group = AdvancedGroup,
            Advanced = true,
            Name = $"Saved Form Information ({browser})",
            BlockingProcesses = blocking,
            Description = $"What {browser} fills into forms: names, addresses and other typed entries (its Web Data file).",
            Warning = "The same file also holds saved payment cards and the search engines you added, so they go too. If you sync, they may come back from your account.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(p, "Web Data", false),
                new(p, "Web Data-journal", false),
            })],
        };

        // Passwords sit behind the advanced gate because they are the one thing a user
        // cannot get back.
        yield return new CleanTarget
        {
            Id = $"{id}.passwords",
            Group = AdvancedGroup,
            Advanced = true,
            Name = $"Saved Passwords ({browser})",
            BlockingProcesses = blocking,
            Description = $"Every password {browser} saved on this PC.",
            Warning = "You'll have to type or reset your passwords for every site. Export them from the browser first if you might need them. If you sync, they may come back from your account.",
            Rules = [.. profiles.SelectMany(p => new CleanRule[]
            {
                new(p, "Login Data", false),
                new(p, "Login Data-journal", false),
                new(p, "Login Data For Account", false),
                new(p, "Login Data For Account-journal", false),
            })],
        };
    }

    // ---------- Firefox ----------

    private static IEnumerable<CleanTarget> FirefoxTargets(string browser, string process,
        string roamingProfiles, string localProfiles, params string[] appFiles)
        => FirefoxTargets(browser, process, process, roamingProfiles, localProfiles, appFiles);

    /// <summary>
    /// The items of one browser that uses Firefox's profile format, given its roaming and
    /// local profile folders.
    /// </summary>
    private static IEnumerable<CleanTarget> FirefoxTargets(string browser, string id, string process,
        string roamingProfiles, string localProfiles, string[] appFiles)
    {
        // The builder ends with no items only when both profile roots are missing. If just one
        // exists, the items still come, and rules built from the missing root find no profile
        // folders.
        if (!Directory.Exists(roamingProfiles) && !Directory.Exists(localProfiles)) yield break;

        // All items from this browser share one process array, as in ChromiumTargets.
        var blocking = new[] { process };

        // The cache folders come from the local profile root, while every other item below reads
        // the roaming one. Each item calls ProfileFolders again, so the root is listed once per
        // item.
        yield return new CleanTarget
        {
            Id = $"{id}.cache",
            Group = browser,
            AppFiles = appFiles,
            Name = "Internet Cache",
            EnabledByDefault = true,
            BlockingProcesses = blocking,
            Description = "Cached pages, images and scripts. Sign-ins are kept.",
            Rules = [.. ProfileFolders(localProfiles).SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "cache2")),
                new(Path.Combine(p, "startupCache")),
                new(Path.Combine(p, "thumbnails")),
            })],
        };

        // Both the cookie database and its -wal file are matched, for each roaming profile.
        yield return new CleanTarget
        {
            Id = $"{id}.cookies",
            Group = browser,
            AppFiles = appFiles,
            Name = "Cookies",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Signs you out of websites.",
            Rules = [.. ProfileFolders(roamingProfiles).SelectMany(p => new CleanRule[]
            {
                new(p, "cookies.sqlite", false),
                new(p, "cookies.sqlite-wal", false),
            })],
        };

        // Each profile gets two rules: the sessionstore.jsonlz4 file on its own, and the whole
        // sessionstore-backups folder.
        yield return new CleanTarget
        {
            Id = $"{id}.session",
            Group = browser,
            AppFiles = appFiles,
            Name = "Session",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "The tabs and windows saved to reopen next time. The browser starts with a new tab instead.",
            Rules = [.. ProfileFolders(roamingProfiles).SelectMany(p => new CleanRule[]
            {
                new(p, "sessionstore.jsonlz4", false),
                new(Path.Combine(p, "sessionstore-backups")),
            })],
        };

        // Firefox keeps daily copies of its bookmarks in the profile; the bookmarks
        // themselves are untouched.
        yield return new CleanTarget
        {
            Id = $"{id}.bookmarksbackup",
            Group = browser,
            AppFiles = appFiles,
            Name = "Bookmarks Backup",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "The daily copies of your bookmarks the browser saves. Your bookmarks themselves are kept.",
            Rules = [.. ProfileFolders(roamingProfiles).Select(p => new CleanRule(Path.Combine(p, "bookmarkbackups"), "*.jsonlz4"))],
        };

        // Crash Reports is a folder beside Profiles, not inside it.
        var crash = Path.Combine(Path.GetDirectoryName(roamingProfiles) ?? roamingProfiles, "Crash Reports");
        // The crash folder sits next to Profiles, so a root of <app>\Profiles gives <app>\Crash
        // Reports; if GetDirectoryName returns null, the root itself is used. The submitted,
        // pending and events subfolders are listed, and nothing else in Crash Reports is.
        yield return new CleanTarget
        {
            Id = $"{id}.crashreports",
            Group = browser,
            AppFiles = appFiles,
            Name = "Crash Reports",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Reports saved after the browser crashed, sent or waiting to be sent.",
            Rules =
            [
                new(Path.Combine(crash, "submitted")),
                new(Path.Combine(crash, "pending")),
                new(Path.Combine(crash, "events")),
            ],
        };

        // content-prefs.sqlite is where Firefox remembers per-site settings such as zoom.
        yield return new CleanTarget
        {
            Id = $"{id}.siteprefs",
            Group = browser,
            AppFiles = appFiles,
            Name = "Site Preferences",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Settings the browser remembers for each site, such as zoom level. Site permissions are kept.",
            Rules = [.. ProfileFolders(roamingProfiles).Select(p => new CleanRule(p, "content-prefs.sqlite", false))],
        };

        // Unlike the form-data item in ChromiumTargets, this one stays in the browser's own group
        // and is not advanced; only formhistory.sqlite is matched in each profile.
        yield return new CleanTarget
        {
            Id = $"{id}.formdata",
            Group = browser,
            AppFiles = appFiles,
            Name = "Saved Form Information",
            EnabledByDefault = false,
            BlockingProcesses = blocking,
            Description = "Entries typed into forms and search boxes that the browser offers again. Passwords are kept.",
            Rules = [.. ProfileFolders(roamingProfiles).Select(p => new CleanRule(p, "formhistory.sqlite", false))],
        };

        // Passwords go to the advanced group, with the browser name inside the item name, so items
        // from several browsers stay distinct within that one group.
        yield return new CleanTarget
        {
            Id = $"{id}.passwords",
            Group = AdvancedGroup,
            Advanced = true,
            Name = $"Saved Passwords ({browser})",
            BlockingProcesses = blocking,
            Description = $"Every password {browser} saved on this PC.",
            Warning = "You'll have to type or reset your passwords for every site. Export them from the browser first if you might need them. If you sync, they may come back from your account.",
            Rules = [.. ProfileFolders(roamingProfiles).SelectMany(p => new CleanRule[]
            {
                new(p, "logins.json", false),
                new(p, "logins-backup.json", false),
            })],
        };
    }

    // Profiles\ exists only in the installer build: the portable folders keep a single
    // profile in place and have no such folder.
    private static IEnumerable<CleanTarget> MullvadTargets()
    {
        // The candidates cover both the installed and the portable executable, whichever layout is
        // used below.
        var appFiles = AppFiles("Mullvad Browser");
        var installerProfiles = Roaming(@"Mullvad\MullvadBrowser\Profiles");
        // If the installer's roaming Profiles folder exists, the installed layout is used and the
        // portable copy is not examined at all.
        if (Directory.Exists(installerProfiles))
            return FirefoxTargets("Mullvad Browser", "mullvad", "mullvadbrowser",
                installerProfiles, Local(@"Mullvad\MullvadBrowser\Profiles"), appFiles);

        // This is the portable layout under the desktop copy. Its data folder is used as the
        // roaming root, so every subfolder there is taken as a profile, and its Caches subfolder
        // is used as the local root.
        var portable = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Mullvad Browser", "Browser"),
            @"TorBrowser\Data\Browser");
        // When neither layout exists, FirefoxTargets finds both roots missing and yields nothing,
        // so no group appears.
        return FirefoxTargets("Mullvad Browser", "mullvad", "mullvadbrowser",
            portable, Path.Combine(portable, "Caches"), appFiles);
    }

    // ---------- Opera ----------

    private static IEnumerable<CleanTarget> OperaTargets(string browser, string id, string edition)
    {
        // The edition name picks the folder under the shared vendor folder, for both the roaming
        // and the local data.
        var roaming = Roaming(@"Opera Software\" + edition);
        var local = Local(@"Opera Software\" + edition);
        // Either folder being present is enough. The rules for a missing one then point at folders
        // that aren't there.
        if (!Directory.Exists(roaming) && !Directory.Exists(local)) yield break;

        // Opera writes its profile directly in the edition folder; any nested profile folder
        // it grows is covered as well.
        var roamingProfiles = new[] { roaming }.Concat(ChromiumProfiles(roaming)).ToList();
        // ChromiumProfiles filters by name, so of the nested folders only Default, Profile N and
        // Guest Profile join the edition folder in each list.
        var localProfiles = new[] { local }.Concat(ChromiumProfiles(local)).ToList();

        // There is one item only: the network Cache from each local profile, and Code Cache,
        // GPUCache and ShaderCache from each roaming profile. AppFiles is looked up by the display
        // name passed in.
        yield return new CleanTarget
        {
            Id = $"{id}.cache",
            Group = browser,
            Name = "Internet Cache",
            EnabledByDefault = true,
            BlockingProcesses = ["opera"],
            AppFiles = AppFiles(browser),
            Description = "Cached pages, images, scripts and GPU shader caches. Sign-ins are kept.",
            Rules = [.. localProfiles.SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "Cache")),
            }),
            .. roamingProfiles.SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "Code Cache")),
                new(Path.Combine(p, "GPUCache")),
                new(Path.Combine(p, "ShaderCache")),
            })],
        };
    }

    // ---------- Application targets ----------

    // Each program's items are offered only when its data folder is present.
    private static IEnumerable<CleanTarget> AppTargets()
    {
        // AMD's driver installer unpacks its packages to %SystemDrive%\AMD.
        var amd = Path.Combine(SystemDrive, "AMD");
        // Each immediate subfolder of amd gets its own rule with a one-week limit, so only
        // packages unpacked more than a week ago go. The rules start at those subfolders, not at
        // the amd folder itself.
        if (Directory.Exists(amd))
            yield return App("AMD Software", "amd.installers", "Driver Installer Files",
                "Driver packages the AMD installer unpacked to C:\\AMD, more than a week old. The installed driver isn't touched.",
                [ProgramFiles(@"AMD\CNext\CNext\RadeonSoftware.exe")],
                [.. SafeDirectories(amd).Select(d => new CleanRule(d, "*", minAge: OneWeek))]);

        // Both items appear only when the roaming data folder exists, and the log rule also looks
        // in the machine-wide ProgramData folder of the same name.
        var anyDesk = Roaming("AnyDesk");
        if (Directory.Exists(anyDesk))
        {
            var executables = new[] { ProgramFilesX86(@"AnyDesk\AnyDesk.exe"), ProgramFiles(@"AnyDesk\AnyDesk.exe") };
            // The trace-log item names no blocking process, unlike the thumbnails item below. The
            // two items share one executables array.
            yield return App("AnyDesk", "anydesk.logs", "Log Files",
                "AnyDesk's trace logs. The one in use is skipped.", executables,
                [new CleanRule(anyDesk, "*.trace", false),
                 new CleanRule(ProgramData("AnyDesk"), "*.trace", false)]);
            // Thumbnails are one folder rule under the roaming data folder, with the app's process
            // listed as blocking.
            yield return App("AnyDesk", "anydesk.thumbnails", "Thumbnails",
                "Screen previews of PCs you connected to. Your address book and recent sessions are kept.", executables,
                [new CleanRule(Path.Combine(anyDesk, "thumbnails"))], ["AnyDesk"]);
        }

        var discord = Roaming("discord");
        if (Directory.Exists(discord))
        {
            // The only executable candidate is the updater in the local folder, shared by both
            // items.
            var executables = new[] { Local(@"Discord\Update.exe") };
            // Here Cache_Data sits one level down inside Cache, so the rule targets that subfolder
            // rather than Cache itself.
            yield return App("Discord", "discord.cache", "Internet Cache", "Cached pictures, scripts and GPU shaders. You stay signed in.",
                executables,
                [new CleanRule(Path.Combine(discord, @"Cache\Cache_Data")),
                 new CleanRule(Path.Combine(discord, "Code Cache")),
                 new CleanRule(Path.Combine(discord, "GPUCache"))], ["Discord"]);
            // The logs item is a single folder rule with the same blocking process as the cache
            // item.
            yield return App("Discord", "discord.logs", "Log Files", "Discord's own log files.", executables,
                [new CleanRule(Path.Combine(discord, "logs"))], ["Discord"]);
        }

        var fileZilla = Roaming("FileZilla");
        if (Directory.Exists(fileZilla))
        {
            // The same two candidates, one per program folder, serve both items.
            var executables = new[] { ProgramFiles(@"FileZilla FTP Client\filezilla.exe"), ProgramFilesX86(@"FileZilla FTP Client\filezilla.exe") };
            yield return App("FileZilla", "filezilla.cache", "Directory Listing Cache",
                "Folder listings saved from servers. Saved sites and passwords are kept.", executables,
                [new CleanRule(Path.Combine(fileZilla, "cache"))], ["filezilla"]);
            // This is a single file rule, so only recentservers.xml directly in the data folder
            // matches, and the saved-sites file beside it is not touched.
            yield return App("FileZilla", "filezilla.recent", "Recent Servers",
                "The Quickconnect list of servers you connected to. Saved sites are kept.", executables,
                [new CleanRule(fileZilla, "recentservers.xml", false)], ["filezilla"]);
        }

        // Both rules keep anything from the last week and include subfolders. The logs folder and
        // the setup logs folder are separate rules.
        var oneDrive = Local(@"Microsoft\OneDrive");
        if (Directory.Exists(oneDrive))
            yield return App("Microsoft OneDrive", "onedrive.logs", "Log Files",
                "OneDrive's sync and setup logs more than 7 days old. Your files aren't touched.",
                [Local(@"Microsoft\OneDrive\OneDrive.exe"), ProgramFiles(@"Microsoft OneDrive\OneDrive.exe")],
                [new CleanRule(Path.Combine(oneDrive, "logs"), "*", true, minAge: OneWeek),
                 new CleanRule(Path.Combine(oneDrive, @"setup\logs"), "*", true, minAge: OneWeek)]);

        var npmCache = Local("npm-cache");
        var npmRoaming = Roaming("npm-cache");
        // The cache may be in the local or the roaming folder. The item appears if either exists,
        // lists both as rules, and names two blocking processes.
        if (Directory.Exists(npmCache) || Directory.Exists(npmRoaming))
            yield return App("Node.js", "node.npmcache", "NPM Cache",
                "Packages npm downloaded before. It downloads them again when a project needs them.",
                [ProgramFiles(@"nodejs\node.exe")],
                [new CleanRule(npmCache), new CleanRule(npmRoaming)], ["node", "npm"]);

        // NVIDIA's drivers are downloaded to its Downloader folder and unpacked to
        // %SystemDrive%\NVIDIA.
        var nvidiaDownloads = ProgramData(@"NVIDIA Corporation\Downloader");
        var nvidia = Path.Combine(SystemDrive, "NVIDIA");
        // Either the downloader folder or the unpacked folder on the system drive is enough. The
        // downloads folder gets one rule, each subfolder of the unpacked folder gets its own, all
        // with a one-day limit, and the item needs admin.
        if (Directory.Exists(nvidiaDownloads) || Directory.Exists(nvidia))
            yield return App("NVIDIA", "nvidia.installers", "Driver Installer Files",
                "Driver downloads and the packages the installer unpacked to C:\\NVIDIA, more than a day old. The installed driver isn't touched.",
                [ProgramFiles(@"NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe"),
                 ProgramFiles(@"NVIDIA Corporation\Control Panel Client\nvcplui.exe")],
                [new CleanRule(nvidiaDownloads, "*", minAge: OneDay),
                 .. SafeDirectories(nvidia).Select(d => new CleanRule(d, "*", minAge: OneDay))],
                admin: true);

        // SteamFolder returns null when no executable is found, and then no items for this app are
        // offered.
        var steam = SteamFolder();
        if (steam is not null)
        {
            var executables = new[] { Path.Combine(steam, "steam.exe") };
            // The embedded browser's cache sits in the local app data folder, apart from the
            // install folder that holds appcache, dumps and logs.
            var html = Local(@"Steam\htmlcache");
            // The cache item takes the install folder's httpcache plus five cache folders from the
            // embedded browser's data.
            yield return App("Steam", "steam.cache", "Internet Cache",
                "The store and community pages Steam saved. Games and sign-in are kept.", executables,
                [new CleanRule(Path.Combine(steam, @"appcache\httpcache")),
                 new CleanRule(Path.Combine(html, @"Default\Cache")),
                 new CleanRule(Path.Combine(html, @"Default\Code Cache")),
                 new CleanRule(Path.Combine(html, @"Default\GPUCache")),
                 new CleanRule(Path.Combine(html, "GrShaderCache")),
                 new CleanRule(Path.Combine(html, "ShaderCache"))], ["steam"]);
            // Dumps and logs are single folder rules inside the install folder.
            yield return App("Steam", "steam.dumps", "Crash Dumps", "Files Steam saved after it crashed.", executables,
                [new CleanRule(Path.Combine(steam, "dumps"))], ["steam"]);
            yield return App("Steam", "steam.logs", "Log Files", "Steam's own log files.", executables,
                [new CleanRule(Path.Combine(steam, "logs"))], ["steam"]);
        }

        // user_data holds what Settings > Advanced > Clear Cache empties; the
        // tdata folder itself is the account and the chats.
        var telegram = Roaming(@"Telegram Desktop\tdata");
        // Only the user_data subfolder is cleared; the rest of tdata is untouched by this item.
        if (Directory.Exists(telegram))
            yield return App("Telegram Desktop", "telegram.cache", "Cache Files",
                "Pictures, videos and files Telegram saved while you chatted (what its Clear Cache removes). Chats stay in your account.",
                [Roaming(@"Telegram Desktop\Telegram.exe")],
                [new CleanRule(Path.Combine(telegram, "user_data"))], ["Telegram"]);

        // VLC keeps the cover art it downloaded here.
        var vlc = Roaming("vlc");
        // Two folder rules, art and art_cache, both under the roaming folder.
        if (Directory.Exists(vlc))
            yield return App("VLC Media Player", "vlc.art", "Album Art Cache",
                "Cover pictures VLC downloaded. It gets them again when needed.",
                [ProgramFiles(@"VideoLAN\VLC\vlc.exe"), ProgramFilesX86(@"VideoLAN\VLC\vlc.exe")],
                [new CleanRule(Path.Combine(vlc, "art")), new CleanRule(Path.Combine(vlc, "art_cache"))], ["vlc"]);

        var whatsApp = Roaming("WhatsApp");
        // The three cache folders mirror the embedded-browser layout used for the other chat apps
        // above.
        if (Directory.Exists(whatsApp))
            yield return App("WhatsApp", "whatsapp.cache", "Cache Files",
                "Cached pictures, scripts and GPU shaders. Chats and sign-in are kept.",
                [Local(@"WhatsApp\WhatsApp.exe")],
                [new CleanRule(Path.Combine(whatsApp, @"Cache\Cache_Data")),
                 new CleanRule(Path.Combine(whatsApp, "Code Cache")),
                 new CleanRule(Path.Combine(whatsApp, "GPUCache"))], ["WhatsApp"]);

        var zoom = Roaming("Zoom");
        if (Directory.Exists(zoom))
        {
            // The executable candidate is in the roaming folder, alongside the data.
            var executables = new[] { Roaming(@"Zoom\bin\Zoom.exe") };
            yield return App("Zoom", "zoom.cache", "Internet Cache",
                "Cached pictures and GPU shaders. You stay signed in.", executables,
                [new CleanRule(Path.Combine(zoom, @"data\Cache")),
                 new CleanRule(Path.Combine(zoom, @"data\GPUCache"))], ["Zoom"]);
            // The logs item covers two log folders: one directly in the data folder and one under
            // its data subfolder.
            yield return App("Zoom", "zoom.logs", "Log Files", "Zoom's own log files.", executables,
                [new CleanRule(Path.Combine(zoom, "logs")), new CleanRule(Path.Combine(zoom, @"data\logs"))], ["Zoom"]);
        }
    }

    // Steam's folder from its registry value, or the default install folder; null when
    // steam.exe isn't there.
    private static string? SteamFolder()
    {
        // Stays null when the registry key or value is missing, when the value isn't a string, or
        // when reading it throws one of the caught errors.
        string? path = null;
        try
        {
            // A null CurrentUser or a missing key yields null through the null-conditional
            // operators, so both lead to no path rather than an exception.
            using var key = Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(@"Software\Valve\Steam");
            // Any forward slashes in the value become backslashes, so c:/games/steam becomes
            // c:\games\steam.
            path = (key?.GetValue("SteamPath") as string)?.Replace('/', '\\');
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                       or IOException or PlatformNotSupportedException)
        {
        }

        // A blank or relative value falls back to the default install folder under the 32-bit
        // program folder.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            path = ProgramFilesX86("Steam");
        // The folder counts only when the executable is actually in it, whether the folder came
        // from the registry or from the default.
        return File.Exists(Path.Combine(path, "steam.exe")) ? path : null;
    }

    // ---------- Downloads, by file type ----------

    private static string DownloadsFolder()
    {
        // Only a missing DLL or entry point is caught. A nonzero return falls through to the
        // fallback without an exception.
        try
        {
            // A return code of zero means success, and the path must also be fully qualified
            // before it is used. The flags and the token are both zero.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var path) == 0
                && Path.IsPathFullyQualified(path))
                return path;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        // The fallback is a Downloads folder directly under the user profile folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// The kind a downloaded file belongs to, or <see langword="null"/> for desktop.ini and
    /// downloads that are still being written.
    /// </summary>
    internal static string? DownloadKind(string file)
    {
        // Only the file name is examined, so the folder part of the path doesn't affect the
        // result.
        var name = Path.GetFileName(file);
        // The folder's own desktop.ini, compared ignoring case, returns null, so no Downloads item
        // ever matches it.
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return null;

        var extension = Path.GetExtension(name);
        // Unfinished compares ignoring case, and only the last extension counts: movie.mp4.PART
        // has the extension .PART and returns null.
        if (Unfinished.Contains(extension)) return null;

        // Each extension appears under one kind only, so whatever order the dictionary yields, the
        // first match is the only match. For example, setup.EXE has the extension .EXE, which
        // matches under Programs ignoring case.
        foreach (var (kind, extensions) in DownloadKinds)
        {
            if (extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return kind;
        }

        // Anything not listed, such as notes.xyz, falls into Other Files, the catch-all item.
        return "Other Files";
    }

    /// <summary>One tickable item per kind of file Downloads can hold.</summary>
    private static IEnumerable<CleanTarget> DownloadsTargets()
    {
        // The folder is resolved once per Build, and every kind's rule points at it.
        var folder = DownloadsFolder();

        // The list holds the kinds in DownloadKinds plus the catch-all, so each finished file in
        // Downloads other than desktop.ini belongs to exactly one item.
        var known = new List<string>(DownloadKinds.Keys) { "Other Files" };
        foreach (var kind in known)
        {
            // The id keeps only the letters of the lowercased kind, so Audio and Video becomes
            // downloads.audioandvideo and Other Files becomes downloads.otherfiles. The predicate
            // keeps files whose DownloadKind equals this kind, so files that give null match no
            // item. Each lambda captures its own kind, because foreach gives every iteration a
            // fresh variable.
            yield return new CleanTarget
            {
                Id = "downloads." + new string(kind.ToLowerInvariant().Where(char.IsLetter).ToArray()),
                Group = AdvancedGroup,
                Advanced = true,
                Name = "Downloads (" + kind + ")",
                Description = kind == "Other Files"
                    ? "Every other file directly in your Downloads folder. Subfolders and unfinished downloads are left alone."
                    : kind + " directly in your Downloads folder. Subfolders and unfinished downloads are left alone.",
                Warning = "These are files you downloaded yourself and they don't go to the Recycle Bin. Look through your Downloads folder first and move anything you want to keep.",
                Rules = [new CleanRule(folder, "*", false, files: path => DownloadKind(path) == kind)],
            };
        }
    }

    // ---------- Advanced ----------

    private static IEnumerable<CleanTarget> AdvancedTargets(TimeSpan? tempMinAge)
    {
        // The same age phrase as for the Windows items is added to the advanced temp descriptions
        // below.
        var age = AgeText(tempMinAge);

        // Four service and system-account temp folders, all under the same temp age limit as the
        // user temp item.
        yield return new CleanTarget
        {
            Id = "adv.servicetemp",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Temporary Files (Windows Services)",
            Description = "Temp folders of Windows' own background services and the system account" + age + ".",
            Rules =
            [
                new CleanRule(WinDir("SystemTemp"), "*", true, tempMinAge),
                new CleanRule(WinDir(@"ServiceProfiles\LocalService\AppData\Local\Temp"), "*", true, tempMinAge),
                new CleanRule(WinDir(@"ServiceProfiles\NetworkService\AppData\Local\Temp"), "*", true, tempMinAge),
                new CleanRule(Path.Combine(Environment.SystemDirectory, @"config\systemprofile\AppData\Local\Temp"), "*", true, tempMinAge),
            ],
        };
        // Each folder found under Packages gets three rules, so the rule count grows with the
        // number of installed packages. A missing or unreadable Packages folder gives no rules.
        yield return new CleanTarget
        {
            Id = "adv.storeapps",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Temporary Files (Store Apps)",
            Description = "The temp and web cache folders of apps from the Microsoft Store" + age + ". "
                          + "App data and settings are kept.",
            Rules = [.. SafeDirectories(Local("Packages")).SelectMany(p => new CleanRule[]
            {
                new(Path.Combine(p, "TempState"), "*", true, tempMinAge),
                new(Path.Combine(p, @"AC\Temp"), "*", true, tempMinAge),
                new(Path.Combine(p, @"AC\INetCache"), "*", true, tempMinAge),
            })],
        };
        // Reuses the temp age limit for the INetCache folder and its subfolders.
        yield return new CleanTarget
        {
            Id = "adv.inetcache",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Windows Internet Cache",
            Description = "Web files cached by Windows itself and by older programs that use its web engine "
                          + "(Disk Cleanup's Temporary Internet Files). Files in use are skipped.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows\INetCache"), "*", true, tempMinAge)],
        };
        // Each rule pairs a folder with one file pattern and the one-week limit. A folder appears
        // twice when two patterns are wanted, as the CBS folder does for .log and .cab.
        yield return new CleanTarget
        {
            Id = "adv.logs",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Windows Log Files",
            Description = "Setup, Windows upgrade, servicing and update logs more than 7 days old "
                          + "(Disk Cleanup's Setup Log Files and Windows Upgrade Log Files). "
                          + "Only needed when troubleshooting an old problem.",
            Rules =
            [
                new CleanRule(WinDir(@"Logs\CBS"), "*.log", true, minAge: OneWeek),
                // Per-run CAB copies of the same CBS logs.
                new CleanRule(WinDir(@"Logs\CBS"), "*.cab", true, minAge: OneWeek),
                new CleanRule(WinDir(@"Logs\DISM"), "*.log", true, minAge: OneWeek),
                // Windows Update traces, age-gated like the logs.
                new CleanRule(WinDir(@"Logs\WindowsUpdate"), "*.etl", true, minAge: OneWeek),
                new CleanRule(WinDir(@"Logs\MoSetup"), "*.log", true, minAge: OneWeek),
                // Windows upgrade logs.
                new CleanRule(WinDir(@"Panther"), "*.log", true, minAge: OneWeek),
                // $Windows.~BT migration logs, only present while an upgrade is staged.
                new CleanRule(System.IO.Path.Combine(SystemDrive, @"$Windows.~BT\Sources\Panther"), "*.log", true, minAge: OneWeek),
                // Root-level setup activity/error logs, file only (no folder of their own).
                new CleanRule(WinDir(""), "setupact.log", false, minAge: OneWeek),
                new CleanRule(WinDir(""), "setuperr.log", false, minAge: OneWeek),
                // Windows Update scan history (SIH) and health check (WaaSMedic) traces.
                new CleanRule(WinDir(@"Logs\SIH"), "*.etl", true, minAge: OneWeek),
                new CleanRule(WinDir(@"Logs\WaaSMedic"), "*.etl", true, minAge: OneWeek),
            ],
        };
        // Only .dmp files in the folder match. This call passes no flag or age limit, so those
        // values come from CleanRule's defaults.
        yield return new CleanTarget
        {
            Id = "adv.livekernel",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Live Kernel Reports",
            Description = "Large diagnostic dumps Windows saves after a driver or hardware hang. "
                          + "Only needed when troubleshooting.",
            Rules = [new CleanRule(WinDir(@"LiveKernelReports"), "*.dmp")],
        };
        // Seven folder rules, each taking a whole driver shader-cache folder under the user's
        // local data, with no age limit.
        yield return new CleanTarget
        {
            Id = "adv.gpucache",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Graphics Driver Shader Caches",
            Description = "Shaders saved by NVIDIA, AMD and Intel drivers. "
                          + "Games may stutter briefly while they are rebuilt.",
            Rules =
            [
                new CleanRule(Local(@"NVIDIA\DXCache")), new CleanRule(Local(@"NVIDIA\GLCache")),
                new CleanRule(Local(@"AMD\DxCache")), new CleanRule(Local(@"AMD\DxcCache")),
                new CleanRule(Local(@"AMD\VkCache")), new CleanRule(Local(@"AMD\GLCache")),
                new CleanRule(Local(@"Intel\ShaderCache")),
            ],
        };
        // There are two places: the iconcache_*.db files in the Explorer folder, and the single
        // IconCache.db directly in the local app data folder.
        yield return new CleanTarget
        {
            Id = "adv.iconcache",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Windows Icon Cache",
            Description = "The icons File Explorer has saved. Windows rebuilds them as needed; "
                          + "files in use are skipped, so some may stay until you restart.",
            Rules =
            [
                new CleanRule(Local(@"Microsoft\Windows\Explorer"), "iconcache_*.db", false),
                new CleanRule(Local(""), "IconCache.db", false),
            ],
        };
        // One folder rule for the whole History folder, with no age limit.
        yield return new CleanTarget
        {
            Id = "adv.inethistory",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Windows Internet History",
            Description = "Sites visited with Windows' own web engine and older programs that use it. "
                          + "Files in use are skipped.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows\History"))],
        };
        // One folder rule, with no age limit and no blocking process.
        yield return new CleanTarget
        {
            Id = "adv.rdpcache",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Remote Desktop Cache",
            Description = "Screen images Remote Desktop saves to draw remote PCs faster. "
                          + "It is rebuilt on the next connection.",
            Rules = [new CleanRule(Local(@"Microsoft\Terminal Server Client\Cache"))],
        };
        yield return new CleanTarget
        {
            Id = "adv.sidebar",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Windows Sidebar Cache",
            Description = "Left over from desktop gadgets in older versions of Windows.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows Sidebar\Cache"))],
        };
        // The collection expression builds five rules, one per pattern, all rooted at the same
        // folder.
        yield return new CleanTarget
        {
            Id = "adv.downloadedprograms",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Downloaded Program Files",
            Description = "Old ActiveX controls and Java applets that Internet Explorer downloaded.",
            Rules = [.. new[] { "*.ocx", "*.inf", "*.dll", "*.cab", "*.exe" }
                .Select(p => new CleanRule(WinDir("Downloaded Program Files"), p))],
        };

        // Pages Internet Explorer saved for offline reading.
        yield return new CleanTarget
        {
            Id = "adv.offlinepages",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Offline Web Pages",
            Description = "Pages Internet Explorer saved for reading offline.",
            Rules = [new CleanRule(WinDir("Offline Web Pages"))],
        };

        // Uses the temp age limit through minAge, and its description gets the same age phrase.
        yield return new CleanTarget
        {
            Id = "adv.activesetup",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Active Setup Temp Folders",
            Description = "Files Windows' Active Setup left in C:\\Windows\\msdownld.tmp" + age + ".",
            Rules = [new CleanRule(WinDir("msdownld.tmp"), minAge: tempMinAge)],
        };

        // Disk Cleanup's "Chkdsk File Fragments": FILE0000.CHK fragments in FOUND.000 folders
        // on the Windows drive. Enumerated rather than hardcoded, since the folders carry
        // sequence numbers.
        yield return new CleanTarget
        {
            Id = "adv.chkdsk",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Old Chkdsk Files",
            Description = "Pieces of damaged files that Check Disk saved as FILE0000.CHK in "
                          + "FOUND.000 folders on the Windows drive. They can rarely be read.",
            Rules = [.. SafeDirectories(SystemDrive)
                .Where(d => System.Text.RegularExpressions.Regex.IsMatch(
                    System.IO.Path.GetFileName(d), @"^found\.\d{3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                .Select(d => new CleanRule(d, "*.chk", false))],
        };

        // Only the .pf files directly in Prefetch match, and the item carries a Warning as well as
        // its description.
        yield return new CleanTarget
        {
            Id = "adv.prefetch",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Prefetch Data",
            Description = "Notes Windows keeps to start programs faster.",
            Warning = "Windows and your programs will start more slowly for a while, until Windows rebuilds this. "
                      + "Cleaning it doesn't make your PC faster.",
            Rules = [new CleanRule(WinDir("Prefetch"), "*.pf", false)],
        };
        // The whole spool folder is the single rule, and the description relies on files in use
        // being skipped for jobs printing now.
        yield return new CleanTarget
        {
            Id = "adv.printqueue",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Print Queue",
            Description = "Files of print jobs waiting in the queue. Jobs that are printing now are skipped.",
            Warning = "Anything waiting to print is cancelled and won't print.",
            Rules = [new CleanRule(System.IO.Path.Combine(Environment.SystemDirectory, @"spool\PRINTERS"))],
        };

        // Two .etl rules with the one-week limit, one under the system directory and one under
        // ProgramData.
        yield return new CleanTarget
        {
            Id = "adv.etl",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Windows Event Trace Logs",
            Description = "Trace logs (.etl) more than 7 days old that Windows' diagnostics and "
                          + "background services write. Logs in use are skipped.",
            Rules =
            [
                new CleanRule(System.IO.Path.Combine(Environment.SystemDirectory, @"LogFiles\WMI"), "*.etl", true, minAge: OneWeek),
                new CleanRule(ProgramData(@"Microsoft\Diagnosis\ETLLogs"), "*.etl", true, minAge: OneWeek),
            ],
        };
        // Logs Windows writes while installing drivers and devices.
        yield return new CleanTarget
        {
            Id = "adv.driverlogs",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "Driver Installation Log Files",
            Description = "The logs Windows writes while installing drivers and devices "
                          + "(setupapi logs in C:\\Windows\\INF). Windows starts new ones.",
            Rules = [new CleanRule(WinDir("INF"), "setupapi*.log", false)],
        };
        // One rule under the system drive's inetpub folder, taking .log files at any depth that
        // are older than a week.
        yield return new CleanTarget
        {
            Id = "adv.iislogs",
            Group = AdvancedGroup,
            Advanced = true,
            RequiresAdmin = true,
            Name = "IIS Log Files",
            Description = "Web server logs more than 7 days old from Internet Information Services, if it is turned on.",
            Rules = [new CleanRule(System.IO.Path.Combine(SystemDrive, @"inetpub\logs\LogFiles"), "*.log", true, minAge: OneWeek)],
        };
        // A folder rule for the whole INetCookies folder, with no age limit.
        yield return new CleanTarget
        {
            Id = "adv.inetcookies",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Windows Internet Cookies",
            Description = "Cookies kept by Windows' own web engine and older programs that use it "
                          + "(Internet Explorer's cookies). Those programs may sign you out.",
            Rules = [new CleanRule(Local(@"Microsoft\Windows\INetCookies"))],
        };
        // Jump lists are the recent files shown when you right-click a program on the
        // taskbar or Start; the files themselves are not touched.
        yield return new CleanTarget
        {
            Id = "adv.jumplists",
            Group = AdvancedGroup,
            Advanced = true,
            Name = "Taskbar Jump Lists",
            Description = "The recent files shown when you right-click a program on the taskbar or in Start.",
            Warning = "Files you pinned in those lists are removed too. The files themselves aren't touched.",
            Rules =
            [
                new CleanRule(Roaming(@"Microsoft\Windows\Recent\AutomaticDestinations"), "*.automaticDestinations-ms", false),
                new CleanRule(Roaming(@"Microsoft\Windows\Recent\CustomDestinations"), "*.customDestinations-ms", false),
            ],
        };
        // From here on the items are tasks. Task gives each one Kind Tasks, a TaskId equal to its
        // id, and no file rules, so what runs is keyed by that id.
        yield return Task("task.dns", "DNS Cache",
            "Forgets the web addresses Windows has looked up, so they are looked up fresh. "
            + "Often fixes sites that won't load after a change.");
        yield return Task("task.clipboard", "Clipboard",
            "Empties what is copied right now. Pinned items in Clipboard History (Windows+V) are kept.");
        yield return Task("task.runmru", "Run (in Start Menu)",
            "The list of commands typed into the Run box (Windows+R). It is backed up to a .reg file first.");
        // admin: true sets RequiresAdmin on the tasks that need an elevated process, and the tasks
        // without it leave RequiresAdmin false.
        yield return Task("task.branchcache", "BranchCache",
            "Files Windows keeps to share with other PCs on a work network. Most home PCs have none.", admin: true);
        // The warning is passed by name because it follows the optional admin flag in Task's
        // parameter list.
        yield return Task("task.components", "Windows Update Cleanup",
            "Runs Windows' own cleanup of the component store (DISM): old versions of updated Windows files. "
            + "This can take several minutes.", admin: true,
            warning: "Updates installed before the cleanup can no longer be uninstalled. Don't cancel it part way, "
                     + "and don't run it while Windows is installing updates.");
        // The logs are saved to .evtx first; the Security log is never cleared.
        yield return Task("task.eventlogs", "Windows Event Viewer Logs",
            "Clears the Application, System and Setup logs in Event Viewer, after saving a copy "
            + "of each to Backups\\Event Logs. The Security log is never cleared.", admin: true,
            warning: "These logs are how you and support people find out what went wrong. Clear them only "
                     + "when you don't have a problem to look into.");
        // Admin task with a warning; its description promises the newest shadow copy stays.
        yield return Task("task.shadows", "Windows Shadow Copies",
            "Deletes older System Restore points, Point-in-Time Restore snapshots and other shadow copies on the Windows drive. "
            + "The newest one is always kept.", admin: true,
            warning: "You won't be able to go back to the deleted restore points or snapshots, or bring back older versions "
                     + "of files from them.");
        // The description names the command that turns hibernation back on.
        yield return Task("task.hibernate", "System Hibernation File",
            "Turns hibernation off (powercfg), which deletes C:\\hiberfil.sys. Turn it back on with 'powercfg /hibernate on'.",
            admin: true,
            warning: "Hibernate and Fast Startup stop working, and a laptop can no longer save your work to disk when its "
                     + "battery runs out while asleep.");
        // The task.dc ids that start here share one prefix, and each still has its own TaskId.
        yield return Task("task.dc.defender", "Microsoft Defender Antivirus",
            "Files Microsoft Defender no longer needs, such as old scan results. Defender itself decides what goes.", admin: true);
        yield return Task("task.dc.diagviewer", "Diagnostic Data Viewer Database Files",
            "The local copy of diagnostic data shown in Diagnostic Data Viewer. Nothing is sent to Microsoft.", admin: true);
        yield return Task("task.dc.feedbackhub", "Feedback Hub Archive Log Files",
            "Logs saved with feedback you sent through Feedback Hub.", admin: true);
        yield return Task("task.dc.language", "Language Resource Files",
            "Language and keyboard files Windows says aren't in use.", admin: true,
            warning: "If you add a language or keyboard later, Windows may need to download these files again.");
        yield return Task("task.dc.retaildemo", "RetailDemo Offline Content",
            "Store demo-mode videos and apps some PCs come with from the shop.", admin: true);
        yield return Task("task.dc.setup", "Temporary Setup Files",
            "Files that setup programs left behind and no longer need.", admin: true);
        // This is one of the few task.dc items that carries a warning as well as the admin flag.
        yield return Task("task.dc.wininstall", "Temporary Windows Installation Files",
            "Files left over from installing a Windows update or upgrade.", admin: true,
            warning: "Don't run this while Windows is installing an update or upgrade; it may have to download the files again.");
        yield return Task("task.dc.filehistory", "User File History",
            "Older File History copies of your files. Windows keeps the newest copy of each file.", admin: true,
            warning: "You won't be able to bring back the older versions of your files that File History saved.");
        // The registry-list tasks from here to the end say in their descriptions that a .reg
        // backup is made first; none of them sets admin.
        yield return Task("task.explorermru", "Other Explorer Lists",
            "File Explorer's other history: recently opened files, the Open and Save As lists, typed folder paths and searches. "
            + "It is backed up to a .reg file first.");
        yield return Task("task.typedurls", "Recently Typed URLs",
            "Addresses typed into Internet Explorer and Windows' address bars. It is backed up to a .reg file first.");
        yield return Task("task.userassist", "User Assist History",
            "Windows' count of which programs you open most, used for Start's Most Used list. It is backed up to a .reg file first.");
        yield return Task("task.menuorder", "Menu Order Cache",
            "The order you dragged Start and Favorites menu items into on older Windows. It is backed up to a .reg file first.");
        yield return Task("task.shellbags", "Window Size and Location Cache",
            "The size, place and view File Explorer remembers for every folder you opened, including folders that are gone. "
            + "It is backed up to a .reg file first.",
            warning: "Every folder goes back to the standard view, size and sort order.");
        yield return Task("task.regedit", "Registry Editor Last Key",
            "The key Registry Editor opens at. It is backed up to a .reg file first.");
        yield return Task("task.7zip", "7-Zip History",
            "The folders and archives 7-Zip remembers. It is backed up to a .reg file first.");
        // The only registry-list task with a warning; its description also says the system PATH is
        // changed only when running as administrator.
        yield return Task("task.envpath", "Environment Path",
            "Removes folders that no longer exist from the PATH setting programs are found by (yours, and the system's when "
            + "running as administrator). It is backed up to a .reg file first. Folders on network or removable drives are kept.",
            warning: "A program that expects one of those folders back later won't be found from a command prompt until it is "
                     + "reinstalled or the backup restored.");
        // Admin task with a long warning. The description states that user files are not touched.
        yield return Task("task.wipefree", "Wipe Free Space",
            "Overwrites the free space on the Windows drive with Windows' own cipher /w, so deleted files can't be recovered. "
            + "Your files aren't touched. This can take hours.", admin: true,
            warning: "The drive fills up while it runs, so other programs may report low space until it finishes. On an SSD it "
                     + "adds wear and isn't needed, because the drive already erases deleted data itself.");
        // The last task in the list; like the hibernation task, its description names the command
        // that undoes it.
        yield return Task("task.compactos", "Compress System Installation",
            "Compresses Windows' own files (compact /compactos) to save several GB. Undo it with 'compact /compactos:never'. "
            + "This can take a long time.", admin: true,
            warning: "Windows may run a little slower on older or slower PCs, because files are uncompressed as they are used. "
                     + "Leave the PC on until it finishes.");
    }

    /// <summary>
    /// Builds a task item that is always advanced and in the advanced group, with Kind Tasks and
    /// TaskId copied from id. RequiresAdmin comes from admin, and warning defaults to an empty
    /// string.
    /// </summary>
    private static CleanTarget Task(string id, string name, string description,
        bool admin = false, string warning = "") => new()
        {
            Id = id,
            Group = AdvancedGroup,
            Advanced = true,
            Kind = CleanTargetKind.Tasks,
            TaskId = id,
            Name = name,
            Description = description,
            RequiresAdmin = admin,
            Warning = warning,
        };

    /// <summary>File extensions by the kind of download they are.</summary>
    internal static readonly IReadOnlyDictionary<string, string[]> DownloadKinds = new Dictionary<string, string[]>
    {
        ["Programs"] = [".appx", ".appxbundle", ".bat", ".cmd", ".exe", ".jar", ".msi", ".msix",
            ".msixbundle", ".ps1", ".vbs"],
        ["Compressed Files"] = [".7z", ".bz2", ".cab", ".gz", ".img", ".iso", ".rar", ".tar",
            ".tgz", ".xz", ".zip", ".zst"],
        ["Pictures"] = [".avif", ".bmp", ".cr2", ".dng", ".gif", ".heic", ".heif", ".ico",
            ".jfif", ".jpeg", ".jpg", ".nef", ".png", ".svg", ".tif", ".tiff", ".webp"],
        ["Audio and Video"] = [".3gp", ".aac", ".avi", ".flac", ".flv", ".m4a", ".m4v", ".mkv",
            ".mov", ".mp3", ".mp4", ".mpeg", ".mpg", ".ogg", ".opus", ".wav", ".webm", ".wma",
            ".wmv"],
        ["Documents"] = [".csv", ".doc", ".docx", ".epub", ".md", ".odp", ".ods", ".odt", ".oxps",
            ".pdf", ".ppt", ".pptx", ".rtf", ".txt", ".xls", ".xlsx", ".xps"],
    };

    // Extensions of downloads that are still being written; such files are left alone.
    private static readonly HashSet<string> Unfinished = new(StringComparer.OrdinalIgnoreCase)
    {
        ".crdownload", ".download", ".opdownload", ".part", ".partial", ".tmp",
    };

    /// <summary>
    /// Every immediate subfolder of root counts as a profile, with no name filter, unlike
    /// ChromiumProfiles. A missing or unreadable root gives none.
    /// </summary>
    internal static IEnumerable<string> ProfileFolders(string root) => SafeDirectories(root);

    /// <summary>
    /// Builds a standard app item in the group named by its first argument, with a null blocking
    /// list turned into an empty array. Advanced and EnabledByDefault are not set here.
    /// </summary>
    internal static CleanTarget App(string group, string id, string name, string description,
        string[] appFiles, CleanRule[] rules, string[]? blocking = null, bool admin = false) => new()
        {
            Id = id,
            Group = group,
            Name = name,
            Description = description,
            AppFiles = appFiles,
            Rules = rules,
            BlockingProcesses = blocking ?? [],
            RequiresAdmin = admin,
        };
}
