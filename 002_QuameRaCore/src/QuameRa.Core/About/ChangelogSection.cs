namespace QuameRa.Core.About;

/// <summary>One section of a release ("Fixed", "Added"), with its items in the order written.</summary>
public sealed record ChangelogSection(string Title, IReadOnlyList<string> Items);
