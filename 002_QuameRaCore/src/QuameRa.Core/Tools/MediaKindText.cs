/*
 * Maps each MediaKind to the display name that DiskMedia.KindName shows, falling back to Unknown
 * for any other value.
 */
namespace QuameRa.Core.Tools;

public static class MediaKindText
{
    public static string Name(MediaKind kind) => kind switch
    {
        MediaKind.HardDrive => "Hard Drive",
        MediaKind.Ssd => "SSD",
        MediaKind.NvmeSsd => "NVMe SSD",
        MediaKind.FlashDrive => "Flash Drive",
        _ => "Unknown",
    };
}
