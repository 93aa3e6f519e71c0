/*
 * Describes one drive offered for wiping, with derived text for showing it.
 */
namespace QuameRa.Core.Tools;

public sealed record WipeableDrive(
    string Root,
    string Label,
    string Format,
    long Size,
    long Free,
    System.IO.DriveType Type,
    bool CanWipeEntireDrive,
    string Reason)
{
    /// <summary>
    /// Takes Root's first character upper-cased, so 'c:\' gives 'C'.
    /// </summary>
    public string Letter => Root[..1].ToUpperInvariant();
    public string Display => $"{Letter}:  " + (string.IsNullOrEmpty(Label) ? "Local Disk" : Label);
    public MediaKind Kind { get; init; } = MediaKind.Unknown;
    public string KindName => MediaKindText.Name(Kind);
    public string SizeText => $"({QuameRa.Core.Util.ByteSize.Format(Size)})";
}
