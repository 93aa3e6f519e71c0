/*
 * Parses a markdown string into blocks once, at construction, and derives every text size from one
 * body font size.
 */
using System.Collections.Generic;
using System.Windows;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// Display state for an in-window markdown document.
/// </summary>
public sealed class DocumentViewModel
{
    public DocumentViewModel(string markdown, double bodySize = 14)
    {
        Blocks = SimpleMarkdown.Parse(markdown);
        BodySize = bodySize;
    }

    public IReadOnlyList<MarkdownBlock> Blocks { get; }

    public double BodySize { get; }

    /// <summary>
    /// Sizes step up at a body size of 16: 16 or more gives title 28 and heading 20, while the
    /// default 14 gives 22 and 16.
    /// </summary>
    public double TitleSize => BodySize >= 16 ? 28 : 22;

    public double HeadingSize => BodySize >= 16 ? 20 : 16;

    /// <summary>
    /// Rounding uses the default to-even rule, so 15 gives 22.5, which rounds to 22, and 14 gives
    /// 21.
    /// </summary>
    public double LineHeight => System.Math.Round(BodySize * 1.5);

    public Thickness ParagraphMargin => new(0, BodySize >= 16 ? 18 : 8, 0, 0);
}
