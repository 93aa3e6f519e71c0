namespace QuameRa.Core.Tools;

/// <summary>
/// The formats a report can be saved in.
/// </summary>
public enum ReportFormat
{
    /// <summary>Comma-separated values.</summary>
    Csv = 0,
    /// <summary>A web page.</summary>
    Html = 1,
    /// <summary>Plain text.</summary>
    Text = 2,
}
