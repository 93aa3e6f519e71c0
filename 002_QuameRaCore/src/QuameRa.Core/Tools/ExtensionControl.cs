using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace QuameRa.Core.Tools;

/// <summary>
/// Turns a browser extension off from outside the browser, and puts it back on.
///
/// A browser only lets an extension be turned off from its own Extensions page, so this works
/// underneath it: through the system policy the browser reads (<see cref="SetOn"/>), or for
/// Firefox by taking the add-on file away (<see cref="Remove"/>).
/// </summary>
public static class ExtensionControl
{
    /// <summary>
    /// The policy Chrome-based browsers use for this: every extension it lists is switched off in
    /// the browser. It acts only on the current account.
    /// </summary>
    public const string BlocklistName = "ExtensionInstallBlocklist";

    /// <summary>
    /// The policy value that can mark an extension "removed", so the browser deletes it.
    /// </summary>
    public const string SettingsName = "ExtensionSettings";

    public const string NeedsAdmin = "Windows only lets administrators change browser policies.";

    /// <summary>The browser's policy key, or null for one these don't cover.</summary>
    public static string? PolicyKey(string browser) => browser switch
    {
        "Google Chrome"  => @"Software\Policies\Google\Chrome",
        "Microsoft Edge" => @"Software\Policies\Microsoft\Edge",
        "Brave"          => @"Software\Policies\BraveSoftware\Brave",
        _                => null,
    };

    /// <summary>The browser's process name, for checking it isn't running.</summary>
    public static string? ProcessName(string browser) => browser switch
    {
        "Google Chrome"   => "chrome",
        "Microsoft Edge"  => "msedge",
        "Brave"           => "brave",
        "Vivaldi"         => "vivaldi",
        // Helium is Chromium too.
        "Helium"          => "chrome",
        "Mozilla Firefox" => "firefox",
        "Ablaze Floorp"   => "floorp",
        "Mullvad Browser" => "mullvadbrowser",
        _ => null,
    };

    /// <summary>True for the browsers whose add-ons are files to move rather than a list to mark.</summary>
    public static bool IsFirefoxFamily(string browser) =>
        browser is "Mozilla Firefox" or "Ablaze Floorp" or "Mullvad Browser";

    /// <summary>True when there's a policy that can turn this one off and on.</summary>
    public static bool CanTurnOff(BrowserExtension e) => PolicyKey(e.Browser) != null && e.Id.Length > 0;

    /// <summary>True when there's a way to take this one away altogether.</summary>
    public static bool CanRemove(BrowserExtension e) =>
        CanTurnOff(e) || (IsFirefoxFamily(e.Browser) && AddonFile(e) != null);

    /// <summary>Why <see cref="CanTurnOff"/> is false, in a form to show.</summary>
    public static string WhyNot(BrowserExtension e) => IsFirefoxFamily(e.Browser)
        ? $"{e.Browser} only lets you turn add-ons off on its own Add-ons page ({BrowserExtensions.ManagePage(e.Browser)})."
        : $"{e.Browser} has no setting QuameRa can use for this. Use {BrowserExtensions.ManagePage(e.Browser)} in {e.Browser}.";

