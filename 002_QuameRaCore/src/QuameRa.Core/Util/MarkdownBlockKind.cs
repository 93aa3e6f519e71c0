namespace QuameRa.Core.Util;

/// <summary>
/// The kinds of block one line of markdown-lite can be.
/// </summary>
public enum MarkdownBlockKind
{
    /// <summary>A first-level heading.</summary>
    Heading1,
    /// <summary>A second-level heading.</summary>
    Heading2,
    /// <summary>A third-level heading.</summary>
    Heading3,
    /// <summary>A paragraph.</summary>
    Paragraph,
    /// <summary>One bullet item.</summary>
    Bullet,
}
