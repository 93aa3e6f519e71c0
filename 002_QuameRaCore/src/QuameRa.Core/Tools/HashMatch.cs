namespace QuameRa.Core.Tools;

/// <summary>
/// What comparing two files found.
/// </summary>
public enum HashMatch
{
    /// <summary>The files haven't been compared.</summary>
    NotChecked = 0,
    /// <summary>The files are identical.</summary>
    Identical = 1,
    /// <summary>The files differ in size.</summary>
    UniqueSize = 2,
    /// <summary>The files are the same size but differ in contents.</summary>
    Different = 3,
    /// <summary>A file couldn't be read.</summary>
    Unreadable = 4,
}
