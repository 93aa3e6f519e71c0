namespace QuameRa.Core.Util;

/// <summary>One block of a markdown-lite document: a heading, a paragraph or a bullet, with its text unwrapped.</summary>
public sealed record MarkdownBlock(MarkdownBlockKind Kind, string Text);
