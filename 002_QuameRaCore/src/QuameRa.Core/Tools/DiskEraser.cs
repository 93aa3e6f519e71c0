using System.IO;
using System.Security.Cryptography;

namespace QuameRa.Core.Tools;

public sealed record WipeDisk(int Number, string Model, string Serial, long Size, MediaKind Kind,
    bool Removable, IReadOnlyList<string> Letters, string? Reason)
{
    public bool CanWipe => Reason == null;
    public string KindName => MediaKindText.Name(Kind);
    public string Drives => Letters.Count > 0
        ? string.Join(", ", Letters.Select(l => l.TrimEnd('\\'))) : "No Drive Letter";
    public string Name => $"Disk {Number}: {Model}";
}

/// <summary>Outcome of erasing a disk.</summary>
public sealed record DiskEraseResult(WipeMethod Method, bool FirmwareFellBack, bool? Verified,
    long Mismatches, bool Reformatted, string NewLetter)
{
    public WipeLevel Level { get; init; } = WipeLevel.Secure;
    public DiskFormat? Format { get; init; }
    /// <summary>Non-null when the volume was erased but setting up the filesystem failed.</summary>
    public string? SetupError { get; init; }
}

/// <summary>The disk was erased, but setting up the filesystem failed as well.</summary>
public sealed class PartialWipeException : IOException
{
    public PartialWipeException(string message, Exception inner) : base(message, inner) { }
}
