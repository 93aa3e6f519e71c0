using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// Lists what can be cleaned and runs Analyze and Clean. Ticks and sort order are kept in
/// Settings.Current.
/// </summary>
public sealed class CleanerViewModel : ObservableObject
{
    private CancellationTokenSource? _cts;
    private bool _showAdvanced;
    private bool _isBusy;
    private bool _bulk;  // true while ticking visible items, so we save once

    public ObservableCollection<CleanTargetItem> Targets { get; } = new();

    private string _filter = "";
    private string _advancedHint = "";

    public CleanerViewModel()
    {
        View = new ListCollectionView(Targets);
        View.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CleanTargetItem.Group)));
        // Advanced items stay hidden until ShowAdvanced, and the text filter applies on top.
        View.Filter = o => o is CleanTargetItem t
            && (ShowAdvanced || !t.Target.Advanced)
            && t.Matches(Filter);
        ReloadTargets();

        ToggleAdvancedCommand = new RelayCommand(() =>
        {
            // confirm only when showing Advanced Cleaning, not when hiding it
            if (ShowAdvanced || ConfirmAdvanced())
                ShowAdvanced = !ShowAdvanced;
        });
        AnalyzeCommand = new RelayCommand(AnalyzeAsync, () => !IsBusy);
        CleanCommand = new RelayCommand(CleanAsync, () => !IsBusy);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        ResetCommand = new RelayCommand(ResetToDefault, () => !IsBusy);
        ScheduleCommand = new RelayCommand(
            () =>
            {
                var window = new ScheduleWindow(Targets.Select(t => t.Target).ToList());
                window.ShowDialog();
                // the history can change in the background, so refresh "Last cleaned" and the sort
                foreach (var target in Targets)
                    target.RefreshLastCleaned();
                ApplyOrder();
            },
            () => !IsBusy);

        Sorts = new[]
        {
            new SortOption(this, CleanSort.Default, "Default"),
            new SortOption(this, CleanSort.Name, "A to Z"),
            new SortOption(this, CleanSort.RecentlyCleaned, "Last Cleaned"),
            new SortOption(this, CleanSort.MostFreed, "Most Space Freed"),
            new SortOption(this, CleanSort.LargestFound, "Largest Found"),
        };
    }

    public ICommand ScheduleCommand { get; }

    public IReadOnlyList<SortOption> Sorts { get; }

    /// <summary>How the list is sorted; the choice is remembered</summary>
    public CleanSort Sort
    {
        get => Settings.Current.CleanerSort;
        set
        {
            if (Settings.Current.CleanerSort == value)
                return;
            Settings.Current.CleanerSort = value;
            Settings.Current.Save();
            OnPropertyChanged();
            // Each option raises IsSelected, so the mark follows the new sort.
            foreach (var option in Sorts)
                option.Changed();
            ApplyOrder();
        }
    }

    /// <summary>Picking the current sort again sorts the list anew</summary>
    public void Resort(CleanSort sort)
    {
        if (Sort == sort)
            ApplyOrder();
        else
            Sort = sort;
    }

    /// <summary>Reorders the items and lets the view follow.</summary>
    private void ApplyOrder()
    {
        var history = Settings.Current.History;
        var byTarget = Targets.ToDictionary(t => t.Target);

        Func<CleanTarget, long> key = Sort switch
        {
            CleanSort.RecentlyCleaned => t => history[t.Id]?.LastCleanedUtc.Ticks ?? 0L,
            CleanSort.MostFreed => t => history[t.Id]?.TotalFreed ?? 0L,
            CleanSort.LargestFound => t => byTarget[t].Found,
            _ => _ => 0L,
        };

        var ordered = CleanCatalog.Order(Targets.Select(t => t.Target), key,
            windowsFirst: Sort == CleanSort.Default,
            ticked: Sort == CleanSort.Default ? t => byTarget[t].IsChecked : null);

        // Moves the existing items into place one position at a time, so their objects and
        // handlers stay. Positions before the current one are already final.
        for (var position = 0; position < ordered.Count; position++)
        {
            var currentPosition = Targets.IndexOf(byTarget[ordered[position]]);
            if (currentPosition != position)
                Targets.Move(currentPosition, position);
        }

        // The view's grouping and filter are worked out again after the moves.
        View.Refresh();
    }

    /// <summary>The Targets list with ShowAdvanced and Filter baked in.</summary>
    public ListCollectionView View { get; }

    public ICommand ToggleAdvancedCommand { get; }

    /// <summary>What to look for in the list.</summary>
    public string Filter
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value))
            {
                View.Refresh();
                // The visible set changed, so the tri-state box may too.
                OnPropertyChanged(nameof(AllChecked));
            }
        }
    }

    public bool ShowAdvanced
    {
        get => _showAdvanced;
        set
        {
            if (!Set(ref _showAdvanced, value))
                return;

            // untick the advanced items we just hid so Clean never picks items you never saw
            if (!value)
            {
                // Set so unticking doesn't save once per item; SaveChoices runs after.
                _bulk = true;
                try
                {
                    foreach (var target in Targets.Where(t => t.Target.Advanced))
                        target.IsChecked = false;
                }
                finally { _bulk = false; }
                SaveChoices();
            }

            AdvancedHint = "";  // the offer relates to the list as it stood, not as you have left it
            View.Refresh();
            OnPropertyChanged(nameof(AllChecked));
            OnPropertyChanged(nameof(AdvancedButtonText));
        }
    }

    /// <summary>Asks before the advanced items are shown</summary>
    private static bool ConfirmAdvanced() => Dialogs.Warn(
        "Advanced Cleaning lists deeper items: temp folders Windows' own services use, old Windows logs, diagnostic reports, driver caches and Windows tasks. Nothing is ticked until you choose it.\n\nOpen Advanced Cleaning?",
        "Advanced Cleaning",
        "Cleaning these can harm your computer or make a problem harder to troubleshoot, for example if a program or update is using them, or if you need a log later. Be mindful: read each description, tick only what you understand, and close other programs first.");

    public string AdvancedButtonText => ShowAdvanced ? "Hide Advanced Cleaning" : "Advanced Cleaning";

    /// <summary>
    /// Set once the analysis has found a lot more in Advanced Cleaning, so the button can say so and
    /// be picked out; not everyone should have to open the list itself to find that out.
    /// Cleared whenever you open Advanced Cleaning or start a fresh analysis.
    /// </summary>
    public string AdvancedHint
    {
        get => _advancedHint;
        private set
        {
            if (Set(ref _advancedHint, value))
                OnPropertyChanged(nameof(HasAdvancedHint));
        }
    }

    public bool HasAdvancedHint => AdvancedHint.Length > 0;

    private IEnumerable<CleanTargetItem> Visible => View.Cast<CleanTargetItem>();

    public ICommand AnalyzeCommand { get; }
    public ICommand CleanCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ResetCommand { get; }

    private void ResetToDefault()
    {
        if (!Dialogs.Confirm("Tick only the basic items QuameRa starts with, and untick everything else, including Advanced Cleaning?", "Reset to Default"))
            return;

        _bulk = true;
        try
        {
            foreach (var target in Targets)
                target.IsChecked = target.Target.EnabledByDefault && !target.Target.Advanced && !target.HasWarning;
        }
        finally { _bulk = false; }
        SaveChoices();

        // Results from the last run are cleared, since they no longer match the ticks.
        foreach (var target in Targets)
            target.Status = target.Size = "";

        AdvancedHint = "";
        OnPropertyChanged(nameof(AllChecked));
        TotalText = "Ready";
        TotalLabel = "to analyze";
        Summary = "Back to the basic items. Click Analyze to see how much space you would get back.";

        // the Default order depends on what is ticked
        if (Sort == CleanSort.Default)
            ApplyOrder();
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    private string _summary = "Choose what to clean, then click Analyze to see how much space you would get back.";
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private string _totalText = "Ready";
    public string TotalText
    {
        get => _totalText;
        private set => Set(ref _totalText, value);
    }

    private string _totalLabel = "to analyze";
    public string TotalLabel
    {
        get => _totalLabel;
        private set => Set(ref _totalLabel, value);
    }

    /// <summary>Tri-state master for the "all" checkbox.</summary>
    public bool? AllChecked
    {
        get
        {
            var items = Visible.ToList();
            // An empty visible list counts as unticked, not as all ticked.
            if (items.Count > 0 && items.All(t => t.IsChecked)) return true;
            if (items.Any(t => t.IsChecked)) return null;
            return false;
        }
        set
        {
            var check = value != false; // checking or indeterminate both select all
            _bulk = true;
            try
            {
                foreach (var t in Visible.ToList())
                    t.IsChecked = check && !t.HasWarning;
            }
            finally { _bulk = false; }
            SaveChoices();
        }
    }

    /// <summary>Rebuilds the list, keeping the current ticks, or the saved ones when the list is still empty.</summary>
    public void ReloadTargets()
    {
        // Current ticks win once the list is filled. With no saved ticks at all, each item takes
        // its default.
        var saved = Targets.Count > 0
            ? Targets.Where(t => t.IsChecked).Select(t => t.Target.Id).ToHashSet()
            : Settings.Current.CheckedTargets?.ToHashSet();

        Targets.Clear();
        foreach (var target in TargetRun.Catalog())
        {
            var item = new CleanTargetItem(target, saved?.Contains(target.Id) ?? target.EnabledByDefault);
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(CleanTargetItem.IsChecked))
                    return;
                // The warning is asked only for a single tick. Reverting to false runs this
                // handler again, which updates AllChecked and saves.
                if (!_bulk && item.IsChecked && item.HasWarning
                    && !Dialogs.Warn(item.Target.Description + "\n\nTick it anyway?", item.Name, item.Target.Warning))
                {
                    item.IsChecked = false;
                    return;
                }
                OnPropertyChanged(nameof(AllChecked));
                if (!_bulk)
                    SaveChoices();
            };
            Targets.Add(item);
        }

        // Advanced targets that were on get surfaced
        if (Targets.Any(t => t.Target.Advanced && t.IsChecked))
            ShowAdvanced = true;

        LoadGroupIcons();
        ApplyOrder();
        OnPropertyChanged(nameof(AllChecked));
        TotalText = "Ready";
        TotalLabel = "to analyze";
    }

    /// <summary>Gives every basic group the icon of the program it is about, all at once.</summary>
    private void LoadGroupIcons()
    {
        var groups = Targets.Where(t => !t.Target.Advanced)
            .GroupBy(t => t.Group).Select(g => g.ToList()).ToList();
        // One icon lookup per group, using the program of the group's first item.
        FileIcons.LoadInto(groups, g => FileIcons.ProgramOf(g[0].Target),
            (g, icon) => { foreach (var item in g) item.GroupIcon = icon; });
    }

    private void SaveChoices()
    {
        Settings.Current.CheckedTargets = Targets.Where(t => t.IsChecked).Select(t => t.Target.Id).ToList();
        Settings.Current.Save();
    }

    private async Task AnalyzeAsync()
    {
        // Saved before analysing, so the ticks that are analysed are also the ones on disk.
        SaveChoices();
        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Analyzing Files");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        long total = 0;
        try
        {
            var targets = Targets.ToList();
            // Every item is reset, including unticked ones, so old sizes don't linger.
            foreach (var t in targets)
            {
                t.Status = t.Size = "";
                t.Found = 0;
            }

            var chosen = targets.Where(t => t.IsChecked).ToList();
            var done = 0;
            foreach (var item in chosen)
            {
                task.Step(done++, chosen.Count);
                item.Status = "Analyzing…";
                Summary = $"Analyzing {item.Group}: {item.Name}…";
                await Task.Run(() => item.Run.Analyze(ct), ct);

                if (item.Run.SkippedBecause is { } skipped)
                {
                    item.Status = skipped;
                    continue;
                }

                // A plan with nothing to remove shows no size
                item.Size = item.Run.Plan?.Bytes == 0 ? "" : ByteSize.Format(item.Run.Bytes);
                // kept so the list can be sorted by what was found
                item.Found = item.Run.Bytes;
                item.Status = item.Run.AnalyzedStatus;
                total += item.Run.Bytes;
            }
            Summary = "Analysis complete. Click Run Cleaner to remove " + ByteSize.Format(total) + ".";
            TotalText = ByteSize.Format(total);
            TotalLabel = "can be freed";

            // Only this sort depends on the new Found values.
            if (Sort == CleanSort.LargestFound)
                ApplyOrder();

            // Say so when Advanced Cleaning would clear out considerably more, without ticking it for anyone.
            if (!ShowAdvanced)
                await CheckAdvancedAsync(targets, ct);
        }
        catch (OperationCanceledException)
        {
            Summary = "Analysis cancelled.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Analyses the enabled Advanced Cleaning items for the summary and the Advanced Cleaning button to
    /// report; their own entries keep showing what they found.
    /// Files only, without warnings, and only when the job could actually run.
    /// </summary>
    private async Task CheckAdvancedAsync(List<CleanTargetItem> targets, CancellationToken ct)
    {
        AdvancedHint = "";
        // Only file items without a warning, and admin ones only when elevated, so the check never
        // asks or fails for rights.
        var candidates = targets.Where(t => t.Target.Advanced && t.Target.Kind == CleanTargetKind.Files
            && !t.HasWarning && (!t.Target.RequiresAdmin || Elevation.IsAdministrator)).ToList();
        if (candidates.Count == 0)
            return;

        Summary += " Checking whether Advanced Cleaning would help…";
        long found = 0;
        foreach (var item in candidates)
        {
            await Task.Run(() => item.Run.Analyze(ct), ct);
            if (item.Run.SkippedBecause is not null)
                continue;
            found += item.Run.Bytes;
            // shown on the item itself, so what was found can be seen there
            item.Size = ByteSize.Format(item.Run.Bytes);
            item.Status = item.Run.AnalyzedStatus;
        }

        // Takes back the progress note added above once the check is done.
        Summary = Summary.Replace(" Checking whether Advanced Cleaning would help…", "");

        if (AdvancedAdvice.ShouldRecommend(found, SystemDriveFree()))
            AdvancedHint = "Advanced Cleaning found " + ByteSize.Format(found)
                + " more in other temporary files, old logs and caches. Open it to review those items; none are ticked until you choose them.";
    }

    /// <summary>Free and total space on the Windows drive; unknown when it cannot be read.</summary>
    private static (long Free, long Total)? SystemDriveFree()
    {
        try
        {
            // Falls back to C:\ when the root can't be taken from the system folder.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private async Task CleanAsync()
    {
        var selected = Targets.Where(t => t.IsChecked).ToList();
        if (selected.Count == 0)
            return;

        // Analyze first when a chosen item has no plan yet.
        if (selected.Any(t => !t.Run.Analyzed && t.Run.SkippedBecause is null))
        {
            await AnalyzeAsync();
            // _cts now belongs to the analysis just run, so this stops Clean after a cancelled
            // analysis.
            if (_cts?.IsCancellationRequested == true)
                return;
        }

        // Skipped items were never analysed, so they are neither cleaned nor counted.
        var toClean = selected.Where(t => t.Run.Analyzed).ToList();
        var bytesToClean = toClean.Sum(t => t.Run.Bytes);

        // The confirmation can be turned off in the settings.
        if (Settings.Current.ConfirmBeforeCleaning &&
            !Dialogs.Confirm(
                $"This permanently deletes {ByteSize.Format(bytesToClean)} of files from {toClean.Count} selected item(s). Continue?", null))
            return;

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, "Cleaning Files");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        long totalFreed = 0;
        int failed = 0;
        try
        {
            var done = 0;
            foreach (var item in toClean)
            {
                task.Step(done++, toClean.Count);
                item.Status = "Cleaning…";
                Summary = $"Cleaning {item.Group}: {item.Name}…";
                var (freed, errors, status) = await Task.Run(() => item.Run.Clean(ct), ct);
                totalFreed += freed;
                failed += errors;
                if (item.Run.Ran)
                {
                    // Recorded even when nothing was left to remove; it genuinely was cleared
                    Settings.Current.History.Record(item.Target.Id, DateTime.UtcNow, freed);
                    item.RefreshLastCleaned();
                }

                // An emptiness check finds nothing, and its own message says what it found
                item.Size = item.Target.Kind == CleanTargetKind.Emptiness && freed == 0 ? "" : ByteSize.Format(freed);
                item.Status = status;
            }
            TotalText = ByteSize.Format(totalFreed);
            TotalLabel = "freed";
            Summary = "Cleaning complete. " + ByteSize.Format(totalFreed) + " freed." +
                      (failed > 0 ? $" {failed:N0} items were in use or need administrator rights and were left alone." : "");
            ActivityLog.Write("Cleaner", $"Cleaned {toClean.Count} item(s), {ByteSize.Format(totalFreed)} freed" +
                (failed > 0 ? $"; {failed:N0} in use or needing administrator rights were left alone." : "."));
        }
        catch (OperationCanceledException)
        {
            Summary = "Cleaning cancelled after freeing " + ByteSize.Format(totalFreed) + ".";
            ActivityLog.Write("Cleaner", Summary);
        }
        finally
        {
            IsBusy = false;
            // Saved even after a cancel, because the items cleaned so far already recorded
            // history.
            Settings.Current.Save();
            // Only these sorts use the cleaning history.
            if (Sort is CleanSort.RecentlyCleaned or CleanSort.MostFreed)
                ApplyOrder();
        }
    }
}

/// <summary>One way to sort the list of cleaning items.</summary>
public sealed class SortOption : ObservableObject
{
    private readonly CleanerViewModel _owner;

    public SortOption(CleanerViewModel owner, QuameRa.Core.Cleaning.CleanSort sort, string label)
    {
        _owner = owner;
        Sort = sort;
        Label = label;
        // Goes through Resort, so picking the current sort sorts the list anew.
        PickCommand = new RelayCommand(() => _owner.Resort(Sort));
    }

    public ICommand PickCommand { get; }

    public CleanSort Sort { get; }

    public string Label { get; }

    public bool IsSelected
    {
        get => _owner.Sort == Sort;
        // Unticking is ignored; the sort changes only when another option is picked.
        set { if (value) _owner.Sort = Sort; }
    }

    /// <summary>The shared choice changed somewhere else, so the selection mark must follow.</summary>
    public void Changed() => OnPropertyChanged(nameof(IsSelected));
}
