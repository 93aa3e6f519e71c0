namespace QuameRa.Core.Tools;

using System.Buffers.Binary;
using System.Globalization;
using QuameRa.Core.Util;

/// <summary>
/// Judges whether a drive can still be trusted with data. It weighs what Windows and the drive
/// report about its health, the disk errors Windows logged against it, and what its sectors
/// showed when they were read.
/// </summary>
public static class DriveHealthCheck
{
    /// <summary>How many days back the logged disk errors are counted.</summary>
    public const int EventDays = 30;

    /// <summary>
    /// The name of the health status Windows reports for a drive. Anything other than 0 to 2
    /// means the drive didn't share one, which a drive behind a USB bridge often doesn't.
    /// </summary>
    public static string HealthName(long? status) => status switch
    {
        0 => "Healthy",
        1 => "Warning",
        2 => "Unhealthy",
        _ => "Not Shared",
    };

    /// <summary>The name of one of the operational status codes Windows lists for a drive.</summary>
    public static string OperationalName(long code) => code switch
    {
        0  => "Unknown",
        1  => "Other",
        2  => "OK",
        3  => "Degraded",
        4  => "Stressed",
        5  => "Predictive Failure",
        6  => "Error",
        7  => "Non-Recoverable Error",
        8  => "Starting",
        9  => "Stopping",
        10 => "Stopped",
        11 => "In Service",
        12 => "No Contact",
        13 => "Lost Communication",
        14 => "Aborted",
        15 => "Dormant",
        16 => "Supporting Entity in Error",
        17 => "Completed",
        _  => "Status " + code,
    };

    /// <summary>Builds the report from the disk's row and its reliability counters.</summary>
    internal static DriveHealthReport ReadReport(
        Dictionary<string, object?>? disk, Dictionary<string, object?>? counters)
    {
        // Only 1 to 149 °C is kept. A zero or an implausible reading becomes null, so the
        // temperature line is left out rather than shown wrong.
        int? Temp(string name) =>
            Field(counters, name) is { } c and > 0 and < 150 ? (int)c : null;

        // HealthStatus is kept only when it is 0 to 2, and Wear only when it is 0 to 255.
        // PowerOnHours is kept only when above zero. Any other value counts as not shared.
        return new DriveHealthReport
        {
            HealthStatus = Field(disk, "HealthStatus") is { } h and >= 0 and <= 2 ? h : null,
            OperationalStatus = Numbers(disk, "OperationalStatus"),
            ReadErrorsUncorrected = Field(counters, "ReadErrorsUncorrected"),
            WriteErrorsUncorrected = Field(counters, "WriteErrorsUncorrected"),
            ReadErrorsCorrected = Field(counters, "ReadErrorsCorrected"),
            WriteErrorsCorrected = Field(counters, "WriteErrorsCorrected"),
            WearPercent = Field(counters, "Wear") is { } wear and >= 0 and <= 255 ? (int)wear : null,
            TemperatureC = Temp("Temperature"),
            TemperatureMaxC = Temp("TemperatureMax"),
            PowerOnHours = Field(counters, "PowerOnHours") is > 0 and var hours ? hours : null,
        };
    }

    /// <summary>
    /// What a column held, whether it came back as one number or as many, because the status
    /// column may be an array. A value that can't be read as a number is dropped rather than
    /// guessed at.
    /// </summary>
    internal static IReadOnlyList<long> Numbers(Dictionary<string, object?>? row, string name)
    {
        var raw = row?.GetValueOrDefault(name);
        if (raw is null)
        {
            return Array.Empty<long>();
        }

        // A string is excluded because it is itself a sequence of chars and would otherwise be
        // read character by character.
        if (raw is System.Collections.IEnumerable many and not string)
        {
            var found = new List<long>();
            foreach (var value in many)
            {
                if (Number(value) is { } n)
                {
                    found.Add(n);
                }
            }

            return found;
        }

        return Number(raw) is { } single ? new[] { single } : Array.Empty<long>();
    }

