namespace QuameRa.Core.Tools;

/// <summary>
/// The choices for formatting a drive: the file system, the partition style and the label. Pure data,
/// with the naming rule kept here so it can be checked without a disk.
/// </summary>
public sealed record DiskFormat(string FileSystem, bool Gpt, string Label)
{
    public const string LabelRule = "Letters A to Z, numbers, spaces, hyphens and underscores; " +
        "anything else is left out.";

    public static readonly string[] FileSystems = ["exFAT", "FAT32", "NTFS"];

    /// <summary>
    /// A false Gpt always means MBR, and there is no third style.
    /// </summary>
    public string PartitionStyle => Gpt ? "GPT" : "MBR";

    /// <summary>
    /// The label as it is handed on: only allowed characters, cut to the file system's limit, trimmed,
    /// and in upper case for FAT32.
    /// </summary>
    public string SafeLabel
    {
        get
        {
            // Filtering runs before the cut, so only kept characters count toward the limit, and
            // the trim comes after the cut. Example: "Backup: Drive 1" on exFAT loses ':' to
            // become "Backup Drive 1" (14 characters), is cut to 11 as "Backup Driv", and the trim
            // leaves it as it is.
            var name = new string(Label.Where(IsLabelChar).Take(LabelLimit(FileSystem))
                                              .ToArray()).Trim();
            // The file system name is compared without regard to case, so "fat32" also gets an
            // upper-case label.
            return FileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) ? name.ToUpperInvariant() : name;
        }
    }

    /// <summary>ASCII letters and digits, space, hyphen and underscore.</summary>
    public static bool IsLabelChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_';

    /// <summary>NTFS takes 32 characters, the FAT family only 11.</summary>
    public static int LabelLimit(string fileSystem) =>
        fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) ? 32 : 11;
}
