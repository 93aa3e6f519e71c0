using System.Text;
using System.Text.RegularExpressions;
using QuameRa.Core.Util;

namespace QuameRa.Core.About;

/// <summary>
/// Builds <c>docs/</c> — the self-contained documentation folder that is the entire
/// installed footprint we commit to: plain text and Internet shortcuts only, the same
/// way for every build. These folders invite nobody back, so nothing here may age.
/// </summary>
public static class DocsFolder
{
    public const string Homepage = "https://www.cleaner.example/";
    public const string Repository = "https://code.example/publisher/cleaner";
    public const string DownloadPage = "https://www.cleaner.example/download/";

    /// <summary>
    /// The Download link the files carry: a direct download once the repository is
    /// public, and the site's download page until then. The shape of the direct URL is
    /// decided now, but it is not a door anyone can walk through yet, so it is never
    /// written down. One decision, taken by the release pipeline and by the scanner —
    /// so the build and the copy that qualifies it can never say different things.
    /// </summary>
    public static string DownloadUrl(ReleaseChannel channel, bool repositoryPublic) =>
        !repositoryPublic || channel is ReleaseChannel.Dev or ReleaseChannel.Beta
            ? DownloadPage
            : $"{Repository}/releases/latest/download/QuameRa-{channel}-Setup.msi";

    /// <summary>Reads <c>repositoryPublic</c> out of <c>version.json</c>.</summary>
    public static bool RepositoryIsPublic(string versionJson) =>
        Regex.IsMatch(versionJson, "\"repositoryPublic\"\\s*:\\s*true");

    /// <summary>
    /// The on-disk names of the portable packages: plain, channel-named zips a person can
    /// unpack with any tool they trust. Defined once so the build names what it writes, the
    /// scanner names what it reads, and a console build can never find a vintage one.
    /// </summary>
    public static string PackageName(ReleaseChannel channel, string kind) =>
        $"QuameRa-{channel}-{kind}.zip";

    /// <summary>Everything the build puts in <c>docs/</c>, and nothing else.</summary>
    public static readonly string[] Files =
    {
        "Changelog.txt", "Download.url", "Homepage.url",
        "License.txt", "Privacy.txt", "ReadMe.txt", "TermsOfUse.txt",
    };

    /// <summary>
    /// Regenerates every file from its canonical source. The markdown sources stay the
    /// sources; nothing is ever hand-written here, so the Website and the app can never
    /// disagree about what the app does.
    /// </summary>
    public static void Write(string repo, string outDir, ReleaseChannel channel)
    {
        // Path parts are joined under repo, e.g. Read("dist-files", "ReadMe.md") →
        // repo/dist-files/ReadMe.md.
        string Read(params string[] parts) =>
            File.ReadAllText(Path.Combine(new[] { repo }.Concat(parts).ToArray()));

        void Save(string name, string text)
        {
            // Plain text is the contract: normalise to CRLF, and write UTF-8 without a
            // signature so Notepad and every other viewer agree on it.
            File.WriteAllText(Path.Combine(outDir, name),
                text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                new UTF8Encoding(false));
        }

        // This is read before outDir is created, so a missing version.json throws before any
        // folder or file exists.
        var publicRepository = RepositoryIsPublic(File.ReadAllText(Path.Combine(repo, "version.json")));

        // An existing folder is reused, and each file named below is overwritten.
        Directory.CreateDirectory(outDir);

        Save("Changelog.txt", FromMarkdown(Read("CHANGELOG.md")));
        Save("Download.url", Shortcut(DownloadUrl(channel, publicRepository)));
        Save("Homepage.url", Shortcut(Homepage));
        // Trailing whitespace is cut to exactly one newline, which Save turns into CRLF.
        Save("License.txt", Read("LICENSE").TrimEnd() + "\n");
        Save("Privacy.txt", FromMarkdown(Read("PRIVACY.md")));
        Save("ReadMe.txt", FromMarkdown(Read("dist-files", "ReadMe.md")));
        Save("TermsOfUse.txt", FromMarkdown(Read("terms-of-use.md")));
    }

    /// <summary>
    /// Written with '\n', which Save turns into CRLF like every other file.
    /// </summary>
    public static string Shortcut(string url) => "[InternetShortcut]\nURL=" + url + "\n";

    /// <summary>
    /// Headings become underlines, bullets become "-", and inline markup is unwrapped —
    /// so the .txt reads as the .md, merely drier. The blank line before a heading is
    /// what tells a viewer it is a heading and not just a sentence.
    /// </summary>
    public static string FromMarkdown(string markdown)
    {
        // An HTML comment is a note to other readers of the source, not part of the
        // document — the condensed releases carry one that must not reach docs/.
        var blocks = SimpleMarkdown.Parse(
            Regex.Replace(markdown, @"<!--.*?-->", "", RegexOptions.Singleline));
        var b = new StringBuilder();
        MarkdownBlockKind? previous = null;
        for (var i = 0; i < blocks.Count; i++)
        {
            var kind = blocks[i].Kind;
            // Unwraps a leading bracketed label: "[0.9.1] — 17 July 2026" → "0.9.1 — 17 July
            // 2026".
            var text = Regex.Replace(blocks[i].Text, @"^\[([^\]]+)\]", "$1");
            // This relies on the heading kinds being declared before Paragraph in the enum.
            var isHeading = kind < MarkdownBlockKind.Paragraph;
            // A heading has content only if the next block ranks below it. So a Heading1 followed
            // by a Heading2 is kept, two Heading2s in a row lose the first, and a final heading
            // has none.
            var hasContent = i + 1 < blocks.Count && blocks[i + 1].Kind > kind;

            if (isHeading && !hasContent)
            {
                continue; // a heading with nothing under it is left out
            }

            // A blank line goes between blocks, except between consecutive bullets, so a list
            // stays tight.
            if (previous is not null &&
                (kind != MarkdownBlockKind.Bullet || previous != MarkdownBlockKind.Bullet))
            {
                b.Append('\n');
            }

            b.Append(kind == MarkdownBlockKind.Bullet ? "- " : "").Append(text).Append('\n');
            if (kind == MarkdownBlockKind.Heading1)
            {
                // The underline matches the text length, e.g. "Privacy" → seven '='.
                b.Append('=', text.Length).Append('\n');
            }

            if (kind == MarkdownBlockKind.Heading2)
            {
                b.Append('-', text.Length).Append('\n');
            }

            previous = kind;
        }

        // Trailing blank lines are removed, so every file ends in exactly one newline.
        return b.ToString().TrimEnd() + "\n";
    }
}
