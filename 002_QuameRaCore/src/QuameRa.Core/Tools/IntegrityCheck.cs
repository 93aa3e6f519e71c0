using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace QuameRa.Core.Tools;

// <summary>
// Asks whether what's on disk is whole.
//
// SFC and DISM are the stock Windows checkers. SFC checks the system files themselves; DISM checks
// the component store those files are restored from, which is what lets SFC succeed at all. Neither
// repairs from a Brinetec copy, because there isn't one -- a cleaner shipping its own system files
// would be a supply-chain problem in exactly the way a cleaner that touches System32 is. Both need
// elevation.
//
// chkdsk is the volume checker. /f and /r need the volume locked, so on the volume Windows itself is
// running from they can only be scheduled for the next restart.
//
// And drive health isn't a tool at all. Windows keeps a health status and reliability counters per
// disk, and logs drive faults. This reads Windows' own reports rather than remediating anything.
//
// The interpretation lives here as pure functions so it can be tested with fixtures rather than by
// breaking things.
// </summary>
public static partial class IntegrityCheck
{
    /// <summary>
    /// Windows logs these when it reads corrupt data OFF a disk (source "Disk", event 7: a bad block)
    /// or when the controller/filesystem reports the disk itself unhappy.
    /// </summary>
    public static readonly string[] DriveProviders =
    [
        "disk", "Ntfs", "Microsoft-Windows-Ntfs", "stornvme", "storahci", "iaStorAC", "iaStorAVC",
        "iaStorVD", "volmgr", "partmgr",
    ];

    /// <summary>
    /// A single newest event (/c:1 with /rd:true) as XML, which is all ParseMemoryResult reads.
    /// </summary>
    public static readonly string[] MemoryQueryArgs =
    [
        "qe", "System",
        "/q:*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results']]]",
        "/c:1", "/rd:true", "/f:xml"
    ];

    /// <summary>
    /// Registering the code-page provider is what lets Pump ask for the OEM code page by number.
    /// Without it, .NET only knows a handful of built-in encodings, and GetEncoding would throw for
    /// a console page such as 437 or 850.
    /// </summary>
    static IntegrityCheck() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // ------------------------------------------------------------------ the commands

    /// <summary>Where a Windows tool lives, whatever the drive letter or 32-bit emulation says.</summary>
    public static string Sys(string exe) =>
        Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>
    /// /verifyonly checks without changing anything; /scannow also repairs.
    /// </summary>
    public static string[] SfcArgs(bool repair) => [repair ? "/scannow" : "/verifyonly"];

    public static IntegrityResult ReadSfc(IEnumerable<string> lines, bool repair)
    {
        // Lines are joined with spaces, so a phrase the tool wrapped onto the next line still
        // matches when the break fell between words.
        var all = string.Join(" ", lines);
        bool Has(string s) => all.Contains(s, StringComparison.OrdinalIgnoreCase);

        // The order matters. A run that repaired something but still needs a reboot is reported as
        // scheduled. The "unable to fix some" and "successfully repaired" wordings also contain
        // "found corrupt files", so they must be tested before the generic violation check.
        if (Has("repair pending") || Has("requires reboot") || Has("pending which requires")) return IntegrityResult.RepairScheduled;
        if (Has("did not find any integrity violations")) return IntegrityResult.NoProblems;
        if (Has("unable to fix some")) return IntegrityResult.RepairRecommended;
        if (Has("successfully repaired")) return !Has("reboot") && !Has("restart") ? IntegrityResult.Repaired : IntegrityResult.RepairScheduled;
        if (Has("found integrity violations") || Has("found corrupt files")) return IntegrityResult.RepairRecommended;

        // Failure wording counts only when no verdict was found. Output containing none of these
        // phrases is Finished, and no output at all is CouldNotRun.
        if (Has("could not perform") || Has("could not start") || Has("must be an administrator")) return IntegrityResult.CouldNotRun;
        return !lines.Any() ? IntegrityResult.CouldNotRun : IntegrityResult.Finished;
    }

    // English is forced with /English, so the wording ReadDism looks for is the same on any Windows.
    public static string[] DismArgs(bool repair) =>
        ["/Online", "/Cleanup-Image", repair ? "/RestoreHealth" : "/ScanHealth", "/English"];

