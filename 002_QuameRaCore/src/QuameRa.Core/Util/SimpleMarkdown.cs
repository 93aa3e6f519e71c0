using System.Text;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Util;

/// <summary>
/// Reads the markdown-lite QuameRa's own documents are written in (the changelog, the terms, the
/// privacy policy) into blocks: headings (#, ##, ###), paragraphs and bullets (- or *). Lines that
/// wrap are joined back into their paragraph or bullet, and inline markup (links, bold, code) is
/// unwrapped to its text, so every block reads as plain text.
/// </summary>
public static partial class SimpleMarkdown
{
    /// <summary>
    /// One to three #s and white space; a closing run of #s is dropped: "## Fixes ##" → "Fixes".
    /// "#### x" and "#Title" fall through as paragraph text.
    /// </summary>
    [GeneratedRegex(@"^(#{1,3})\s+(.*?)\s*#*$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"\[([^\]]+)\]\([^)]*\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"\*\*(.+?)\*\*|__(.+?)__|`([^`]+)`")]
    private static partial Regex Emphasis();

    /// <summary>The blocks of <paramref name="markdown"/>, in the order written.</summary>
    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        MarkdownBlockKind? open = null;   // the paragraph or bullet a wrapped line runs on in
        var text = new StringBuilder();

        void Flush()
        {
            if (open is { } kind && text.Length > 0) blocks.Add(new MarkdownBlock(kind, Inline(text.ToString())));
            open = null;
            text.Clear();
        }

        // Splitting on \n and trimming \r reads both \n and \r\n line ends.
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                Flush();   // a blank line ends a paragraph
                continue;
            }

            var heading = Heading().Match(line);
            if (heading.Success)
            {
                Flush();
                // A heading of only #s, like "## ##", adds no block but still ends the open
                // paragraph.
                if (heading.Groups[2].Length > 0)
                    blocks.Add(new MarkdownBlock(MarkdownBlockKind.Heading1 + (heading.Groups[1].Length - 1), Inline(heading.Groups[2].Value)));
                continue;
            }

            // A bullet needs its space: "-item" and "**bold**" at the start of a line stay
            // paragraph text.
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                Flush();
                open = MarkdownBlockKind.Bullet;
                text.Append(line[2..].Trim());
                continue;
            }

            // Any other line continues the open block, bullets included, so an indented wrapped
            // line joins its bullet.
            if (open is null) open = MarkdownBlockKind.Paragraph;
            else text.Append(' ');
            text.Append(line);
        }

        Flush();
        return blocks;
    }

    /// <summary>
    /// Links are unwrapped first, so bold inside link text goes too: "[**x**](u)" → "**x**" → "x".
    /// Only one group matches each time, so joining all three gives its text.
    /// </summary>
    private static string Inline(string text) =>
        Emphasis().Replace(Link().Replace(text, "$1"), m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value);
}