    /// <summary>Where Firefox keeps this add-on's file, or null when it isn't there.</summary>
    public static string? AddonFile(BrowserExtension e)
    {
        if (e.Id.Length == 0 || e.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var path = Path.Combine(e.Folder, e.Id + ".xpi");
        return File.Exists(path) ? path : null;
    }

    /// <summary>True when the browser is open.</summary>
    public static bool IsBrowserOpen(string browser)
    {
        var name = ProcessName(browser);
        if (name == null) return false;
        var running = System.Diagnostics.Process.GetProcessesByName(name);
        foreach (var p in running) p.Dispose();
        return running.Length > 0;
    }

    /// <summary>
    /// The blocklist with one id either added or taken back out. Pure and kept out of the registry
    /// writing itself.
    /// </summary>
    internal static List<string> WithBlocked(IEnumerable<string> blocklist, string id, bool blocked)
    {
        // Ordinal on purpose: several of these ids differ only in case, and a case-insensitive
        // comparer would merge the two.
        var rest = blocklist.Where(x => !string.IsNullOrWhiteSpace(x) && !string.Equals(x, id, StringComparison.Ordinal)).Distinct().ToList();
        if (blocked) rest.Add(id);
        return rest;
    }

    /// <summary>
    /// The ExtensionSettings value with this id marked removed, or with any such mark taken off.
    /// Pure for the same reason <see cref="WithBlocked"/> is.
    ///
    /// Only the one key is touched, so anything else the value sets is kept.
    /// </summary>
    internal static string? WithRemoved(string? json, string id, bool removed)
    {
        JsonObject root;
        try { root = (string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json)) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { root = new JsonObject(); }
        if (removed) root[id] = new JsonObject { ["installation_mode"] = "removed" };
        else if (root[id] is JsonObject entry && (string?)entry["installation_mode"] == "removed")
        {
            if (entry.Count == 1) root.Remove(id); else entry.Remove("installation_mode");
        }
        return root.Count == 0 ? null : root.ToJsonString();
    }

    /// <summary>True when the ExtensionSettings value marks this add-on removed.</summary>
    internal static bool IsMarkedRemoved(string? json, string id)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) == false
                && JsonNode.Parse(json) is JsonObject root
                && root[id] is JsonObject entry
                && (string?)entry["installation_mode"] == "removed";
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The ids this browser is set not to allow.</summary>
    [SupportedOSPlatform("windows")]
    public static HashSet<string> Blocked(string browser)
    {
        var key = PolicyKey(browser);
        if (key == null) return new HashSet<string>();
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key + "\\" + BlocklistName);
            return k == null
                ? new HashSet<string>()
                : ReadList(k).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return new HashSet<string>();
        }
    }

    /// <summary>True when <paramref name="browser"/> has this add-on marked for removal. Tolerates the registry being refused.</summary>
    [SupportedOSPlatform("windows")]
    public static bool RemovalPending(string browser, string id)
    {
        var key = PolicyKey(browser);
        if (key == null) return false;
        try
        {
            using var policy = Registry.CurrentUser.OpenSubKey(key);
            return IsMarkedRemoved(policy?.GetValue(SettingsName) as string, id);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns the add-on off or back on from outside the browser. Returns why it didn't work, or
    /// null when it did. Restart the browser afterwards: it reads the policy when it starts.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? SetOn(BrowserExtension e, bool on)
    {
        var key = PolicyKey(e.Browser);
        if (key == null || e.Id.Length == 0) return WhyNot(e);
        return Write(() =>
        {
            using var policy = Registry.CurrentUser.CreateSubKey(key);
            List<string> list;
            using (var old = policy.OpenSubKey(BlocklistName)) list = old == null ? new List<string>() : ReadList(old);
            list = WithBlocked(list, e.Id, !on);
            policy.DeleteSubKeyTree(BlocklistName, throwOnMissingSubKey: false);
            if (list.Count > 0)
            {
                using var blocklist = policy.CreateSubKey(BlocklistName);
                for (var i = 0; i < list.Count; i++) blocklist.SetValue((i + 1).ToString(), list[i], RegistryValueKind.String);
            }
            DeleteIfEmpty(key);
        });
    }

    /// <summary>
    /// Takes the add-on away altogether: for the Chrome-based browsers it's marked with the policy
    /// the browser removes with, and for the Firefox ones its add-on file is deleted. Returns why it
    /// didn't work, or null when it did.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? Remove(BrowserExtension e)
    {
        var key = PolicyKey(e.Browser);
        if (key != null && e.Id.Length > 0)
        {
            // Mark it removed, then take it off the blocklist so the two policies don't disagree.
            return Write(() =>
            {
                using var policy = Registry.CurrentUser.CreateSubKey(key);
                var json = WithRemoved(policy.GetValue(SettingsName) as string, e.Id, true);
                policy.SetValue(SettingsName, json!, RegistryValueKind.String);
            }) ?? Write(() => SetOn(e, true));
        }

        if (!IsFirefoxFamily(e.Browser)) return WhyNot(e);
        if (IsBrowserOpen(e.Browser)) return $"Close {e.Browser} first, then try again.";
        var file = AddonFile(e);
        if (file == null) return e.Name + " is no longer there.";
        try { File.Delete(file); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
    }

    /// <summary>
    /// Clears out removal marks left for an add-on that has since gone, so the browser isn't told
    /// about an add-on that isn't there any more.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Tidy(IEnumerable<(string Browser, string Id)> removedByUs, IReadOnlyCollection<BrowserExtension> installed)
    {
        foreach (var (browser, id) in removedByUs)
        {
            var key = PolicyKey(browser);
            if (key == null || installed.Any(x => x.Browser == browser && x.Id == id)) continue;
            Write(() =>
            {
                using var policy = Registry.CurrentUser.OpenSubKey(key, true);
                if (policy == null) return;
                var json = WithRemoved(policy.GetValue(SettingsName) as string, id, false);
                if (json == null) policy.DeleteValue(SettingsName, throwOnMissingValue: false);
                else policy.SetValue(SettingsName, json, RegistryValueKind.String);
                policy.Close();
                DeleteIfEmpty(key);
            });
        }
    }

    /// <summary>A list policy's values, in the order of their numbers.</summary>
    [SupportedOSPlatform("windows")]
    private static List<string> ReadList(RegistryKey k) =>
        k.GetValueNames()
            .Select(n => (Order: int.TryParse(n, out var i) ? i : int.MaxValue, Value: k.GetValue(n) as string))
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .OrderBy(x => x.Order)
            .Select(x => x.Value!)
            .ToList();

    /// <summary>Deletes a policy key, and its parents, while they're left empty.</summary>
    [SupportedOSPlatform("windows")]
    private static void DeleteIfEmpty(string key)
    {
        // Walk up while the key is at least three levels deep, stopping at the first one that
        // still holds anything. A key that isn't there is passed over.
        for (var parent = key; parent.Count(c => c == '\\') >= 2; parent = parent[..parent.LastIndexOf('\\')])
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey(parent))
            {
                if (subKey == null) continue;
                if (subKey.ValueCount > 0 || subKey.SubKeyCount > 0) return;
            }
            Registry.CurrentUser.DeleteSubKey(parent, throwOnMissingSubKey: false);
        }
    }

    private static string? Write(Action change)
    {
        try { change(); return null; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { return NeedsAdmin; }
        catch (IOException ex) { return ex.Message; }
    }

    private static string? Write(Func<string?> change)   // the same, for a change that reports why it didn't happen
    {
        try { return change(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { return NeedsAdmin; }
    }
}
