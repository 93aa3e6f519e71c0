namespace QuameRa.Core.Tools;

/// <summary>Where a duplicate search looks, what it passes over, and how alike files must be to be shown together.</summary>
public sealed class DuplicateSearchOptions
{
    /// <summary>The drives and folders searched.</summary>
    public IReadOnlyList<string> Folders { get; init; } = [];

    /// <summary>Files smaller than this, in bytes, are passed over.</summary>
    public long MinSize { get; init; } = 1;

    /// <summary>Identical files must have the same name too.</summary>
    public bool MatchName { get; init; }

    public bool IncludeHidden { get; init; }

    /// <summary>Folders that are never searched: Windows, programs, AppData and the like.</summary>
    public IReadOnlyList<string> Protected { get; init; } = [];

    /// <summary>Also look for files that are alike without being identical.</summary>
    public bool FindSimilar { get; init; }

    /// <summary>How alike (0–1) two files must be to be shown as similar.</summary>
    public double MinSimilarity { get; init; } = 0.6;

    /// <summary>Files whose names are alike enough are shown together even when their contents differ.</summary>
    public bool MatchNames { get; init; }

    /// <summary>How alike (0–1) two names must be for <see cref="MatchNames"/>.</summary>
    public double MinNameSimilarity { get; init; } = 0.8;

    public NameRules Names { get; init; } = NameRules.Default;

    /// <summary>A picture's look as 64 bits, or null when it can't be read; pictures are compared by it.</summary>
    public Func<string, ulong?>? PictureHash { get; init; }
}
