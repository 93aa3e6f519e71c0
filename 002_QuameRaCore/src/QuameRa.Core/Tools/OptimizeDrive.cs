namespace QuameRa.Core.Tools;

/// <summary>
/// A drive as Windows' optimizer sees it: its letter and name, file system, media, space, and what
/// optimizing it does (defragment a hard drive, TRIM a solid-state drive).
/// </summary>
public sealed record OptimizeDrive(
    string Root,
    string Label,
    string Format,
    MediaKind Kind,
    long Size,
    long Free,
    OptimizeAction Action)
{
    /// <summary>The drive letter, "C".</summary>
    public string Letter => Root[..1].ToUpperInvariant();

    /// <summary>
    /// A blank label falls back to "Local Disk", so an unlabelled C: reads "C:  Local Disk", with
    /// two spaces after the colon.
    /// </summary>
    public string Display => $"{Letter}:  " + (string.IsNullOrEmpty(Label) ? "Local Disk" : Label);

    public string KindName => MediaKindText.Name(Kind);

    /// <summary>What optimizing the drive does, in words.</summary>
    public string ActionName => Action switch
    {
        OptimizeAction.Defragment => "Defragment",
        OptimizeAction.Trim => "TRIM",
        OptimizeAction.WindowsDecides => "Optimize",
        _ => "Not Needed",
    };
}
