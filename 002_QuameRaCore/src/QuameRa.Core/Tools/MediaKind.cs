namespace QuameRa.Core.Tools;

/// <summary>
/// What kind of drive a disk is — hard drive, solid-state drive, NVMe drive, or flash drive.
/// </summary>
public enum MediaKind
{
    /// <summary>Nothing about the drive could be worked out.</summary>
    Unknown,
    /// <summary>A hard drive.</summary>
    HardDrive,
    /// <summary>A SATA solid-state drive.</summary>
    Ssd,
    /// <summary>An NVMe solid-state drive.</summary>
    NvmeSsd,
    /// <summary>A USB flash drive, or a memory card in a reader.</summary>
    FlashDrive,
    /// <summary>A network share mapped to a drive letter.</summary>
    Network,
}
