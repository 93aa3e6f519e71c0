namespace QuameRa.Core.Tools;

/// <summary>
/// What checking a file's hash against a list found.
/// </summary>
public enum HashVerdict
{
    /// <summary>There is no list to check against.</summary>
    NoList = 0,
    /// <summary>The hash matches the list.</summary>
    Match = 1,
    /// <summary>The hash doesn't match the list.</summary>
    Mismatch = 2,
    /// <summary>The file isn't on the list.</summary>
    NotInList = 3,
}
