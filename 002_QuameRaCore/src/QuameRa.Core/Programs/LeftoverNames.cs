using System.Text.RegularExpressions;

namespace QuameRa.Core.Programs;

/// <summary>
/// How a program on disk is spelled: what file and shortcut names a program's leftovers are identified by. Like the roots in
/// <see cref="LeftoverPlaces"/>, this is data rather than logic.
/// </summary>
public static partial class LeftoverNames
{
    /// <summary>
    /// Words that are far too common to act as an identifier in their own right: 'Windows' would match 'C:\Windows' and
    /// 'Microsoft' every Microsoft folder. Only ever a component of a longer name, never on its own.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Microsoft Corporation", "Windows", "Common Files", "Temp", "Tmp", "Packages", "Programs", "Program Files",
        "AppData", "Local", "LocalLow", "Roaming", "Users", "Public", "Default", "Desktop", "Documents", "Downloads", "Classes", "Policies",
        "Clients", "WOW6432Node", "Wow6432Node", "System", "System32", "Fonts", "Drivers", "Driver", "Google", "Mozilla", "Apple",
        "Intel", "NVIDIA", "NVIDIA Corporation", "AMD", "Adobe", "Oracle", "Java", "Python", "Steam", "Valve", "Epic Games", "Update",
        "Updater", "Updates", "Installer", "Setup", "Uninstall", "Runtime", "Tools", "Software", "Data", "Cache", "Logs", "Log", "Settings", "Config", "Plugins",
        "Games", "Shared", "Support", "Help", "QuameRa", "QuameRa",
        "Startup", "Start Menu", "Accessories", "Administrative Tools", "Maintenance", "Crashpad", "CrashReports",
        "Application Data", "Package Cache", "SoftwareDistribution",
    };

    /// <summary>
    /// The names, most specific first, a program's leftovers could go under: the display name as given, and the same with any
    /// bracketed text and trailing architecture and version labels taken off. Names that are unusable or duplicates are left out.
    /// </summary>
    /// <example><c>Google Chrome Beta 126.0.6478.61 (64-bit)</c> ⇒ <c>[Google Chrome Beta 126.0.6478.61 (64-bit), Google Chrome Beta]</c>,
    /// so the folder <c>Google Chrome Beta</c> is matched while <c>Google Chrome</c> and every other Google product is left.</example>
    public static IReadOnlyList<string> ForProgram(string displayName)
    {
        List<string> list = [];
        // A null display name is treated as empty, which Add then rejects as too short.
        string trimmed = displayName ?? "";
        // Added first, so the full name stays the most specific entry in the list.
        Add(trimmed);

        // Bracketed text removed, then trailing architecture and version labels, a few times over.
        string stripped = Brackets().Replace(trimmed, " ");
        // Each pass strips one architecture label and then one version. Foo 2.1 x64 1.0 loses 1.0
        // on the first pass, then x64 and 2.1 on the second, leaving Foo.
        for (int i = 0; i < 4; i++)
        {
            stripped = TrailingVersion().Replace(TrailingArch().Replace(stripped.Trim(), ""), "").Trim();
        }

        Add(stripped);
        return list;

        void Add(string s)
        {
            // Removes separators left behind by the stripping, so Foo - becomes Foo.
            s = s.Trim().TrimEnd('-', '_', ',', '.').Trim();
            // The comparison ignores case, so a stripped name equal to the original adds nothing.
            if (IsUsable(s) && !list.Contains(s, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(s);
            }
        }
    }

    /// <summary>
    /// The publisher as given and without a trailing legal suffix: <c>Google LLC</c> ⇒ <c>[Google LLC, Google]</c>.
    /// Used for a publisher folder.
    /// </summary>
    public static IReadOnlyList<string> ForPublisher(string publisher)
    {
        List<string> list = [];
        Add(publisher ?? "");
        // Only one suffix is removed: Foo, Inc. becomes Foo, but Foo Software Ltd becomes Foo
        // Software.
        Add(CompanySuffix().Replace(publisher ?? "", ""));
        return list;

        void Add(string s)
        {
            s = s.Trim().TrimEnd(',', '.').Trim();
            // Publisher names need only two characters and are not checked against Generic. Google
            // can therefore serve as a corporation folder, but only as the parent of a program
            // name.
            if (s.Length >= 2 && IsSafeSegment(s) && !list.Contains(s, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(s);
            }
        }
    }

    /// <summary>Whether a derived name is safe and distinctive enough to act as a leftover identifier.</summary>
    public static bool IsUsable(string name)
    {
        // At least three characters, so two-letter names never act as an identifier.
        return name.Length >= 3
               && !Generic.Contains(name)
               && IsSafeSegment(name)
               // Must name something: a string of digits and build markers alone is not enough.
               && name.Any(char.IsLetter);
    }

    /// <summary>
    /// Whether text can go into a path segment unchanged without breaking out of it: no invalid file name characters, path
    /// separators or wildcards, not a dot-name, no leading space and no trailing dot.
    /// </summary>
    private static bool IsSafeSegment(string s) =>
        s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && s.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0
        && s != "." && s != ".." && !s.StartsWith(' ') && !s.EndsWith('.');

    /// <summary>A bracketed group, rounded or square: <c>(64-bit)</c>, <c>[Current User]</c>.</summary>
    [GeneratedRegex(@"\s*[\(\[][^\)\]]*[\)\]]")]
    private static partial Regex Brackets();

    /// <summary>A trailing version: <c>126.0.6478.61</c>, <c>v23.09.6</c>.</summary>
    [GeneratedRegex(@"[\s_-]+(v(er(sion)?)?\.?\s*)?\d+([\.\-]\d+)*[a-z]?\d*$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingVersion();

    /// <summary>A trailing architecture label: <c>Chrome 126.0 64bit</c>.</summary>
    [GeneratedRegex(@"[\s_-]+(x64|x86|amd64|arm64|win64|win32|64[\s-]?bit|32[\s-]?bit)$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingArch();

    /// <summary>A trailing legal or business suffix: <c>Google LLC</c>, <c>Microsoft Corporation</c>, <c>Adobe Inc.</c>.</summary>
    [GeneratedRegex(@",?\s+(Inc|LLC|L\.L\.C|Ltd|Limited|Corporation|Corp|GmbH|Co|S\.A|SA|AG|B\.V|BV|Pty|Pvt|SRL|S\.r\.l|AB|AS|Oy|KG|Software|Technologies)\.?$", RegexOptions.IgnoreCase)]
    private static partial Regex CompanySuffix();
}
