namespace QuameRa.Core.Tools;

/// <summary>Files with the same content: the same size and the same SHA-256.</summary>
public sealed record DuplicateGroup(string? Hash, IReadOnlyList<DuplicateFile> Files)
{
    /// <summary>The size of each copy.</summary>
    public long Size => Files.Count > 0 ? Files[0].Size : 0;

    /// <summary>The space every copy but one takes.</summary>
    public long WastedBytes => Size * Math.Max(0, Files.Count - 1);
}
