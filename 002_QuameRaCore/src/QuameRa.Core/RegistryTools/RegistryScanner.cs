using System.Collections.Concurrent;
using System.Runtime.Versioning;
using QuameRa.Core.Util;
using Microsoft.Win32;

namespace QuameRa.Core.RegistryTools;

/// <summary>
/// Finds registry entries that no longer do anything, or that point at things that aren't there any
/// more: entries in the Software keys that point at a program or file that has gone, grouped into
/// the categories a registry cleaner usually offers.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryScanner
{
    // The category names, as shown on the filters panel.
    public const string CatActiveX = "ActiveX and Class Issues";
    public const string CatAppPaths = "Application Paths";
    public const string CatApplications = "Applications";
    public const string CatFonts = "Fonts";
    public const string CatHelp = "Help Files";
    public const string CatInstaller = "Installer";
    public const string CatSharedDlls = "Missing Shared DLLs";
    public const string CatMuiCache = "MUI Cache";
    public const string CatUninstall = "Obsolete Software";
    public const string CatStartup = "Run At Startup";
    public const string CatSounds = "Sound Events";
    public const string CatMenuOrder = "Start Menu Ordering";
    public const string CatTypeLibs = "Type Libraries";
    public const string CatExtensions = "Unused File Extensions";
    public const string CatServices = "Windows Services";

    public static readonly string[] Categories = new[]
    {
        CatActiveX, CatAppPaths, CatApplications, CatFonts, CatHelp, CatInstaller, CatSharedDlls, CatMuiCache,
        CatUninstall, CatStartup, CatSounds, CatMenuOrder, CatTypeLibs, CatExtensions, CatServices
    }.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToArray();

    // What a verbose Run reports when a problem entry was left alone because Windows protects it.
    public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    public const string ProtectedMessage = "Windows protects this entry (it belongs to Windows itself, " +
        "through TrustedInstaller), so not even an administrator may remove it. It was left as it is; " +
        "Windows repairs or replaces its own entries with updates.";

    // The software hives and views the App Paths, Help, Run and Uninstall checks walk.
    private static readonly (RegistryHive hive, RegistryView view)[] SoftwareViews =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Registry64),
    };

    private static string WindowsFolder => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    // Runs every chosen check and returns what they found, grouped into the same categories, with
    // cancellation observed between categories.
    public static List<RegistryIssue> Scan(ISet<string> categories, CancellationToken ct = default)
    {
        var checks = new (string category, Action<List<RegistryIssue>> run)[]
        {
            (CatActiveX, ScanClasses),
            (CatAppPaths, ScanAppPaths),
            (CatApplications, ScanApplications),
            (CatFonts, ScanFonts),
            (CatHelp, ScanHelpFiles),
            (CatInstaller, ScanInstallerFolders),
            (CatSharedDlls, ScanSharedDlls),
            (CatMuiCache, ScanMuiCache),
            (CatUninstall, ScanUninstall),
            (CatStartup, ScanRunKeys),
            (CatSounds, ScanSounds),
            (CatMenuOrder, ScanMenuOrder),
            (CatTypeLibs, ScanTypeLibs),
            (CatExtensions, ScanExtensions),
            (CatServices, ScanServices),
        };

        var issues = new List<RegistryIssue>();
        foreach (var (category, run) in checks)
        {
            ct.ThrowIfCancellationRequested();
            if (!categories.Contains(category)) continue;
            Guard(() => run(issues));
        }

        // Two checks can land on the same entry (a Run value that points at an Add/Remove listing,
        // for example); the report lists it once, under the first category that found it. In a
        // case-insensitive comparison, the way the registry decides two entries are one.
        return issues.GroupBy(i => i.Location.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(i => !ProtectedByWindows(i.Location))
            .ToList();
    }

    // Deletes the given entries, after one backup of everything it is about to remove. If the
    // backup fails, nothing is changed, and an entry left in Windows's own care stays where it was.
    // Returns the backup file (null if none was made), how many entries went, and one line for each
    // entry Windows protects or refuses.
    public static (string? backup, int removed, List<string> skipped) Fix(
        IReadOnlyCollection<RegistryIssue> issues, bool backup = true)
    {
        string? backupFile = null;
        if (backup)
        {
            try
            {
                backupFile = RegistryBackup.Save(issues.Select(i => i.Location), "registry-fix");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                return (null, 0, new List<string> { "The backup couldn't be saved, so nothing was changed: " + ex.Message });
            }
        }

        var removed = 0;
        var skipped = new List<string>();
        foreach (var issue in issues)
        {
            var loc = issue.Location;
            if (ProtectedByWindows(loc))
            {
                skipped.Add($"{loc}: {ProtectedMessage}");
                continue;
            }
            try
            {
                using var hive = RegistryKey.OpenBaseKey(loc.Hive, loc.View);
                if (loc.IsWholeKey) hive.DeleteSubKeyTree(loc.SubKey, false);
                else using (var key = hive.OpenSubKey(loc.SubKey, true))
                         key?.DeleteValue(loc.ValueName!, false);
                removed++;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                skipped.Add($"{loc}: Windows didn't allow this change, even as administrator. " +
                            "The entry, or a key inside it, is protected, so it was left as it is.");
            }
            catch (IOException ex)
            {
                // The key has gone by itself, or holds a subkey nobody may remove: say so and go on.
                skipped.Add($"{loc}: {ex.Message}");
            }
        }
        return (backupFile, removed, skipped);
    }

    // Windows repairs the entries it installs itself, and says so with TrustedInstaller as their
    // owner: nothing may remove those, not even as administrator, so neither the scan nor Fix may
    // touch them.
    public static bool ProtectedByWindows(RegistryLocation loc)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(loc.Hive, loc.View);
            using var key = hive.OpenSubKey(loc.SubKey, RegistryKeyPermissionCheck.Default,
                System.Security.AccessControl.RegistryRights.ReadPermissions);
            var owner = key?.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            return string.Equals(owner?.Value, TrustedInstallerSid, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or InvalidOperationException)
        {
            return false; // can't open or can't read it: say nothing, don't break the scan
        }
    }

    // Checks must never sink the whole scan if one key is locked or gone. Only the exceptions a
    // locked or missing key throws are swallowed; anything else is a real bug and should show.
    private static void Guard(Action a)
    {
        try { a(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    private static RegistryKey? Open(RegistryKey parent, string name)
    {
        try { return parent.OpenSubKey(name); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return null; }
    }

    private static string? DefaultValue(RegistryKey? key) =>
        key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();

    private static bool MissingOutsideWindows(string? path) =>
        !string.IsNullOrWhiteSpace(path) && !RegistryPaths.IsInFolder(path, WindowsFolder) && PathChecks.IsMissing(path);

    // ---- the checks ------------------------------------------------------

    // A CLSID whose InprocServer32/LocalServer32 names a program or DLL that can no longer be
    // found.
    private static void ScanClasses(List<RegistryIssue> issues)
    {
        foreach (var (hive, view, root) in ClassesRoots(@"CLSID"))
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var clsid = Open(baseKey, root);
            if (clsid == null) continue;
            foreach (var sub in clsid.GetSubKeyNames())
            {
                using var item = Open(clsid, sub);
                if (item == null) continue;
                var paths = new List<string?>();
                foreach (var server in new[] { "InprocServer32", "LocalServer32" })
                {
                    using var k = Open(item, server);
                    var path = DefaultValue(k).CheckablePath();
                    if (k != null) paths.Add(path);
                }
                if (paths.Count == 0 || !paths.All(MissingOutsideWindows)) continue;
                var name = DefaultValue(item);
                issues.Add(new RegistryIssue
                {
                    Category = CatActiveX,
                    Description = string.IsNullOrWhiteSpace(name) ? "Component points to a missing file" : $"'{name}' points to a missing file",
                    Data = paths[0],
                    Location = new RegistryLocation(hive, view, root + @"\" + sub),
                });
            }
        }
    }

    // The places per-user and machine-wide class registration lives, whichever view it was stored
    // through (a 32-bit installer puts these under WOW6432Node).
    private static IEnumerable<(RegistryHive hive, RegistryView view, string root)> ClassesRoots(string area)
    {
        yield return (RegistryHive.CurrentUser, RegistryView.Registry64, @"Software\Classes\" + area);
        yield return (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Classes\" + area);
        yield return (RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Classes\" + area);
    }

    // An entry in the Open With list whose open command points at a program that is gone.
    private static void ScanApplications(List<RegistryIssue> issues)
    {
        foreach (var (hive, view, root) in ClassesRoots("Applications"))
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var apps = Open(baseKey, root);
            if (apps == null) continue;
            foreach (var sub in apps.GetSubKeyNames())
            {
                using var cmd = Open(apps, sub + @"\shell\open\command");
                var path = DefaultValue(cmd).CheckablePath();
                if (cmd == null || !MissingOutsideWindows(path)) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatApplications,
                    Description = $"'{sub}' is in Open With but no longer exists",
                    Data = path,
                    Location = new RegistryLocation(hive, view, root + @"\" + sub),
                });
            }
        }
    }

    // A Fonts value whose file is gone.
    private static void ScanFonts(List<RegistryIssue> issues)
    {
        var fonts = Path.Combine(WindowsFolder, "Fonts");
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = Open(baseKey, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            if (key == null) continue;
            foreach (var name in key.GetValueNames())
            {
                var path = RegistryPaths.FontFile(key.GetValue(name)?.ToString(), fonts);
                if (!PathChecks.IsMissing(path)) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatFonts,
                    Description = $"Font '{name}' is missing its file",
                    Data = path,
                    Location = new RegistryLocation(hive, RegistryView.Registry64,
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", name),
                });
            }
        }
    }

    // A Help directory entry whose file is gone.
    private static void ScanHelpFiles(List<RegistryIssue> issues)
    {
        foreach (var (hive, view) in SoftwareViews)
        foreach (var root in new[] { @"SOFTWARE\Microsoft\Windows\Help", @"SOFTWARE\Microsoft\Windows\HTML Help" })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = Open(baseKey, root);
            if (key == null) continue;
            foreach (var name in key.GetValueNames())
            {
                var path = RegistryPaths.HelpFile(name, key.GetValue(name)?.ToString());
                if (!MissingOutsideWindows(path)) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatHelp,
                    Description = $"Help file '{name}' is missing",
                    Data = path,
                    Location = new RegistryLocation(hive, view, root, name),
                });
            }
        }
    }

    // An Installer Folders entry for a folder that no longer exists.
    private static void ScanInstallerFolders(List<RegistryIssue> issues)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var folders = Open(baseKey, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders");
        if (folders == null) return;
        foreach (var name in folders.GetValueNames())
        {
            var path = name.TrimEnd('\\');
            if (path.Length <= 3 || !MissingOutsideWindows(path)) continue; // never a bare drive root
            issues.Add(new RegistryIssue
            {
                Category = CatInstaller,
                Description = "Installer folder no longer exists",
                Data = name,
                Location = new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders", name),
            });
        }
    }

    // A Sound Events value whose .Current/.Default file is gone; only the key's default value is
    // the entry.
    private static void ScanSounds(List<RegistryIssue> issues)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var apps = Open(baseKey, @"AppEvents\Schemes\Apps");
        if (apps == null) return;
        foreach (var scheme in apps.GetSubKeyNames())
        {
            using var group = Open(apps, scheme);
            if (group == null) continue;
            foreach (var evt in group.GetSubKeyNames())
            {
                using var sound = Open(group, evt);
                if (sound == null) continue;
                foreach (var which in sound.GetSubKeyNames())
                {
                    using var file = Open(sound, which);
                    var path = DefaultValue(file)?.Trim().Trim('"');
                    if (!PathChecks.IsMissing(path)) continue;
                    issues.Add(new RegistryIssue
                    {
                        Category = CatSounds,
                        Description = $"Sound for '{evt}' is missing",
                        Data = path!,
                        Location = new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry64,
                            $@"AppEvents\Schemes\Apps\{scheme}\{evt}\{which}", ""),
                    });
                }
            }
        }
    }

    // A Start Menu ordering entry for a folder that exists in neither the user's nor the common
    // Programs folder.
    private static void ScanMenuOrder(List<RegistryIssue> issues)
    {
        var user = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(common)) return;
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var order = Open(baseKey, @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Start Menu2\Programs");
        if (order == null) return;
        foreach (var name in order.GetSubKeyNames())
        {
            var inCurrent = Path.Combine(user, name);
            if (PathChecks.IsMissing(inCurrent) && PathChecks.IsMissing(Path.Combine(common, name)))
                issues.Add(new RegistryIssue
                {
                    Category = CatMenuOrder,
                    Description = $"Start menu folder '{name}' no longer exists",
                    Data = inCurrent,
                    Location = new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry64,
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Start Menu2\Programs\" + name),
                });
        }
    }

    // A type library version whose files are gone: one per library/version under a TypeLib key that
    // no longer points at anything.
    private static void ScanTypeLibs(List<RegistryIssue> issues)
    {
        foreach (var (hive, view, root) in ClassesRoots("TypeLib"))
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var libs = Open(baseKey, root);
            if (libs == null) continue;
            foreach (var sub in libs.GetSubKeyNames())
            {
                using var lib = Open(libs, sub);
                if (lib == null) continue;
                foreach (var ver in lib.GetSubKeyNames())
                {
                    using var version = Open(lib, ver);
                    if (version == null) continue;
                    // Each hex-named subkey of a version holds one key per platform whose default
                    // value is the file. Any file still there keeps the type library alive, so it
                    // only counts as gone when every one of them is missing.
                    var paths = new List<string>();
                    foreach (var lcid in version.GetSubKeyNames().Where(n => n.All(char.IsAsciiHexDigit)))
                    {
                        using var lcidKey = Open(version, lcid);
                        if (lcidKey == null) continue;
                        foreach (var platform in lcidKey.GetSubKeyNames())
                        {
                            using var platformKey = Open(lcidKey, platform);
                            paths.Add(RegistryPaths.TypeLibFile(DefaultValue(platformKey)));
                        }
                    }
                    if (paths.Count == 0 || !paths.All(MissingOutsideWindows)) continue;
                    var name = DefaultValue(version);
                    issues.Add(new RegistryIssue
                    {
                        Category = CatTypeLibs,
                        Description = string.IsNullOrWhiteSpace(name) ? "Type library file is missing" : $"Type library '{name}' is missing its file",
                        Data = paths[0],
                        Location = new RegistryLocation(hive, view, $@"{root}\{sub}\{ver}"),
                    });
                }
            }
        }
    }

    // An extension whose only value points at a file type whose class key no longer exists in
    // either the user's or the machine's classes: nothing opens those files any more.
    private static void ScanExtensions(List<RegistryIssue> issues)
    {
        using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var classes = Open(user, @"Software\Classes");
        using var machineClasses = Open(machine, @"SOFTWARE\Classes");
        if (classes == null) return;
        foreach (var extension in classes.GetSubKeyNames().Where(n => n.Length > 1 && n[0] == '.'))
        {
            using var ext = Open(classes, extension);
            if (ext == null || ext.SubKeyCount != 0 || ext.ValueCount != 1) continue; // has own file types
            var target = DefaultValue(ext);
            if (string.IsNullOrWhiteSpace(target)) continue;
            using var inUser = Open(classes, target);
            using var inMachine = machineClasses == null ? null : Open(machineClasses, target);
            if (inUser != null || inMachine != null) continue;
            issues.Add(new RegistryIssue
            {
                Category = CatExtensions,
                Description = $"'{extension}' files point to a file type that no longer exists",
                Data = target,
                Location = new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry64, @"Software\Classes\" + extension),
            });
        }
    }

    // A service that runs a program (its Type says so) but whose program is gone.
    private static void ScanServices(List<RegistryIssue> issues)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var services = Open(baseKey, @"SYSTEM\CurrentControlSet\Services");
        if (services == null) return;
        foreach (var name in services.GetSubKeyNames())
        {
            using var service = Open(services, name);
            if (service == null) continue;
            // 0x10 = SERVICE_WIN32_OWN_PROCESS, 0x20 = SHARE_PROCESS: only those run a program.
            if (!(service.GetValue("Type") is int type && (type & 0x30) != 0)) continue;
            if (service.GetValue("Start") is int start && start <= 1) continue; // boot/system drivers
            var exe = service.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString().CheckablePath();
            if (!MissingOutsideWindows(exe)) continue;
            var displayName = service.GetValue("DisplayName")?.ToString();
            issues.Add(new RegistryIssue
            {
                Category = CatServices,
                Description = $"Service '{(string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith('@') ? name : displayName)}' points to a missing program",
                Data = exe,
                Location = new RegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64,
                    @"SYSTEM\CurrentControlSet\Services\" + name),
            });
        }
    }

    // A shared-DLL value whose file is gone, in both the 64-bit and the 32-bit view.
    private static void ScanSharedDlls(List<RegistryIssue> issues)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var shared = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs");
            if (shared == null) continue;
            foreach (var name in shared.GetValueNames())
            {
                if (!PathChecks.IsMissing(name)) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatSharedDlls,
                    Description = "Shared file is missing",
                    Data = name,
                    Location = new RegistryLocation(RegistryHive.LocalMachine, view,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", name),
                });
            }
        }
    }

    // An App Paths entry whose default value points at a program that is no longer there.
    private static void ScanAppPaths(List<RegistryIssue> issues)
    {
        foreach (var (hive, view) in SoftwareViews)
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var paths = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
            if (paths == null) continue;
            foreach (var name in paths.GetSubKeyNames())
            {
                using var key = paths.OpenSubKey(name);
                var target = key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                if (string.IsNullOrWhiteSpace(target)) continue;
                var exe = target.CheckablePath();
                if (!PathChecks.IsMissing(exe)) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatAppPaths,
                    Description = $"'{name}' points to a missing program",
                    Data = exe,
                    Location = new RegistryLocation(hive, view, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name),
                });
            }
        }
    }

    // A Run value whose program is gone.
    private static void ScanRunKeys(List<RegistryIssue> issues)
    {
        foreach (var (hive, view) in SoftwareViews)
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var run = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            if (run == null) continue;
            foreach (var name in run.GetValueNames())
            {
                if (string.IsNullOrEmpty(name)) continue; // the default value, never a program
                var data = run.GetValue(name)?.ToString();
                if (!PathChecks.IsMissing(data.CheckablePath())) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatStartup,
                    Description = $"Startup entry '{name}' points to a missing program",
                    Data = data ?? "",
                    Location = new RegistryLocation(hive, view, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", name),
                });
            }
        }
    }

    // An Add/Remove Programs entry with no uninstaller file and no install folder. Windows Installer
    // products (WindowsInstaller == 1) point at an msiexec command line rather than a file, and
    // are left alone.
    private static void ScanUninstall(List<RegistryIssue> issues)
    {
        foreach (var (hive, view) in SoftwareViews)
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall == null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(name);
                if (key == null) continue;
                var displayName = key.GetValue("DisplayName")?.ToString();
                var uninstallString = key.GetValue("UninstallString")?.ToString();
                if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(uninstallString)) continue;
                if (key.GetValue("WindowsInstaller") is int flag && flag == 1) continue; // msiexec, not a path
                var exe = uninstallString.CheckablePath();
                var location = key.GetValue("InstallLocation")?.ToString();
                var locationGone = string.IsNullOrWhiteSpace(location) || PathChecks.IsMissing(location);
                if (!PathChecks.IsMissing(exe) || !locationGone) continue;
                issues.Add(new RegistryIssue
                {
                    Category = CatUninstall,
                    Description = $"'{displayName}' is no longer installed but still listed",
                    Data = uninstallString,
                    Location = new RegistryLocation(hive, view,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name),
                });
            }
        }
    }

    // MUI Cache values keyed to a file that is no longer there: the residue Windows keeps for the
    // display names of executables it once ran. The value name is the file's path followed by a
    // suffix ("C:\x\y.exe.FriendlyAppName").
    private static void ScanMuiCache(List<RegistryIssue> issues)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var cache = baseKey.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
        if (cache == null) return;
        foreach (var muiName in cache.GetValueNames())
        {
            // The suffix is whatever comes after the last dot; the path is everything before it.
            var dot = muiName.LastIndexOf('.');
            if (dot <= 0) continue;
            var path = muiName[..dot];
            if (PathChecks.IsMissing(path))
                issues.Add(new RegistryIssue
                {
                    Category = CatMuiCache,
                    Description = "Cached name for a program that no longer exists",
                    Data = path,
                    Location = new RegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry64,
                        @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", muiName),
                });
        }
    }
}
