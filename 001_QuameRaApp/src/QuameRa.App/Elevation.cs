using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// Administrator rights: whether this copy has them, and the restart that asks Windows for them
/// (the UAC prompt), coming back on the page the user was on. Also opens folders and files in
/// Explorer, which pages do next to their elevated work.
/// </summary>
public static class Elevation
{
    private static bool? _isAdministrator;

    /// <summary>True when this copy runs with administrator rights (elevated).</summary>
    public static bool IsAdministrator => _isAdministrator ??= OperatingSystem.IsWindows() && CheckAdministrator();

    private static bool CheckAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The key of the page on show (see MainViewModel.PageByKey), which a restart returns to.</summary>
    public static string? CurrentPage { get; set; }

    /// <summary>
    /// Says why administrator rights are needed and offers to restart with them. Already elevated,
    /// a restart can't help, so only the reason is shown.
    /// </summary>
    public static void OfferRestart(string why)
    {
        if (IsAdministrator)
        {
            Dialogs.Error(why);
            return;
        }
        if (Dialogs.Choose(MessageKind.Question, "Administrator Rights Needed", why,
                "Restart as Administrator reopens " + AppInfo.Name + " on this page, after Windows asks for permission.",
                ["Restart as Administrator", "Not Now"], 0, 1) == 0)
            RestartElevated(CurrentPage);
    }

    /// <summary>
    /// Starts an elevated copy on <paramref name="pageKey"/> and closes this one. Nothing happens
    /// when a running task should finish first or the UAC prompt is declined.
    /// </summary>
    public static void RestartElevated(string? pageKey)
    {
        if (!MainWindow.ConfirmExit("Restart")) return;
        string[] args = pageKey is null ? [LaunchCounter.RestartedArg] : [LaunchCounter.RestartedArg, "--page=" + pageKey];
        if (TryStartElevated(args)) Application.Current.Shutdown();
        else MainWindow.ExitCancelled();
    }

    /// <summary>
    /// Starts this program again as administrator with <paramref name="args"/> (plus
    /// <c>--elevated</c>, so the new copy doesn't redirect again). False when the UAC prompt was
    /// declined or Windows couldn't start it.
    /// </summary>
    public static bool TryStartElevated(string[] args)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            using var started = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", args.Append("--elevated").Select(Quote)),
                WorkingDirectory = AppContext.BaseDirectory,
            });
            return started is not null;
        }
        catch (Win32Exception)
        {
            return false; // declined (ERROR_CANCELLED) or refused by policy
        }
    }

    // One argument as the C runtime reads it back: quoted when it holds a space or a quote.
    private static string Quote(string arg)
    {
        if (arg.Length > 0 && !arg.Any(c => c is ' ' or '\t' or '"')) return arg;
        var escaped = arg.Replace("\"", "\\\"");
        return "\"" + (escaped.EndsWith('\\') ? escaped + "\\" : escaped) + "\"";
    }

    /// <summary>Opens <paramref name="folder"/> in Explorer.</summary>
    public static void OpenFolder(string folder) =>
        StartExplorer("\"" + folder + "\"");

    /// <summary>Opens the folder holding <paramref name="path"/> in Explorer, with it selected.</summary>
    public static void ShowInExplorer(string path) =>
        StartExplorer("/select,\"" + path + "\"");

    // Explorer hands the window to the user's own shell, so it opens unelevated even from an
    // elevated copy.
    private static void StartExplorer(string arguments)
    {
        using var _ = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), arguments)
        { UseShellExecute = false });
    }
}
