/*
 * Covers the settings search, saving and reloading the settings file, the update manifest and
 * schedule, feedback links, supporter codes, the changelog, the bundled documents and the
 * command-line help. Most tests call functions on given data. The settings file and supporter
 * tests act on the shared Settings.Current and the file on disk, so the class joins a collection
 * that runs with parallel tests turned off. The settings test leaves a clean state by deleting the
 * file and loading again in finally.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuameRa.App;
using QuameRa.Core.About;
using QuameRa.Core.Supporter;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

/// <summary>Settings, About, Contact &amp; Feedback, the documents, Supporter and updates.</summary>
[Collection(nameof(SettingsFileTests))]
public class SettingsAboutTests
{
    [Fact]
    public void Settings_search_matches_every_word_and_hints_the_labels_holding_them()
    {
        // The last label repeats the first in lower case, to check that hints drop case-only
        // duplicates.
        string[] labels = ["Back Up Registry Now", "Open Backups Folder", "Ask whether to back up before fixing", "back up registry now"];

        // Every query word must be found, ignoring case and order; "wipe" appears nowhere, so the
        // second query fails, and a blank query matches anything.
        Assert.True(SettingsSearch.Matches("registry BACK", ["Registry", "", .. labels]));
        Assert.False(SettingsSearch.Matches("registry wipe", labels));
        Assert.True(SettingsSearch.Matches("  ", []));
        // Words match inside longer words, as "Backups" shows; three labels qualify, but only the
        // first two in order come back under the limit of 2.
        Assert.Equal(["Back Up Registry Now", "Open Backups Folder"], SettingsSearch.Hints("back up", labels, 2));
        Assert.Equal(["Back Up Registry Now"], SettingsSearch.Hints("now registry", labels, 5));
        // A blank query gives no hints, even though it matches everything.
        Assert.Empty(SettingsSearch.Hints(" ", labels, 2));
    }

    [Fact]
    public void Settings_file_is_written_and_read_back()
    {
        try
        {
            // Current is changed in place and saved; Load then replaces it with a new object read
            // from the file.
            var s = Settings.Current;
            (s.Theme, s.Palette, s.Accent, s.TextSize) = (AppTheme.Dark, Palette.Lagoon, "teal", 124);
            (s.UpdateInterval, s.AutoUpdate, s.LastUpdateCheckUtc) = (UpdateInterval.Weekly, true, new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc));
            (s.HiddenTools, s.SettingsAToZ, s.SupporterCode, s.LastSeenVersion) = (["hash", "wiper"], true, "abc.def", "0.9.1");
            s.Save();
            Assert.Null(Settings.SaveError);

            Settings.Load();
            var read = Settings.Current;
            Assert.NotSame(s, read);
            // Reading normalises values: teal comes back as Teal and 124 as 120, and AutoInstall,
            // never set, reads false.
            Assert.Equal((AppTheme.Dark, Palette.Lagoon, "Teal", 120), (read.Theme, read.Palette, read.Accent, read.TextSize));
            Assert.Equal((UpdateInterval.Weekly, true, false), (read.UpdateInterval, read.AutoUpdate, read.AutoInstall));
            Assert.Equal(s.LastUpdateCheckUtc, read.LastUpdateCheckUtc);
            Assert.Equal(["hash", "wiper"], read.HiddenTools);
            Assert.Equal((true, "abc.def"), (read.SettingsAToZ, read.SupporterCode));

            // Reset to Default keeps the version last seen, the update clock and the supporter code.
            Settings.Reset();
            Settings.Load();
            // Theme and accent return to their defaults, System and empty.
            Assert.Equal((AppTheme.System, "", "0.9.1", "abc.def"), (Settings.Current.Theme, Settings.Current.Accent, Settings.Current.LastSeenVersion, Settings.Current.SupporterCode));
            Assert.Equal(s.LastUpdateCheckUtc, Settings.Current.LastUpdateCheckUtc);

            // A file from before AutoInstall meant "install too" when AutoUpdate was on.
            File.WriteAllText(Settings.FilePath, "[Updates]\r\nAutoUpdate=true\r\n");
            // The file is written in an INI-like [Section] and key=value form with CRLF line ends.
            Settings.Load();
            Assert.True(Settings.Current.AutoInstall);
        }
        finally
        {
            // Deleting the file and loading again leaves defaults for the next tests in the
            // collection.
            File.Delete(Settings.FilePath);
            Settings.Load();
        }
    }

    [Fact]
    public void Manifest_is_parsed_and_only_a_newer_version_is_an_update()
    {
        // A 64-character hex hash mixing lower and upper case, so either case must be accepted.
        var sha = new string('a', 40) + new string('F', 24);
        // Serialising an anonymous object makes the JSON keys the property names as written:
        // channel, version, msiUrl and sha256.
        string Manifest(string channel, string version, string url = "https://www.quamera.example/QuameRa-1.0.5.msi", string? hash = null) =>
            JsonSerializer.Serialize(new { channel, version, msiUrl = url, sha256 = hash ?? sha });

        var info = UpdateManifest.Parse(Manifest("stable", "1.0.5"), ReleaseChannel.Stable);
        Assert.Equal(new UpdateInfo(new Version(1, 0, 5), "https://www.quamera.example/QuameRa-1.0.5.msi", sha), info);
        Assert.True(UpdateManifest.IsNewer(info!, new Version(1, 0, 4)));
        Assert.False(UpdateManifest.IsNewer(info!, new Version(1, 0, 5, 0)));
        // The channel "Stable" is accepted for ReleaseChannel.Stable, so the channel name is
        // matched ignoring case.
        Assert.False(UpdateManifest.IsNewer(UpdateManifest.Parse(Manifest("Stable", "1.1"), ReleaseChannel.Stable)!, new Version(1, 1, 0)));

        // The manifest is rejected as null for another channel, a version that doesn't parse, an
        // http URL or a short hash, while a non-JSON body throws JsonException.
        Assert.Null(UpdateManifest.Parse(Manifest("beta", "1.0.5"), ReleaseChannel.Stable));
        Assert.Null(UpdateManifest.Parse(Manifest("stable", "soon"), ReleaseChannel.Stable));
        Assert.Null(UpdateManifest.Parse(Manifest("stable", "1.0.5", "http://www.quamera.example/a.msi"), ReleaseChannel.Stable));
        Assert.Null(UpdateManifest.Parse(Manifest("stable", "1.0.5", hash: "abc"), ReleaseChannel.Stable));
        Assert.ThrowsAny<JsonException>(() => UpdateManifest.Parse("<html>Sign in to the network</html>", ReleaseChannel.Stable));
        // The channel's name becomes the file at the end of the manifest URL.
        Assert.EndsWith("/beta.json", UpdateManifest.Url(ReleaseChannel.Beta));
    }

    /// <summary>
    /// Every4Hours at exactly 4 hours is due, so reaching the interval counts; OnStartup is due
    /// only when atStartup is true, even with no earlier check.
    /// </summary>
    [Theory]
    [InlineData(UpdateInterval.Daily, 25.0, false, true)]
    [InlineData(UpdateInterval.Daily, 1.0, false, false)]
    [InlineData(UpdateInterval.Every4Hours, 4.0, true, true)]
    [InlineData(UpdateInterval.Monthly, 24.0 * 20, false, false)]
    [InlineData(UpdateInterval.Weekly, null, false, true)]             // never checked
    [InlineData(UpdateInterval.EveryHour, -48.0, false, true)]         // the clock was set back
    [InlineData(UpdateInterval.OnStartup, 0.1, true, true)]
    [InlineData(UpdateInterval.OnStartup, null, false, false)]         // only at the start
    public void Automatic_check_is_due_when_its_interval_has_passed(UpdateInterval interval, double? hoursAgo, bool atStartup, bool due)
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // The last check is hoursAgo hours before now, or null when no check has happened; a
        // negative value puts it in the future.
        DateTime? last = hoursAgo is { } h ? now.AddHours(-h) : null;
        Assert.Equal(due, UpdateSchedule.IsDue(interval, last, now, atStartup));
        // Each interval used here must also appear in UpdateSchedule.Options.
        Assert.Contains(UpdateSchedule.Options, o => o.Interval == interval);
    }

    [Fact]
    public void Feedback_links_for_each_kind_by_mail_and_on_the_web()
    {
        var details = new ReportDetails("QuameRa Beta", "1.0.4 Beta", "Windows 11", "Free", "MSI installer", false, "Honey, light");
        // Security feedback has its own address, and every other kind uses the first one.
        var mail = new FeedbackAddresses("mailto:a@b.c", Security: "mailto:security@b.c");
        (FeedbackKind Kind, string Subject, string Topic)[] kinds =
        [
            (FeedbackKind.Feedback, "[Feedback] QuameRa ", "General Feedback"),
            (FeedbackKind.Bug, "[Bug Report] QuameRa ", "Bug Report"),
            (FeedbackKind.Idea, "[Feature Request] QuameRa ", "Feature Request"),
            (FeedbackKind.Security, "[Security] QuameRa ", "Security"),
        ];
        foreach (var (kind, subject, topic) in kinds)
        {
            var to = kind == FeedbackKind.Security ? "mailto:security@b.c" : "mailto:a@b.c";
            var link = FeedbackLinks.Build(kind, mail, details)!;
            // The subject is a bracketed tag plus the program name, URL-escaped after the address;
            // every kind except general feedback also gets a body.
            Assert.StartsWith($"{to}?subject={Uri.EscapeDataString(subject)}", link);
            Assert.Equal(kind != FeedbackKind.Feedback, link.Contains("&body="));

            // The program's own address is its contact page, which gets the topic and the version.
            Assert.Equal($"{AppInfo.ContactUrl}?topic={Uri.EscapeDataString(topic)}&version={Uri.EscapeDataString(AppInfo.VersionName)}",
                FeedbackLinks.Build(kind, AppInfo.Feedback, AppInfo.Details));
        }
        // The bug report body includes the plan line, escaped.
        Assert.Contains(Uri.EscapeDataString("Plan: Free"), FeedbackLinks.Build(FeedbackKind.Bug, mail, details));
        // An empty address gives null, meaning no link, while an ftp address throws
        // ArgumentException.
        Assert.Null(FeedbackLinks.Build(FeedbackKind.Bug, new FeedbackAddresses(""), details));
        Assert.Throws<ArgumentException>(() => FeedbackLinks.Build(FeedbackKind.Bug, new FeedbackAddresses("ftp://b.c"), details));
    }

    [Fact]
    public void Supporter_code_is_refused_when_empty_malformed_or_with_no_key_to_check_it()
    {
        // A fresh P-256 key pair lets the test sign a code and check it against the matching
        // public key in PEM form.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var genuine = SupporterCode.Create(new SupporterLicense("id-1", "Sam", new DateOnly(2026, 1, 5)), key.ExportPkcs8PrivateKeyPem());
        Assert.Equal(CodeStatus.Valid, SupporterCode.Verify(genuine, key.ExportSubjectPublicKeyInfoPem()).Status);

        // Whitespace is Empty; text with no dot, or with a second part that doesn't decode, is
        // Malformed.
        Assert.Equal(CodeStatus.Empty, Supporter.Apply("  "));
        Assert.Equal(CodeStatus.Malformed, Supporter.Apply("not a code"));
        Assert.Equal(CodeStatus.Malformed, Supporter.Apply("abc.%%%"));
        // No key is compiled in, so even a well-made code can't pass.
        Assert.Equal(CodeStatus.Unverifiable, Supporter.Apply(genuine));
        // A refused code leaves the user a non-supporter, with the saved SupporterCode still
        // empty.
        Assert.True(Supporter.IsTestKey);
        Assert.False(Supporter.IsSupporter);
        Assert.Equal("", Settings.Current.SupporterCode);
    }

    [Fact]
    public void Changelog_gives_the_releases_since_the_last_seen_version()
    {
        // The running version must appear in the release list, and in the full history labelled
        // Dev.
        var current = AppInfo.Version;
        Assert.Contains(AppInfo.Releases, r => r.Version == current);
        Assert.Contains(AppInfo.History, r => r.Version == current && r.Label == "Dev");

        // With no version seen, every release is returned; with the current one, none; with 0.9,
        // only the current release.
        Assert.Equal(AppInfo.Releases, Changelog.Since(AppInfo.Releases, null, current));
        Assert.Empty(Changelog.Since(AppInfo.Releases, current, current));
        Assert.Equal([current], Changelog.Since(AppInfo.Releases, new Version(0, 9), current).Select(r => r.Version));
    }

    /// <summary>
    /// Each document must be an embedded resource whose Markdown starts with a level-one heading; a
    /// missing resource becomes empty text, which gives no blocks and fails the check rather than
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("faq.md")]
    [InlineData("terms-of-use.md")]
    [InlineData("PRIVACY.md")]
    [InlineData("why-it-was-made.md")]
    public void Each_document_the_settings_show_is_in_the_program(string name) =>
        Assert.Equal(MarkdownBlockKind.Heading1, SimpleMarkdown.Parse(AppInfo.ReadResource(name) ?? "").FirstOrDefault()?.Kind);

    [Fact]
    public void Command_line_reference_names_every_page_key()
    {
        // Each page key and settings section must follow a space on its help line, and Pages and
        // SettingsPages must hold exactly these keys, compared in sorted order.
        string[] pages = ["cleaner", "registry", "startup", "programs", "duplicates", "disk", "drivers", "emptyfolders", "hash",
            "integrity", "largefiles", "rename", "tasks", "sysinfo", "extensions", "restore", "wiper", "boottimer", "optimize", "settings", "about"];
        string[] sections = ["general", "cleaning", "tools", "updates", "advanced", "appearance", "supporter", "backups", "application",
            "faq", "commandline", "feedback", "story", "privacy", "terms"];

        // The help text is split on Environment.NewLine, so it must use that line ending; Single
        // fails if either line is missing or repeated.
        var lines = CommandLineHelp.Text("QuameRa", "1.0.0", "Logs").Split(Environment.NewLine);
        var pageLine = lines.Single(l => l.TrimStart().StartsWith("Pages: "));
        var settingsLine = lines.Single(l => l.TrimStart().StartsWith("Settings pages: "));
        Assert.All(pages, key => Assert.Contains($" {key}", pageLine));
        Assert.All(sections, key => Assert.Contains($" {key}", settingsLine));
        Assert.Equal(pages.Order(), CommandLineHelp.Pages.Select(p => p.Key).Order());
        Assert.Equal(sections.Order(), CommandLineHelp.SettingsPages.Select(p => p.Key).Order());
    }
}

/// <summary>Loading, resetting and deleting the settings file replaces Settings.Current, which other tests use: these run alone.</summary>
[CollectionDefinition(nameof(SettingsFileTests), DisableParallelization = true)]
public sealed class SettingsFileTests;
