using System.IO;
using System.Security.Cryptography;

namespace QuameRa.Core.Tools;

public sealed record WipeDisk(int Number, string Model, string Serial, long Size, MediaKind Kind,
    bool Removable, IReadOnlyList<string> Letters, string? Reason)
{
    public bool CanWipe => Reason == null;
    public string KindName => MediaKindText.Name(Kind);
    public string Drives => Letters.Count > 0
        ? string.Join(", ", Letters.Select(l => l.TrimEnd('\\'))) : "No Drive Letter";
    public string Name => $"Disk {Number}: {Model}";
}

/// <summary>Outcome of erasing a disk.</summary>
public sealed record DiskEraseResult(WipeMethod Method, bool FirmwareFellBack, bool? Verified,
    long Mismatches, bool Reformatted, string NewLetter)
{
    public WipeLevel Level { get; init; } = WipeLevel.Secure;
    public DiskFormat? Format { get; init; }
    /// <summary>Non-null when the volume was erased but setting up the filesystem failed.</summary>
    public string? SetupError { get; init; }
}

/// <summary>The disk was erased, but setting up the filesystem failed as well.</summary>
public sealed class PartialWipeException : IOException
{
    public PartialWipeException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Erases one whole disk: its volumes are locked and taken offline, it's overwritten (or runs its own
/// secure erase) at the level and method chosen, and diskpart cleans it and, when asked, formats it.
/// </summary>
public static class DiskEraser
{
    /// <summary>
    /// Writes bypass the system cache and go straight to the device.
    /// </summary>
    private const uint NoBuffering = 0x2000_0000;
    private const uint WriteThrough = 0x8000_0000;

