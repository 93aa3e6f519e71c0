/*
 * Tests three text readers. Changelog.Parse turns release headings into versioned releases, and
 * Since picks the releases a user has not seen. SimpleMarkdown.Parse turns a small Markdown page
 * into blocks, and DocsFolder.FromMarkdown turns one into plain text.
 */
using QuameRa.Core.About;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

public class CoreDocsTests
{
    [Fact]
    public void WhatsNewReadsTheChangelogIntoReleasesAndPicksTheUnseenOnes()
    {
        const string changelog = """
            # Changelog

            ## 0.8 Lean — 16 July 2026
            ### Added
            - The boot timer.
            ### Nothing Here

            ## [0.9.1] — 17 July 2026
            ### Fixed
            - The cleaner skips files in use,
              and says so.
            * Startup shows the program's own name.

            ## [0.9] — 1 July 2026
            Prose only, so no release.
            """;

        var releases = Changelog.Parse(changelog);

        // Releases come newest first, and 0.8 reads as 0.8.0. Brackets around a version are
        // optional, and a section with no items and the prose-only 0.9 are both dropped.
        Assert.Equal(["0.9.1", "0.8.0"], releases.Select(r => r.Version.ToString()));
        var fixes = Assert.Single(releases[0].Sections);
        Assert.Equal(("Fixed", "17 July 2026", ""), (fixes.Title, releases[0].Date, releases[0].Label));
        // A bullet's continuation line joins it with one space, and both - and * start a bullet.
        Assert.Equal(["The cleaner skips files in use, and says so.", "Startup shows the program's own name."], fixes.Items);
        Assert.Equal(("Lean", "Added"), (releases[1].Label, Assert.Single(releases[1].Sections).Title));

        // Since keeps releases above the last one seen and not above the current one. With 0.8
        // seen and 0.9.1 running, that leaves only 0.9.1. With nothing seen and 0.9 running, 0.9.1
        // is too new, so only 0.8 is kept.
        Assert.Equal([releases[0]], Changelog.Since(releases, new Version(0, 8), new Version(0, 9, 1)));
        Assert.Equal([releases[1]], Changelog.Since(releases, null, new Version(0, 9)));
    }

    [Fact]
    public void DocumentPagesReadHeadingsJoinedParagraphsAndBullets()
    {
        const string page = """
            # QuameRa
            Cleans what Windows leaves
            behind, with a [site](https://www.cleaner.example/) and **no** `ads`.

            ## Use
            - First bullet
              runs on.
            * Second
            ### Deep
            Last line.
            """;

        var blocks = SimpleMarkdown.Parse(page);

        // Link text stays without its target, the ** and ` marks are removed, and wrapped lines
        // join into one paragraph.
        Assert.Equal(
        [
            new MarkdownBlock(MarkdownBlockKind.Heading1, "QuameRa"),
            new MarkdownBlock(MarkdownBlockKind.Paragraph, "Cleans what Windows leaves behind, with a site and no ads."),
            new MarkdownBlock(MarkdownBlockKind.Heading2, "Use"),
            new MarkdownBlock(MarkdownBlockKind.Bullet, "First bullet runs on."),
            new MarkdownBlock(MarkdownBlockKind.Bullet, "Second"),
            new MarkdownBlock(MarkdownBlockKind.Heading3, "Deep"),
            new MarkdownBlock(MarkdownBlockKind.Paragraph, "Last line."),
        ], blocks);
    }

    [Fact]
    public void DocsTextKeepsParagraphsAndDropsEmptyHeadings()
    {
        const string page = """
            # Privacy
            <!-- a note for editors -->
            QuameRa sends
            nothing.

            ## Empty
            ## Data
            - None kept.
            """;

        // The HTML comment line is removed and the Empty heading, which has nothing under it, is
        // dropped. Each heading is underlined with = or - to its own length, so Privacy gets 7.
        Assert.Equal("Privacy\n=======\n\nQuameRa sends nothing.\n\nData\n----\n\n- None kept.\n", DocsFolder.FromMarkdown(page));
    }
}
