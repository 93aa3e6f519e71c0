namespace QuameRa.Core.About;

/// <summary>One release in the changelog: its version, date, sections and the optional label of its track.</summary>
/// <param name="Version">The release's version, as its heading writes it.</param>
/// <param name="Date">The date as written, such as "17 July 2026"; empty when the heading has none.</param>
/// <param name="Sections">The changes, under their headings; a release always has at least one.</param>
/// <param name="Label">The human-version label some headings carry ("Lean"); empty otherwise.</param>
public sealed record ChangelogRelease(Version Version, string Date, IReadOnlyList<ChangelogSection> Sections, string Label);
