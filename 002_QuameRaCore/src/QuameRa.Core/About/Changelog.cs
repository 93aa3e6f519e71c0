using System.Text.RegularExpressions;

namespace QuameRa.Core.About;

/// <summary>
/// Reads <c>CHANGELOG.md</c> into structured releases — both for the app's history
/// window (the whole file) and for the update prompt (only what a person hasn't seen
/// yet). Keeping the parse in one place is what stops the two from drifting apart.
/// </summary>
public static partial class Changelog
{
    /// <summary>
    /// A release heading, as it is actually written: "## [0.9.1] — 17 July 2026" and
    /// "## 0.8 Lean — 16 July 2026". The version, an optional human-version label (the
    /// 0.8 track has one) and the date are picked apart here rather than left to the
    /// callers to guess at with string splits.
    /// </summary>
    [GeneratedRegex(@"^##\s+\[?v?(?<ver>\d+\.\d+(?:\.\d+)?)(?:\s+(?<label>[^\]\-–—][^\]]*?))?\]?\s*(?:[-–—]\s*(?<date>.+))?$")]
    private static partial Regex ReleaseHeading();

    /// <summary>All entries, newest first — which is how the file is written, too.</summary>
    public static List<ChangelogRelease> Parse(string markdown)
    {
        // Parser state for the release and section being read; each is reset by the flush helpers
        // below, not per line.
        var releases = new List<ChangelogRelease>();
        Version? version = null;
        var date = "";
        var label = "";
        var sections = new List<ChangelogSection>();
        string? sectionTitle = null;
        var items = new List<string>();

        void FlushSection()
        {
            // A section that ends up empty is noise in a report window, so it is dropped.
            if (items.Count > 0)
            {
                sections.Add(new ChangelogSection(sectionTitle ?? "Changes", items.ToList()));
            }

            items.Clear();
            sectionTitle = null;
        }

        // Closes the open section first, so its items land in the release being closed and not the
        // next one.
        void FlushRelease()
        {
            FlushSection();
            // A null version means the heading did not parse, so its lines are discarded. A
            // release whose sections were all empty is dropped too.
            if (version is not null && sections.Count > 0)
            {
                releases.Add(new ChangelogRelease(version, date, sections.ToList(), label));
            }

            sections.Clear();
            // Until the next heading parses, version stays null and the lines that follow are
            // skipped. Date and label are overwritten only on a successful match.
            version = null;
        }

        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushRelease();
                var m = ReleaseHeading().Match(line);
                // "0.8" becomes "0.8.0" before parsing, so the heading's build reads as 0 rather
                // than -1.
                if (m.Success && Version.TryParse(Normalize(m.Groups["ver"].Value), out var v))
                {
                    version = v;
                    date = m.Groups["date"].Value.Trim();
                    label = m.Groups["label"].Value.Trim();
                }

                continue;
            }

            // The title, intro and anything under an unparsed heading are skipped.
            if (version is null)
            {
                continue;
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                FlushSection();
                sectionTitle = line[4..].Trim();
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal)
                || line.StartsWith("* ", StringComparison.Ordinal))
            {
                items.Add(line[2..].Trim());
            }
            else if (line.Length > 0 && items.Count > 0)
            {
                // A list item can run over its line; fold the continuation into it.
                items[^1] = items[^1] + " " + line;
            }
        }

        FlushRelease();
        // Sorted here as well, so a file written out of order still comes back newest first.
        return releases.OrderByDescending(r => r.Version).ToList();
    }

    /// <summary>
    /// Releases that are relevant to someone who last saw <paramref name="lastSeen"/>
    /// and is now looking at <paramref name="current"/> — i.e. strictly newer than
    /// what they have seen, and no newer than what is installed.
    /// </summary>
    /// <param name="lastSeen">null → nothing has been recorded, so everything counts.</param>
    public static List<ChangelogRelease> Since(
        IEnumerable<ChangelogRelease> releases, Version? lastSeen, Version current)
    {
        var cur = Normalize(current);
        var seen = lastSeen is null ? null : Normalize(lastSeen);
        return releases
            .Where(r => (seen is null || Normalize(r.Version) > seen)
                && Normalize(r.Version) <= cur)
            .OrderByDescending(r => r.Version)
            .ToList();
    }

    /// <summary>
    /// ".NET treats missing components as -1", so 0.9 &lt; 0.9.1 reads fine but 0.9 == 0.9.0
    /// does not — and the changelog is written as "0.9.1" while apps upgrade from saved
    /// values. Treating a missing minor or build as zero makes those compare equal.
    /// </summary>
    public static Version Normalize(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    /// <summary>
    /// Exactly one dot gets ".0" appended, e.g. "0.8" → "0.8.0". "0.9.1" and "1" pass unchanged.
    /// </summary>
    private static string Normalize(string s) => s.Count(c => c == '.') == 1 ? s + ".0" : s;
}