    public static IntegrityResult ReadDism(int exitCode, IEnumerable<string> lines, bool repair)
    {
        var all = string.Join(" ", lines);
        bool Has(string s) => all.Contains(s, StringComparison.OrdinalIgnoreCase);

        // DISM sometimes exits 0 while printing nothing. That is NOT "healthy" -- it is a tool that could
        // not say anything at all.
        if (all.Trim().Length == 0) return IntegrityResult.CouldNotRun;

        // 3010 is what DISM returns when it repaired what it repaired but wants a restart to finish.
        if (exitCode == 3010 || Has("restart Windows to complete")) return IntegrityResult.RepairScheduled;

        // A failing exit with a missing-source error means the store needs repair from elsewhere.
        // Any other failing exit means the check itself did not happen.
        if (exitCode != 0)
            return Has("source files could not be found") || Has("0x800f081f")
                ? IntegrityResult.RepairRecommended
                : IntegrityResult.CouldNotRun;

        // Corruption wording wins over "completed successfully" when both appear, so a repairable
        // store is never reported as healthy.
        if (Has("cannot be repaired") || Has("is repairable")) return IntegrityResult.RepairRecommended;
        if (Has("corruption was repaired")) return IntegrityResult.Repaired;
        if (Has("No component store corruption detected") || Has("completed successfully")) return IntegrityResult.NoProblems;
        return IntegrityResult.Finished;
    }

