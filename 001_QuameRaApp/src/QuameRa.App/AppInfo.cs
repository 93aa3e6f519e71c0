using System.Reflection;
using System.IO;
using QuameRa.Core.About;

namespace QuameRa.App;

/// <summary>
/// What the app says about itself. Versions, names and links live in exactly one place
/// each, and every window reads them from here rather than carrying its own copy.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// "QuameRa". Shown as the window title and across the About window — the name everyone
    /// already knows, on its own, without a tagline glued to it. Windows tells its own programs
    /// apart from installed ones by the files they sit beside, never by a name inside the code, so
    /// this can change again without touching anyone's settings or their registered app.
    /// </summary>
    public const string ShortName = "QuameRa";

    /// <summary>The app's tagline.</summary>
    public const string Slogan = "Not a Crap Cleaner. A Cleaner App, Built Around What Matters.";

    public const string Developer = "Alex Example";

    /// <summary>The supporter page: pledge in-app, or go around the storefront to give more.</summary>
    public const string KoFiUrl = "https://ko-fi.com/s/example";

    /// <summary>
    /// The app's own assembly: both the build metadata and the embedded text files are read from
    /// it.
    /// </summary>
    static readonly Assembly Me = Assembly.GetExecutingAssembly();

    /// <summary>
    /// `owner/repo`, for the update check. The publish script writes it from the git remote it
    /// publishes to, so a renamed repository never needs this code changed.
    /// </summary>
    public const string Repository = "example-org/quamera";

    /// <summary>True when <see cref="Repository"/> is public — the publish script writes this from the repo's visibility.</summary>
    public static bool RepositoryIsPublic { get; } =
        string.Equals(Metadata("RepositoryPublic"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whichever of the two sites to show — the app's own, or the open-source page while the repository is private.</summary>
    public static string ProjectUrl => RepositoryIsPublic
        ? "https://github.com/example-org/quamera"
        : "https://www.quamera.example/open-source/";

    public const string HomepageUrl = "https://www.quamera.example/";

    /// <summary>The privacy policy's own web address, for when the app can't show its bundled copy. Unset until the page is live.</summary>
    public const string PrivacyUrl = "";

    /// <summary>
    /// Where people send questions and report what the app couldn't do. Every window's Help opens
    /// on this page, instead of showing a block of text to select and copy by hand. The four
    /// addresses behind it are full of "@", which breaks a mailto link handed to Windows, so the
    /// site offers each person their own: a one-click form that fills themselves in, or a copy to
    /// paste — the same list below, however it's shown.
    /// </summary>
    public const string ContactUrl = "https://www.quamera.example/contact/";

    /// <summary>
    /// Who feedback goes to and why. <see cref="QuameRa.Core.About.FeedbackAddresses.Main"/>
    /// is the only one published publicly — everywhere else in the app and on the site shows that
    /// one alone; the site itself shows all of them, in its own privacy section.
    /// </summary>
    public static readonly FeedbackAddresses Feedback = new(ContactUrl, "", "", "", "");

    /// <summary>
    /// What the app calls itself and what Windows lists it as, on the running copy's own release
    /// line and testing tier. An optimistic "3.0" line stays listed as what it is — "3.0 Dev",
    /// then "3.0 Dev RC1" — as long as <see cref="TargetStable"/> hasn't released yet; when it
    /// has, the same <see cref="Version"/> is just "3.0 RC1" again, never "2.0" or an older real
    /// release's name once its line is gone.
    /// </summary>
    public static string Name => ShortName;

    /// <summary>
    /// The registered name, version label and channel label all follow Channel, so test builds are
    /// listed apart from stable ones.
    /// </summary>
    public static string RegistrationName => QuameRa.Core.About.ReleaseChannels.AppName(ShortName, Channel);
    public static string VersionName => QuameRa.Core.About.ReleaseChannels.VersionName(Version, Channel, TargetStable);
    public static string ChannelLabel => QuameRa.Core.About.ReleaseChannels.Label(Channel);

    /// <summary>
    /// Stable releases keep the id they were installed with, which is what lets an upgrade find
    /// the old copy. Test builds get their own id, so both can sit on one PC.
    /// </summary>
    public static string Id => IdFor(Channel);

    /// <summary>
    /// Stable gives "QuameRa"; any other channel gives "QuameRa." followed by that channel's label,
    /// so each channel installs under its own id.
    /// </summary>
    public static string IdFor(QuameRa.Core.About.ReleaseChannel channel) =>
        channel == QuameRa.Core.About.ReleaseChannel.Stable
            ? "QuameRa"
            // Named for its tag ("RC1"), not a generic "RC" — every release candidate now gets its
            // own distinctly-named install folder, scheme and AppUserModelID, instead of only the
            // very first candidate carrying any separately-specified version at all.
            : "QuameRa." + QuameRa.Core.About.ReleaseChannels.Label(channel);

    /// <summary>Every channel but the one this copy is on.</summary>
    public static IEnumerable<QuameRa.Core.About.ReleaseChannel> OtherChannels =>
        Enum.GetValues<QuameRa.Core.About.ReleaseChannel>().Where(c => c != Channel);

    /// <summary>
    /// This copy's own version, rolled over with <see cref="QuameRa.Core.About.Changelog.Normalize"/>:
    /// four digits (e.g. 3.0.3.3935) is what the build actually reports, so every screen and file
    /// that echoes it shows the tidy three instead.
    /// </summary>
    public static Version Version { get; } =
        QuameRa.Core.About.Changelog.Normalize(Me.GetName().Version ?? new Version(0, 8, 0));

    /// <summary>Compiled in by the build: set it where the code can't see the line it's on.</summary>
    public static QuameRa.Core.About.ReleaseChannel Channel { get; } =
        QuameRa.Core.About.ReleaseChannels.Parse(Metadata("Channel"));

    /// <summary>
    /// The release Dev keeps arriving at, or null when Dev already IS a release (Latest/Release
    /// Candidate): the day that release is published, Dev has a real version and no line of its
    /// own until the next decision — the very thing that makes the version check a simple
    /// "newer than", with no guesswork about a closed line's number ever winning again.
    /// </summary>
    public static Version? TargetStable { get; } =
        Version.TryParse(Metadata("TargetStable"), out var t) ? t : null;

    /// <summary>Every entry in the changelog the app carries (for the update page).</summary>
    public static List<ChangelogRelease> Releases => _releases ??= Changelog.Parse(ReadResource("CHANGELOG.md") ?? "");
    /// <summary>
    /// Parsed once, on first use; a missing CHANGELOG.md resource parses an empty text and gives no
    /// entries, not an error.
    /// </summary>
    static List<ChangelogRelease>? _releases;

    /// <summary>
    /// Every entry, stable and dev together, newest first. The stable file is what every copy has
    /// inside it; the dev file is only compiled in by the build that writes them, so a stable copy
    /// never carries a line of it.
    /// </summary>
    public static List<ChangelogRelease> History => _history ??= Releases
        .Concat(Changelog.Parse(ReadResource("dev-changelog.md") ?? ""))
        .OrderByDescending(r => r.Version)
        .ToList();
    /// <summary>
    /// Cached the same way. A stable build without the dev file gets only the stable entries, still
    /// sorted by Version, newest first.
    /// </summary>
    static List<ChangelogRelease>? _history;

    /// <summary>What this running app is, how it's set up, and what it's running on — what a bug report needs.</summary>
    public static ReportDetails Details
    {
        // Built fresh on every read, so it reflects the current settings, plan and elevation.
        get
        {
            // Any install kind other than Installed or Store is reported as the portable ZIP.
            var install = Integration.Kind switch
            {
                QuameRa.Core.Util.InstallKind.Installed => "MSI installer",
                QuameRa.Core.Util.InstallKind.Store => "Microsoft Store",
                _ => "portable ZIP"
            };
            // The theme reads "light" or "dark" only for those two settings; any other value is
            // reported as "match device".
            return new ReportDetails(
                Name,
                VersionName,
                $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})",
                Supporter.PlanName,
                install,
                Elevation.IsAdministrator,
                $"{Settings.Current.Palette}, {(Settings.Current.Theme switch { AppTheme.Light => "light", AppTheme.Dark => "dark", _ => "match device" })}");
        }
    }

    /// <summary>A text file embedded in the app (CHANGELOG.md, PRIVACY.txt), or null when it isn't there.</summary>
    public static string? ReadResource(string name)
    {
        // Null when nothing is embedded under exactly this name; the caller decides the fallback.
        using var stream = Me.GetManifestResourceStream(name);
        if (stream == null) return null;
        // StreamReader reads UTF-8 unless the file starts with a byte-order mark for another
        // encoding.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>A value the build compiled into the app's metadata, or null when it wasn't there.</summary>
    static string? Metadata(string key) =>
        Me.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
