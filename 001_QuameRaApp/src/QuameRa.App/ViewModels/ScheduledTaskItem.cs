using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One scheduled task. Library-agnostic: it states the handful of things that are
/// actually known about a task and leaves the rest blank, so nothing here is guessed
/// and nothing is invented when the task library has no answer.
/// </summary>
public sealed class ScheduledTaskItem : ObservableObject
{
    /// <summary>
    /// Members are resolved at run time, so a missing or failing member throws only when it is
    /// read.
    /// </summary>
    private readonly dynamic _task;
    private ImageSource? _icon;
    private bool _enabled;
    private string _status = "";
    private string _nextRun = "";
    private string _lastRun = "";
    private bool _isChecked;

    public string Command { get; private set; } = "";
    public string Arguments { get; private set; } = "";
    // What is being run, as stated in the task: the program named in the action,
    // or for a COM-handler task, the component. Empty when the action names nothing.
    public string Program { get; private set; } = "";
    // The file the action runs, or empty if the action has none to run, as a component does.
    public string ProgramPath { get; private set; } = "";
    // Who published it is not something the task says - read off the program's version resource.
    public string Publisher { get; private set; } = "";
    public string Author { get; private set; } = "";
    public string Description { get; private set; } = "";
    // When it starts on its own: at sign-in or when Windows starts. Left blank if
    // the task states no such trigger, so an unset value is never presented as a schedule.
    public string StartsWith { get; private set; } = "";
    public bool UsesPassword { get; private set; }

    public ScheduledTaskItem(dynamic task, string folder)
    {
        _task = task;
        Name = (string)task.Name;
        Folder = folder;
        // The trim prevents a doubled separator: folder "\" and name "A" give "\A".
        TaskPath = folder.TrimEnd('\\') + "\\" + Name;
        // Refresh reads state and run times only after the action details are in place.
        ReadAction(task);
        Refresh();
    }

    // Everything known about the task, all of it already gathered, so the panel
    // paints whole instead of filling in as the reads come back.
    public string Details => DetailText.Lines(
        ("Name", Name),
        ("Folder", Folder),
        ("Program", Program),
        ("Runs", ProgramPath.Length > 0 ? ProgramPath : Command),
        ("Arguments", Arguments),
        ("Publisher", Publisher),
        ("Author", Author),
        ("Description", Description),
        ("Status", Status),
        ("Starts", StartsWith),
        ("Next run", NextRun),
        ("Last run", LastRun),
        ("Sign-in", UsesPassword ? "Saved password (backup and restore may not work)" : ""));

    /// <summary>Whether the task starts anything of its own accord.</summary>
    public bool RunsAtStartup => StartsWith.Length > 0;

    // Every read here is an interop property that can throw when the task has
    // nothing to offer, or for a component, or for a host the scheduler refuses;
    // a blank detail is the right answer and the whole item must still build.
    private void ReadAction(dynamic task)
    {
        try
        {
            // Only the first action is read: a program's path and arguments,
            // or a component's class id.
            var def = task.Definition;
            // Each detail has its own try, so one failed read leaves the others filled.
            try { Author = (string)def.RegistrationInfo.Author ?? ""; }
            catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
            try { Description = (string)def.RegistrationInfo.Description ?? ""; }
            catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
            // True only for logon type 1. A failed read leaves it false.
            try { UsesPassword = ((int)def.Principal.LogonType == 1); }
            catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
            foreach (var action in def.Actions)
            {
                int type = action.Type;
                // 0 = run a program (Exec), 5 = a COM handler.
                if (type == 0)
                {
                    // Take Path and Arguments as read, and neither on a null.
                    Command = ((string)action.Path ?? "").Trim();
                    Arguments = ((string)action.Arguments ?? "").Trim();
                    // Any quotes are stripped and the whole command wrapped in one pair, so a path
                    // containing spaces reaches ProgramOf as a single program.
                    ProgramPath = Command.Length == 0 ? "" : FileIcons.ProgramOf("\"" + Command.Trim('"') + "\"");
                    break;
                }
                else if (type == 5)
                {
                    Command = "Windows component " + (string)action.ClassId;
                    break;
                }
                else
                {
                    // Any other action type also ends the loop. Only the first action is ever
                    // examined.
                    break;
                }
            }
            // A task can be set to run more than one way - say, both at startup and
            // on a clock. Each trigger also says whether it is switched on, and only
            // the ones that are switched on count.
            foreach (var trigger in def.Triggers)
            {
                int type = trigger.Type;
                bool switchedOn = true;
                // If the Enabled flag can't be read, the trigger counts as switched on.
                try { switchedOn = (bool)trigger.Enabled; }
                catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
                if (!switchedOn) continue;
                // Sign-in always takes precedence. "When Windows starts" is set only if nothing
                // has been set yet, whatever order the triggers come in.
                if (type == 9) StartsWith = "At sign-in";
                else if (type == 8 && StartsWith.Length == 0) StartsWith = "When Windows starts";
            }
        }
        catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { }
        // Who published it comes off the program itself, where that can be read at all.
        Program = ProgramPath.Length > 0 ? ReadProgramName(ProgramPath)
            : Command.Length > 0 ? Path.GetFileName(Command.Trim('"')) : "";
        // Component tasks always show this fixed name, overriding the name derived from Command
        // above.
        if (Command.StartsWith("Windows component", StringComparison.Ordinal)) Program = "Windows component";
    }