    /// <summary>
    /// The error line DISM ends a failure with, rather than the whole log.
    /// </summary>
    public static string? DismError(IEnumerable<string> lines) =>
        lines.LastOrDefault(l => l.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) || l.Contains("0x8", StringComparison.Ordinal));

    /// <summary>Whether chkdsk can check a volume of this file system.</summary>
    public static bool CanCheck(string fileSystem)
    {
        var fs = fileSystem.ToUpperInvariant();
        return fs == "NTFS" || fs == "FAT" || fs == "FAT32" || fs == "EXFAT";
    }

    public static string[] ChkdskArgs(string letter, string fileSystem, bool repair, bool badSectors, bool windowsDrive)
    {
        // "C", "C:" and "C:\" all become "C:".
        var args = new List<string> { letter.TrimEnd(':', '\\') + ":" };
        var ntfs = fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase);

        // Checking only: /scan on NTFS, plain chkdsk elsewhere.
        if (!repair) { if (ntfs) args.Add("/scan"); return [.. args]; }

        // /r includes what /f does, and adds the search for bad sectors.
        args.Add(badSectors ? "/r" : "/f");
        // On the Windows drive /x is left off, since that volume can't be locked; chkdsk then
        // offers to run at restart instead.
        if (!windowsDrive) args.Add("/x");   // dismount, so files in use aren't "repaired" out from under what's using them
        return [.. args];
    }

    /// <summary>
    /// chkdsk's own exit codes: 0 no errors, 1 errors found and fixed, 2 nothing to fix, 3 errors it
    /// could NOT fix or could not check. A repair scheduled for the next restart is reported as such.
    /// </summary>
    public static IntegrityResult ReadChkdsk(int exitCode, bool repair, bool scheduled) =>
        scheduled ? IntegrityResult.RepairScheduled : exitCode switch
        {
            0 or 2 => IntegrityResult.NoProblems,
            1 => repair ? IntegrityResult.Repaired : IntegrityResult.RepairRecommended,
            3 => IntegrityResult.RepairRecommended,
            _ => IntegrityResult.CouldNotRun,
        };

    /// <summary>
    /// Is a /f or /r for this volume already waiting for the next restart?
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool IsScheduledAtRestart(string letter)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // A missing key, a missing value, or a value that isn't a multi-string all read as not
            // scheduled, as do permission and I/O failures.
            return k?.GetValue("BootExecute") is string[] lines && ScheduledIn(lines, letter);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>
    /// The volume letter out of autochk's native device path, compared with its \??\ prefix so 'C' does not
    /// match inside 'AC'.
    /// </summary>
    public static bool ScheduledIn(IEnumerable<string> bootExecute, string letter)
    {
        // For example, "c:\" becomes \??\C:. Both sides are upper-cased, so the comparison ignores
        // case. Only entries mentioning autochk count.
        var target = @"\??\" + letter.TrimEnd(':', '\\').ToUpperInvariant() + ":";
        return bootExecute.Any(l => l.Contains("autochk", StringComparison.OrdinalIgnoreCase)
                                 && l.ToUpperInvariant().Contains(target, StringComparison.Ordinal));
    }

    /// <summary>Percentages Windows' tools print while running.</summary>
    [GeneratedRegex(@"(\d{1,3}(?:[.,]\d)?)\s*%")]
    private static partial Regex PercentRx();

    /// <summary>The last complete percentage a line announces, in 0-100.</summary>
    public static int? PercentOf(string line)
    {
        // The last percentage on the line counts, truncated rather than rounded. For example, "10%
        // ... 45.5%" gives 45. Values over 100 give null.
        var hits = PercentRx().Matches(line);
        return hits.Count > 0
            ? double.TryParse(hits[^1].Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
              && pct >= 0 && pct <= 100
                  ? (int)pct
                  : null
            : null;
    }

    // ------------------------------------------------------------------ running one, and what was said

    /// <summary>
    /// Runs one of Windows' tools at its real path in System32, passes on what it says line by line as
    /// it says it, and reports the percentages anywhere on those lines.
    /// </summary>
    public static async Task<ToolRun> RunAsync(
        string exe, IEnumerable<string> args, IProgress<string> output, IProgress<int> percent,
        CancellationToken ct, string? input = null)
    {
        // The full System32 path means a same-named program earlier on PATH or in the working
        // folder is never run instead.
        var psi = new ProcessStartInfo(Sys(exe))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input != null,
            CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Windows' " + exe + " could not be started.");

        // Input is closed once written, so a tool waiting for an answer sees the end of its input.
        if (input != null)
        {
            try { await p.StandardInput.WriteAsync(input); p.StandardInput.Close(); }
            catch (IOException) { /* it stopped reading; the exit code is the account of it */ }
        }

        var lines = new List<string>();
        // Both pumps report into this one sink concurrently, hence the lock around the shared
        // list.
        var sink = new LineSink(line =>
        {
            lock (lines) lines.Add(line);
            output.Report(line);
            if (PercentOf(line) is { } pct) percent.Report(pct);
        });
        // The raw streams are read rather than StreamReader lines, so Pump can choose the encoding
        // itself and see carriage returns.
        var readOut = Pump(p.StandardOutput.BaseStream, sink);
        var readErr = Pump(p.StandardError.BaseStream, sink);

        // Cancelling kills the whole tree, but the wait itself is not cancelled. The process is
        // always gone and its pipes closed before the pumps are awaited.
        using (ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already gone */ } }))
            await p.WaitForExitAsync(CancellationToken.None);
        await Task.WhenAll(readOut, readErr);

        // Cancellation surfaces only after the tool has exited and its output is drained, so
        // nothing keeps running behind the exception.
        ct.ThrowIfCancellationRequested();
        lock (lines) return new ToolRun(p.ExitCode, lines.ToList());
    }

    /// <summary>
    /// Breaks the output into lines at every carriage return as well as every newline. These tools
    /// redraw a busy percentage in place with carriage returns, and a line reader would see none of
    /// it until the very end.
    /// </summary>
    public static async Task Pump(Stream stream, IProgress<string> output)
    {
        // What a process writes is bytes. The first read decides how to decode them: Windows' tools
        // may write UTF-16 LE without a byte order mark, so that is recognised by its byte pattern;
        // anything else is read as the OEM code page. NUL characters never reach a line, and empty
        // lines are dropped.
        var bytes = new byte[4096];
        // One stateful decoder is kept across reads, so a character split between two reads is
        // still decoded whole. The encoding is decided only from the first read.
        Decoder? decoder = null;
        var chars = new char[8192];
        var sb = new StringBuilder();
        int n;
        void Flush()
        {
            var trimmed = sb.ToString().Trim();
            if (trimmed is { Length: > 0 }) output.Report(trimmed);
            sb.Clear();
        }
        while ((n = await stream.ReadAsync(bytes)) > 0)
        {
            var skip = 0;
            if (decoder is null)
            {
                var utf16 = LooksLikeUtf16(bytes.AsSpan(0, n));
                decoder = (utf16 ? Encoding.Unicode : Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)).GetDecoder();
                // Skip a UTF-16 byte order mark so it doesn't end up in the first line.
                if (utf16 && n >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) skip = 2;
            }
            var charCount = decoder.GetChars(bytes, skip, n - skip, chars, 0);
            for (var i = 0; i < charCount; i++)
            {
                // A "\r\n" pair flushes twice; the second flush is empty and dropped.
                if (chars[i] is '\r' or '\n') Flush();
                else if (chars[i] != '\0') sb.Append(chars[i]);
            }
        }
        // This catches a last line that ends without a newline.
        Flush();
    }

    /// <summary>
    /// Whether a process's output is UTF-16 LE rather than the console code page. Some of Windows' tools
    /// write UTF-16 without a byte order mark, and read as the OEM page that would be unreadable.
    /// </summary>
    public static bool LooksLikeUtf16(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return true;
        var pairs = b.Length / 2;
        var nulHigh = 0;
        // Fewer than two bytes can't be judged and count as not UTF-16.
        if (pairs == 0) return false;
        // For example, "OK" in UTF-16 LE is 4F 00 4B 00: two pairs, two zero odd bytes, and 4 > 2
        // gives true. Exactly half does not qualify: 1 × 2 > 2 is false.
        for (var i = 1; i < b.Length; i += 2) if (b[i] == 0) nulHigh++;
        // UTF-16 LE of ordinary text has a zero in nearly every odd byte; other encodings rarely have
        // any. More than half of the pairs decides it.
        return nulHigh * 2 > pairs;
    }

    /// <summary>
    /// Every word of a pass is written to a txt beside the others, timestamped to the second, so more
    /// than one pass can be kept and read afterwards rather than only the last one.
    /// </summary>
    public static string SaveReport(
        string reportsFolder, string check, string what, IEnumerable<string> lines,
        IntegrityResult result, DateTime when)
    {
        var folder = Path.Combine(reportsFolder, "Integrity Check");
        Directory.CreateDirectory(folder);
        // Hyphens stand in for colons, which Windows file names can't contain. Two passes of the
        // same check within one second write the same path, and the later one replaces the
        // earlier.
        var path = Path.Combine(folder, $"{when:yyyy-MM-dd HH-mm-ss} {check}.txt");
        var sb = new StringBuilder()
            .AppendLine($"{check}: {what}")
            .AppendLine(when.ToString("F", CultureInfo.CurrentCulture))
            .AppendLine("Result: " + IntegrityResultText.Name(result))
            .AppendLine();
        foreach (var l in lines) sb.AppendLine(l);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    // ------------------------------------------------------------------ drive health

    /// <summary>Each disk's own account of itself. Every number may be missing.</summary>
    [SupportedOSPlatform("windows")]
    public static List<DiskHealth> ReadDiskHealth()
    {
        var (disks, readings) = ReadStorageRows();
        var result = new List<DiskHealth>();
        // Disks are ordered by their numeric DeviceId, and ids that aren't numbers go last.
        foreach (var d in disks.OrderBy(d => int.TryParse(SystemDetails.Text(d, "DeviceId"), out var v) ? v : int.MaxValue))
        {
            var id = SystemDetails.Text(d, "DeviceId") ?? "?";
            // Counters are joined to the disk by DeviceId text. A disk without a reliability row
            // gets null for every counter.
            var r = readings.TryGetValue(id, out var reading) ? reading : null;
            // Some disks supply no reliability figures at all.
            var temp = r is null ? null : SystemDetails.Number(r, "Temperature") is > 0 and < 150 ? (int?)SystemDetails.Number(r, "Temperature") : null;
            var wear = r is null ? null : SystemDetails.Number(r, "Wear") is >= 0 and <= 100 ? (int?)SystemDetails.Number(r, "Wear") : null;
            long? uncorrected = null;
            if (r is not null)
            {
                var readErrors = SystemDetails.Number(r, "ReadErrorsUncorrected");
                var writeErrors = SystemDetails.Number(r, "WriteErrorsUncorrected");
                // The total is null only when both counters are missing; one missing counter
                // counts as 0. For example, read 3 and write missing gives 3.
                if (readErrors is not null || writeErrors is not null) uncorrected = (readErrors ?? 0) + (writeErrors ?? 0);
            }
            // Zero power-on hours is treated as not reported.
            var powerOn = r is null ? null : SystemDetails.Number(r, "PowerOnHours") is > 0 and var h ? (long?)h : null;
            var status = SystemDetails.Number(d, "HealthStatus");
            var (state, message) = Judge(status, temp, wear, uncorrected);
            result.Add(new DiskHealth(
                id,
                "Disk " + id + ": " + (SystemDetails.Text(d, "FriendlyName") ?? "Disk"),
                TypeName(SystemDetails.Number(d, "MediaType"), SystemDetails.Number(d, "BusType")),
                SystemDetails.Number(d, "Size") ?? 0,
                SystemDetails.Health(status) ?? "Unknown",
                temp, wear, uncorrected, powerOn, state, message));
        }
        return result;
    }

    [SupportedOSPlatform("windows")]
    internal static (List<Dictionary<string, object?>> Disks, Dictionary<string, Dictionary<string, object?>> Readings) ReadStorageRows()
    {
        var ns = "root\\Microsoft\\Windows\\Storage";
        var disks = SystemDetails.Query("SELECT DeviceId, FriendlyName, SerialNumber, MediaType, BusType, Size, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk", ns);
        var readings = new Dictionary<string, Dictionary<string, object?>>();
        // Rows without a DeviceId are dropped. A later row with the same id replaces an earlier
        // one.
        foreach (var r in SystemDetails.Query("SELECT DeviceId, Temperature, TemperatureMax, Wear, ReadErrorsUncorrected, WriteErrorsUncorrected, ReadErrorsCorrected, WriteErrorsCorrected, PowerOnHours FROM MSFT_StorageReliabilityCounter", ns))
            if (SystemDetails.Text(r, "DeviceId") is { } id) readings[id] = r;
        return (disks, readings);
    }

    /// <summary>What kind of thing a Storage row is, joining its media type and bus type into the names a person has for a device.</summary>
    public static string TypeName(long? mediaType, long? busType)
    {
        // The bus type decides before the media type. A USB, SD or MMC device is a "Flash Drive"
        // whatever its media says.
        if (busType is DriveMedia.BusUsb or DriveMedia.BusSd or DriveMedia.BusMmc or DriveMedia.BusNvme) return busType == DriveMedia.BusNvme ? "NVMe SSD" : "Flash Drive";
        return mediaType switch { 3 => "Hard Drive", 4 => "SSD", _ => "Unknown" };
    }

    /// <summary>
    /// Windows' HealthStatus is taken straight through as a state (0 Healthy, 1 Warning, 2 Unhealthy);
    /// the counters for uncorrected errors, wear and temperature are what turn a drive that passes its
    /// own test into one worth watching.
    /// </summary>
    public static (IntegrityResult Result, string Message) Judge(long? healthStatus, int? temperatureC, int? wearPercent, long? uncorrectedErrors)
    {
        // Windows' own Warning or Unhealthy verdict wins outright; counters only ever raise a
        // healthy or unknown status.
        if (healthStatus == 2) return (IntegrityResult.RepairRecommended, "The drive reports it is failing. Back up its files now and replace it.");
        if (healthStatus == 1) return (IntegrityResult.ProblemsFound, "The drive warns it may fail. Back up its files soon.");

        // A null counter compares false here, so missing figures never add a reason. For example,
        // status 0, wear 92 and 72 °C gives "Worth watching: 92% of its rated life is used up,
        // it's running hot (72 °C)."
        var reasons = new List<string>();
        if (wearPercent >= 90) reasons.Add($"{wearPercent}% of its rated life is used up");
        if (uncorrectedErrors > 0) reasons.Add($"{uncorrectedErrors} read or write errors it couldn't correct");
        if (temperatureC >= 70) reasons.Add($"it's running hot ({temperatureC} °C)");
        if (reasons.Count > 0) return (IntegrityResult.ProblemsFound, "Worth watching: " + string.Join(", ", reasons) + ".");

        // No reasons and a status other than 0 (null included) means the drive's health is
        // unknown.
        return healthStatus == 0
            ? (IntegrityResult.NoProblems, "Healthy.")
            : (IntegrityResult.CouldNotRun, "The drive didn't share its health.");
    }

    /// <summary>The wevtutil query for the System log's drive errors and warnings over the last <paramref name="days"/> days.</summary>
    public static string[] DriveEventQueryArgs(int days)
    {
        var providers = string.Join(" or ", DriveProviders.Select(p => "Provider[@Name='" + p + "']"));
        // Days become milliseconds as a long because the count overflows an int beyond 24 days.
        // For example, 30 days is 30 × 86,400,000 = 2,592,000,000 ms, which is more than
        // 2,147,483,647.
        var span = days * 24L * 3600L * 1000L;
        return
        [
            "qe", "System",
            $"/q:*[System[({providers}) and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {span}]]]",
            "/c:1000", "/rd:true", "/f:RenderedXml"
        ];
    }

    /// <summary>
    /// A plain explanation of a known drive fault, by source and event id. Anything not here is left
    /// with Windows' own rendered message.
    /// </summary>
    public static string? Meaning(string provider, int id) => (provider.ToLowerInvariant(), id) switch
    {
        ("disk", 7) => "A bad block was found on a drive. Copy off anything important and check the drive's health.",
        ("disk", 11) => "A drive or its cable reported an error.",
        ("disk", 15) => "A drive wasn't ready when Windows asked for it.",
        ("disk", 51) => "A read or write failed while Windows was paging memory to a drive.",
        ("disk", 52) => "A drive warned that it may fail soon. Back it up.",
        ("disk", 153) => "Windows had to retry a read or write on a drive.",
        ("disk", 154) => "A drive reported a hardware error.",
        ("disk", 157) => "A drive was removed without being ejected first.",
        ("ntfs" or "microsoft-windows-ntfs", 55) => "A drive's file system is damaged. Repair it under Drive File System.",
        ("ntfs" or "microsoft-windows-ntfs", 98) => "Windows found a drive that needs its file system checked. Repair it under Drive File System.",
        ("ntfs" or "microsoft-windows-ntfs", 137 or 140) => "Windows couldn't finish writing file system changes to a drive.",
        ("stornvme" or "storahci" or "iastorac" or "iastorvd" or "iastoravc", 11) => "A drive's controller reported an error.",
        ("stornvme" or "storahci" or "iastorac" or "iastorvd" or "iastoravc", 129) => "A drive stopped answering and Windows had to reset it.",
        ("volmgr", 46) => "Windows couldn't set up a crash dump on the start-up drive.",
        _ => null,
    };

    /// <summary>
    /// The System log's own drive faults, grouped by source and event id rather than by wording, so events
    /// rendered in another language still count.
    /// </summary>
    public static List<DriveEventGroup> ParseDriveEvents(string xml) => ParseDriveEvents(xml, null);

    public static List<DriveEventGroup> ParseDriveEvents(string xml, int? disk)
    {
        var seen = new Dictionary<(string Provider, int Id), (int Count, DateTime Last, string Message)>();
        foreach (var (provider, id, time, message, text) in Events(xml))
        {
            // When asked about one disk, only events that name it count.
            if (disk is { } d && !NamesDisk(message + " " + text, d)) continue;
            var key = (provider, id);
            // Each group counts its events and keeps the latest time and that event's message. On
            // equal times the message first seen is kept.
            seen[key] = seen.TryGetValue(key, out var g)
                ? (g.Count + 1, time > g.Last ? time : g.Last, time > g.Last ? message : g.Message)
                : (1, time, message);
        }
        // The group with the most recent event comes first.
        return seen
            .Select(kv => new DriveEventGroup(
                SourceName(kv.Key.Provider), kv.Key.Id, kv.Value.Count, kv.Value.Last,
                Meaning(kv.Key.Provider, kv.Key.Id) ?? "Windows logged a drive problem. See its message.",
                kv.Value.Message))
            .OrderByDescending(g => g.Last)
            .ToList();
    }

    /// <summary>What a provider calls itself in Windows' tools, for people who don't read ids.</summary>
    public static string SourceName(string provider) => provider.ToLowerInvariant() switch
    {
        "disk" => "Disk",
        "ntfs" or "microsoft-windows-ntfs" => "NTFS",
        "stornvme" => "NVMe Controller",
        "storahci" => "SATA Controller",
        "iastorac" or "iastorvd" or "iastoravc" => "Intel Storage Controller",
        "volmgr" => "Volume Manager",
        "partmgr" => "Partition Manager",
        _ => provider,
    };

    /// <summary>Windows' own account of its last memory test (event 1201 or 1202), or null if it has never run one.</summary>
    public static MemoryTestResult? ParseMemoryResult(string xml)
    {
        // The first 1201 or 1202 is taken as the last test. That relies on the query reading
        // newest first, as MemoryQueryArgs does with /rd:true. The flag is true only for 1202.
        foreach (var (_, id, time, _, _) in Events(xml))
            if (id is 1201 or 1202)
                return new MemoryTestResult(time, id == 1202);
        return null;
    }

    /// <summary>
    /// Whether an event's text names this disk by its device name, so that Harddisk1 does not also
    /// match Harddisk10.
    /// </summary>
    public static bool NamesDisk(string text, int disk) =>
        Regex.IsMatch(text, $@"\bHarddisk{disk}(?!\d)", RegexOptions.IgnoreCase)
        || Regex.IsMatch(text, $@"\bPhysicalDrive{disk}(?!\d)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Yields each Event in an XML fragment (what `qe` prints isn't a well-formed document on its own,
    /// so the caller passes it bare and this wraps it).
    /// </summary>
    private static IEnumerable<(string Provider, int Id, DateTime Time, string Message, string Text)> Events(string xml)
    {
        XElement root;
        // The wrapper gives several top-level Event elements one root. Parsing happens on first
        // enumeration, and text that isn't XML yields no events.
        try { root = XElement.Parse($"<Events>{xml}</Events>"); }
        catch (System.Xml.XmlException) { yield break; }   // not event XML; nothing to read
        // Only elements in the event schema's namespace are found; anything else is passed over.
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        foreach (var e in root.Elements(ns + "Event"))
        {
            var sys = e.Element(ns + "System");
            var provider = (string?)sys?.Element(ns + "Provider")?.Attribute("Name") ?? "";
            // Events without a numeric id or a parsable time are skipped rather than guessed at.
            if (!int.TryParse(sys?.Element(ns + "EventID")?.Value, out var id)) continue;
            // The stamp is read as UTC and converted to local time on the way out.
            if (!DateTime.TryParse((string?)sys?.Element(ns + "TimeCreated")?.Attribute("SystemTime"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)) continue;

            var message = e.Element(ns + "RenderingInfo")?.Element(ns + "Message")?.Value ?? "";
            // Whitespace runs collapse to single spaces, and messages are capped at 400 characters
            // plus an ellipsis.
            message = Regex.Replace(message, @"\s+", " ").Trim();
            if (message.Length > 400) message = message[..400] + "…";

            // The event's own parameters, kept beside the message so the device name can be looked for
            // in them too.
            var text = string.Join(" ", e.Element(ns + "EventData")?.Elements().Select(d => d.Value) ?? Array.Empty<string>());

            yield return (provider, id, DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime(), message, text);
        }
    }

    // ------------------------------------------------------------------ the event log

    public static string? QueryEvents(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Sys("wevtutil.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Both streams drained together. Reading one to the end before starting on the other
            // deadlocks the moment Windows has anything to say on the one nobody is reading.
            using var p = Process.Start(psi);
            if (p is null) return null;
            var err = p.StandardError.ReadToEndAsync();
            var outText = p.StandardOutput.ReadToEnd();
            // After 30 seconds the process is killed and the query counts as failed.
            if (!p.WaitForExit(30_000)) { try { p.Kill(); } catch (InvalidOperationException) { } return null; }
            // The error task is awaited so its read completes; its text is discarded.
            _ = err.Result;
            // A failed query is null, while a successful one with no matches is the text wevtutil
            // printed.
            return p.ExitCode == 0 ? outText : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// A plain adapter rather than Progress&lt;T&gt;. Progress&lt;T&gt; posts each report to a
    /// captured synchronization context, while this runs the callback at once on the pump's own
    /// thread. That way every line is in the list before the pumps' tasks complete.
    /// </summary>
    private sealed class LineSink(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
