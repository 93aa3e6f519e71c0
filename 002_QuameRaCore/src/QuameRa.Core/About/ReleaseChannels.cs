namespace QuameRa.Core.About;

/// <summary>
/// Which release channel a build belongs to — shown in the About text and put after a hyphen in the release tag `v<version>[-<channel>]`.
/// </summary>
public enum ReleaseChannel
{
    /// <summary>Work-in-progress builds.</summary>
    Dev,
    /// <summary>Builds being tested before stable.</summary>
    Beta,
    /// <summary>The released build; the About text shows just the version.</summary>
    Stable,
}

/// <summary>
/// Parses and labels release channels.
/// </summary>
public static class ReleaseChannels
{
    /// <summary>
    /// Parses a channel name, case-insensitively — anything unrecognized, empty, or missing counts as <see cref="ReleaseChannel.Dev"/>.
    /// </summary>
    /// <param name="value">The name (`dev`, `beta`, `stable`, in any case).</param>
    /// <returns>The channel.</returns>
    public static ReleaseChannel Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "beta" => ReleaseChannel.Beta,
        "stable" => ReleaseChannel.Stable,
        _ => ReleaseChannel.Dev,
    };

    /// <summary>
    /// The channel's name as shown to users (`Dev`, `Beta`, `Stable`).
    /// </summary>
    public static string Label(ReleaseChannel channel) => channel.ToString();

    /// <summary>
    /// The program's display name in <paramref name="channel"/>: Dev and Beta use <c>QuameRa &lt;channel&gt;</c>, and Stable just <c>QuameRa</c> — so a pre-release copy can be told apart from the released app.
    /// </summary>
    /// <param name="baseName">The stable display name (`QuameRa`).</param>
    /// <param name="channel">The channel.</param>
    /// <returns>The display name.</returns>
    public static string AppName(string baseName, ReleaseChannel channel)
        => channel == ReleaseChannel.Stable ? baseName : baseName + " " + Label(channel);

    /// <summary>
    /// The version as shown to users: Dev and Beta builds are labelled <c>1.0.4 Dev</c> / <c>1.0.4 Beta</c>, with the next stable version added while <paramref name="targetStable"/> is above 1.0.0 (<c>1.0.4 Dev (for 1.1.0)</c>), and Stable builds are labelled just <c>1.0.4</c>.
    /// </summary>
    /// <param name="version">The version number (its major.minor.build, as shown).</param>
    /// <param name="channel">The channel.</param>
    /// <param name="targetStable">The next stable version (<see langword="null"/> or 1.0.0 when unknown).</param>
    /// <returns>The label.</returns>
    public static string VersionName(Version version, ReleaseChannel channel, Version? targetStable)
    {
        var baseVersion = version.ToString(3);
        if (channel == ReleaseChannel.Stable) return baseVersion;
        var label = baseVersion + " " + Label(channel);
        // A target of 1.0.0 or below counts as unknown and adds nothing. A shown target also needs
        // three parts: 1.1 is above 1.0.0 but has no build number for ToString(3).
        return targetStable is { } t && t > new Version(1, 0, 0) ? label + " (for " + t.ToString(3) + ")" : label;
    }

    /// <summary>
    /// The tag for a release (`v1.0.4` for Stable, `v1.0.4-dev` / `v1.0.4-beta` otherwise).
    /// </summary>
    /// <param name="version">The version number (its major.minor.build, as shown).</param>
    /// <param name="channel">The channel.</param>
    /// <returns>The tag.</returns>
    public static string Tag(Version version, ReleaseChannel channel)
        => "v" + version.ToString(3) + (channel == ReleaseChannel.Stable ? "" : "-" + channel.ToString().ToLowerInvariant());

    /// <summary>
    /// The channel a release tag names — `v1.0.4-dev` is Dev, `v1.0.4-beta` is Beta, and a tag without a hyphen (`v1.0.4`) is Stable.
    /// </summary>
    /// <param name="tag">The tag (with or without the leading `v`).</param>
    /// <returns>The channel, or nothing when the suffix isn't `dev` or `beta`.</returns>
    public static ReleaseChannel? FromTag(string tag)
    {
        // Only the first hyphen counts, and the leading 'v' is never checked, so "v1.0.4-beta-2"
        // gives the suffix "beta-2" and no channel.
        var dash = tag.IndexOf('-');
        // Any text without a hyphen is taken as Stable, whether or not it looks like a version.
        if (dash < 0) return ReleaseChannel.Stable;
        // The suffix is lowercased first, so "v1.0.4-BETA" is Beta.
        var suffix = tag[(dash + 1)..].ToLowerInvariant();
        return suffix switch
        {
            "dev" => ReleaseChannel.Dev,
            "beta" => ReleaseChannel.Beta,
            _ => null,
        };
    }
}
