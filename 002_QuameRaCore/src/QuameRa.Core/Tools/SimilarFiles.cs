using System.Text.RegularExpressions;
namespace QuameRa.Core.Tools;

/// <summary>One file in a group of similar ones, with why it is here.</summary>
public sealed record SimilarFile(DuplicateFile File, double Score, string Why)
{
    /// <summary>The file's content hash, when one was computed.</summary>
    public string? Hash { get; init; }
    /// <summary>How its content compares with the rest of the group.</summary>
    public HashMatch Match { get; init; }

    /// <summary>How many copies of this file exist elsewhere.</summary>
    public int CopiesElsewhere { get; init; }
}

/// <summary>Several files that are probably versions of the same file.</summary>
public sealed record SimilarGroup(double Score, IReadOnlyList<SimilarFile> Files, string? Pattern = null)
{
    /// <summary>How many files in the group are identical in content.</summary>
    public int IdenticalFiles => Files.Count(f => f.Match == HashMatch.Identical);
}

/// <summary>
/// What counts as the same name once the parts that change every time are
/// taken out, such as dates, numbers, copy marks and version words.
/// </summary>
public sealed class NameRules
{
    public bool AnyFileType { get; init; }

    /// <summary>"report.pdf" and "report copy 2.pdf" are one document.</summary>
    public bool IgnoreCopyMarks { get; init; } = true;
    /// <summary>
    /// Copy marks and version words are ignored by default. Dates and numbers stay part of the name
    /// unless turned on.
    /// </summary>
    public bool IgnoreVersionWords { get; init; } = true;
    public bool IgnoreDates { get; init; }
    public bool IgnoreNumbers { get; init; }

    /// <summary>
    /// Empty by default, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> ExtraWords { get; init; } = [];

    /// <summary>
    /// One shared instance. Its properties are init-only, so no caller can change it after
    /// construction.
    /// </summary>
    public static NameRules Default { get; } = new();

    public IReadOnlyList<string> Patterns { get; init; } = [];
}
