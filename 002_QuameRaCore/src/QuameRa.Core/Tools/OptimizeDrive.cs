namespace QuameRa.Core.Tools;

/// <summary>A drive Windows' optimizer can work on: what it is, and what optimizing it does.</summary>
public sealed record OptimizeDrive(string Root, string Label, string Format, MediaKind Kind, long Size, long Free,
    OptimizeAction Action)
{
    /// <summary>The drive letter alone, e.g. "C".</summary>
    public string Letter => Root[..1].ToUpperInvariant();

    public string Display => $"{Letter}:  " + (string.IsNullOrEmpty(Label) ? "Local Disk" : Label);

    public string KindName => MediaKindText.Name(Kind);

    /// <summary>What optimizing does to this drive, as the list names it.</summary>
    public string ActionName => Action switch
    {
        OptimizeAction.Defragment => "Defragment",
        OptimizeAction.Trim => "TRIM",
        OptimizeAction.WindowsDecides => "Optimize",
        _ => "Nothing to Do",
    };
}
