using System.Globalization;
using QuameRa.Core.Util;

namespace QuameRa.Core.Cleaning;

/// <summary>
///     The running totals of every cleaning, so a target can show <em>Last cleaned</em> and <em>Total recovered</em>.
///     Kept in its own section of the settings file.
/// </summary>
public sealed class CleanerHistory
{
    public const string Section = "Cleaner History";

    /// <summary>
    /// Ids match regardless of case.
    /// </summary>
    private readonly Dictionary<string, CleanStat> _stats = new(StringComparer.OrdinalIgnoreCase);

    public CleanStat? this[string id] => _stats.TryGetValue(id, out var stat) ? stat : null;

    public int Count => _stats.Count;

    /// <summary>A target was just cleaned: remember when, and add what that cleaning freed to its tally.</summary>
    public void Record(string id, DateTime nowUtc, long freed)
    {
        // The first cleaning starts from a zero tally, and negative amounts count as zero, so the
        // total never shrinks.
        _stats[id] = (this[id] ?? new CleanStat(nowUtc, 0, 0)).Add(nowUtc, Math.Max(0, freed));
    }

    public static CleanerHistory Read(IniFile ini)
    {
        var history = new CleanerHistory();
        foreach (var (id, line) in ini.Section(Section))
        {
            var parts = line.Split(';');
            // Malformed lines are skipped, so that target reads as never cleaned. Timestamps are
            // read back as UTC, as Write stores them.
            if (parts.Length == 3
                && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var last)
                && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lastFreed)
                && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total))
                history._stats[id] = new CleanStat(last, lastFreed, total);
        }
        return history;
    }

    public void Write(IniFile ini)
    {
        // Sorted so the section's order stays stable between saves.
        foreach (var (id, s) in _stats.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            ini.Set(Section, id, string.Create(CultureInfo.InvariantCulture, $"{s.LastCleanedUtc:yyyy-MM-ddTHH:mm:ssZ};{s.LastFreed};{s.TotalFreed}"));
    }

    /// <summary>How long ago a cleaning was — "Today", "Yesterday", "4 days ago", then the date itself.</summary>
    public static string Describe(CleanStat? s, DateTime nowLocal)
    {
        if (s is null)
            return "Never";
        // Compares calendar days, not elapsed hours: cleaned at 23:50 and viewed at 00:10 the next
        // day gives Yesterday. Future timestamps show Today.
        var days = (nowLocal.Date - s.LastCleanedUtc.ToLocalTime().Date).Days;
        return days <= 0 ? "Today"
            : days == 1 ? "Yesterday"
            : days < 31 ? $"{days} days ago"
            : s.LastCleanedUtc.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    }
}
