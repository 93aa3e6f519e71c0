using System.IO;
using QuameRa.App.ViewModels;
using QuameRa.Core.Startup;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App;

/// <summary>
/// One row of the startup history: an entry's name, command, where it's stored, and whether it's
/// still there.
/// </summary>
public sealed class StartupHistoryRow : ObservableObject
{
    bool _isChecked;

    /// <summary>The catalogue entry this row is a view of.</summary>
    public StartupRecord Record { get; }

    public StartupHistoryRow(StartupRecord record) => Record = record;

    public string Name => Record.Name;
    public string Command => Record.Command;
    public DateTime FirstSeen => Record.FirstSeen;
    public DateTime? RemovedOn => Record.RemovedOn;
    public string Location => new StartupItem { Name = "", Command = "", Source = Record.Source }.Location;

    public string Status
    {
        get
        {
            if (Record.IsRemoved)
                return Record.RemovedByQuameRa ? "Removed by QuameRa" : "Removed Elsewhere";
            return (Record.TimesReturned > 0 ? "Came Back" : "In Startup") + (Record.Enabled ? "" : " (Off)");
        }
    }

    /// <summary>The readable form of <see cref="Record"/>'s comeback - see <see cref="ReturnedText"/>.
    /// Null when it hasn't come back.</summary>
    public string? WhyBack => ReturnedText(Record);

    /// <summary>In words, past tense ("Came back twice ..."). Null when it hasn't come back.</summary>
    public static string? ReturnedText(StartupRecord? r)
    {
        if (r is null || r.TimesReturned == 0) return null;
        var times = r.TimesReturned == 1 ? "once" : r.TimesReturned == 2 ? "twice" : $"{r.TimesReturned} times";
        var when = r.LastReturned is { } at ? $", last on {at:g}" : "";
        return $"Came back {times} after being removed{when}. {r.ReturnedBy}".TrimEnd();
    }

    /// <summary>Matches the search against name, command, location, and status.</summary>
    public bool Matches(string search) =>
        string.IsNullOrWhiteSpace(search)
        || Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Command.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Location.Contains(search, StringComparison.CurrentCultureIgnoreCase)
        || Status.Contains(search, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Whether this row's checkbox is ticked.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }
}

/// <summary>The one startup catalogue every tab reads, kept current with <see cref="Record"/> and
/// <see cref="RecordTasks"/> and written through on removals and restores, so anything the user
/// clears can be put back.</summary>
public static class StartupHistoryStore
{
    public static string Folder => Settings.Data.StartupHistory;

    static StartupHistory? _history;
    /// <summary>The catalogue, read from <see cref="Folder"/> the first time anything asks.</summary>
    public static StartupHistory Current => _history ??= StartupHistory.Load(Folder);

    /// <summary>A refresh just saw these - records new ones and notes any that came back.</summary>
    public static void Record(IReadOnlyList<StartupItem> items)
    {
        Try(() =>
        {
            var returned = Current.Observe(items, DateTime.Now, CopyShortcut, false);
            ExplainReturns(returned);
        });
    }

