namespace QuameRa.Core.Util;

/// <summary>
/// Builds the Details text the result lists show: a line per (label, value) part, blanks skipped.
/// Values keep any newline characters of their own (a driver list's company lines, say).
/// </summary>
public static class DetailText
{
    /// <summary>The parts as "Label: value" lines, empty values left out.</summary>
    public static string Lines(params (string Label, string? Value)[] parts) =>
        string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => $"{p.Label}: {p.Value!.Trim()}"));
}