    /// <summary>A value read as a number, or null where it isn't one.</summary>
    internal static long? Number(object? value)
    {
        try
        {
            // Strings are parsed with the invariant culture, so "1234" reads the same on every
            // machine. A value that can't be converted becomes null instead of throwing.
            return value is null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The raw value of one SMART attribute in the drive's vendor-specific data, found by its
    /// id. Null when there's no data, the id is out of range, or the drive doesn't publish the
    /// attribute, which a drive behind a USB bridge quite often doesn't.
    /// </summary>
    public static long? SmartRaw(byte[]? data, int id)
    {
        // Ids run from 1 to 255. Because id 0 is refused, a slot whose id byte is 0 can never
        // match.
        if (data is null || id is <= 0 or > 255)
        {
            return null;
        }

        // Attributes sit in 12-byte slots starting at offset 2. The loop stops at offset 362,
        // which allows at most 30 slots (2 + 30 × 12), and never runs past the array's end.
        for (var at = 2; at + 12 <= data.Length && at < 362; at += 12)
        {
            if (data[at] != id)
            {
                continue;
            }

            // One slot: the id first, the raw value from 5 on; only its low four bytes are read.
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 5, 4));
        }

        return null;
    }

    /// <summary>The report with the drive's SMART counters and its failure prediction added.</summary>
    public static DriveHealthReport WithSmart(
        DriveHealthReport report, byte[]? vendorSpecific, bool? predictsFailure) => report with
        {
            // 5 counts sectors already replaced with spares, 197 sectors waiting to be replaced,
            // 198 sectors the drive's own scan couldn't read.
            Reallocated = SmartRaw(vendorSpecific, 5),
            Pending = SmartRaw(vendorSpecific, 197),
            OfflineUncorrectable = SmartRaw(vendorSpecific, 198),
            PredictsFailure = predictsFailure,
        };

