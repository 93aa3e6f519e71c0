/*
 * Gathers one disk's descriptors from the Windows Storage WMI classes, its partitions with their
 * volume details, its health report and its logged disk events into a DriveDetailsInfo, then turns
 * that into titled sections of name/value lines and a plain-text report. Read runs three queries
 * filtered by disk number and maps each partition row through ReadPartition and then WithVolume.
 * If the drive can't be asked, Read uses an empty health report instead. Sections calls
 * DriveHealthCheck.Judge with the same report and events, so its summary agrees with Check Drive's
 * judgement without a surface scan. Text renders whatever sections it is handed. Values Windows
 * didn't give show as NotShared or are left out.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using QuameRa.Core.Util;

namespace QuameRa.Core.Tools;

/// <summary>
/// Drive Details: everything about one drive in one place. Check Drive judges its health
/// from SMART and the System log; Drive Details puts that beside Windows' own drive
/// descriptors - what the drive is called, how its sectors are counted, how it connects,
/// whether it is online and writable.
/// </summary>
public static partial class DriveDetails
{
    /// <summary>
    /// Shown wherever a value is missing. The naming switches below also return it for null or
    /// unrecognised codes.
    /// </summary>
    public const string NotShared = "Not Shared";

    // The GPT partition types Windows names.
    private static readonly Dictionary<string, string> GptKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["c12a7328-f81f-11d2-ba4b-00a0c93ec93b"] = "EFI System",
        ["e3c9e316-0b5c-4db8-817d-f92df00215ae"] = "Microsoft Reserved",
        ["ebd0a0a2-b9e5-4433-87c0-68b6b72699c7"] = "Basic Data",
        ["de94bba4-06d1-4d40-a16a-bfd50179d6ac"] = "Recovery",
        ["5808c8aa-7e8f-42e0-85d2-e1e90434cfb3"] = "Dynamic Disk Data",
        ["af9b60a0-1431-4f62-bc68-3311714a69ad"] = "Dynamic Disk Data",
        ["e75caf8f-f680-4cee-afa3-b001e56efc2d"] = "Storage Spaces",
    };

    /// <summary>
    /// Null and any code outside 0–2 give NotShared, so "None (Uninitialized)" appears only when
    /// Windows actually reported 0.
    /// </summary>
    public static string PartitionStyleName(long? style) => style switch
    {
        1 => "MBR",
        2 => "GPT",
        0 => "None (Uninitialized)",
        _ => NotShared,
    };

    /// <summary>
    /// Null, 14, 0 and codes above 18 have no case here and fall through to NotShared.
    /// </summary>
    public static string BusName(long? bus) => bus switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "FireWire",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD Card",
        13 => "MMC",
        15 => "Virtual Disk",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "Storage Class Memory",
        _ => NotShared,
    };

    /// <summary>What Windows calls a partition of a given type (PARTITION_INFORMATION_GPT::PartitionType
    /// or the MBR byte).</summary>
    public static string PartitionKind(string? gptType, long? mbrType)
    {
        // A GPT type, when present, decides the name, and the MBR byte is then ignored. Braces and
        // surrounding spaces are stripped, so "{EBD0A0A2-...}" still matches, case-insensitively.
        if (!string.IsNullOrWhiteSpace(gptType))
        {
            // Named the way Windows dialogs name these partitions.
            return GptKinds.TryGetValue(gptType.Trim().Trim('{', '}'), out var name) ? name : "Other";
        }
        // Reached only without a GPT type. A null mbrType matches no case and gives "Other".
        return mbrType switch
        {
            0x01 or 0x04 or 0x06 or 0x0E => "FAT",
            0x07 => "Basic Data",
            0x0B or 0x0C => "FAT32",
            0x27 => "Recovery",
            0x42 => "Dynamic Disk Data",
            0xEE => "GPT Protective",
            0xEF => "EFI System",
            _ => "Other",
        };
    }

    // --- naming ----------------------------------------------------------------

    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// Digit-grouped in the user's culture, e.g. 1234567 becomes "1,234,567" under en-US.
    /// </summary>
    private static string N(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Pairs the formatted size with the exact byte count in parentheses.
    /// </summary>
    private static string Size(long bytes) => $"{ByteSize.Format(bytes)} ({N(bytes)} bytes)";

    /// <summary>"D: ... NTFS ... named ..., with the size and what is left of it."</summary>
    public static string PartitionText(DrivePartition p)
    {
        var parts = new List<string>();
        // ReadPartition stores letters as "D:". TrimEnd only matters if a trailing backslash is
        // present.
        if (p.Letter is { Length: > 0 } letter)
        {
            parts.Add(letter.TrimEnd('\\'));
        }
        // Kind and size are always added, so a partition with no letter, file system or label
        // still reads "kind · size".
        parts.Add(p.Kind);
        if (p.FileSystem is { Length: > 0 } fs)
        {
            parts.Add(fs);
        }
        if (p.Label is { Length: > 0 } label)
        {
            parts.Add($"Named \"{label}\"");
        }
        // Free is set only by WithVolume for a ready volume, so partitions without a mounted
        // letter show their size alone.
        parts.Add(ByteSize.Format(p.Size) + (p.Free is { } free ? $" ({ByteSize.Format(free)} free)" : ""));
        // For example: D: · Basic Data · NTFS · Named "Data" · size (free free).
        return string.Join(" · ", parts);
    }

    // --- building the sections -------------------------------------------------

    /// <summary>The Drive Details report as sections of name/value lines. The summary
    /// section repeats what Check Drive would say, so the report stands on its own.</summary>
    public static List<DriveDetailSection> Sections(DriveDetailsInfo info)
    {
        var disk = info.Disk;
        var report = info.Report;
        // A null Events (log unreadable) is judged as no events here. The event section further
        // down still tells the two cases apart.
        var events = info.Events ?? Array.Empty<DriveEventGroup>();

        // No scan and no read-back are passed, so the verdict rests only on the report and the
        // events. An unshared report with nothing bad or worn comes out NotChecked.
        var verdict = DriveHealthCheck.Judge(report, events, null, null);
        var summary = new List<DriveDetailLine> { new("Verdict", verdict.VerdictName) };
        // Only the first reason is labelled "Why". Later ones get an empty name, which Text prints
        // as indented continuation lines.
        summary.AddRange(verdict.Reasons.Select((reason, i) => new DriveDetailLine(i == 0 ? "Why" : "", reason)));

        var sections = new List<DriveDetailSection>
        {
            new("Summary", summary, verdict.Summary + " Check Drive in Step 4 also reads every sector, without writing anything.")
        };

        var drive = new List<DriveDetailLine>
        {
            new("Model", disk.Model),
            new("Serial Number", string.IsNullOrWhiteSpace(disk.Serial) ? NotShared : disk.Serial.Trim()),
        };
        if (SerialText.IsDriveId(disk.Serial))
        {
            // The serial is the descriptor Windows gives the drive, not what the label
            // on the card or enclosure says.
            drive.Add(new DriveDetailLine("", "This is the ID Windows gives the drive; the serial number on its label may differ."));
        }
        // Skipped when the model already contains the vendor name, compared case-insensitively, so
        // a model like "Vendor X1" doesn't repeat it.
        if (info.Manufacturer is { Length: > 0 } vendor && !disk.Model.Contains(vendor, StringComparison.OrdinalIgnoreCase))
        {
            drive.Add(new DriveDetailLine("Manufacturer", vendor));
        }
        drive.Add(new DriveDetailLine("Type", disk.KindName));
        drive.Add(new DriveDetailLine("Connection", BusName(info.BusType)));
        drive.Add(new DriveDetailLine("Removable", YesNo(disk.Removable)));
        drive.Add(new DriveDetailLine("Size", Size(disk.Size)));
        drive.Add(new DriveDetailLine("Firmware Version", info.Firmware is { Length: > 0 } fw ? fw : NotShared));
        // Appears only for a positive logical size. The physical size is added only when it is
        // positive and differs, e.g. 512 and 4096 give "512 bytes (4,096 bytes physical)".
        if (info.LogicalSectorSize is > 0 and var logical)
        {
            drive.Add(new DriveDetailLine("Sector Size", info.PhysicalSectorSize is > 0 and var physical && physical != logical
                ? $"{N(logical)} bytes ({N(physical)} bytes physical)"
                : $"{N(logical)} bytes"));
        }
        // Zero and 0xFFFFFFFF are both left out; only values strictly between them are shown as
        // RPM.
        if (info.SpindleSpeed is > 0 and < 0xFFFFFFFFu)
        {
            drive.Add(new DriveDetailLine("Spindle Speed", $"{N(info.SpindleSpeed.Value)} RPM"));
        }
        // Invariant culture keeps the number ungrouped, the same form Read puts into its queries.
        drive.Add(new DriveDetailLine("Disk Number", disk.Number.ToString(CultureInfo.InvariantCulture)));
        sections.Add(new DriveDetailSection("Drive", drive));

        var layout = new List<DriveDetailLine>
        {
            new("Partition Style", PartitionStyleName(info.PartitionStyle)),
            new("Drive Letters", disk.Drives),
        };
        // Online and Read-Only rows appear only when MSFT_Disk returned a real boolean. Online is
        // the inverse of IsOffline.
        if (info.IsOffline is { } offline)
        {
            layout.Add(new DriveDetailLine("Online", YesNo(!offline)));
        }
        if (info.IsReadOnly is { } readOnly)
        {
            layout.Add(new DriveDetailLine("Read-Only", YesNo(readOnly)));
        }
        // When the disk can't be wiped, its own reason follows "No: ".
        layout.Add(new DriveDetailLine("Can Be Wiped", disk.CanWipe ? "Yes" : "No: " + disk.Reason));
        if (info.Partitions.Count == 0)
        {
            // "None" is said only for partition style 0. For MBR, GPT or an unknown style, an
            // empty list is reported as NotShared.
            layout.Add(new DriveDetailLine("Partitions", info.PartitionStyle == 0 ? "None" : NotShared));
        }
        // Ordered by partition number, whatever order the query returned.
        foreach (var p in info.Partitions.OrderBy(p => p.Number))
        {
            layout.Add(new DriveDetailLine($"Partition {p.Number}", PartitionText(p)));
        }
        sections.Add(new DriveDetailSection("Layout", layout));

        // --- health -------------------------------------------------------------
        var health = new List<DriveDetailLine> { new("Health", report.HealthName) };
        if (report.OperationalStatus.Count > 0)
        {
            health.Add(new DriveDetailLine("Status",
                string.Join(", ", report.OperationalStatus.Select(DriveHealthCheck.OperationalName))));
        }
        if (report.PredictsFailure is { } predicted)
        {
            health.Add(new DriveDetailLine("Predicts a Failure", YesNo(predicted)));
        }
        if (report.TemperatureC is { } temp)
        {
            health.Add(new DriveDetailLine("Temperature", $"{temp} °C" +
                (report.TemperatureMaxC is { } max && max > temp ? $" (highest {max} °C)" : "")));
        }
        if (report.WearPercent is { } wear)
        {
            health.Add(new DriveDetailLine("Wear", $"{wear}% of its rated life used"));
        }
        if (report.PowerOnHours is { } hours)
        {
            health.Add(new DriveDetailLine("Powered On", $"{N(hours)} hours"));
        }
        // The row appears when either count is known, and Errors joins only the known ones, e.g. 0
        // uncorrected and a null corrected count give "0 uncorrected".
        if (report.ReadErrorsUncorrected is not null || report.ReadErrorsCorrected is not null)
        {
            health.Add(new DriveDetailLine("Read Errors", Errors(report.ReadErrorsUncorrected, report.ReadErrorsCorrected)));
        }
        if (report.WriteErrorsUncorrected is not null || report.WriteErrorsCorrected is not null)
        {
            health.Add(new DriveDetailLine("Write Errors", Errors(report.WriteErrorsUncorrected, report.WriteErrorsCorrected)));
        }
        if (report.Reallocated is { } replaced)
        {
            health.Add(new DriveDetailLine("Replaced Sectors", N(replaced)));
        }
        if (report.Pending is { } pending)
        {
            health.Add(new DriveDetailLine("Pending Sectors", N(pending)));
        }
        if (report.OfflineUncorrectable is { } uncorrectable)
        {
            health.Add(new DriveDetailLine("Uncorrectable Sectors", N(uncorrectable)));
        }
        // Only one note is chosen, in this order: an unshared report, then missing administrator
        // rights, then a shared report that produced only the Health line (count 1). Otherwise
        // there is no note.
        var healthNote = !report.Shared
            ? "The drive doesn't share its own health report through Windows. This is common for USB drives and memory cards."
            : !info.Administrator
                ? "Error counts, wear, temperature and the self-monitoring (SMART) values need administrator rights, so some may be missing."
                : health.Count == 1 ? "The drive shares only its overall health, no counts." : null;
        sections.Add(new DriveDetailSection("Health", health, healthNote));

        // --- event log ----------------------------------------------------------
        var eventLines = new List<DriveDetailLine>();
        // Null Events leaves the lines empty and the note below says the log couldn't be read. An
        // empty list instead gives an explicit "None" row.
        if (info.Events is { } windowEvents)
        {
            foreach (var group in windowEvents)
            {
                // One line per group, e.g. "Disk 7" with "3× (last ...): meaning".
                eventLines.Add(new DriveDetailLine($"{group.Source} {group.EventId}",
                    $"{group.Count}× (last {group.LastText}): {group.Meaning}"));
            }
            if (windowEvents.Count == 0)
            {
                eventLines.Add(new DriveDetailLine("Errors", "None"));
            }
        }
        // Always added, even when empty, so the title naming the EventDays window (30) always
        // shows.
        sections.Add(new DriveDetailSection(
            $"Disk Errors Windows Logged (Last {DriveHealthCheck.EventDays} Days)",
            eventLines,
            info.Events is null ? "The System log couldn't be read." : null));

        return sections;

        // Joins the uncorrected and corrected counts the drive reported.
        static string Errors(long? uncorrected, long? corrected)
        {
            // Missing counts become null slots that the Where below drops, so ", " appears only
            // between two present counts.
            string[] counts =
            [
                uncorrected is { } uncorrectedCount ? N(uncorrectedCount) + " uncorrected" : null!,
                corrected is { } correctedCount ? N(correctedCount) + " corrected" : null!,
            ];
            return string.Join(", ", counts.Where(c => c is not null));
        }
    }

    /// <summary>The plain-text report.</summary>
    public static string Text(DriveDetailsInfo info, IEnumerable<DriveDetailSection> sections)
    {
        var sb = new StringBuilder();
        // The whole report uses CRLF line endings and starts with the disk's name.
        sb.Append("Drive Details: ").Append(info.Disk.Name).Append("\r\n");
        foreach (var section in sections)
        {
            sb.Append("\r\n").Append(section.Title).Append("\r\n");
            foreach (var line in section.Lines)
            {
                // Named lines print as "  Name: Value". Unnamed ones are indented four spaces so
                // they sit under the value above, as the extra "Why" reasons do.
                sb.Append(line.Name.Length > 0 ? "  " + line.Name + ": " + line.Value : "    " + line.Value);
                sb.Append("\r\n");
            }
            if (section.Note is { Length: > 0 } note)
            {
                // A section's note, if any, follows its lines at a two-space indent.
                sb.Append("  ").Append(note).Append("\r\n");
            }
        }
        return sb.ToString();
    }

    // --- reading ----------------------------------------------------------------

    /// <summary>One partition row from MSFT_Partition.</summary>
    internal static DrivePartition? ReadPartition(Dictionary<string, object?> row)
    {
        // Rows without a readable PartitionNumber give null, which Read drops through OfType.
        if (Number(row.GetValueOrDefault("PartitionNumber")) is not { } number)
        {
            return null;
        }
        // DriveLetter comes back as a char or as an empty string when there is none.
        var letter = row.GetValueOrDefault("DriveLetter") switch
        {
            char c => c,
            string s => s.Length > 0 ? s[0] : (char?)null,
            var value => Number(value) is > 0 and < 128 && Number(value) is { } code
                ? (char)code : (char?)null,
        };
        // Only ASCII letters become an uppercased "X:". A numeric code from 1 to 127 is cast to a
        // char first, so zero, out-of-range codes or non-letters leave the partition without a
        // letter.
        string? drive = letter is { } l && char.IsAsciiLetter(l)
            ? $"{char.ToUpperInvariant(l)}:" : null;
        // A blank GptType is passed on as null, so PartitionKind falls back to MbrType.
        var gpt = row.GetValueOrDefault("GptType")?.ToString();
        // A missing Size becomes 0. File system, label and free space are left for WithVolume to
        // fill.
        return new DrivePartition(
            (int)number,
            Number(row.GetValueOrDefault("Size")) ?? 0,
            drive,
            PartitionKind(string.IsNullOrWhiteSpace(gpt) ? null : gpt,
                Number(row.GetValueOrDefault("MbrType"))));
    }

    private static long? Number(object? value) => DriveHealthCheck.Number(value);

    /// <summary>
    /// Only an actual bool counts. A missing row, a missing column or any other type gives null,
    /// which hides the matching line in Sections.
    /// </summary>
    private static bool? Flag(Dictionary<string, object?>? row, string name) =>
        row?.GetValueOrDefault(name) is bool b ? b : null;

    /// <summary>
    /// Everything about <paramref name="disk"/>: its Windows descriptors, its health
    /// report and the Windows log about it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static DriveDetailsInfo Read(WipeDisk disk, bool administrator)
    {
        // DeviceId is compared as quoted text in the query below, while Number and DiskNumber are
        // compared unquoted as numbers.
        var number = disk.Number.ToString(CultureInfo.InvariantCulture);
        const string storage = @"root\Microsoft\Windows\Storage";

        // Each descriptor query keeps only its first row, or null when none matched. Every use of
        // physical and msftDisk below checks for null.
        var physical = SystemDetails.Query(
            $"SELECT DeviceId, Manufacturer, BusType, FirmwareVersion, LogicalSectorSize, PhysicalSectorSize, SpindleSpeed FROM MSFT_PhysicalDisk WHERE DeviceId = '{number}'",
            storage).FirstOrDefault();
        var msftDisk = SystemDetails.Query(
            $"SELECT Number, PartitionStyle, IsOffline, IsReadOnly, FirmwareVersion FROM MSFT_Disk WHERE Number = {number}",
            storage).FirstOrDefault();
        // Parsed, filtered to valid rows, then enriched with volume details, so each partition
        // with a letter queries its volume once here.
        var partitions = SystemDetails.Query(
                $"SELECT DiskNumber, PartitionNumber, DriveLetter, Size, GptType, MbrType FROM MSFT_Partition WHERE DiskNumber = {number}",
                storage)
            .Select(ReadPartition)
            .OfType<DrivePartition>()
            .Select(WithVolume)
            .ToList();

        DriveHealthReport report;
        try
        {
            // Only I/O, access and invalid-operation failures are caught. Anything else propagates
            // out of Read.
            report = DriveHealthCheck.ReadReport(disk.Number);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A drive that can't be asked shows an empty report.
            report = new DriveHealthReport();
        }
        // The disk errors Windows logged about this drive.
        var events = IntegrityCheck.QueryEvents(IntegrityCheck.DriveEventQueryArgs(DriveHealthCheck.EventDays));

        // Firmware prefers MSFT_PhysicalDisk's value and falls back to MSFT_Disk's when that is
        // null. Events stays null when the log query returned null, which Sections reports as an
        // unreadable log.
        return new DriveDetailsInfo(disk)
        {
            Manufacturer = physical is null ? null : SystemDetails.Clean(SystemDetails.Text(physical, "Manufacturer")),
            Firmware = (physical is null ? null : SystemDetails.Clean(SystemDetails.Text(physical, "FirmwareVersion")))
                ?? (msftDisk is null ? null : SystemDetails.Clean(SystemDetails.Text(msftDisk, "FirmwareVersion"))),
            BusType = physical is null ? null : SystemDetails.Number(physical, "BusType"),
            PartitionStyle = msftDisk is null ? null : SystemDetails.Number(msftDisk, "PartitionStyle"),
            LogicalSectorSize = physical is null ? null : SystemDetails.Number(physical, "LogicalSectorSize"),
            PhysicalSectorSize = physical is null ? null : SystemDetails.Number(physical, "PhysicalSectorSize"),
            SpindleSpeed = physical is null ? null : SystemDetails.Number(physical, "SpindleSpeed"),
            IsOffline = Flag(msftDisk, "IsOffline"),
            IsReadOnly = Flag(msftDisk, "IsReadOnly"),
            Partitions = partitions,
            Report = report,
            Events = events is null ? null : IntegrityCheck.ParseDriveEvents(events, disk.Number),
            Administrator = administrator,
        };
    }

    /// <summary>Fills a partition's volume details in from its drive letter.</summary>
    private static DrivePartition WithVolume(DrivePartition p)
    {
        // Without a drive letter there is no volume root to ask.
        if (p.Letter is null)
        {
            return p;
        }
        try
        {
            var info = new DriveInfo(p.Letter + "\\");
            // A volume that isn't ready, or one that throws the exceptions below, leaves the
            // partition as ReadPartition built it.
            return info.IsReady ? p with { FileSystem = info.DriveFormat, Label = info.VolumeLabel, Free = info.AvailableFreeSpace } : p;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return p;
        }
    }
}

/// <summary>Names and tones for a drive verdict.</summary>
public static class DriveVerdictText
{
    /// <summary>
    /// Any verdict besides the three named, including NotChecked, reads "Couldn't Check". Tone
    /// likewise maps everything except Healthy and Failing to "warn".
    /// </summary>
    public static string Name(DriveVerdict v) => v switch
    {
        DriveVerdict.Healthy => "Healthy",
        DriveVerdict.Warning => "Warning",
        DriveVerdict.Failing => "Failing",
        _ => "Couldn't Check",
    };

    /// <summary>The tone of the status colour.</summary>
    public static string Tone(DriveVerdict v) => v switch
    {
        DriveVerdict.Healthy => "good",
        DriveVerdict.Failing => "bad",
        _ => "warn",
    };
}
