/*
 * Immutable records describe one disk's details: partitions with optional file system, label and
 * free space, disk properties, a health report and optional event groups, plus titled sections of
 * lines for display. Properties are init-only, so values are set once in initializers.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Security.Principal;
using System.Text.Json;

namespace QuameRa.Core.Tools;

public sealed record DriveDetailSection(string Title, IReadOnlyList<DriveDetailLine> Lines, string? Note = null);

public sealed record DrivePartition(int Number, long Size, string Letter, string Kind)
{
    public string? FileSystem { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Null means free space is unknown, which differs from zero free bytes.
    /// </summary>
    public long? Free { get; init; }
}

public sealed record DriveDetailsInfo(WipeDisk Disk)
{
    public string? Firmware { get; init; }
    public string? Manufacturer { get; init; }
    public long? BusType { get; init; }
    public long? PartitionStyle { get; init; }
    public long? LogicalSectorSize { get; init; }
    public long? PhysicalSectorSize { get; init; }
    public long? SpindleSpeed { get; init; }
    public bool? IsOffline { get; init; }
    public bool? IsReadOnly { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate without a null check when no partitions
    /// were set.
    /// </summary>
    public IReadOnlyList<DrivePartition> Partitions { get; init; } = Array.Empty<DrivePartition>();
    public DriveHealthReport Report { get; init; } = new();
    /// <summary>
    /// Unlike Partitions, Events has no default and stays null unless assigned.
    /// </summary>
    public IReadOnlyList<DriveEventGroup>? Events { get; init; }
    public bool Administrator { get; init; }
}
