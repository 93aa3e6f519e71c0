using System.Windows;
using System.Windows.Threading;
using QuameRa.App.Views;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>Main entry point.</summary>
public partial class App : Application
{
    /// <summary>
    /// Stays null when Start returns early for a command or a redirect, which is why ShowPage and
    /// OnExit use ?. on it.
    /// </summary>
    TrayIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Never let one page's bug kill the app, and say why something failed.
        DispatcherUnhandledException += OnUnhandledException;
        // This handler can only log; the process still ends after a non-UI thread's crash.
        AppDomain.CurrentDomain.UnhandledException += OnBackgroundCrash;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTask;

        base.OnStartup(e);

        // Settings decide the folders, so they're read first. If even that fails, say what and stop.
        try { Start(e.Args); }
        catch (Exception ex) when (MainWindow == null)
        {
            // A run with the uninstall cleanup argument fails without a dialog.
            if (!UninstallCleanup.IsCleanupArg(e.Args))
                Dialogs.Error(AppInfo.Name + " couldn't start:\n\n" + ex.Message);
            // Only failures before MainWindow is set are caught here; later ones propagate.
            Shutdown();
        }
    }

    void Start(string[] startArgs)
    {
        // Runs before Settings.Load, so this path never reads settings.
        if (UninstallCleanup.TryRunWithoutWindow(startArgs)) { Shutdown(); return; }
        Settings.Load();
        Supporter.Refresh();

        // `--uninstall-cleanup` the MSI runs as the last step of an uninstall (see UninstallCleanup).
        if (UninstallCleanup.TryRun(startArgs)) { Shutdown(); return; }

        // Data folders are prepared only after the uninstall check, so an uninstall run returns
        // before they are touched.
        Settings.PrepareDataFolders();
        // Set before /autoclean and the CLI, so those paths back up into the configured folder
        // too.
        RegistryBackup.BackupFolder = Settings.Data.Registry;

        // `/autoclean`: runs Automatic Clean, then exits right away — see AutoClean. Kept off the
        // single-instance lock, so a schedule firing while the app's already open runs on its own.
        if (startArgs.Any(a => a.Equals("/autoclean", StringComparison.OrdinalIgnoreCase)))
        {
            // Shutdown is in a finally, so a failing clean still ends the process, after the catch
            // in OnStartup reports it.
            try { AutoClean.Run(); }
            finally { Shutdown(); }
            return;
        }

        // `QuameRa.exe <command>` is the automation interface: no window, no UAC prompt,
        // real exit code. Kept before the single-instance switch so it works while the app is open,
        // and before the elevation redirect.
        if (Cli.IsCommand(startArgs))
        {
            // Stays 2 when Cli.Run throws before returning a code.
            var exitCode = 2;
            try { exitCode = Cli.Run(startArgs); }
            finally { Shutdown(exitCode); }
            return;
        }

        // The `/schedule:<id>` switch of a scheduled task: forwarded to the running copy when
        // there is one, otherwise run here.
        if (startArgs.FirstOrDefault(a => a.StartsWith(ScheduledCleaning.Arg, StringComparison.OrdinalIgnoreCase))
            is { } scheduleArg)
        {
            try
            {
                // The slice drops the switch's prefix and passes only the id after it.
                if (SingleInstance.IsRunning) SingleInstance.SendToFirst([scheduleArg]);
                else ScheduledCleaning.Run(scheduleArg[ScheduledCleaning.Arg.Length..]);
            }
            finally { Shutdown(); }
            return;
        }

        // "Skip UAC entirely" — redirect an ordinary start through the logon task before anything
        // else (the single-instance goes with it, as in the elevation step below). The task doesn't
        // exist on a portable copy, and a failed redirect just continues as a standard account.
        if (!Elevation.IsAdministrator && Settings.Current.SkipUac && Integration.CanSkipUac
            && startArgs.Length == 0 && Integration.TryLaunchViaTask())
        {
            Shutdown();
            return;
        }

        // "Always start as administrator": redirect an ordinary start to a relaunch that already
        // has the right. Checked before the single-instance lock, which must belong to the elevated
        // copy and not the standard one we're about to hand off.
        if (!Elevation.IsAdministrator && Settings.Current.AlwaysAdmin
            && !startArgs.Contains("--elevated") && !SingleInstance.IsRunning
            && Elevation.TryStartElevated(startArgs))
        {
            Shutdown();
            return;
        }

        // Read from the raw arguments, before the internal flags are stripped below.
        var isLinkStart = LaunchCounter.CountsAsStart(startArgs);
        bool restarted = startArgs.Contains("--restarted"), updated = startArgs.Contains("--updated");
        // The internal flags are removed so neither HandleArgs nor the running copy ever sees
        // them.
        startArgs = startArgs.Where(a => a != "--elevated" && a != "--restarted" && a != "--updated").ToArray();

        if (!SingleInstance.Claim(restarted))
        {
            // Click a tile while the app's open: just bring it up (and open what you asked for)
            // rather than refusing with a message — clicking an app should never be a dead end.
            SingleInstance.SendToFirst(startArgs.Length > 0 ? startArgs : ["--activate"]);
            Shutdown();
            return;
        }

        ActivityLog.Write("Start", $"{AppInfo.Name} {AppInfo.VersionName} started" +
            $" ({(Elevation.IsAdministrator ? "as administrator" : "as a standard user")}, {InstallKinds.Describe(Integration.Kind)})");

        ThemeManager.Apply();
        AccessibleNames.Register();
        TextScale.Register();
        Donation.CountLaunch(isLinkStart);

        var window = new MainWindow { BringToFront = updated };
        // From here on the OnStartup catch filter is false, so a later failure is not turned into
        // the couldn't-start message.
        MainWindow = window;
        _tray = new TrayIcon(window);
        // Skips the exit question so logging off or shutting down isn't held up by the app.
        SessionEnding += (_, _) => QuameRa.App.MainWindow.SkipExitQuestion();
        window.Show();

        // Bring any stored app-around-the-app choices back in line with where the app really is.
        // Deferred to idle priority so it's kept off startup's critical path.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Integration.SyncAll);

        // A later copy of this app handed its command line here: apply it, then show up front.
        SingleInstance.Listen(a =>
        {
            // A scheduled clean handed over by another copy must not pop the window up;
            // everything else brings the app forward.
            if (!a.All(x => x.StartsWith(ScheduledCleaning.Arg, StringComparison.OrdinalIgnoreCase)))
                _tray.Restore();
            window.HandleArgs(a);
        });
        // These are the arguments with the internal flags already removed.
        window.HandleArgs(startArgs);
    }

    /// <summary>Brings the app forward and shows one of its settings pages.</summary>
    public void ShowPage(string key)
    {
        _tray?.Restore();
        (MainWindow as MainWindow)?.OpenSettings(key);
    }

    /// <summary>A startup entry or task was added or removed.</summary>
    public void StartupChanged() => (MainWindow as MainWindow)?.RefreshStartup();

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // Swaps in an update the user downloaded earlier but chose not to install — silent, no window.
        UpdateService.InstallPendingOnExit();
        base.OnExit(e);
    }

    static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ActivityLog.Error("Error", e.Exception);
        Dialogs.Error("Something went wrong:\n\n" + e.Exception.Message);
        // Marking it handled keeps the app running after the error dialog.
        e.Handled = true;
    }

    // Async void handlers and task continuations that nobody handled would otherwise die silently;
    // at least the log should know.
    static void OnBackgroundCrash(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject isn't always an Exception, so that case gets a plain log line.
            if (e.ExceptionObject is Exception ex) ActivityLog.Error("Error", ex);
            else ActivityLog.Write("Error", "A background task stopped with an unknown error.");
        }
        catch { }
    }

    static void OnUnobservedTask(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        // Flatten unwraps nested AggregateExceptions, so each inner failure gets its own log
        // entry.
        foreach (var ex in e.Exception.Flatten().InnerExceptions) ActivityLog.Error("Error", ex);
    }
}
