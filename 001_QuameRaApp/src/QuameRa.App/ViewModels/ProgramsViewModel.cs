/*
 * Backs the installed-programs tab by reading programs from the registry into an observable list
 * and filtering it by text through the list's default collection view. Two selections exist side
 * by side: ticked rows (IsChecked) and highlighted rows (Highlighted, assigned from outside), and
 * the Uninstall button prefers ticks. Refresh and Fill rebuild the whole list, carrying ticks over
 * by registry location. Each uninstall runs one program at a time: scan for leftovers, back up,
 * run the program's uninstaller, wait until the listing drops it, rescan, and let the user pick
 * leftovers to remove. IsBusy keeps a second uninstall batch from starting while one runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuameRa.Core.Programs;
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class ProgramsViewModel : ObservableObject, ILoadOnFirstVisit
{
    /// <summary>
    /// Set once on the first visit so later visits keep the list as it is.
    /// </summary>
    private bool _loaded;

    /// <summary>Fills the list the first time the tab is shown.</summary>
    public void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before loading starts, so a second call arriving during the background
        // read returns at once instead of starting another read.
        _loaded = true;
        LoadFirstTime();
    }

    /// <summary>The registry read runs on a thread of its own.</summary>
    private async void LoadFirstTime()
    {
        // The await resumes on the calling context, so Fill touches the collection back on the UI
        // thread while ProgramInventory.List runs on the pool.
        Summary = "Reading installed programs…";
        List<InstalledProgram> found = await Task.Run(ProgramInventory.List);
        Fill(found);
    }

    public ProgramsViewModel()
    {
        // A blank filter shows every row; otherwise a row shows if its name or publisher contains
        // the text under current-culture case-insensitive matching, or its product code contains
        // it ignoring case ordinally.
        View = CollectionViewSource.GetDefaultView(Programs);
        View.Filter = o => o is ProgramItem p && (string.IsNullOrWhiteSpace(Filter)
            || p.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)
            || p.Publisher.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)
            || p.ProductCode.Contains(Filter, StringComparison.OrdinalIgnoreCase));

        RefreshCommand = new RelayCommand(() => Refresh());
        // Enabled only when Targets is non-empty, so once anything is ticked the highlight no
        // longer counts: ticked rows that can't uninstall disable the button even if the
        // highlighted ones could.
        UninstallCommand = new RelayCommand(() => UninstallAsync(), () => !IsBusy && Targets().Count > 0);
        UninstallSelectedCommand = new RelayCommand(() => UninstallSelectedAsync(),
            () => !IsBusy && Highlighted.Any(p => p.Program.CanUninstall));
        // Repair and Rename act on Selected, so they are enabled only while exactly one row is
        // highlighted.
        RepairCommand = new RelayCommand(() => RepairAsync(), () => Highlighted.Count == 1 && Selected?.Program.CanRepair == true);
        RenameCommand = new RelayCommand(Rename, () => Highlighted.Count == 1 && Selected is not null);
        DeleteCommand = new RelayCommand(DeleteEntries, () => !IsBusy && Highlighted.Count > 0);
        // The list is re-read only when the history window's Show returns true.
        HistoryCommand = new RelayCommand(() => { if (ProgramHistoryWindow.Show()) Refresh(); }, null);
        CopyProductCodeCommand = new RelayCommand(
            () => CopyLines(p => p.ProductCode),
            () => Highlighted.Any(p => p.ProductCode.Length > 0));
        CopyUninstallCommandCommand = new RelayCommand(
            () => CopyLines(p => p.MsiUninstallCommand),
            () => Highlighted.Any(p => p.MsiUninstallCommand.Length > 0));
    }

    /// <summary>
    /// The picked text of every highlighted row that has one, joined with a line break for pasting.
    /// </summary>
    private void CopyLines(Func<ProgramItem, string> pick)
    {
        // With three highlighted rows where one has an empty value, two lines are copied; if all
        // are empty, the clipboard is left untouched.
        List<string> lines = Highlighted.Select(pick).Where(l => l.Length > 0).ToList();
        if (lines.Count > 0)
        {
            ClipboardHelper.CopyOrExplain(string.Join(Environment.NewLine, lines));
        }
    }

    public ICollectionView View { get; }
    public ObservableCollection<ProgramItem> Programs { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand CopyProductCodeCommand { get; }
    public ICommand CopyUninstallCommandCommand { get; }
    public ICommand UninstallCommand { get; }
    public ICommand UninstallSelectedCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand HistoryCommand { get; }
    public ProgramItem? Selected { get => _selected; set => Set(ref _selected, value); }
    private ProgramItem? _selected;

    /// <summary>
    /// Replaced as a whole from outside and raises no change notification of its own.
    /// </summary>
    public IReadOnlyList<ProgramItem> Highlighted { get; set; } = Array.Empty<ProgramItem>();

    /// <summary>
    /// The view re-filters only when Set reports an actual change of value.
    /// </summary>
    public string Filter { get => _filter; set { if (Set(ref _filter, value)) View.Refresh(); } }
    private string _filter = "";

    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    private string _summary = "";

    private CheckTally<ProgramItem>? _tally;
    /// <summary>
    /// Created on first use; it follows IsChecked on the rows of Programs and raises the AllChecked
    /// change when the tally moves.
    /// </summary>
    private CheckTally<ProgramItem> Tally => _tally ??= new CheckTally<ProgramItem>(
        Programs, r => r.IsChecked, nameof(ProgramItem.IsChecked), () => OnPropertyChanged(nameof(AllChecked)));

    /// <summary>Ticks or clears what the filter is showing; clearing also clears the hidden rows.</summary>
    public bool? AllChecked
    {
        get => Tally.State;
        set
        {
            // Ticking touches only the visible rows; clearing also reaches the rows the filter hides.
            bool on = value != false;
            Tally.Bulk(() =>
            {
                foreach (ProgramItem row in View.Cast<ProgramItem>())
                {
                    row.IsChecked = on;
                }

                if (!on)
                {
                    // Unticking goes past the filter so no hidden row stays ticked and gets acted
                    // on unseen.
                    foreach (ProgramItem program in Programs)
                    {
                        program.IsChecked = false;
                    }
                }
            });
        }
    }

    private void Refresh()
    {
        // Unlike the first load, this reads the registry on the calling thread.
        Fill(ProgramInventory.List());
    }

    /// <param name="list">Read on a thread of its own; the only UI work left is putting it into view.</param>
    private void Fill(List<InstalledProgram> list)
    {
        // The registry is read from scratch, so keep what was ticked by its entry.
        HashSet<RegistryLocation> checkedNow = Programs.Where(p => p.IsChecked)
            .Select(p => p.Program.Location).ToHashSet();
        Programs.Clear();
        foreach (InstalledProgram program in list)
        {
            Programs.Add(new ProgramItem(program) { IsChecked = checkedNow.Contains(program.Location) });
        }

        // Raised explicitly because the rows were replaced rather than toggled one by one.
        OnPropertyChanged(nameof(AllChecked));
        // For example, 42 rows whose reported sizes sum to some byte count give "42 programs
        // installed, …" with the size put through ByteSize.Format.
        Summary = $"{Programs.Count} programs installed, {ByteSize.Format(Programs.Sum(p => p.SizeBytes))} reported size.";
        // Icons are loaded into a separate list copy of the rows just added.
        ProgramIcons.LoadInto(Programs.ToList());
    }

    private async Task RepairAsync()
    {
        if (Selected is not { } program)
        {
            return;
        }

        // The wording depends on whether the entry is a Windows Installer product or opens the
        // program's own screen.
        if (!Dialogs.Confirm(
                $"Repair '{program.Name}'?\n\n" +
                (program.Program.IsWindowsInstaller
                    ? "Windows Installer reinstalls any missing or damaged files. Your settings in the program are kept."
                    : "This opens the program's own change or repair screen.")))
        {
            return;
        }

        try
        {
            // A null process means the entry has no repair to start.
            var process = ProgramInventory.StartRepair(program.Program);
            if (process is null)
            {
                Dialogs.Error($"'{program.Name}' doesn't offer a repair.");
                return;
            }

            Summary = $"Waiting for the '{program.Name}' repair to finish…";
            await process.WaitForExitAsync();
            // Exit code 0 is reported as repaired; any other code is shown as it is.
            Summary = process.ExitCode == 0
                ? $"'{program.Name}' was repaired."
                : $"The '{program.Name}' repair ended with code {process.ExitCode}.";
            ActivityLog.Write("Programs", Summary);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Dialogs.Error($"The repair couldn't start: {ex.Message}");
        }
    }

    private void Rename()
    {
        if (Selected is not { } program)
        {
            return;
        }

        string? newName = TextPrompt.Ask("Rename Program",
            "The new name shows here and in Windows' Apps list. The program itself isn't changed, and the old entry is backed up first.",
            program.Name);
        // A cancelled prompt, a blank name, or the current name after trimming leaves everything
        // as it is.
        if (newName is null || string.IsNullOrWhiteSpace(newName) || newName.Trim() == program.Name)
        {
            return;
        }

        try
        {
            // Rename returns where the backup of the old entry went, which is logged to history
            // for undoing.
            string backup = ProgramInventory.Rename(program.Program, newName);
            ProgramHistoryStore.Add(ProgramChange.Renamed, program.Program, $"Renamed to '{newName.Trim()}'", backup);
            // Refresh comes before the message because Fill overwrites Summary; program still
            // holds the old row, so its Name is the old name.
            Refresh();
            Summary = $"Renamed '{program.Name}' to '{newName.Trim()}'. Backup saved to {backup}.";
            ActivityLog.Write("Programs", Summary);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            // Access-denied errors offer a restart with administrator rights instead of an error
            // box.
            Elevation.OfferRestart("Renaming a program installed for all users needs administrator rights.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Dialogs.Error(ex.Message);
        }
    }

    private void DeleteEntries()
    {
        // Deleting works on the highlighted rows only; ticks are ignored.
        List<ProgramItem> targets = Highlighted.ToList();
        if (targets.Count == 0)
        {
            return;
        }

        // Our own entry stays; say so and go on with the others.
        if (targets.FirstOrDefault(i => SelfGuard.IsQuameRa(i.Program)) is { } self)
        {
            // The app's own entry is dropped from the batch; if it was the only one, nothing else
            // happens.
            targets = targets.Where(i => i != self).ToList();
            SelfGuard.Explain("QuameRa's own entry can't be deleted here" +
                (targets.Count > 0 ? "; the others are next" : "") + ".");
            if (targets.Count == 0)
            {
                return;
            }
        }

        // At most 15 names are listed: with 20 targets, 15 bullets are followed by "…".
        string question = targets.Count == 1
            ? $"Delete '{targets[0].Name}' from the programs list?\n\n"
            : $"Delete these {targets.Count} entries from the programs list?\n\n" +
              $"{string.Join("\n", targets.Take(15).Select(i => "• " + i.Name))}{(targets.Count > 15 ? "\n…" : "")}\n\n";
        if (!Dialogs.Confirm(question +
                "Use this only for leftovers whose uninstaller is gone. It removes the entry without uninstalling, so the program's files stay where they are. The entry is backed up first and can be put back from History."))
        {
            return;
        }

        var removed = new List<string>();
        int denied = 0;
        var failures = new List<string>();
        // Each entry is handled on its own, so a denied or failed one doesn't stop the rest; other
        // exception types are not caught here.
        foreach (ProgramItem item in targets)
        {
            try
            {
                string backup = ProgramInventory.RemoveEntry(item.Program);
                ProgramHistoryStore.Add(ProgramChange.DeletedEntry,
                    item.Program, "Removed from the programs list", backup);
                string line = $"Deleted the entry for '{item.Name}'. Backup saved to {backup}.";
                ActivityLog.Write("Programs", line);
                removed.Add(line);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
            {
                denied++;
            }
            catch (IOException ex)
            {
                failures.Add($"'{item.Name}': {ex.Message}");
            }
        }

        if (removed.Count > 0)
        {
            // The list is re-read only when something was actually removed, and before Summary is
            // set so Fill doesn't overwrite it.
            Refresh();
            Summary = removed.Count == 1
                ? removed[0]
                : $"Deleted {removed.Count} entries from the programs list. Backups are in History.";
        }

        if (denied > 0)
        {
            // The single-entry wording is used only when the one chosen entry was denied; with two
            // targets and one denied it reads "1 entry needs administrator rights to delete."
            Elevation.OfferRestart(denied == 1 && targets.Count == 1
                ? "Deleting a program installed for all users needs administrator rights."
                : $"{denied} entr{(denied == 1 ? "y needs" : "ies need")} administrator rights to delete.");
        }

        if (failures.Count > 0)
        {
            Dialogs.Error(string.Join("\n\n", failures));
        }
    }

    // ----- uninstalling -----

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    /// <summary>
    /// Set for the whole batch; it disables the uninstall and delete commands and stops a second
    /// batch from starting.
    /// </summary>
    private bool _isBusy;

    /// <summary>What the Uninstall button works on: the ticked programs, else the highlighted ones.</summary>
    private List<ProgramItem> Targets()
    {
        // With no ticks the uninstallable highlighted rows are used; with any tick only ticked
        // uninstallable rows count, e.g. one ticked row plus three highlighted gives just the
        // ticked one.
        if (!Programs.Any(p => p.IsChecked))
        {
            return Highlighted.Where(p => p.Program.CanUninstall).ToList();
        }

        return Programs.Where(p => p.IsChecked && p.Program.CanUninstall).ToList();
    }

    private Task UninstallAsync() => UninstallManyAsync(Targets());

    private Task UninstallSelectedAsync() =>
        UninstallManyAsync(Highlighted.Where(p => p.Program.CanUninstall).ToList());

    private async Task UninstallManyAsync(List<ProgramItem> items)
    {
        // Returns early on an empty list or while a batch is already running.
        if (items.Count == 0 || IsBusy)
        {
            return;
        }

        // Removing our own folder out from under this process isn't possible from within it,
        // and a half-done self-uninstall leaves the program broken — so leave our own entry
        // out and say why.
        if (items.FirstOrDefault(i => SelfGuard.IsQuameRa(i.Program)) is { } self)
        {
            // The explanation gets null when the app's own entry was the only target.
            items = items.Where(i => i != self).ToList();
            SelfGuard.Explain(items.Count > 0
                ? $"'{self.Name}' was left out; the other {(items.Count == 1 ? "program is" : $"{items.Count} programs are")} next."
                : null);
            if (items.Count == 0)
            {
                return;
            }
        }

        string warning = $"{AppInfo.Name} backs up each program's registry entries first, runs its own uninstaller, then looks for anything it left behind so you can choose what to remove.";
        bool proceed = items.Count == 1
            ? Dialogs.Confirm($"Uninstall '{items[0].Name}'?\n\n{warning}")
            : Dialogs.Confirm(
                $"Uninstall these {items.Count} programs one at a time?\n\n" +
                $"{string.Join("\n", items.Take(15).Select(i => "• " + i.Name))}{(items.Count > 15 ? "\n…" : "")}\n\n{warning} Each uninstaller finishes before the next one starts.");
        if (!proceed)
        {
            return;
        }

        // Reset in the finally block so the commands come back even if a step throws.
        IsBusy = true;
        using RunningTask task = BackgroundTasks.Start(this,
            items.Count == 1 ? "Uninstalling a Program" : "Uninstalling Programs");
        var results = new List<string>();

        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items.Count > 1)
                {
                    // Progress steps are reported only for batches of more than one program.
                    task.Step(i, items.Count);
                }

                string prefix = items.Count > 1 ? $"({i + 1} of {items.Count}) " : "";
                string result = await UninstallOneAsync(items[i].Program, prefix);
                results.Add(result);
                ActivityLog.Write("Programs", result);
                // Re-read after each program so the list shows the current state between
                // uninstallers.
                Refresh();

                // A cancelled uninstall keeps the program; carrying on would only do it again.
                if (result.StartsWith("Stopped"))
                {
                    break;
                }
            }
        }
        finally
        {
            IsBusy = false;
            Refresh();
            // For one program the summary is its result, or stays as it was if there is none; for
            // three programs with two "Uninstalled" results it reads "2 of 3 programs removed",
            // even if the batch stopped early.
            Summary = items.Count == 1
                ? results.FirstOrDefault() ?? Summary
                : $"Finished uninstalling: {results.Count(r => r.StartsWith("Uninstalled"))} of {items.Count} programs removed.";
            if (items.Count > 1 && results.Count > 0)
            {
                // The full list of results is shown once the whole batch is over.
                Dialogs.Info(string.Join("\n\n", results));
            }
        }
    }

    /// <summary>Backs up, runs the uninstaller, waits it out, then hunts and removes the leftovers. Returns what happened.</summary>
    private async Task<string> UninstallOneAsync(InstalledProgram program, string prefix)
    {
        string name = program.Name;

        // Scan first, while everything the program installed is still there.
        Summary = prefix + $"Backing up '{name}' and noting what it has installed…";
        // The scan runs before the uninstaller so it sees everything still in place; the current
        // listing is passed along with the program.
        List<InstalledProgram> installed = ProgramInventory.List();
        List<Leftover> before = await Task.Run(() => UninstallFlow.Scan(program, UninstallFlow.Places(program, installed)));

        string backup;
        try
        {
            // Registry keys found by the scan are backed up with the entry; if the backup can't be
            // saved, the uninstaller is never started.
            backup = await Task.Run(() => ProgramInventory.BackupBeforeUninstall(program,
                before.Where(b => b.Key is not null).Select(b => b.Key!)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return $"'{name}' wasn't uninstalled: the registry backup couldn't be saved ({ex.Message}).";
        }

        // Taken before the uninstaller starts and passed on so the wait can look for helper
        // processes started after this moment.
        DateTime started = DateTime.Now;
        System.Diagnostics.Process? uninstaller;
        try
        {
            uninstaller = ProgramInventory.StartUninstall(program);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return $"'{name}' wasn't uninstalled: its uninstaller couldn't start ({ex.Message}). If it's gone, use Delete Entry.";
        }

        // A null process means the entry has no uninstaller to run.
        if (uninstaller is null)
        {
            return $"'{name}' wasn't uninstalled: it has no uninstaller.";
        }

        Summary = prefix + $"Waiting for the '{name}' uninstaller to finish…";
        await uninstaller.WaitForExitAsync();

        // Some uninstallers start the real work and return; wait for it to end before looking.
        bool? gone = await WaitUntilGoneAsync(program, name, started);
        // Only a confirmed removal is recorded in history; otherwise the result text says the
        // program is still installed and no leftovers are touched.
        if (gone == true)
        {
            ProgramHistoryStore.Add(ProgramChange.Uninstalled, program, "Removed by its own uninstaller", backup);
        }
        else if (gone == null)
        {
            return $"Stopped at '{name}', which is still installed. Nothing else was removed. Backup: {backup}";
        }
        else
        {
            return $"'{name}' is still installed (the uninstall was cancelled or didn't finish), so nothing else was removed. Backup: {backup}";
        }

        Summary = prefix + $"Looking for anything '{name}' left behind…";
        // A fresh listing is taken now that the program should be gone.
        List<InstalledProgram> remaining = ProgramInventory.List();
        List<Leftover> after = await Task.Run(() =>
        {
            var found = UninstallFlow.Scan(program, UninstallFlow.Places(program, remaining));

            // Startup entries that point into the program's files or folder are leftovers too.
            IEnumerable<string> folders = before.Concat(found)
                .Where(f => f.Kind == LeftoverKind.Folder).Select(f => f.Path)
                .Append(UninstallFlow.InstallFolder(program))
                .Where(f => f.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            found.AddRange(UninstallFlow.DeadStartupEntries(folders));
            return found;
        });

        // With nothing found, the user is not asked anything.
        if (after.Count == 0)
        {
            return $"Uninstalled '{name}'. Nothing was left behind. Backup: {backup}";
        }

        // The user picks which leftovers to remove; an empty choice keeps them all.
        List<Leftover> chosen = LeftoversWindow.Ask(name, after);
        if (chosen.Count == 0)
        {
            return $"Uninstalled '{name}'. {after.Count} leftover item(s) were kept. Backup: {backup}";
        }

        Summary = $"{prefix}Removing {chosen.Count} leftover item(s) of '{name}'…";
        UninstallFlow.RemoveResult result = await Task.Run(() =>
            UninstallFlow.Remove(chosen, LeftoverNames.ForPublisher(program.Publisher)));
        // What was removed is recorded in history before any failure is reported.
        ProgramHistoryStore.Leftovers(program, result);

        if (result.Failed.Count > 0)
        {
            // Up to 12 failed items are listed, then "…"; the hint depends on whether the process
            // already runs as administrator.
            Dialogs.Error(
                $"{result.Failed.Count} leftover item(s) of '{name}' couldn't be removed" +
                (Elevation.IsAdministrator ? " (in use or protected):" : ". Some may need administrator rights:") +
                $"\n\n{string.Join("\n", result.Failed.Take(12))}{(result.Failed.Count > 12 ? "\n…" : "")}");
        }

        // The location of the removed-keys backup is appended only when Remove produced one.
        return $"Uninstalled '{name}' and removed {result.Removed} leftover item(s). Backup: {backup}" +
               (result.RegistryBackup is not null ? $", removed keys: {result.RegistryBackup}" : "");
    }

    /// <summary>
    /// Waits until the listing drops the program and no uninstaller is still running.
    /// True: gone. False: the user says the uninstall was cancelled.
    /// Null: the user wants to stop entirely.
    /// </summary>
    private static async Task<bool?> WaitUntilGoneAsync(InstalledProgram program, string name, DateTime started)
    {
        // Polls once a second for at most 30 minutes.
        DateTime deadline = DateTime.Now.AddMinutes(30);
        int quiet = 0;
        while (DateTime.Now < deadline)
        {
            // quiet counts consecutive polls with no uninstall helper running and drops to 0
            // whenever one is seen.
            quiet = UninstallFlow.UninstallHelperRunning(started) ? 0 : quiet + 1;
            bool listed = ProgramInventory.IsStillInstalled(program);

            // If the program is unlisted and no helper showed up in three polls in a row, it
            // counts as gone; the first poll gives quiet 1, so this takes at least two one-second
            // waits.
            if (!listed && quiet >= 3)
            {
                return true;
            }

            // If it is still listed after five quiet polls, the wait stops and the user is asked.
            if (listed && quiet >= 5)
            {
                break;
            }

            await Task.Delay(1000);
        }

        // The helper is idle (or the wait ran out) but the program may still be listed: either the
        // uninstaller is still open, or the uninstall was cancelled or failed. Ask rather than guess.
        while (ProgramInventory.IsStillInstalled(program))
        {
            bool? retry = Dialogs.YesNoCancel(
                $"'{name}' is still listed as installed.\n\n" +
                "If its uninstaller is still open, finish it, then click Yes to look for leftovers. " +
                "Click No if you cancelled this uninstall, or Cancel to stop uninstalling any more programs.");
            if (retry is null)
            {
                return null;
            }

            if (retry == false)
            {
                return false;
            }
        }

        return true;
    }
}
