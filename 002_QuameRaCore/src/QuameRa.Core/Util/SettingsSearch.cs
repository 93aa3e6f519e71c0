namespace QuameRa.Core.Util;

/// <summary>
/// The settings page's search: a section matches when every word typed is found in its title, description, group or
/// one of its labels, and the labels that hold the words become the hint shown under the section's title.
/// </summary>
public static class SettingsSearch
{
    /// <summary>Whether every word of <paramref name="query"/> is in one of <paramref name="texts"/> (case ignored).
    /// A blank query matches everything.</summary>
    public static bool Matches(string query, IEnumerable<string> texts)
    {
        var words = Words(query);
        if (words.Length == 0) return true;
        var all = texts.Where(t => !string.IsNullOrEmpty(t)).ToList();
        // Each word may be found in a different text: "dark start" matches a title holding "dark"
        // and a label holding "start".
        return words.All(w => all.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Up to <paramref name="max"/> labels that hold every word of <paramref name="query"/>, each once,
    /// in their order. A blank query gives none.</summary>
    public static IEnumerable<string> Hints(string query, IEnumerable<string> labels, int max)
    {
        var words = Words(query);
        if (words.Length == 0) return [];
        // Unlike Matches, a hint needs every word in the one label. Labels are trimmed before
        // duplicates go, so " Theme" and "theme" give one hint, the first.
        return labels
            .Where(l => !string.IsNullOrWhiteSpace(l) && words.All(w => l.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(l => l.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Null separators split on any white space; dropping empty entries keeps extra spaces from
    /// adding an empty word that every text would contain.
    /// </summary>
    static string[] Words(string? query) =>
        (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