    /// <summary>
    /// Judges the drive from its report, the logged events, and the surface scan or the wipe's
    /// read-back, into a verdict, a summary, the reasons for it and the facts behind it.
    /// </summary>
    public static DriveCheckResult Judge(
        DriveHealthReport report,
        IReadOnlyList<DriveEventGroup> events,
        SurfaceScanResult? scan,
        WipeReadBack? readBack)
    {
        // The word a count of more than one asks for, so "1 sectors" doesn't turn up.
        static string Plural(long count, string one, string many) => count == 1 ? one : many;

        // Any entry in bad makes the verdict Failing; otherwise any entry in worn makes it
        // Warning.
        var bad = new List<string>();
        var worn = new List<string>();

        if (report.HealthStatus == 2)
        {
            bad.Add("Windows reports this drive as Unhealthy.");
        }
        else if (report.HealthStatus == 1)
        {
            worn.Add("Windows reports a warning for this drive.");
        }

        if (report.PredictsFailure == true)
        {
            bad.Add("The drive's own self-monitoring predicts it will fail.");
        }

        // Codes 5 and 7 make the drive Failing. The milder codes are only listed when neither of
        // those is present, so a drive showing both a 5 and a 3 names only the 5.
        if (report.OperationalStatus.Any(c => c is 5 or 7))
        {
            bad.Add("Windows lists the drive as "
                + string.Join(", ", report.OperationalStatus.Where(c => c is 5 or 7).Select(OperationalName)) + ".");
        }
        else if (report.OperationalStatus.Any(c => c is 3 or 4 or 6 or 12 or 13 or 16))
        {
            worn.Add("Windows lists the drive as "
                + string.Join(", ", report.OperationalStatus.Where(c => c is 3 or 4 or 6 or 12 or 13 or 16).Select(OperationalName)) + ".");
        }

        // A null counter compares as false here, so a drive that didn't report Pending adds no
        // reason at all. The same holds for the comparisons below.
        if (report.Pending > 0)
        {
            bad.Add(report.Pending.Value.ToString("N0") + " " + Plural(report.Pending.Value, "sector is", "sectors are")
                + " waiting to be replaced because " + Plural(report.Pending.Value, "it", "they") + " couldn't be read.");
        }

        if (report.OfflineUncorrectable > 0)
        {
            // What the drive's own scan found, not this program's reading of its data.
            bad.Add($"The drive's own scan found {report.OfflineUncorrectable.Value:N0} "
                + Plural(report.OfflineUncorrectable.Value, "sector", "sectors") + " it couldn't read.");
        }

        if (report.Reallocated > 0)
        {
            worn.Add($"{report.Reallocated.Value:N0} worn "
                + Plural(report.Reallocated.Value, "sector was", "sectors were") + " already replaced with spares.");
        }

        if (report.UncorrectedErrors > 0)
        {
            worn.Add($"The drive counted {report.UncorrectedErrors.Value:N0} read or write "
                + Plural(report.UncorrectedErrors.Value, "error", "errors") + " it couldn't correct.");
        }

        // Two tiers of wear: 100% or more reads as used up, and 90–99% is stated as a share, e.g.
        // 95 gives "95% of its rated life is used up."
        if (report.WearPercent >= 100)
        {
            worn.Add($"It has used up its rated life ({report.WearPercent}% worn).");
        }
        else if (report.WearPercent >= 90)
        {
            worn.Add($"{report.WearPercent}% of its rated life is used up.");
        }

        // 70 °C and above counts as running hot.
        if (report.TemperatureC >= 70)
        {
            worn.Add($"It's running hot ({report.TemperatureC} °C).");
        }

        // What Windows logged against it. Disk errors (bad blocks, failed reads or writes) are
        // counted apart from the rest, since unplugging a drive without ejecting it is logged too.
        var diskErrors = events.Where(e => e.Source == "Disk" && e.EventId is 7 or 51 or 52 or 154)
                               .Sum(e => e.Count);
        // Everything logged that isn't a Disk 7/51/52/154 event. It is only mentioned when there
        // are no serious disk errors, so the milder wording never hides them.
        var plugEvents = events.Sum(e => e.Count) - diskErrors;
        if (diskErrors > 0)
        {
            worn.Add($"Windows logged {diskErrors} serious disk {Plural(diskErrors, "error", "errors")} for it in the last {EventDays} days (bad blocks or failed reads or writes).");
        }
        else if (plugEvents > 0)
        {
            worn.Add($"Windows logged {plugEvents} disk {Plural(plugEvents, "problem", "problems")} for it in the last {EventDays} days. Unplugging a drive without ejecting it shows up here too.");
        }

        // What the sectors themselves showed; a drive behind a USB bridge often reports nothing.
        if (readBack is not null && readBack.Mismatches > 0)
        {
            bad.Add($"{readBack.Mismatches:N0} {Plural(readBack.Mismatches, "byte", "bytes")} didn't read back as written during the wipe. This drive is failing; don't trust it with data.");
        }

        if (scan is not null)
        {
            var stopped = scan.Unreadable.Count;
            var slow = scan.Slow.Count;
            if (stopped > 0)
            {
                bad.Add($"{stopped} unreadable {Plural(stopped, "area", "areas")} "
                    + $"({ByteSize.Format(DriveRanges.Bytes(scan.Unreadable))}, at {DriveRanges.Where(scan.Unreadable, 3)}): this drive is failing; don't trust it with data."
                    + (scan.GaveUp ? " The scan stopped early because so much of it couldn't be read." : ""));
            }

            if (slow > 0)
            {
                worn.Add($"{slow} {Plural(slow, "area", "areas")} read unusually slowly (at {DriveRanges.Where(scan.Slow, 3)}). The drive had to retry, which can mean it's starting to wear out, or another program was using it.");
            }

            // Stopped without finishing or giving up means cancelled part way, so only a partial
            // read is reported.
            if (!scan.Finished && !scan.GaveUp)
            {
                worn.Add($"The surface scan was stopped after {ByteSize.Format(scan.Read)} of {ByteSize.Format(scan.Total)}, so only part of the drive was read.");
            }
        }

        // Healthy needs something to rest on: a shared report, a read-back, or a scan that read at
        // least one byte. An unshared report with no sectors read is NotChecked, even with no
        // problems found.
        var anything = report.Shared || readBack is not null || (scan is not null && scan.Read > 0);
        var verdict = bad.Count > 0 ? DriveVerdict.Failing
                    : worn.Count > 0 ? DriveVerdict.Warning
                    : anything ? DriveVerdict.Healthy
                    : DriveVerdict.NotChecked;

        // The bad reasons come before the worn ones, so the first reason is always the most
        // serious. Drive Details labels that first reason "Why".
        var reasons = bad.Concat(worn).ToList();
        var summary = verdict switch
        {
            DriveVerdict.Failing => "This drive is failing. Don't trust it with data; replace it, or keep only copies of files on it.",
            DriveVerdict.Warning => "This drive works, but something is worth watching. Keep a backup of anything you put on it.",
            DriveVerdict.Healthy => readBack is not null
                ? "No problems found. The wipe wrote every sector and read it back without a mismatch, so that counts as the surface test."
                : scan is { Finished: true }
                    ? "No problems found. Every sector was read without errors."
                    : "No problems found in what the drive shared.",
            _ => "Windows didn't share this drive's health, and its sectors weren't read.",
        };

        // A Healthy verdict on an unshared report rests on the sectors alone, and this reason says
        // so.
        if (verdict == DriveVerdict.Healthy && !report.Shared)
        {
            reasons.Add("The drive didn't share its own health report through Windows (common for USB drives), so only its sectors were checked.");
        }

        return new DriveCheckResult(verdict, summary, reasons, Facts(report, events, scan, readBack));
    }