    /// <summary>Says what most likely put each returned entry back, from the programs running
    /// now. Reading the process table needs no elevation.</summary>
    static void ExplainReturns(List<(StartupItem Item, StartupRecord Record)> returned)
    {
        if (returned.Count == 0)
            return;

        List<RunningProgram> programs;
        try
        {
            programs = BootProbe.Processes()
                .Select(p => new RunningProgram(Path.GetFileName(p.Path), p.Path.Length > 0 ? p.Path : null, p.StartUtc.ToLocalTime()))
                .Where(p => p.Name.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            // A failure to read the process table must never abort the comeback scan - an empty
            // candidate list just makes the explanation more general.
            programs = new List<RunningProgram>();
        }

        foreach (var (item, record) in returned)
        {
            // Use when the entry was written back, when that's known and not in the future.
            if (StartupManager.WrittenAt(item) is { } written && written <= DateTime.Now)
                record.LastReturned = written;

            var program = ProgramOf(item);
            record.ReturnedBy = StartupComeback.Explain(program, record.LastReturned, programs);
            ActivityLog.Write("Startup", $"'{item.Name}' came back after it was removed ({record.TimesReturned}x). {record.ReturnedBy}");
        }
    }

    /// <summary>The program an entry launches, for <see cref="StartupComeback"/> to match processes on.
    /// For a shortcut that's the shortcut's target. Empty when it can't be read.</summary>
    static string ProgramOf(StartupItem item)
    {
        try
        {
            var program = FileIcons.ProgramOf(item.Command); // the program the command launches
            return program.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                ? ShellLink.TargetOf(program)                 // a shortcut: use what it points to
                : program;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            return ""; // can't read it -> the caller falls back to its generic explanation.
        }
    }

    /// <summary>
    /// Copies a Startup-folder entry's file into <see cref="Folder"/>, so a removed shortcut can
    /// be put back. Returns the copy's name, for the record's <see cref="StartupRecord.ShortcutCopy"/>, or
    /// null when there's no file to keep or it's larger than 10 MB: anything bigger isn't a shortcut,
    /// and we don't fill the user's disk copying it.
    /// </summary>
    const long LargestCopy = 10 * 1024 * 1024;

    static string? CopyShortcut(StartupItem item)
    {
        try
        {
            var path = item.FilePath;
            if (path is null || !File.Exists(path) || new FileInfo(path).Length > LargestCopy)
                return null;

            Directory.CreateDirectory(Folder);
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(path);
            File.Copy(path, Path.Combine(Folder, name));
            return name;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>A startup task as a startup entry, so it's catalogued alongside the others.</summary>
    static StartupItem ItemOf(ScheduledTaskItem t)
    {
        var program = t.ProgramPath.Length > 0 ? $"\"{t.ProgramPath}\"" : t.Command;
        return new StartupItem
        {
            Name = t.Name,
            Command = t.Arguments.Length > 0 ? $"{program} {t.Arguments}" : program,
            Source = StartupSource.ScheduledTask,
            TaskPath = t.TaskPath,
            Enabled = t.Enabled,
        };
    }

    /// <summary>
    /// Reads every task now and records the startup ones.
    /// </summary>
    public static void RecordTasksNow()
    {
        try { RecordTasks(ScheduledTaskTools.ReadAll()); }
        catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
    }

    /// <summary>Whether a task counts as a startup entry: it runs at startup and isn't one of Windows's own.</summary>
    public static bool IsStartupTask(ScheduledTaskItem t) =>
        t.RunsAtStartup && !t.IsWindowsTask;

    /// <summary>Records the startup tasks among those already read, noting any that came back.
    /// Sent the tasks rather than reading them again: the caller already has the list, and
    /// reading a task's details isn't free.</summary>
    public static void RecordTasks(IEnumerable<ScheduledTaskItem> tasks)
    {
        Try(() =>
        {
            var returned = Current.Observe(tasks.Where(IsStartupTask).Select(ItemOf).ToList(), DateTime.Now, _ => null, tasks: true);
            ExplainReturns(returned);
        });
    }

    /// <summary>Marks a startup task as removed in the catalogue.</summary>
    public static void TaskRemoved(ScheduledTaskItem task)
    {
        if (IsStartupTask(task))
            Removed(ItemOf(task), null);
    }

    /// <summary>A removed task was put back: marks its latest removed record as restored.</summary>
    public static void TaskRestored(string taskPath) => Try(() =>
    {
        var key = StartupRecord.KeyOf(StartupSource.ScheduledTask, taskPath);
        var record = Current.Records.LastOrDefault(r => r.Key == key && r.IsRemoved);
        if (record != null)
            Current.MarkRestored(record);
    });

    /// <summary>Puts a removed entry back. A task is restored from the newest backup the Scheduled Tasks
    /// tab took when it was removed (under <c>Backups\Scheduled Tasks</c>).</summary>
    public static void Restore(StartupRecord r)
    {
        if (r.Source == StartupSource.ScheduledTask)
        {
            var backup = ScheduledTaskTools.Backups.List()
                             .Where(b => string.Equals(b.TaskPath, r.FileName ?? r.Name, StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(b => b.SavedAt).FirstOrDefault()
                         ?? throw new IOException("There's no backup of this task in Backups\\Scheduled Tasks.");

            ScheduledTaskItem? existing = null;
            try
            {
                existing = ScheduledTaskTools.ReadAll()
                    .FirstOrDefault(t => string.Equals(t.TaskPath, backup.TaskPath, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }

            if (ScheduledTaskTools.Restore(backup, existing) is { } error)
                throw new IOException(error);

            RecordTasksNow();
            return;
        }

        StartupManager.Restore(r, Folder);
        Try(() => Current.MarkRestored(r));
    }

    /// <summary>The catalogue's entry for an item, or null when it has none.</summary>
    public static StartupRecord? Find(StartupItem item) => Current.Find(item);

    /// <summary>Keeps the removed state in step with what <see cref="StartupManager.Remove"/> did.</summary>
    public static void Removed(StartupItem item, string? registryBackup) => Try(() => Current.MarkRemoved(item, registryBackup, DateTime.Now));

    /// <summary>Drops entries, then saves.
    /// <para>
    /// A kept shortcut copy is deleted only once nothing left in the catalogue refers to it.
    /// </para></summary>
    public static void Forget(IEnumerable<StartupRecord> records)
    {
        Try(() =>
        {
            foreach (var record in records.ToList())
            {
                Current.Records.Remove(record);

                var copy = record.ShortcutCopy;
                if (copy is not null && !Current.Records.Any(r => r.ShortcutCopy == copy))
                    File.Delete(Path.Combine(Folder, copy));
            }
        });
    }

    /// <summary>Saves the catalogue.</summary>
    public static void Save() => Try(() => { });

    //  A catalogue that couldn't be written shouldn't throw - it's only a record. The change
    //  stays in memory, which is what the user is looking at.
    static void Try(Action change)
    {
        try { change(); Current.Save(Folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
