/*
 * Collects the extensions and themes installed in browser profiles on disk and describes each as a
 * BrowserExtension record. FindAll passes fixed folders under local and roaming app data to
 * ReadChromium and ReadFirefox. For Chromium browsers, each extension's newest version folder
 * supplies its manifest.json, and the profile's preference files supply whether it is on or off.
 * For Firefox-style browsers, each profile's extensions.json is read. Shared helpers read JSON
 * leniently, list folders and pick an icon, and unreadable files become null or empty results;
 * ReadIcon later loads the chosen icon's bytes.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace QuameRa.Core.Tools;

/// <summary>Finds the extensions and themes installed in the profiles of the
/// browsers it knows, Chromium ones and Firefox ones alike.</summary>
public static class BrowserExtensions
{
    /// <summary>
    /// Icon file endings BestIcon accepts, compared case-insensitively against the file's
    /// extension.
    /// </summary>
    private static readonly string[] ImageTypes = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico"];

    /// <summary>Where a browser's own extension manager is, or "" when none is known.</summary>
    public static string ManagePage(string browser) => browser switch
    {
        "Google Chrome"          => "chrome://extensions",
        "Microsoft Edge"         => "edge://extensions",
        "Brave"                  => "brave://extensions",
        "Vivaldi"                => "vivaldi://extensions",
        "Helium"                 => "chrome://extensions",
        "Ablaze Floorp" or "Mozilla Firefox" or "Mullvad Browser" =>
            "about:addons",
        _ => "",
    };

    /// <summary>Everything, from all the browsers. A machine with profiles in
    /// several of them is a machine with several of these in it.</summary>
    public static IReadOnlyList<BrowserExtension> FindAll(string localAppData, string roamingAppData)
    {
        // A browser whose folder is absent adds nothing, because each reader yields no items when
        // its root folder does not exist.
        var found = new List<BrowserExtension>();
        found.AddRange(ReadChromium("Google Chrome", Path.Combine(localAppData, @"Google\Chrome\User Data")));
        found.AddRange(ReadChromium("Microsoft Edge", Path.Combine(localAppData, @"Microsoft\Edge\User Data")));
        found.AddRange(ReadChromium("Brave", Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data")));
        found.AddRange(ReadChromium("Vivaldi", Path.Combine(localAppData, @"Vivaldi\User Data")));
        found.AddRange(ReadChromium("Helium", Path.Combine(localAppData, @"imput\Helium\User Data")));
        found.AddRange(ReadFirefox(Path.Combine(roamingAppData, @"Mozilla\Firefox\Profiles"), "Mozilla Firefox"));
        found.AddRange(ReadFirefox(Path.Combine(roamingAppData, @"Floorp\Profiles"), "Ablaze Floorp"));
        found.AddRange(ReadFirefox(Path.Combine(roamingAppData, @"Mullvad\MullvadBrowser\Profiles"), "Mullvad Browser"));
        return found;
    }

    /// <summary>The extensions of every profile under a Chromium user-data folder:
    /// the newest version folder of each, read from its manifest.</summary>
    public static IEnumerable<BrowserExtension> ReadChromium(string browser, string userData)
    {
        // As an iterator, this check and all disk reads run only when the result is enumerated,
        // not when the method is called.
        if (!Directory.Exists(userData))
            yield break;
        foreach (var profile in SafeDirs(userData))
        {
            var profileName = Path.GetFileName(profile);
            // Only folders named "Default" or starting with "Profile " are treated as profiles, so
            // other folders in the user-data root are skipped.
            if (profileName != "Default" && !profileName.StartsWith("Profile ", StringComparison.Ordinal))
                continue;
            var extensions = Path.Combine(profile, "Extensions");
            if (!Directory.Exists(extensions))
                continue;
            // States are read once per profile and looked up by extension id below.
            var states = ReadChromiumStates(profile);
            foreach (var extension in SafeDirs(extensions))
            {
                var id = Path.GetFileName(extension);
                if (id == "Temp")
                    continue;
                // Orders version folders by parsed version rather than by text, so "1.10.0_0"
                // ranks above "1.9.0_0".
                var folder = SafeDirs(extension)
                    .OrderByDescending(d => ParseVersion(Path.GetFileName(d)))
                    .FirstOrDefault();
                if (folder is null)
                    continue;
                // The document is disposed at the end of each pass, after the values needed from
                // it have been copied into strings.
                using var manifest = ReadJson(Path.Combine(folder, "manifest.json"));
                if (manifest is null)
                    continue;
                var root = manifest.RootElement;
                var name = LocalizedName(root, folder);
                // An extension whose name cannot be resolved, including an unresolved __MSG_
                // placeholder, is not reported.
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var version = Str(root, "version") ?? Path.GetFileName(folder);
                if (root.TryGetProperty("theme", out _))
                    name += " (theme)";
                var icon = BestIcon(root);
                // Enabled is null when neither preference file mentions the id. The icon path
                // comes from the manifest's forward-slash relative path joined onto the version
                // folder, and there is no package entry.
                yield return new BrowserExtension(
                    browser,
                    DisplayProfile(profileName),
                    id,
                    name,
                    version,
                    states.TryGetValue(id, out var enabled) ? enabled : (bool?)null,
                    folder,
                    icon is null ? null : Path.Combine(folder, icon.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)),
                    null);
            }
        }
    }

    /// <summary>The extensions and themes a Firefox-style profile installed itself,
    /// as its <c>extensions.json</c> records them.</summary>
    public static IEnumerable<BrowserExtension> ReadFirefox(string profilesRoot, string browser = "Mozilla Firefox")
    {
        if (!Directory.Exists(profilesRoot))
            yield break;
        foreach (var profile in SafeDirs(profilesRoot))
        {
            // Profiles without a readable extensions.json, or with no "addons" array in it, are
            // skipped.
            using var document = ReadJson(Path.Combine(profile, "extensions.json"));
            if (document is null
                || !document.RootElement.TryGetProperty("addons", out var addons)
                || addons.ValueKind != JsonValueKind.Array)
                continue;
            var folder = Path.GetFileName(profile);
            // Drops everything up to the first dot, so a folder "abcd1234.default-release" is
            // shown as "default-release"; a name without a dot is kept whole.
            var profileName = folder.Contains('.') ? folder[(folder.IndexOf('.') + 1)..] : folder;
            foreach (var addon in addons.EnumerateArray())
            {
                // Only extensions and themes with location "app-profile" are kept; any other type
                // or location is skipped.
                if (Str(addon, "type") is not ("extension" or "theme") || Str(addon, "location") != "app-profile")
                    continue;
                var name = (addon.TryGetProperty("defaultLocale", out var locale) ? Str(locale, "name") : null)
                    ?? Str(addon, "id");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (Str(addon, "type") == "theme")
                    name += " (theme)";
                // Enabled is set only when "active" is a JSON boolean; any other value, or no
                // value, gives null.
                bool? enabled = addon.TryGetProperty("active", out var active)
                    && active.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? active.GetBoolean() : null;
                var path = Str(addon, "path");
                var icon = BestIcon(addon);
                // An icon is offered only for a packed .xpi that names an icon, with the package
                // as the file and the icon path as the entry inside it; otherwise both are null.
                var packed = path != null && path.EndsWith(".xpi", StringComparison.OrdinalIgnoreCase) && icon != null;
                yield return new BrowserExtension(
                    browser,
                    profileName,
                    Str(addon, "id") ?? "",
                    name,
                    Str(addon, "version") ?? "",
                    enabled,
                    Path.Combine(profile, "extensions"),
                    packed ? path : null,
                    packed ? icon!.TrimStart('/') : null);
            }
        }
    }

    /// <summary>Which extensions a Chromium profile has on or off, by id. An id the
    /// secure preferences name without saying either way counts as on.</summary>
    private static Dictionary<string, bool> ReadChromiumStates(string profile)
    {
        Dictionary<string, bool> states = new(StringComparer.Ordinal);
        // Preferences is read before Secure Preferences, so when both give an explicit state, the
        // Secure Preferences value overwrites the earlier one.
        foreach (var file in new[] { "Preferences", "Secure Preferences" })
        {
            using var document = ReadJson(Path.Combine(profile, file));
            if (document is null
                || !document.RootElement.TryGetProperty("extensions", out var extensions)
                || extensions.ValueKind != JsonValueKind.Object
                || !extensions.TryGetProperty("settings", out var settings)
                || settings.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var setting in settings.EnumerateObject())
            {
                if (setting.Value.ValueKind != JsonValueKind.Object)
                    continue;
                // disable_reasons wins over "state": a non-empty array or a non-zero number means
                // off, so [] or 0 means on. Without it, a numeric state of 1 means on and any
                // other number off.
                if (setting.Value.TryGetProperty("disable_reasons", out var reasons))
                {
                    var disabled = reasons.ValueKind switch
                    {
                        JsonValueKind.Array => reasons.GetArrayLength() > 0,
                        JsonValueKind.Number => reasons.TryGetInt32(out var reason) && reason != 0,
                        _ => false,
                    };
                    states[setting.Name] = !disabled;
                }
                else if (setting.Value.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.Number)
                    states[setting.Name] = state.GetInt32() == 1;
                else if (!states.ContainsKey(setting.Name) && file == "Secure Preferences")
                    states[setting.Name] = true;
            }
        }
        // Ids named in neither file are absent from the result, and the caller maps them to null.
        return states;
    }

    /// <summary>A manifest's name, looked up in the extension's own messages when it
    /// is a <c>__MSG_key__</c> placeholder.</summary>
    internal static string? LocalizedName(JsonElement manifest, string folder)
    {
        var name = Str(manifest, "name");
        if (name is null || !name.StartsWith("__MSG_", StringComparison.Ordinal) || !name.EndsWith("__", StringComparison.Ordinal))
            return name;
        // "__MSG_appName__" gives the key "appName".
        var key = name[6..^2];
        var defaultLocale = Str(manifest, "default_locale") ?? "en";
        // Tries the manifest's default_locale, then "en", then "en_US", skipping repeats, so a
        // manifest without default_locale tries "en" then "en_US".
        foreach (var locale in new[] { defaultLocale, "en", "en_US" }.Distinct())
        {
            using var messages = ReadJson(Path.Combine(folder, "_locales", locale, "messages.json"));
            if (messages is null)
                continue;
            // Keys match case-insensitively. The first matching object ends the search, even if
            // its "message" is not a string and null is returned.
            foreach (var message in messages.RootElement.EnumerateObject())
                if (string.Equals(message.Name, key, StringComparison.OrdinalIgnoreCase)
                    && message.Value.ValueKind == JsonValueKind.Object)
                    return Str(message.Value, "message");
        }
        // No locale held the key, so the caller drops the extension.
        return null;
    }

    /// <summary>The smallest icon of at least 32 pixels, or else the largest there is.</summary>
    internal static string? BestIcon(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("icons", out var icons)
            || icons.ValueKind != JsonValueKind.Object)
            return null;
        // Only entries with integer size keys, string values and an accepted image ending count.
        var candidates = icons.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String && int.TryParse(p.Name, out _))
            .Select(p => (Size: int.Parse(p.Name), File: p.Value.GetString()!))
            .Where(p => ImageTypes.Contains(Path.GetExtension(p.File), StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
            return null;
        // With sizes 16, 48 and 128 this picks 48. With only 16 and 24, nothing reaches 32, the
        // default tuple's null File is seen, and the largest, 24, is returned.
        var best = candidates.Where(p => p.Size >= 32).OrderBy(p => p.Size).FirstOrDefault();
        return (best.File is null ? candidates.OrderByDescending(p => p.Size).First() : best).File;
    }

    /// <summary>An extension's icon, from its folder or from inside its package; none
    /// past a megabyte.</summary>
    public static byte[]? ReadIcon(BrowserExtension extension)
    {
        try
        {
            // Unreadable files and the exception types caught below give null; other exceptions
            // propagate.
            if (extension.IconFile is null || !File.Exists(extension.IconFile))
                return null;
            // A loose file is read only if it is at most 1024 × 1024 = 1,048,576 bytes.
            if (extension.IconEntry is null)
                return new FileInfo(extension.IconFile).Length <= 1024 * 1024 ? File.ReadAllBytes(extension.IconFile) : null;
            // Otherwise the file is opened as a zip package, and the entry's uncompressed length
            // is held to the same limit.
            using var archive = ZipFile.OpenRead(extension.IconFile);
            var entry = archive.GetEntry(extension.IconEntry);
            if (entry is null || entry.Length > 1024 * 1024)
                return null;
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only "Default" is renamed; "Profile 2" is shown as it is.
    /// </summary>
    private static string DisplayProfile(string folder) => folder == "Default" ? "Default profile" : folder;

    /// <summary>
    /// "1.2.3_0" is cut at '_' to "1.2.3". Text that does not parse, including a single number such
    /// as "5", ranks as 0.0, below any real version.
    /// </summary>
    private static Version ParseVersion(string text) =>
        Version.TryParse(text.Split('_')[0], out var version) ? version : new Version(0, 0);

    /// <summary>
    /// Returns null unless the element is an object holding a string property of that name.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static JsonDocument? ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // Sharing read, write and delete lets the file be read while a running browser holds
            // it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Trailing commas and comments are tolerated; malformed JSON raises JsonException,
            // which is turned into null below.
            return JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static IEnumerable<string> SafeDirs(string path)
    {
        try
        {
            // ToList enumerates inside the try, so access errors are caught here rather than
            // surfacing later in the caller's loop.
            return Directory.EnumerateDirectories(path).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