    /// <summary>The figures behind the verdict, one labelled line each.</summary>
    public static List<string> Facts(
        DriveHealthReport report, IReadOnlyList<DriveEventGroup> events, SurfaceScanResult? scan,
        WipeReadBack? readBack)
    {
        var facts = new List<string> { "Health: " + report.HealthName };
        if (report.OperationalStatus.Count > 0)
        {
            facts.Add("Status: " + string.Join(", ", report.OperationalStatus.Select(OperationalName)));
        }

        if (report.UncorrectedErrors is { } bad)
        {
            facts.Add($"Uncorrected Errors: {bad:N0}");
        }

        if (report.CorrectedErrors is { } fixedErrors)
        {
            facts.Add($"Corrected Errors: {fixedErrors:N0}");
        }

        if (report.WearPercent is { } wear)
        {
            facts.Add($"Wear: {wear}%");
        }

        if (report.TemperatureC is { } temp)
        {
            facts.Add($"Temperature: {temp} °C" + (report.TemperatureMaxC is { } hot && hot > temp ? $" (highest {hot} °C)" : ""));
        }

        if (report.PowerOnHours is { } hours)
        {
            facts.Add($"Powered On: {hours:N0} h");
        }

        if (report.Reallocated is { } moved)
        {
            facts.Add($"Replaced Sectors: {moved:N0}");
        }

        if (report.Pending is { } waiting)
        {
            facts.Add($"Pending Sectors: {waiting:N0}");
        }

        if (report.OfflineUncorrectable is { } uncorrectable)
        {
            facts.Add($"Uncorrectable Sectors: {uncorrectable:N0}");
        }

        // This total includes the unplug events as well as the serious disk errors.
        facts.Add($"Logged Errors ({EventDays} Days): {events.Sum(e => e.Count)}");

        if (readBack is not null)
        {
            facts.Add("Surface: Written and Read Back by the Wipe");
        }
        else if (scan is not null)
        {
            facts.Add($"Surface: {ByteSize.Format(scan.Read)} Read in {ProgressClock.FormatElapsed(scan.Took)}"
                + (scan.TypicalMegabytesPerSecond is { } speed ? $", about {speed:0} MB/s" : ""));
        }

        return facts;
    }

    /// <summary>The drive's verdict the way a person would write it down.</summary>
    public static List<string> ReportLines(string drive, DriveCheckResult result)
    {
        // The blank line after the summary is always there. A second blank line is added only when
        // there are reasons to separate from the facts.
        var lines = new List<string>
        {
            drive,
            "Verdict: " + result.VerdictName,
            result.Summary,
            "",
        };
        lines.AddRange(result.Reasons.Select(r => "- " + r));
        if (result.Reasons.Count > 0)
        {
            lines.Add("");
        }

        lines.AddRange(result.Facts);
        return lines;
    }

