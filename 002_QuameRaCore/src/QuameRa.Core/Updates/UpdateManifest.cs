using System.Text.Json;
using QuameRa.Core.About;

namespace QuameRa.Core.Updates;

/// <summary>
/// The update manifest: one small JSON file per release channel on the website, naming the newest
/// release of that channel (<c>{"channel": "stable", "version": "1.0.5", "msiUrl": "https://…", "sha256": "…"}</c>).
/// Anything missing or out of shape makes the whole manifest unusable, so nothing is downloaded.
/// </summary>
public static class UpdateManifest
{
    /// <summary>Where the manifests are published.</summary>
    public const string BaseUrl = "https://www.quamera.example/updates/";

    /// <summary>The manifest of a channel: <c>…/updates/stable.json</c>, <c>beta.json</c>, <c>dev.json</c>.</summary>
    public static string Url(ReleaseChannel channel) => BaseUrl + channel.ToString().ToLowerInvariant() + ".json";

    /// <summary>
    /// Reads a manifest for <paramref name="channel"/>. Null when it names another channel, or its version,
    /// https installer address or 64-character SHA-256 is missing or malformed. Text that isn't JSON throws
    /// <see cref="JsonException"/>.
    /// </summary>
    public static UpdateInfo? Parse(string json, ReleaseChannel channel)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;

        // A manifest without a channel is accepted; only one that names a different channel is
        // refused.
        if (Text(root, "channel") is { } named && ReleaseChannels.Parse(named) != channel) return null;
        if (!Version.TryParse(Text(root, "version"), out var version)) return null;

        var msi = Text(root, "msiUrl");
        // Only an absolute https address passes. http, file and relative addresses make the whole
        // manifest unusable.
        if (!Uri.TryCreate(msi, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;

        var sha = Text(root, "sha256");
        // Exactly 64 hex digits, upper or lower case, kept as published, so any comparison with a
        // computed hash has to allow for either case.
        if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)) return null;

        // msi can't be null once TryCreate has succeeded. The version is stored normalized, the
        // same form IsNewer compares.
        return new UpdateInfo(Changelog.Normalize(version), msi!, sha);
    }

    /// <summary>Whether the published release is newer than <paramref name="current"/> (a missing minor or build counts as 0).</summary>
    public static bool IsNewer(UpdateInfo info, Version current) =>
        Changelog.Normalize(info.Version) > Changelog.Normalize(current);

    /// <summary>
    /// Only string values count, trimmed; a number such as "version": 1.0 reads as missing.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;
}
