using System.Globalization;
using System.Text;

namespace QuameRa.Core.Util;

/// <summary>
/// A small INI reader/writer: [Section] headers, "Key=Value" lines, ';'/'#' comment lines skipped
/// on reading. Used for the settings files, backup headers and schedule files. Not a general parser:
/// no quoting or multi-line values.
/// </summary>
public sealed class IniFile
{
    /// <summary>Reads INI text.</summary>
    public static IniFile Parse(string text)
    {
        var ini = new IniFile();
        // Keys above the first header land in "General".
        string section = "General";
        foreach (var rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim().TrimEnd('\r');
            // A comment only counts when ';' or '#' is the line's first character; "a=1 ;x" keeps
            // " ;x" in its value.
            if (line.Length == 0 || line[0] is ';' or '#') continue;

            // A header needs both brackets; "[Name" without ']' is read as a key line.
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1].Trim();
                continue;
            }

            int eq = line.IndexOf('=');
            // Lines with no '=' or an empty key are dropped. The split is at the first '=', so a
            // value may hold more of them.
            if (eq <= 0) continue;
            // A repeated key overwrites the earlier one, so the last wins.
            ini.Set(section, line[..eq].Trim(), line[(eq + 1)..].Trim());
        }
        return ini;
    }

    /// <summary>
    /// Sections and keys match case-insensitively, so "[general]" merges into "General". The first
    /// spelling seen is the one Serialize writes.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _sectionOrder = [];

    /// <summary>The section's value, or null.</summary>
    public string? Get(string section, string key) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Every section's name, in file order.
    /// </summary>
    public IReadOnlyList<string> SectionNames => _sectionOrder;

    /// <summary>
    /// A copy of every key-value pair in the section. Returns an empty sequence if the section doesn't exist.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Section(string section) =>
        !_sections.TryGetValue(section, out var values) ? Enumerable.Empty<KeyValuePair<string, string>>() : values.ToList();

    /// <summary>The section's value, or `fallback` if the key isn't set.</summary>
    public string GetString(string section, string key, string fallback) => Get(section, key) ?? fallback;

    /// <summary>True, false, or `fallback` if the key isn't set, accepts "True/False", "Yes/No", "On/Off", or "1/0" in any mix of case.</summary>
    public bool GetBool(string section, string key, bool fallback) =>
        Get(section, key)?.ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => fallback,
        };

    /// <summary>
    /// The number in the file, `fallback` when it is missing or not a number. Round-trips what Set writes for a whole value.
    /// </summary>
    public int GetInt(string section, string key, int fallback) =>
        int.TryParse(Get(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Sets the section's key to `value` exactly as given (nulls fold to ''), creating the section at the end of the file if new. Line breaks in `value` become spaces, so the file stays one line per key.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        if (!_sections.TryGetValue(section, out var values))
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sections[section] = values;
            _sectionOrder.Add(section);
        }
        // Line breaks become spaces, since Parse reads one line per key and would split the value.
        values[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Sets the section's key to `value` as 1 or 0 (the same spelling GetBool reads, whatever the platform's spelling of `True` is).
    /// </summary>
    public void Set(string section, string key, bool value) => Set(section, key, value ? "1" : "0");

    /// <summary>
    /// Sets the section's key to `value` in the file's own culture-invariant spelling.
    /// </summary>
    public void Set(string section, string key, int value) =>
        Set(section, key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Writes the file: an optional '; ' comment header, then each section and its 'key=value' lines, everything joined by "\r\n" whatever the host's line break. Every line ends with "\r\n", so the file ends with one after the last key.
    /// </summary>
    public string Serialize(string? headerComment = null)
    {
        var sb = new StringBuilder();
        if (headerComment != null)
            foreach (string line in headerComment.Split('\n'))
                sb.Append("; ").Append(line.TrimEnd('\r')).Append("\r\n");

        foreach (var section in _sectionOrder)
        {
            // A blank line separates sections. No leading blank line is written when there is no
            // header.
            if (sb.Length > 0) sb.Append("\r\n");
            sb.Append('[').Append(section).Append("]\r\n");
            foreach (var keyValue in _sections[section])
                sb.Append(keyValue.Key).Append('=').Append(keyValue.Value).Append("\r\n");
        }
        return sb.ToString();
    }
}
