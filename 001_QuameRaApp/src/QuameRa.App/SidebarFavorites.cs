namespace QuameRa.App;

/// <summary>
/// The sidebar's ordering rules, by tool key: which tools are pinned under Favorites and in what
/// order, where the unpinned ones go, and how hidden tools keep their place while out of sight.
/// MainViewModel and Settings › Tools save what these return.
/// </summary>
public static class SidebarFavorites
{
    /// <summary>The tools pinned on a first start, and after "Reset tools order".</summary>
    public static IEnumerable<string> Default { get; } = ["cleaner", "registry", "startup", "programs"];

    /// <summary>
    /// The saved pins that still name a tool, once each, in their saved order; nothing saved yet
    /// means <see cref="Default"/>.
    /// </summary>
    public static List<string> Normalize(List<string>? saved, List<string> known) =>
        Known(saved ?? Default, known).ToList();

    /// <summary>The saved hidden tools that still name a tool.</summary>
    public static HashSet<string> NormalizeHidden(List<string> saved, List<string> known) =>
        [.. Known(saved, known)];

    // Each key written as the tool spells it; unknown keys and repeats left out.
    static IEnumerable<string> Known(IEnumerable<string> keys, List<string> known) =>
        keys.Select(k => known.FirstOrDefault(t => t.Equals(k.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OfType<string>().Distinct();

    /// <summary>The items of <paramref name="keys"/>, in key order or A to Z by title.</summary>
    public static List<T> Arrange<T>(IEnumerable<string> keys, IReadOnlyDictionary<string, T> byKey,
        Func<T, string> title, bool aToZ)
    {
        var items = keys.Where(byKey.ContainsKey).Select(k => byKey[k]);
        return aToZ ? items.OrderBy(title, StringComparer.CurrentCultureIgnoreCase).ToList() : items.ToList();
    }

    /// <summary>
    /// The tools that aren't pinned: in the saved <paramref name="order"/>, then those it doesn't
    /// name yet A to Z. No saved order means all of them A to Z.
    /// </summary>
    public static List<string> ArrangeTools(IEnumerable<string> all, ICollection<string> favorites,
        List<string>? order, Func<string, string> title)
    {
        var tools = all.Where(k => !favorites.Contains(k)).ToList();
        var saved = (order ?? []).Where(tools.Contains).Distinct().ToList();
        return saved.Concat(tools.Except(saved).OrderBy(title, StringComparer.CurrentCultureIgnoreCase)).ToList();
    }

    /// <summary>Pins <paramref name="key"/> at <paramref name="index"/>, or last when it is negative. False when already pinned.</summary>
    public static bool Pin(List<string> pinned, string key, int index)
    {
        if (pinned.Contains(key)) return false;
        pinned.Insert(index < 0 ? pinned.Count : Math.Min(index, pinned.Count), key);
        return true;
    }

    /// <summary>Takes <paramref name="key"/> out of Favorites. False when it wasn't pinned.</summary>
    public static bool Unpin(List<string> favorites, string key) => favorites.Remove(key);

    /// <summary>
    /// Moves <paramref name="key"/> so that it ends up at <paramref name="index"/>. False when it
    /// isn't in the list or is there already.
    /// </summary>
    public static bool Move(List<string> keys, string key, int index)
    {
        int from = keys.IndexOf(key);
        if (from < 0) return false;
        int to = Math.Clamp(index, 0, keys.Count - 1);
        if (to == from) return false;
        keys.RemoveAt(from);
        keys.Insert(to, key);
        return true;
    }

    /// <summary>
    /// The new order of the tools on show, with each hidden tool back in the slot it had in
    /// <paramref name="saved"/>: hiding a tool and showing it again finds it where it was.
    /// </summary>
    public static List<string> MergeHidden(List<string> visible, List<string> saved, ISet<string> hidden)
    {
        var merged = new List<string>();
        var next = visible.Where(k => !hidden.Contains(k)).GetEnumerator();
        foreach (var key in saved)
            if (hidden.Contains(key)) merged.Add(key);
            else if (next.MoveNext()) merged.Add(next.Current);
        while (next.MoveNext()) merged.Add(next.Current);
        return merged;
    }

    /// <summary>
    /// Favorites in the default order: the <see cref="Default"/> tools first, in theirs, then the
    /// other pins of <paramref name="current"/> in the order they had. <paramref name="withDefaults"/>
    /// is every tool to be pinned.
    /// </summary>
    public static List<string> RestoreDefaultOrder(List<string> current, List<string> withDefaults)
    {
        var defaults = Default.ToList();
        return withDefaults.Distinct()
            .OrderBy(k => defaults.IndexOf(k) is var d and >= 0 ? d : defaults.Count + current.IndexOf(k))
            .ToList();
    }
}
