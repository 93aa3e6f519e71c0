/*
 * Runs a read-only health check over each ticked drive, one drive at a time, and shows its
 * progress and outcome on the result card. CheckDisksAsync picks the rows, asks for administrator
 * rights, opens the card through BeginWipe and creates the token source that CancelCommand
 * cancels. It then passes each row to RunCheckAsync. RunCheckAsync drives the card's text and
 * percentages, adds each result to HealthResults and saves a report. A null return means the check
 * was stopped, which ends the loop. EndWipe closes the card with a title and glyph chosen from the
 * worst verdict collected.
 */
using System.IO;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed partial class WiperViewModel
{
    /// <summary>Runs the health check over one drive, recording the verdict, the card's active row and the report; null when it stops first.</summary>
    private async Task<DriveCheckResult?> RunCheckAsync(WipeDiskRow row, WipeReadBack? readBack, int index, int count,
        RunningTask task, CancellationToken ct)
    {
        WipeDisk d = row.Disk;
        row.Status = "Checking…";
        WipeGlyph = GlyphCheck;
        StopName = "Stop the Check";
        WipeDrive = $"{d.Name} · {row.Size} · {d.KindName}" + (count > 1 ? $" · Drive {index + 1} of {count}" : "");
        WipeStep = "Starting the check…";
        Percent = 0;
        // The overall task starts at the share of drives already done, e.g. drive 2 of 4 (index 1)
        // starts at 25; a single drive starts at 0, or stays null when a read-back is supplied.
        if (count > 1)
            task.Percent = 100.0 * index / count;
        else
            task.Percent = readBack == null ? 0 : null;

        // Progress<T> runs its handler on the synchronization context captured here, so these
        // updates to bound properties reach the UI thread.
        var step = new Progress<string>(s => WipeStep = s);
        var surface = new Progress<SurfaceProgress>(p =>
        {
            // A zero total gives 0 rather than dividing by zero. Example: 50 percent through drive
            // 2 of 4 gives an overall (1 + 0.5) × 100 / 4 = 37.5.
            Percent = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
            string found = p.UnreadableAreas == 0 && p.SlowAreas == 0
                ? "" : $" · {p.UnreadableAreas} unreadable, {p.SlowAreas} slow so far";
            WipeStep = $"Reading every sector (nothing is written): {ByteSize.Format(p.Done)} of {ByteSize.Format(p.Total)}{found}";
            // How far across all of the drives checked.
            task.Percent = (index + Percent / 100.0) * 100.0 / count;
        });

        try
        {
            // Stopping surfaces as OperationCanceledException, handled below.
            DriveCheckResult result = await DriveHealthCheck.CheckAsync(d.Number, readBack, step, surface, ct);
            string name = $"{d.Name} ({row.Size}, {d.KindName})";
            HealthResults.Add(new DriveCheckRow(name, result));
            OnHealthResultsChanged();
            row.Status = result.VerdictName;
            ActivityLog.Write("Drive Wiper", "Checked " + name + ": " + result.VerdictName +
                (result.Reasons.Count > 0 ? " (" + string.Join(" ", result.Reasons) + ")" : "") +
                (readBack == null ? "" : ", surface from the wipe's read-back"));

            // Any verdict other than these three is filed as CouldNotRun.
            IntegrityResult integrity = result.Verdict switch
            {
                DriveVerdict.Healthy => IntegrityResult.NoProblems,
                DriveVerdict.Warning => IntegrityResult.ProblemsFound,
                DriveVerdict.Failing => IntegrityResult.RepairRecommended,
                _ => IntegrityResult.CouldNotRun
            };
            // A report that can't be written is skipped, so the verdict is still returned.
            try
            {
                IntegrityCheck.SaveReport(Settings.Data.Reports, $"Drive Check Disk {d.Number}", name,
                    DriveHealthCheck.ReportLines(name, result), integrity, DateTime.Now);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            row.Status = "Check Stopped";
            // Null tells CheckDisksAsync to stop and count the check as stopped.
            return null;
        }
    }

    /// <summary>Reads through each ticked drive one after another and records its verdict, without writing anything.</summary>
    private async Task CheckDisksAsync()
    {
        // Only rows that are both ticked and allowed to be wiped are checked.
        var chosen = Disks.Where(d => d.IsChecked && d.CanWipe).ToList();
        if (chosen.Count == 0) return;

        // Returns before IsBusy is set, so nothing needs undoing.
        if (!Elevation.IsAdministrator)
        {
            Elevation.OfferRestart("Checking a drive reads every sector straight from the disk and asks it for its error counts, which needs administrator rights.");
            return;
        }

        IsBusy = true;

        using var task = BackgroundTasks.Start(this, chosen.Count == 1 ? "Checking a Drive" : "Checking Drives");
        // BeginWipe resets the stop button to the wipe wording, which is why it is set again on
        // the next line.
        BeginWipe(task, chosen.Count != 1 ? $"Checking Drive Health ({chosen.Count} Drives)" : "Checking Drive Health", "");
        StopName = "Stop the Check";
        // A fresh source for each run.
        _cts = new CancellationTokenSource();
        var verdicts = new List<DriveVerdict>();
        bool stopped = false;
        try
        {
            foreach (WipeDiskRow row in chosen)
            {
                // Catches a stop that arrives between two drives, before the next one starts.
                if (_cts.IsCancellationRequested) break;
                DriveCheckResult? result = await RunCheckAsync(row, null, chosen.IndexOf(row), chosen.Count, task, _cts.Token);
                if (result == null)
                {
                    stopped = true;
                    break;
                }
                verdicts.Add(result.Verdict);
            }

            // Example: two drives finished and then a stop gives "Checked 2 drives before the
            // check was stopped. Nothing was written to them; …".
            Status = verdicts.Count != 0
                ? $"Checked {verdicts.Count} {(verdicts.Count == 1 ? "drive" : "drives")}" +
                  (stopped ? " before the check was stopped" : "") +
                  ". Nothing was written to " + (verdicts.Count == 1 ? "it" : "them") +
                  "; a report is saved in Reports\\Integrity Check."
                : "The check was stopped before any drive was finished. Nothing was written.";
        }
        finally
        {
            // Runs even on an exception, so the card always leaves its running state. A stop
            // outranks any verdict, and Failing outranks Warning.
            EndWipe(stopped ? "Check Stopped"
                : verdicts.Contains(DriveVerdict.Failing) ? "Check Finished: Problems Found"
                : verdicts.Contains(DriveVerdict.Warning) ? "Check Finished: Worth Watching"
                : "Check Finished",
                stopped ? GlyphStopped
                : verdicts.Contains(DriveVerdict.Failing) ? GlyphFailed
                : verdicts.Contains(DriveVerdict.Warning) ? GlyphWarning
                : GlyphDone);
            IsBusy = false;
        }
    }

    /// <summary>Closes the result card, unless a wipe is still running.</summary>
    private void ClearResult()
    {
        // The card can't be cleared while a wipe is still using it.
        if (IsWiping) return;
        HasResult = false;
        Status = "";
        HealthResults.Clear();
        OnHealthResultsChanged();
    }
}
