namespace QuameRa.Core.About;

/// <summary>
/// Everything the automatically added details block reports, and nothing this record
/// was not given. Built apart from the window because <c>RuntimeInformation</c>'s
/// windows only exist inside one — and because this string is the one thing in a report
/// a reader trusts precisely because we cannot have written it, so it is the part worth
/// being able to check without looking at a screenshot.
/// </summary>
public sealed record ReportDetails(
    string AppName,
    string VersionName,
    string Windows,
    string Plan,
    string InstallType,
    bool Administrator,
    string Theme)
{
    /// <summary>
    /// One "Label: value" per line with no trailing newline. The administrator flag is written as
    /// yes/no, not True/False.
    /// </summary>
    public override string ToString() =>
        $"App: {AppName} {VersionName}\n" +
        $"Windows: {Windows}\n" +
        $"Plan: {Plan}\n" +
        $"Installed with: {InstallType}\n" +
        $"Running as administrator: {(Administrator ? "yes" : "no")}\n" +
        $"Theme: {Theme}";
}
