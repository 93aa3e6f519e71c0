namespace QuameRa.Core.Cleaning;

/// <summary>A single cleanable item.</summary>
public sealed class CleanTarget
{
    public required string Id { get; init; }
    public required string Group { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public bool EnabledByDefault { get; init; }
    public bool RequiresAdmin { get; init; }
    public CleanTargetKind Kind { get; init; }
    public bool Advanced { get; init; }
    public IReadOnlyList<string> BlockingProcesses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CleanRule> Rules { get; init; } = Array.Empty<CleanRule>();

    /// <summary>Executables or DLLs of the application whose files this target removes.</summary>
    public IReadOnlyList<string> AppFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    ///     Text shown before proceeding with a destructive target.
    /// </summary>
    public string Warning { get; init; } = "";

    /// <summary>The id of a scheduled task tied to this target, or empty.</summary>
    public string TaskId { get; init; } = "";
}