    /// <summary>Erases <paramref name="disk"/>. A wipe that stops once writing began ends in a
    /// <see cref="PartialWipeException"/>, after the drive is set up again where it still can be.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static async Task<DiskEraseResult> EraseAsync(WipeDisk disk, WipeLevel level, WipeMethod method, bool verify,
        DiskFormat? format, IProgress<OverwriteProgress>? progress, IProgress<string> step, CancellationToken ct)
    {
        var chosen = WipeMethods.ForLevel(level, disk.Kind, method);
        bool began = false, wrote = false, fellBack = false;
        bool? verified = null;
        long mismatches = 0;
        var passProgress = new Relay<OverwriteProgress>(p =>
        {
            // Any byte written, or reaching a second pass, means the disk's contents have changed;
            // a stop before that leaves them as they were.
            wrote |= p.Done > 0 || p.Pass > 1;
            progress?.Report(p);
        });

        step.Report("Taking the drive's volumes offline…");
        var locks = LockVolumes(disk.Number);
        try
        {
            if (chosen is { } m)
                await Task.Run(() =>
                {
                    using var handle = DriveMedia.Native.Open($@"\\.\PhysicalDrive{disk.Number}",
                        DriveMedia.Native.GenericRead | DriveMedia.Native.GenericWrite, NoBuffering | WriteThrough);
                    if (handle.IsInvalid)
                        throw new UnauthorizedAccessException("Windows wouldn't open the disk for writing. QuameRa needs administrator rights.");

                    var passes = WipeMethods.Passes(m);
                    if (m == WipeMethod.Firmware)
                    {
                        step.Report("Running the drive's built-in secure erase…");
                        began = true;
                        // Succeeds only if the drive accepts the reinitialise request; that counts
                        // as written.
                        wrote = DriveMedia.Native.Control(handle, DriveMedia.Native.IoctlStorageReinitializeMedia);
                        // A drive that doesn't offer one is overwritten with random data instead.
                        fellBack = !wrote;
                        if (fellBack) passes = [new WipePass(null)];
                    }
                    if (passes.Count > 0)
                    {
                        // A reported length of zero or less falls back to the size.
                        var length = DriveMedia.Native.Length(handle) is > 0 and var l ? l : DriveMedia.Native.Size(handle);
                        step.Report("Overwriting the drive…");
                        began = true;
                        mismatches = Overwriter.Run(handle, length, passes, verify, passProgress, ct);
                        // Stays null when verification was not asked for.
                        verified = verify ? mismatches == 0 : null;
                    }
                    // Asks Windows to read the now-wiped partition table again.
                    DriveMedia.Native.Control(handle, DriveMedia.Native.IoctlDiskUpdateProperties);
                }, ct);
        }
        catch (Exception ex) when (began && ex is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // Reached only once writing has begun; earlier failures pass through unchanged. The
            // volumes are released before diskpart runs, and the second Unlock in the finally
            // skips these handles because they are closed by then.
            Unlock(locks);
            var now = DriveMedia.ReadDisk(disk.Number);
            // The drive is set up again only if the same drive, by serial and size, is still at
            // this number, so a removed or swapped drive is never repartitioned.
            var stillThere = now is not null && now.Serial == disk.Serial && now.Size == disk.Size;
            var setUp = false;
            if (stillThere)
            {
                step.Report("Setting the drive up again…");
                // A failed setup only leaves setUp false, so the PartialWipeException is always
                // what the caller gets.
                try { setUp = await DiskpartAsync(disk.Number, format) is null; }
                catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            throw new PartialWipeException(WipeMethods.PartialWipeText(wrote, stillThere, setUp), ex);
        }
        finally
        {
            Unlock(locks);
        }

        step.Report(format is null ? "Removing the partition data…" : "Formatting the drive…");
        var error = await DiskpartAsync(disk.Number, format);
        var reformatted = format is not null && error is null;
        // A null chosen method means nothing was overwritten; the requested method is reported.
        return new DiskEraseResult(chosen ?? method, fellBack, verified, mismatches, reformatted,
            reformatted ? LetterOf(disk.Number) : "")
        {
            Level = level,
            Format = format,
            SetupError = error,
        };
    }

    /// <summary>Runs the wipe's diskpart script; why it failed, or null.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<string?> DiskpartAsync(int number, DiskFormat? format)
    {
        // A unique name keeps runs from sharing a script file. The file is deleted even when
        // diskpart fails.
        var script = Path.Combine(Path.GetTempPath(), $"QuameRa-diskpart-{Guid.NewGuid():N}.txt");
        await File.WriteAllLinesAsync(script, WipeMethods.DiskpartScript(number, format));
        try
        {
            var quiet = new Relay<string>(_ => { });
            // The cancellation token isn't passed on, so diskpart always runs to the end.
            var run = await IntegrityCheck.RunAsync("diskpart.exe", ["/s", script], quiet, new Relay<int>(_ => { }),
                CancellationToken.None);
            return run.ExitCode == 0 ? null
                : WipeMethods.DiskpartError(string.Join("\n", run.Lines)) ?? $"diskpart stopped with code {run.ExitCode}.";
        }
        finally
        {
            File.Delete(script);
        }
    }

    /// <summary>Locks and dismounts every volume on the disk, so nothing writes to it while it's erased.</summary>
    private static List<Microsoft.Win32.SafeHandles.SafeFileHandle> LockVolumes(int number)
    {
        var handles = new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        foreach (var volume in DriveMedia.ListVolumes().Where(v => v.Disks.Contains(number)))
        {
            var h = DriveMedia.Native.Open(volume.VolumeName, DriveMedia.Native.GenericRead | DriveMedia.Native.GenericWrite);
            // Volumes that cannot be opened are skipped and stay mounted.
            if (h.IsInvalid)
            {
                h.Dispose();
                continue;
            }
            // A volume something has open can't be locked; dismounting takes it away all the same.
            DriveMedia.Native.Control(h, DriveMedia.Native.FsctlLockVolume);
            DriveMedia.Native.Control(h, DriveMedia.Native.FsctlDismountVolume);
            handles.Add(h);
        }
        return handles;
    }

    private static void Unlock(List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles)
    {
        foreach (var h in handles.Where(h => !h.IsClosed))
        {
            DriveMedia.Native.Control(h, DriveMedia.Native.FsctlUnlockVolume);
            h.Dispose();
        }
    }

    /// <summary>The letter the formatted drive came back with, or "".</summary>
    private static string LetterOf(int number) =>
        DriveMedia.ListVolumes().Where(v => v.Disks.Contains(number)).SelectMany(v => v.Paths)
            .FirstOrDefault(p => p.Length == 3) ?? "";

    /// <summary>Passes each report on at once, on the thread that makes it.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
