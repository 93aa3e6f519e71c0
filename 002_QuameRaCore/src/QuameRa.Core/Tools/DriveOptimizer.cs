using System.Runtime.Versioning;

namespace QuameRa.Core.Tools;

/// <summary>
/// Defrag and TRIM through Windows' own optimizer (defrag.exe): hard drives are defragmented, SSDs
/// trimmed, and flash drives and network drives left alone.
/// </summary>
public static class DriveOptimizer
{
    /// <summary>Every ready drive with a letter, local or on the network, with what optimizing it does.</summary>
    public static List<OptimizeDrive> ListDrives()
    {
        var drives = new List<OptimizeDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network) || !d.IsReady) continue;
                var kind = d.DriveType == DriveType.Network ? MediaKind.Network : KindOf(d.Name);
                drives.Add(new OptimizeDrive(d.Name, d.VolumeLabel, d.DriveFormat, kind, d.TotalSize,
                    d.AvailableFreeSpace, ActionFor(kind)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return drives;
    }

    /// <summary>What the drive is, from the disk under it; Unknown when it lies on several or none.</summary>
    private static MediaKind KindOf(string root)
    {
        try { return DriveMedia.DiskOf(root)?.Kind ?? MediaKind.Unknown; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EntryPointNotFoundException) { return MediaKind.Unknown; }
    }

    /// <summary>What Windows' optimizer does to a drive of this kind.</summary>
    public static OptimizeAction ActionFor(MediaKind kind) => kind switch
    {
        MediaKind.HardDrive => OptimizeAction.Defragment,
        MediaKind.Ssd or MediaKind.NvmeSsd => OptimizeAction.Trim,
        MediaKind.FlashDrive or MediaKind.Network => OptimizeAction.NotNeeded,
        _ => OptimizeAction.WindowsDecides,
    };

    /// <summary>Analyzes a drive; the percent fragmented, or null when defrag didn't say.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task<int?> AnalyzeAsync(OptimizeDrive drive, IProgress<int> percent, CancellationToken ct)
    {
        var run = await RunAsync(drive, "/A", percent, new Progress<string>(_ => { }), ct);
        if (run.ExitCode != 0) throw new InvalidOperationException(Failure(run));
        return Fragmented(run.Lines);
    }

    /// <summary>Runs the optimization that suits the drive (/O: defragment or retrim); defrag's exit code.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task<int> OptimizeAsync(OptimizeDrive drive, IProgress<int> percent, IProgress<string> step,
        CancellationToken ct) => (await RunAsync(drive, "/O", percent, step, ct)).ExitCode;

    private static Task<ToolRun> RunAsync(OptimizeDrive drive, string what, IProgress<int> percent,
        IProgress<string> step, CancellationToken ct)
    {
        // The report's own percentages (fragmented space) are not progress.
        var lines = new Progress<string>(line =>
        {
            step.Report(line);
            if (!IsFragmentLine(line) && IntegrityCheck.PercentOf(line) is { } p) percent.Report(p);
        });
        return IntegrityCheck.RunAsync("defrag.exe", [drive.Letter + ":", what, "/U", "/V"], lines,
            new Progress<int>(_ => { }), ct);
    }

    /// <summary>
    /// The percent fragmented in defrag's analysis ("Total fragmented space = 12%"): the first line
    /// about fragments that ends in a percentage. Null when there is none.
    /// </summary>
    public static int? Fragmented(IEnumerable<string> lines) =>
        lines.Where(IsFragmentLine).Select(IntegrityCheck.PercentOf).FirstOrDefault(p => p is not null);

    private static bool IsFragmentLine(string line) =>
        line.Contains("fragment", StringComparison.OrdinalIgnoreCase) && line.TrimEnd().EndsWith('%');

    /// <summary>What defrag said when it failed: its last line that isn't the banner.</summary>
    private static string Failure(ToolRun run) =>
        run.Lines.LastOrDefault(l => !l.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                                     && !l.StartsWith("Copyright", StringComparison.OrdinalIgnoreCase))
        ?? $"Windows' optimizer stopped with code {run.ExitCode}.";
}
