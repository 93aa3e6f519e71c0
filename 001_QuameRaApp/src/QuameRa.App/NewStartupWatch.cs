using System.IO;
using System.Windows;
using System.Windows.Threading;
using QuameRa.App.ViewModels;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// Looks at startup every minute while QuameRa runs and, when <see cref="Settings.NotifyNewStartup"/>
/// is on, says so in the main window when a program has added itself. What it finds goes into the
/// startup history, like a refresh of the Startup page.
/// </summary>
public static class NewStartupWatch
{
    static DispatcherTimer? _timer;
    static HashSet<string>? _seen;    // the entries there at the last look; null until the first one

    /// <summary>Starts watching; the first look only notes what is there already.</summary>
    public static void Start()
    {
        // Calling Start again does nothing, so there is only ever one timer.
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += async (_, _) => await LookAsync();
        _timer.Start();
        // The first look runs now, not a minute from now.
        _ = LookAsync();
    }

    static async Task LookAsync()
    {
        if (!Settings.Current.NotifyNewStartup)
        {
            _seen = null;                  // turned back on later, it starts from what is there then
            return;
        }
        List<StartupItem> items;
        try { items = await Task.Run(StartupManager.List); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return; }

        var before = _seen;
        _seen = items.Select(StartupRecord.KeyOf).ToHashSet(StringComparer.Ordinal);
        // The first look, or the first after the setting is turned back on, reports nothing.
        var added = before is null ? [] : items.Where(i => !before.Contains(StartupRecord.KeyOf(i))).ToList();
        if (added.Count == 0) return;

        // The history is only written when something was added.
        StartupHistoryStore.Record(items);
        var names = string.Join(", ", added.Select(i => $"'{i.Name}'"));
        ActivityLog.Write("Startup", $"New in startup: {names}");
        if (Application.Current?.MainWindow?.DataContext is MainViewModel main)
            main.Notice = added.Count == 1
                ? $"New in startup: {names} now starts when you sign in. Turn it off on the Startup page if you don't need it."
                : $"New in startup: {names} now start when you sign in. Turn them off on the Startup page if you don't need them.";
    }
}
