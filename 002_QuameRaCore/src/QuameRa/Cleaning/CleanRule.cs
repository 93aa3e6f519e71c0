namespace QuameRa.Core.Cleaning;

/// <summary>
///     A rule says: beneath <paramref name="Directory"/>, remove the entries matching <paramref name="Pattern"/>.
/// </summary>
public sealed record CleanRule(
    string Directory,
    string Pattern = "*",
    bool Recursive = true,
    TimeSpan? MinAge = null,
    bool RemoveEmptySubdirectories = true,
    Func<string, bool>? Filter = null);
