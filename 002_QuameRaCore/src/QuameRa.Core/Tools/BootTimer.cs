using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace QuameRa.Core.Tools;

// The startup timer. Shutting down and starting again, and measuring the whole of it.
public static class BootTimer
{
    public const int HistoryKept = 10;

    public static readonly TimeSpan LateAfterSignIn = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan BootSlack = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public const string PerformanceLog = "Microsoft-Windows-Diagnostics-Performance/Operational";

    // What to ask wevtutil: the newest 200 boot performance events, as XML.
    public static string[] QueryArgs =>
    [
        "qe", PerformanceLog,
        "/q:*[System[(EventID>=100 and EventID<=110)]]",
        "/c:200", "/rd:true", "/f:xml",
    ];

    // What an item blames: its CPU, what it wrote, and how long your start waited on it.
    public static BootImpact ImpactOf(long cpuMs, long diskBytes, long delayMs = 0)
    {
        // Any delay of a second, over a second of CPU, or over 3 MiB written is High. For example,
        // a 500 ms delay is Medium.
        if (delayMs >= 1000 || cpuMs > 1000 || diskBytes > 3 * 1024 * 1024) return BootImpact.High;
        if (delayMs > 0 || cpuMs > 300 || diskBytes > 300 * 1024) return BootImpact.Medium;
        return BootImpact.Low;
    }

    // Did Windows restart while we were waiting — or before we asked, and there is nothing
    // to measure?
    public static bool RestartHappened(BootTimerState state, DateTime bootUtc)
    {
        if (state.PendingSinceUtc is not { } since) return false;
        // A boot more than BootSlack before the request belongs to an earlier start.
        if (bootUtc <= since - BootSlack) return false;
        // With no earlier boot recorded, any later boot counts. Otherwise it must be over
        // BootSlack past that one, so a boot read twice with a few seconds of jitter is not taken
        // for a restart.
        return state.PendingBootUtc is not { } old || bootUtc > old + BootSlack;
    }

    // What to say, in the order of what it cost.
    public static List<BootItem> Rank(IEnumerable<BootItem> items) =>
        items.OrderByDescending(i => i.DelayMs)
             .ThenByDescending(i => i.Impact)
             .ThenByDescending(i => i.CpuMs).ThenByDescending(i => i.DiskBytes)
             .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    // Clears the pending request, keeps the report, and trims the history to HistoryKept.
    public static void Finish(BootTimerState state, BootReport report)
    {
        state.PendingSinceUtc = null;
        state.PendingBootUtc = null;
        state.Last = report;
        // Stored to one decimal: 83.27 s becomes 83.3.
        state.History.Add(new BootHistoryEntry(report.RequestedUtc, Math.Round(report.Total.TotalSeconds, 1)));
        // The oldest entries are at the front, so the excess is cut from there, leaving at most
        // HistoryKept.
        if (state.History.Count > HistoryKept)
            state.History.RemoveRange(0, state.History.Count - HistoryKept);
    }

    // The decoder.
    public sealed record WindowsBootData(long BootMs, long MainPathMs, long PostBootMs, List<BootItem> Items);

    public static WindowsBootData? ParseWindowsEvents(string xml, DateTime bootUtc)
    {
        // wevtutil without /e puts <Event> elements end to end; wrap them so they form a document.
        XElement root;
        try { root = XElement.Parse("<Events>" + xml + "</Events>"); }
        catch (XmlException) { return null; }

        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        long boot = 0, main = 0, post = 0;
        bool gotBoot = false;
        var items = new List<BootItem>();

        foreach (XElement ev in root.Elements(ns + "Event"))
        {
            XElement? sys = ev.Element(ns + "System");
            if (!int.TryParse(sys?.Element(ns + "EventID")?.Value, out int id)) continue;
            DateTime? at = Utc(sys?.Element(ns + "TimeCreated")?.Attribute("SystemTime")?.Value);

            // EventData is a list of <Data Name="..."> elements; collect them into a dictionary.
            // Where a field repeats, the first one wins.
            var d = (ev.Element(ns + "EventData")?.Elements(ns + "Data") ?? Enumerable.Empty<XElement>())
                      .Where(x => x.Attribute("Name") is not null)
                      .GroupBy(x => x.Attribute("Name")!.Value)
                      .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

            // 100 is the whole thing; everything after it is one of the pieces.
            if (id == 100)
            {
                DateTime? start = Utc(d.GetValueOrDefault("BootStartTime"));
                // A missing or unreadable start time skips the event as well.
                if (start is not { } s || (s - bootUtc).Duration() > BootSlack) continue;  // not this boot
                gotBoot = true;
                // Missing or unparsable fields read as 0. If several events match this boot, the
                // last one read is kept.
                boot = Long(d, "BootTime"); main = Long(d, "MainPathBootTime"); post = Long(d, "BootPostBootTime");
                continue;
            }

            // Anything logged before this boot is left out.
            if (at is not { } taken || taken < bootUtc - BootSlack) continue;

            string name = First(d, "FriendlyName", "Name");
            // Events that carry no name at all are dropped.
            if (name.Length == 0) continue;

            // Slow drivers, services, and programs put the time in DegradationTime (ms); some have
            // a TotalTime instead.
            long delay = Long(d, "DegradationTime");
            // TotalTime is used when DegradationTime is missing, unparsable, zero or negative.
            if (delay <= 0) delay = Long(d, "TotalTime");

            items.Add(new BootItem
            {
                Name = name,
                Kind = KindOf(id),
                Path = First(d, "Path", "Name") is var p && p.Contains('\\') ? p : "",
                DelayMs = delay,
                Impact = ImpactOf(0, 0, delay),
            });
        }

        // Without an event 100 for this boot, the result is null even if items were collected.
        return gotBoot ? new WindowsBootData(boot, main, post, items) : null;
    }

    // Event ids behind the items.
    public static string KindOf(int eventId) => eventId switch
    {
        101 => "App",
        102 => "Driver",
        103 => "Service",
        104 => "Windows",
        105 => "Windows",
        106 => "Background Task",
        107 => "Windows",
        108 => "Windows",
        109 => "Device",
        110 => "Session",
        _ => "Windows",
    };

    private static long Long(Dictionary<string, string> d, string key) =>
        long.TryParse(d.GetValueOrDefault(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Blank and whitespace-only values are skipped; the result is "" when no key has text.
    /// </summary>
    private static string First(Dictionary<string, string> d, params string[] keys) =>
        keys.Select(k => d.GetValueOrDefault(k)?.Trim() ?? "").FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>
    /// Times without a zone are taken as UTC, and the result is always UTC.
    /// </summary>
    private static DateTime? Utc(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
                          DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    // Stored state.
    public static BootTimerState Load(string file)
    {
        // Read, access and JSON errors fall back to empty state; any other exception propagates.
        try
        {
            // A missing file, or a file holding JSON null, also gives empty state.
            return !File.Exists(file) ? new() : JsonSerializer.Deserialize<BootTimerState>(File.ReadAllText(file), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public static void Save(string file, BootTimerState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(state, Json));
    }

    // A duration as people read it.
    public static string Format(TimeSpan t)
    {
        // Examples: 45.25 s gives "45.3 s" with the current culture's separator, 125 s gives "2
        // min 5 s", and 3725 s gives "1 h 2 min".
        if (t.TotalSeconds < 60) return t.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s";
        return t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} min {t.Seconds} s"
                                   : $"{(int)t.TotalHours} h {t.Minutes} min";
    }
}
