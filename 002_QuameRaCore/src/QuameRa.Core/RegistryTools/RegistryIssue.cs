namespace QuameRa.Core.RegistryTools;

/// <summary>
/// One registry problem found by the registry cleaner — its category, a
/// description, and where to find it.
/// </summary>
public sealed class RegistryIssue
{
    public required string Category { get; init; }
    public required string Description { get; init; }
    public required RegistryLocation Location { get; init; }
    /// <summary>
    /// Data is an empty string when not set.
    /// </summary>
    public string Data { get; init; } = "";
}