    /// <summary>
    /// Reads the report and, when the drive isn't being wiped, reads every sector it has. Off the
    /// caller's thread, and long: a whole drive read end to end.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Task<DriveCheckResult> CheckAsync(
        int number, WipeReadBack? readBack, IProgress<string> status, IProgress<SurfaceProgress>? progress,
        CancellationToken ct) => Task.Run(() => Check(number, readBack, status, progress, ct));

    /// <remarks>
    /// Reads the health report, then the logged events, then, unless the wipe already read the
    /// drive back, every sector.
    /// </remarks>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static DriveCheckResult Check(
        int number, WipeReadBack? readBack, IProgress<string> status, IProgress<SurfaceProgress>? progress,
        CancellationToken ct)
    {
        status.Report("Reading the drive's own health report…");
        var report = ReadReport(number);
        // Cancellation is checked between stages. Only ScanDisk is passed the token and can stop
        // mid-way.
        ct.ThrowIfCancellationRequested();

        // When the event log can't be read, the drive is judged without it.
        status.Report($"Reading the disk errors Windows logged in the last {EventDays} days…");
        var readout = IntegrityCheck.QueryEvents(IntegrityCheck.DriveEventQueryArgs(EventDays));
        var events = readout is null ? new List<DriveEventGroup>() : IntegrityCheck.ParseDriveEvents(readout, number);
        ct.ThrowIfCancellationRequested();

        SurfaceScanResult? scan = null;
        // A wipe's read-back already covered every sector, so the surface scan is skipped.
        if (readBack is null)
        {
            status.Report("Reading every sector…");
            try
            {
                scan = ScanDisk(number, progress, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes to the caller unchanged instead of becoming a partial
                // result.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The disk vanishing half way through (unplugged, or the adapter dropping) is
                // itself a result worth reporting, not a reason to discard the health report.
                var partial = Judge(report, events, null, null);
                // The verdict rests on the report and the logged events only. The scan's failure
                // message is added as the last reason.
                return partial with { Reasons = partial.Reasons.Append("The surface scan couldn't run: " + ex.Message).ToList() };
            }
        }

        return Judge(report, events, scan, readBack);
    }

    /// <remarks>
    /// Opened for reading only; this runs only when the disk isn't being wiped.
    /// </remarks>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static SurfaceScanResult ScanDisk(int number, IProgress<SurfaceProgress>? progress, CancellationToken ct)
    {
        // The disk is opened with read access only, no write flag.
        const uint Read = 0x8000_0000;
        const uint Unbuffered = 0x2000_0000;

        using var disk = DriveMedia.Native.Open($@"\\.\PhysicalDrive{number}", Read, Unbuffered);
        // Throws a kind that Check turns into a partial result, not a crash.
        if (disk.IsInvalid)
        {
            throw new UnauthorizedAccessException("Windows wouldn't open the disk for reading. QuameRa needs administrator rights.");
        }

        // A length of zero or less falls back to the size the drive reports.
        var total = DriveMedia.Native.Length(disk);
        if (total <= 0)
        {
            total = DriveMedia.Native.Size(disk);   // for a drive that won't say how long it is
        }

        return SurfaceScan.Run(disk, total, progress, ct);
    }

    /// <summary>The drive's own health report for a given disk.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static DriveHealthReport ReadReport(int number)
    {
        var id = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var (disks, counters) = IntegrityCheck.ReadStorageRows();
        // DeviceId is compared as text against the invariant digits of the number. The reliability
        // counters are keyed by the same string.
        var disk = disks.FirstOrDefault(d => SystemDetails.Text(d, "DeviceId") == id);
        // If the disk has no counter row, counter stays null and every counter field in the report
        // comes out null.
        counters.TryGetValue(id, out var counter);
        var report = ReadReport(disk, counter);

        // The SMART counters and the failure prediction come from the drive through a separate query.
        var (data, predicts) = ReadSmart(number);
        return WithSmart(report, data, predicts);
    }

    /// <summary>
    /// The drive's SMART data and whether it predicts its own failure, matched by its PNP device
    /// id. Nothing if the disk won't say which device it is or the driver doesn't answer, which
    /// is common for USB drives.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static (byte[]? VendorSpecific, bool? PredictsFailure) ReadSmart(int number)
    {
        // The first row that has a PNPDeviceID is used. Without one, no SMART query is made.
        var pnp = SystemDetails.Query(
                $"SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index = {number}", @"root\cimv2")
            .Select(r => SystemDetails.Text(r, "PNPDeviceID"))
            .FirstOrDefault(p => p is not null);
        if (pnp is null)
        {
            return (null, null);
        }

        // Matched by prefix, case-insensitively, so an instance name that continues past the
        // device id still counts as this drive's.
        bool Owns(Dictionary<string, object?> r) =>
            SystemDetails.Text(r, "InstanceName")?.StartsWith(pnp, StringComparison.OrdinalIgnoreCase) == true;

        var predict = SystemDetails.Query(
                "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData",
                @"root\wmi")
            .FirstOrDefault(Owns);
        // VendorSpecific is only used when it came back as a byte array. Any other shape is
        // treated as no SMART data.
        var data = predict?.GetValueOrDefault("VendorSpecific") as byte[];

        var status = SystemDetails.Query(
                "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus",
                @"root\wmi")
            .FirstOrDefault(Owns);
        // Only a real bool counts; anything else leaves the prediction unknown.
        bool? predicts = status?.GetValueOrDefault("PredictFailure") is bool b ? b : null;

        return (data, predicts);
    }

    /// <summary>One column of a row read as a number: null where the row or the value is missing or isn't a number.</summary>
    internal static long? Field(Dictionary<string, object?>? row, string name) => Number(row?.GetValueOrDefault(name));
}
