using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuameRa.App.ViewModels;
using QuameRa.Core.Programs;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// The real icons of installed programs, pulled out of the files they ship: the Uninstall key's
/// DisplayIcon entry, the installer's product icon, one of the program's EXEs, or its uninstaller.
/// </summary>
public static class ProgramIcons
{
    /// <summary>
    /// Fills in every row's icon off the UI thread. Rows whose icon can't be found keep the one
    /// they already have.
    /// </summary>
    public static void LoadInto(IReadOnlyList<ProgramItem> items) =>
        FileIcons.LoadInto(items, item => For(item.Program), (item, icon) => item.Icon = icon);

    // The file holding the program's icon, as "path,index", or "" when none is found.
    private static string For(InstalledProgram p)
    {
        // Sources in order: DisplayIcon, the installer's product icon, an EXE in the install
        // folder, an EXE in a guessed folder, and the uninstaller.
        var (path, index) = FileIcons.Parse(p.DisplayIcon);
        // An empty path means that source gave nothing, so the next one is tried.
        if (path.Length == 0) (path, index) = FileIcons.Parse(SafeProductIcon(p));

        // No DisplayIcon in the registry (plenty of installers skip it): an EXE named after the
        // program in the folder it was installed to, then in the usual install roots.
        if (path.Length == 0) path = MainExe(UninstallFlow.InstallFolder(p), p.Name);
        // The folders are produced lazily, and the first one holding a usable EXE ends the search.
        if (path.Length == 0)
            path = GuessFolders(p).Select(f => MainExe(f, p.Name)).FirstOrDefault(e => e.Length > 0) ?? "";

        // Windows Installer entries are skipped here, because their uninstall command runs msiexec
        // rather than a file of the program.
        if (path.Length == 0 && !p.IsWindowsInstaller)
            (path, index) = FileIcons.Parse(CommandLine.CheckablePath(p.UninstallString));
        return path.Length == 0 ? "" : $"{path},{index}";
    }

    // The Installer-database call can in principle throw outside its own catch; never let it take
    // the icon run (and the window it feeds) down.
    private static string SafeProductIcon(InstalledProgram p)
    {
        try { return ProgramInventory.InstallerProductIcon(p); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    private static IEnumerable<string> GuessFolders(InstalledProgram p)
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        };
        // GetFolderPath gives "" for a folder the machine lacks. Combining with "" would give a
        // path relative to the working folder.
        foreach (var root in roots.Where(r => r.Length > 0))
            foreach (var name in LeftoverNames.ForProgram(p.Name))
                yield return Path.Combine(root, name);
    }

    private static string MainExe(string folder, string name)
    {
        try
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) return "";
            // Uninstallers and setup programs are left out so their icon isn't taken for the
            // program's.
            var exes = new DirectoryInfo(folder).EnumerateFiles("*.exe")
                .Where(f => !f.Name.Contains("unins", StringComparison.OrdinalIgnoreCase) &&
                            !f.Name.Contains("setup", StringComparison.OrdinalIgnoreCase)).ToList();
            // Words under 3 letters are dropped so that words like "of" don't match. "Foo Editor
            // 2" gives "Foo" and "Editor".
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3);
            // An EXE named after the program wins, then the largest EXE, and "" when the folder
            // has none.
            return exes.FirstOrDefault(f => words.Any(w =>
                       Path.GetFileNameWithoutExtension(f.Name).Contains(w, StringComparison.OrdinalIgnoreCase)))?.FullName
                   ?? exes.OrderByDescending(f => f.Length).FirstOrDefault()?.FullName
                   ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return ""; }
    }
}
