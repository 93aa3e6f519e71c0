/*
 * Turns the text of an INF file into a DriverPackage. The text is split into lower-cased sections
 * of key/value pairs with comments removed, and a case-insensitive string table is built from the
 * strings sections. Values from [Version] and from the models sections then have their %token%
 * references replaced from that table. Device names come from following the manufacturer section
 * to the models sections it lists.
 */
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>
/// Reads an INF file just far enough to decide what the package is - which vendor, which kind of device, what version.
/// It does not try to be a general INF parser.
/// </summary>
public static class InfReader
{
    public static DriverPackage Parse(string publishedName, string text)
    {
        Dictionary<string, List<(string Key, string Value)>> sections = Sections(text);
        Dictionary<string, string> strings = StringTable(sections);

        List<(string Key, string Value)> version = sections.GetValueOrDefault("version") ?? [];
        string resolve(string raw)
        {
            // Strips outer quotes, then replaces each %name% found in the string table; an unknown
            // token such as %Missing% is left as written.
            return Regex.Replace(Unquote(raw), @"%([^%]+)%", match => strings.TryGetValue(match.Groups[1].Value, out var found) ? found : match.Value);
        }
        string value(string key)
        {
            // A missing key yields the default tuple, whose null Value becomes an empty string.
            string raw = version.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            return resolve(raw);
        }

        // Splits at the first comma only, so Version keeps any later commas; with no comma,
        // Version is empty.
        string[] driverVer = value("DriverVer").Split(',', 2);
        List<string> devices = DeviceNames(sections, resolve);

        string provider = value("Provider");
        string devClass = value("Class");
        // Description is the first device name in case-insensitive sorted order, not file order.
        // With no devices it falls back to Provider and Class, which can be empty.
        return new DriverPackage(
            PublishedName: publishedName,
            Provider: provider,
            Class: devClass,
            ClassGuid: value("ClassGuid").ToLowerInvariant(),
            Date: driverVer[0].Trim(),
            Version: driverVer.Length > 1 ? driverVer[1].Trim() : "",
            Description: devices.FirstOrDefault() ?? $"{provider} {devClass}".Trim(),
            Devices: devices);
    }

    /// <summary>Collects the device names from the models sections the manufacturer section points to, decorated ones included.</summary>
    private static List<string> DeviceNames(Dictionary<string, List<(string Key, string Value)>> sections, Func<string, string> resolve)
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string _, string value) in sections.GetValueOrDefault("manufacturer") ?? [])
        {
            // For example, a value 'Models, NTamd64' gives the candidates 'Models' and
            // 'Models.NTamd64', which are looked up lower-cased to match Sections. The
            // manufacturer entry's key is not used.
            string[] parts = value.Split(',').Select(part => part.Trim()).ToArray();
            if (parts.Length == 0 || parts[0].Length == 0)
            {
                continue;
            }

            // The undecorated section first, then each decoration in the order the manufacturer lists.
            List<string> candidates = [parts[0]];
            candidates.AddRange(parts.Skip(1).Where(part => part.Length > 0).Select(part => parts[0] + "." + part));

            foreach (string section in candidates)
            {
                foreach ((string entry, string _) in sections.GetValueOrDefault(section.ToLowerInvariant()) ?? [])
                {
                    string device = resolve(entry).Trim();
                    // A percent sign left after resolving means an unknown token, so that name is
                    // dropped; the sorted set also drops names that differ only in case.
                    if (device.Length > 0 && !device.Contains('%'))
                    {
                        names.Add(device);
                    }
                }
            }
        }
        return names.ToList();
    }

    private static Dictionary<string, List<(string Key, string Value)>> Sections(string text)
    {
        var sections = new Dictionary<string, List<(string, string)>>();
        List<(string Key, string Value)>? current = null;

        foreach (string raw in text.Split('\n'))
        {
            // Splitting on '\n' leaves any '\r', which Trim removes.
            string line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.Contains(']'))
            {
                // A repeated header continues the existing list, and lines before the first header
                // are ignored.
                string name = line[1..line.IndexOf(']')].Trim().ToLowerInvariant();
                if (!sections.TryGetValue(name, out current))
                {
                    sections[name] = current = [];
                }
            }
            else if (current is not null)
            {
                int equals = line.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='; a line without '='
                // becomes a key with an empty value.
                current.Add(equals >= 0 ? (line[..equals].Trim(), line[(equals + 1)..].Trim()) : (line, ""));
            }
        }
        return sections;
    }

    private static Dictionary<string, string> StringTable(Dictionary<string, List<(string Key, string Value)>> sections)
    {
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // strings can be platform-decorated, the undecorated section wins.
        foreach (string name in sections.Keys.Where(key => key == "strings").Concat(sections.Keys.Where(key => key.StartsWith("strings.")).OrderBy(key => key)))
        {
            foreach ((string key, string value) in sections[name])
            {
                // TryAdd keeps the first value seen, so decorated sections fill only keys the
                // undecorated one lacks.
                table.TryAdd(key, Unquote(value));
            }
        }
        return table;
    }

    /// <summary>A semicolon starts a comment unless it is inside a quoted string.</summary>
    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                // A doubled quote toggles twice and leaves the state unchanged; for example, 'Name
                // = "a;b" ; note' keeps 'Name = "a;b" '.
                quoted = !quoted;
            }
            else if (line[i] == ';' && !quoted)
            {
                return line[..i];
            }
        }
        return line;
    }

    private static string Unquote(string value)
    {
        value = value.Trim();
        // Strips only when both ends are quotes, then collapses doubled quotes inside, so '"say
        // ""hi"""' becomes 'say "hi"'.
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1].Replace("\"\"", "\"")
            : value;
    }
}
