/*
 * Two wipes that share one pattern: mark the page busy, register a background task, BeginWipe, a
 * fresh cancellation source, and an EndWipe in finally that sets the result card's title and
 * glyph. WipeFreeSpaceAsync fills one drive's free space through FreeSpaceWiper. WipeDisksAsync
 * erases the ticked disks in turn through DiskEraser. Before each disk it checks the disk against
 * a newly read list, and afterwards it may run a check of the disk. It collects one line per disk,
 * built by ResultText. Progress goes to Percent for the current pass, to WipeStep as text, and to
 * task.Percent for the whole job.
 */
using System.IO;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed partial class WiperViewModel
{
    /// <summary>Overwrites the chosen drive's free space with the method's passes; the files on it stay.</summary>
    private async Task WipeFreeSpaceAsync()
    {
        if (SelectedDrive is not { } drive) return;
        // Only the number of passes the method uses is needed here.
        var passes = WipeMethods.Passes(Method).Count;
        if (!Dialogs.Confirm($"Overwrite the {ByteSize.Format(drive.Free)} of free space on {drive.Letter}: with {WipeMethods.Name(Method)}? " +
                             "Your files are not touched, but the drive is full while it runs.", "Wipe Free Space"))
            return;

        IsBusy = true;
        // The task is disposed when the method returns, after the finally below has run.
        using var task = BackgroundTasks.Start(this, "Wiping Free Space");
        BeginWipe(task, "Wiping Free Space", $"{drive.Display} · {WipeMethods.Name(Method)}");
        // A new source for each run; the work gets its token, and a cancellation ends the run as
        // stopped rather than failed.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var progress = new Progress<WipeProgress>(p =>
        {
            // Percent covers the current pass, and task.Percent covers all passes. For pass 2 of 3
            // at 50%, task.Percent is (2 − 1 + 0.5) × 100 / 3 = 50.
            Percent = p.BytesTotal > 0 ? 100.0 * p.BytesWritten / p.BytesTotal : 0;
            task.Percent = (p.Pass - 1 + Percent / 100) * 100 / p.Passes;
            WipeStep = $"Pass {p.Pass} of {p.Passes}: {ByteSize.Format(p.BytesWritten)} of {ByteSize.Format(p.BytesTotal)} written";
        });
        // These default to success, and each catch below replaces them.
        string title = "Free Space Wiped", glyph = GlyphDone;
        try
        {
            var root = drive.Root;
            // The wiper gets a function that reads the drive's free space anew on each call.
            var written = await Task.Run(() =>
                FreeSpaceWiper.Wipe(root, passes, () => new DriveInfo(root).AvailableFreeSpace, progress, token));
            Status = $"{ByteSize.Format(written)} written over the free space on {drive.Letter}: in {passes} {(passes == 1 ? "pass" : "passes")} " +
                     $"({WipeMethods.Standard(Method)}). The fill files are deleted again, so the space is free as before.";
            ActivityLog.Write("Drive Wiper", $"Wiped the free space on {drive.Letter}: with {WipeMethods.Name(Method)}, {ByteSize.Format(written)} written");
        }
        catch (OperationCanceledException)
        {
            // A stop is not logged as an error.
            title = "Wipe Stopped";
            glyph = GlyphStopped;
            Status = "The wipe was stopped: part of the free space was overwritten. The fill files are deleted again.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            title = "Wipe Failed";
            glyph = GlyphFailed;
            Status = "The free space couldn't be wiped: " + ex.Message;
            // Only I/O and access errors are caught here; other exceptions leave after finally
            // runs.
            ActivityLog.Error("Drive Wiper", ex);
        }
        finally
        {
            // Runs on every exit with whichever title and glyph were set last.
            EndWipe(title, glyph);
            IsBusy = false;
        }
    }

    /// <summary>Erases each ticked drive one after another, sets it up as chosen, and checks it afterwards when asked.</summary>
    private async Task WipeDisksAsync()
    {
        // Only drives that are both ticked and wipeable are taken.
        var chosen = Disks.Where(d => d.IsChecked && d.CanWipe).ToList();
        if (chosen.Count == 0) return;
        // Rights are checked before any dialog, so nobody confirms an erase that can't run.
        if (!Elevation.IsAdministrator)
        {
            Elevation.OfferRestart("Erasing a drive writes straight to the disk and sets it up again with diskpart, which needs administrator rights.");
            return;
        }
        DiskFormat? format = Format;
        // The first drive whose size doesn't suit the chosen format stops the whole job before the
        // warning.
        if (chosen.Select(r => WipeMethods.FormatProblem(r.Disk.Size, format)).FirstOrDefault(p => p != null) is { } problem)
        {
            Dialogs.Error(problem);
            return;
        }
        var names = string.Join("\n", chosen.Select(r => $"{r.Disk.Name} ({r.Size}, {r.Disk.Drives})"));
        if (!Dialogs.Warn($"Everything on {(chosen.Count == 1 ? "this drive" : $"these {chosen.Count} drives")} is destroyed and can't be recovered:\n{names}",
                chosen.Count == 1 ? "Erase This Drive?" : "Erase These Drives?", AfterText))
            return;

        IsBusy = true;
        using var task = BackgroundTasks.Start(this, chosen.Count == 1 ? "Wiping a Drive" : "Wiping Drives");
        BeginWipe(task, chosen.Count == 1 ? "Wiping a Drive" : $"Wiping {chosen.Count} Drives", "");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var lines = new List<string>();
        // stopped ends the loop after the current drive. failed only picks the closing title.
        bool stopped = false, failed = false;
        try
        {
            // Judged again right before: a drive plugged in or out since the list was read is never the one erased.
            var disks = await Task.Run(DriveWiper.ListDisks);
            // The loop checks stopped only between drives.
            for (var i = 0; i < chosen.Count && !stopped; i++)
            {
                var row = chosen[i];
                var d = row.Disk;
                var name = $"{d.Name} ({row.Size}, {d.KindName})";
                // Number, serial, model and size must all match. Any difference counts as the
                // drive being gone.
                var fresh = disks.FirstOrDefault(x => x.Number == d.Number && x.Serial == d.Serial && x.Model == d.Model && x.Size == d.Size);
                if (fresh is not { CanWipe: true })
                {
                    failed = true;
                    row.Status = "Not Wiped";
                    // The fresh list's own reason is shown when it has one.
                    lines.Add($"{name} wasn't wiped: " + (fresh?.Reason ?? "Windows no longer sees the same drive. Press Refresh and choose again."));
                    continue;
                }

                WipeGlyph = "\uE74D";
                StopName = "Stop the Wipe";
                // With several drives this ends, for example, in "Drive 2 of 3".
                WipeDrive = $"{d.Name} · {row.Size} · {d.KindName}" + (chosen.Count > 1 ? $" · Drive {i + 1} of {chosen.Count}" : "");
                row.Status = "Wiping…";
                Percent = 0;
                // A copy of i for the progress lambda, since the lambda would otherwise see the
                // loop's shared counter.
                var index = i;
                var progress = new Progress<OverwriteProgress>(p =>
                {
                    Percent = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
                    WipeStep = $"{(p.Verifying ? "Reading back" : "Writing")} pass {p.Pass} of {p.Passes} ({p.PassName}): {ByteSize.Format(p.Done)} of {ByteSize.Format(p.Total)}";
                    // For drive index 1 of 2, pass 1 of 1 at 50%: (1 + (0 + 0.5) / 1) × 100 / 2 =
                    // 75.
                    task.Percent = (index + (p.Pass - 1 + Percent / 100) / p.Passes) * 100 / chosen.Count;
                });
                try
                {
                    var result = await DiskEraser.EraseAsync(d, Level, Method, Verify, format, progress,
                        new Progress<string>(s => WipeStep = s), ct);
                    // A setup error or a failed read-back marks the job. Verified being null,
                    // meaning no read-back, does not.
                    failed |= result.SetupError != null || result.Verified == false;
                    // A failed read-back outranks a setup error in the row's status.
                    row.Status = result.Verified == false ? "Wiped, Read-Back Failed" : result.SetupError != null ? "Wiped, Not Set Up" : "Wiped";
                    var line = ResultText(name, result);
                    lines.Add(line);
                    ActivityLog.Write("Drive Wiper", line);
                    // RunCheckAsync returning null stops the remaining drives. The read-back is
                    // passed on only when one was made.
                    if (CheckAfterwards)
                        stopped = await RunCheckAsync(row, result.Verified is null ? null : new WipeReadBack(result.Mismatches),
                            i, chosen.Count, task, ct) == null;
                }
                catch (PartialWipeException ex)
                {
                    // A partial wipe caused by cancellation counts as a stop. Any other cause
                    // counts as a failure and adds its inner message.
                    stopped = ex.InnerException is OperationCanceledException;
                    failed |= !stopped;
                    row.Status = stopped ? "Wipe Stopped" : "Not Finished";
                    var line = $"{name}: {ex.Message}" + (stopped ? "" : $" ({ex.InnerException?.Message})");
                    lines.Add(line);
                    ActivityLog.Write("Drive Wiper", line);
                }
                catch (OperationCanceledException)
                {
                    // A plain cancellation adds no line for this drive.
                    stopped = true;
                    row.Status = "Not Wiped";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                               or System.ComponentModel.Win32Exception)
                {
                    // Only this drive is marked; the loop goes on to the next.
                    failed = true;
                    row.Status = "Not Wiped";
                    lines.Add($"{name} couldn't be wiped: {ex.Message}");
                    ActivityLog.Error("Drive Wiper", ex);
                }
            }
            // With no line at all, the stop came before any drive produced a result.
            Status = lines.Count > 0 ? string.Join("\n", lines) : "The wipe was stopped before any drive was written to.";
        }
        finally
        {
            // stopped outranks failed, which outranks success, for both the title and the glyph.
            EndWipe(stopped ? "Wipe Stopped" : failed ? "Wipe Finished with Problems" : chosen.Count == 1 ? "Drive Wiped" : "Drives Wiped",
                stopped ? GlyphStopped : failed ? GlyphWarning : GlyphDone);
            IsBusy = false;
        }
    }

    /// <summary>One drive's line on the result card and in the activity log.</summary>
    private static string ResultText(string name, DiskEraseResult r)
    {
        // The order matters: a firmware erase that fell back is reported as an overwrite, because
        // FirmwareFellBack is tested before the method.
        var how = r.Level == WipeLevel.Quick ? "its partition data was removed"
            : r.FirmwareFellBack ? "it offers no built-in secure erase, so it was overwritten with random data"
            : r.Method == WipeMethod.Firmware ? "it ran its built-in secure erase"
            : $"it was overwritten with {WipeMethods.Name(r.Method)} ({WipeMethods.Standard(r.Method)})";
        // Without a read-back the sentence is left out.
        var check = r.Verified switch
        {
            true => " The last pass read back exactly as written.",
            false => $" Reading the last pass back found {r.Mismatches:N0} bytes that differ.",
            null => "",
        };
        // A setup error wins over the format text. A letter such as "E:\" is shown as "E:".
        var after = r.SetupError != null ? " It couldn't be set up again: " + r.SetupError
            : r.Format is null ? " It's left with no partitions; Windows will ask to initialize it."
            : $" It's formatted {r.Format.FileSystem}" + (r.NewLetter.Length > 0 ? $" as {r.NewLetter.TrimEnd('\\')}." : ".");
        // The parts join as "name: how." followed by the optional check and the setup sentences.
        return $"{name}: {how}.{check}{after}";
    }
}
