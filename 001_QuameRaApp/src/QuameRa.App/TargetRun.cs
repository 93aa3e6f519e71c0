/*
 * Holds one clean target's latest analysis and turns it into a clean. Analyze clears the previous
 * result, then fills the file list, recycle-bin snapshot or task plan according to the target's
 * kind, or records why it was skipped. Clean reuses that result, or analyzes first, and clears
 * what it used so the next clean analyzes afresh. Bytes, Count and AnalyzedStatus read whichever
 * result is present.
 */
using System.Diagnostics;
using QuameRa.Core.Cleaning;

namespace QuameRa.App;

/// <summary>One catalog entry plus whatever the last analysis found in it.</summary>
public sealed class TargetRun(CleanTarget target)
{
    public CleanTarget Target { get; } = target;
    public AnalysisResult? Files { get; private set; }
    public RecycleBinAnalysis? Bin { get; private set; }
    public string? SkippedBecause { get; private set; }

    public SystemTasks.Plan? Plan { get; private set; }

    /// <summary>
    /// Falls through the file list, then the bin, then the plan, giving 0 when nothing is analysed;
    /// Count has no plan term, so a task target counts 0.
    /// </summary>
    public long Bytes => Files?.TotalBytes ?? Bin?.Bytes ?? Plan?.Bytes ?? 0;
    public long Count => Files?.Files.Count ?? Bin?.Items ?? 0;
    public bool Analyzed => Files is not null || Bin is not null || Plan is not null;
    public bool Ran { get; private set; }

    public string AnalyzedStatus => Plan is { } plan ? plan.Note : Plural(Count, Target.Kind == CleanTargetKind.RecycleBin ? "item" : "file");

    /// <summary>
    /// Returns the first listed name with a running process, disposing every Process it fetched;
    /// null when none run or the list is empty.
    /// </summary>
    public static string? RunningBlocker(CleanTarget t)
    {
        foreach (var name in t.BlockingProcesses)
        {
            var running = Process.GetProcessesByName(name);
            try { if (running.Length > 0) return name; }
            finally { foreach (var p in running) p.Dispose(); }
        }
        return null;
    }

    /// <summary>Analysis failures propagate to the caller.</summary>
    public void Analyze(CancellationToken ct)
    {
        Files = null; Bin = null; Plan = null;
        if (Target.RequiresAdmin && Target.Kind == CleanTargetKind.Tasks && !Elevation.IsAdministrator)
        { SkippedBecause = "Skipped: needs administrator"; return; }
        var blocked = RunningBlocker(Target);
        // Assigned on both paths, so a skip reason from an earlier analysis clears once the
        // blocking program has closed.
        SkippedBecause = blocked is { } ? $"Skipped: close {Target.Group} first ({blocked}.exe is running)" : null;
        if (SkippedBecause is not null) return;
        if (Target.Kind == CleanTargetKind.RecycleBin) Bin = RecycleBinCleaner.Analyze(Settings.Current.RecycleBinMinAge);
        else if (Target.Kind == CleanTargetKind.Tasks) Plan = SystemTasks.Analyze(Target.TaskId!);
        else Files = FileCleaner.Analyze(Target.Rules!, ct);
    }

    /// <summary>Returns the bytes reclaimed. An analysis already shown is cleaned as it stands; a target not yet analysed gets analysed now.</summary>
    public (long Bytes, int Failures, string Status) Clean(CancellationToken ct)
    {
        Ran = false;
        if (!Analyzed) Analyze(ct);
        if (SkippedBecause is not null) return (0, 0, SkippedBecause);
        // Checked again because the program may have started after the analysis the user saw.
        var blocked = RunningBlocker(Target);
        if (blocked is not null) return (0, 0, $"Skipped: close {Target.Group} first ({blocked}.exe is running)");
        // Set only past both skip checks, so callers can tell a skipped target from one that freed
        // nothing.
        Ran = true;

        if (Plan is { } plan)
        {
            // Cleared before running, so a later Clean analyzes again rather than repeating this
            // plan.
            Plan = null;                                 // consumed
            var (freed, done) = SystemTasks.Run(Target.TaskId!, ct);
            return (freed, 0, done);
        }
        if (Bin is { } bin)
        {
            var (bytes, failed) = RecycleBinCleaner.Clean(bin);
            Bin = null;
            var note = failed > 0 ? $"Emptied; {failed} item(s) could not be removed" : "Emptied";
            return (bytes, failed, note);
        }
        var result = FileCleaner.Clean(Files!, ct);
        Files = null;
        var status = result.FilesFailed > 0
            ? $"Removed {Plural(result.FilesDeleted, "file")}; {result.FilesFailed:N0} in use or protected"
            : "Removed " + Plural(result.FilesDeleted, "file");
        return (result.BytesFreed, result.FilesFailed, status);
    }

    /// <summary>
    /// For example, 1 gives "1 file" and 1200 gives "1,200 files" under a culture that groups with
    /// commas.
    /// </summary>
    public static string Plural(long n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>The clean targets, built with the current age settings.</summary>
    public static IReadOnlyList<CleanTarget> Catalog() => CleanCatalog.Build(Settings.Current.TempMinAge, Settings.Current.RecycleBinMinAge);
}