    /// <summary>What the program calls itself: its file description, else its product name, else its file name.</summary>
    private string ReadProgramName(string path)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // Publisher is set as a side effect and is filled only when the task has a program
            // path.
            Publisher = info.CompanyName?.Trim() ?? "";
            // Trimmed before the emptiness check, so a description that is only whitespace falls
            // through to the product name.
            string? description = info.FileDescription?.Trim();
            if (!string.IsNullOrEmpty(description)) return description;
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Reached when the file can't be read, or when both names are blank.
        return Path.GetFileName(path);
    }

    public ImageSource? Icon
    {
        get => _icon;
        set { if (Set(ref _icon, value)) OnPropertyChanged(nameof(NoIcon)); }
    }
    public bool NoIcon => _icon == null;
    public bool HasProgram => ProgramPath.Length > 0;
    public bool NoProgram => !HasProgram;
    // Microsoft's own tasks, the ones in its folder.
    public bool IsWindowsTask => Folder.StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase);
    public string Name { get; }
    public string Folder { get; }
    public string TaskPath { get; }
    public bool IsChecked
        { get => _isChecked; set => Set(ref _isChecked, value); }

    public bool Enabled
    {
        get => _enabled;
        // The setter stores nothing itself. TrySetEnabled re-reads the task, so after a refusal
        // the binding snaps back to the task's real state.
        set { if (!TrySetEnabled(value)) Elevation.OfferRestart("Changing this task needs administrator rights."); }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public string NextRun { get => _nextRun; private set => Set(ref _nextRun, value); }
    public string LastRun { get => _lastRun; private set => Set(ref _lastRun, value); }
    // The task's own definition, as Task Scheduler names it in the file it exports for it.
    public string? ReadXml() => (string)_task.Xml;

    /// <summary>Switches the task on or off, saying whether it went through.</summary>
    public bool TrySetEnabled(bool value)
    {
        // Asking for the current state is a success and touches nothing.
        if (value == _enabled) return true;
        // The finally runs whether or not the write went through, so Enabled always reflects what
        // the task now reports.
        try { _task.Enabled = value; return true; }
        catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex)) { return false; }
        finally { Refresh(); OnPropertyChanged(nameof(Enabled)); }
    }

    private void Refresh()
    {
        // A task that has never fired reports 30 Dec 1899 rather than saying so.
        string When(DateTime t, string none) => t.Year < 2000 ? none : t.ToString("g");
        // Any year before 2000 is shown as the "none" text.
        try
        {
            // Written to the field directly. Enabled notifications come from TrySetEnabled.
            _enabled = (bool)_task.Enabled;
            // Any other state value shows as "Unknown".
            Status = ((int)_task.State) switch
            {
                1 => "Disabled", 2 => "Queued", 3 => "Ready", 4 => "Running", _ => "Unknown"
            };
            // A disabled task shows no next run at all.
            NextRun = _enabled ? When((DateTime)_task.NextRunTime, "Not scheduled") : "";
            LastRun = When((DateTime)_task.LastRunTime, "Never");
        }
        catch (Exception ex) when (ScheduledTasksViewModel.IsSchedulerError(ex))
        {
            // The run times are left as they were last read.
            Status = "Unknown";
        }
    }
}
