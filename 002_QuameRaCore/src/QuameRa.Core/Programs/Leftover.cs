using QuameRa.Core.RegistryTools;

namespace QuameRa.Core.Programs;

/// <summary>One thing a program left behind: what it is, where it is, and the place it was found in.</summary>
public sealed record Leftover(LeftoverKind Kind, string Path, string Where, RegistryLocation? Key = null, object? Item = null);

/// <summary>
/// Where leftovers are looked for and what must not be touched: application-data roots with their categories, Start Menu and
/// desktop folders, protected folders, other programs' install folders and other programs' names.
/// </summary>
public sealed record LeftoverPlaces
{
    /// <summary>
    /// Category becomes the Where label of every folder found under that root. Entries with a blank
    /// root are dropped before searching.
    /// </summary>
    public IReadOnlyList<(string Root, string Category)> AppFolders { get; init; } = [];

    public IReadOnlyList<string> StartMenus { get; init; } = [];

    public IReadOnlyList<string> Desktops { get; init; } = [];

    public IReadOnlyList<string> Protected { get; init; } = [];

    public IReadOnlyList<string> OtherPrograms { get; init; } = [];

    /// <summary>
    /// Display names of the other installed programs. Any name variant they share is never searched
    /// for.
    /// </summary>
    public IReadOnlyList<string> OtherNames { get; init; } = [];
}
