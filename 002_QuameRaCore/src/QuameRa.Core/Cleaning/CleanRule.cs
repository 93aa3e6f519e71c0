/*
 * Holds one cleaning rule as immutable settings: a directory, a name pattern that defaults to "*",
 * recursion, an optional minimum age, whether to remove empty subdirectories, and an optional
 * string predicate.
 */
namespace QuameRa.Core.Cleaning;

/// <summary>
///     A rule says: beneath <see cref="Directory"/>, remove the entries matching <see cref="Pattern"/>.
/// </summary>
public sealed record CleanRule
{
    /// <summary>
    /// The tuple assignment sets all six properties at once, and the files argument is stored as
    /// Filter.
    /// </summary>
    public CleanRule(string directory, string pattern = "*", bool recursive = true, TimeSpan? minAge = null,
        bool removeEmptySubdirectories = true, Func<string, bool>? files = null) =>
        (Directory, Pattern, Recursive, MinAge, RemoveEmptySubdirectories, Filter) =
        (directory, pattern, recursive, minAge, removeEmptySubdirectories, files);

    public string Directory { get; }
    public string Pattern { get; }
    public bool Recursive { get; }
    public TimeSpan? MinAge { get; }
    public bool RemoveEmptySubdirectories { get; }
    public Func<string, bool>? Filter { get; }
}
