/*
 * Holds the health values a drive reported and the finished result of a drive check. Each value is
 * nullable, so a value that was never reported stays distinct from zero. The report adds paired
 * read and write counters into totals. The result record turns its verdict and lists into display
 * text.
 */
namespace QuameRa.Core.Tools; 

public sealed partial record DriveHealthReport
{
    public long? HealthStatus { get; init; }
    public IReadOnlyList<long> OperationalStatus { get; init; } = [];
    public long? ReadErrorsUncorrected { get; init; }
    public long? WriteErrorsUncorrected { get; init; }
    public long? ReadErrorsCorrected { get; init; }
    public long? WriteErrorsCorrected { get; init; }
    public int?  WearPercent { get; init; }
    public int?  TemperatureC { get; init; }
    public int?  TemperatureMaxC { get; init; }
    public long? PowerOnHours { get; init; }
    public long? Reallocated { get; init; }
    public long? Pending { get; init; }
    public long? OfflineUncorrectable { get; init; }
    public bool? PredictsFailure { get; init; }

    /// <summary>
    /// Adds read and write counts, taking a missing side as zero, but stays null when neither was
    /// reported; read 3 with write null gives 3.
    /// </summary>
    public long? UncorrectedErrors =>
        ReadErrorsUncorrected.HasValue || WriteErrorsUncorrected.HasValue
            ? (ReadErrorsUncorrected ?? 0) + (WriteErrorsUncorrected ?? 0)
            : null;
    public long? CorrectedErrors =>
        ReadErrorsCorrected.HasValue || WriteErrorsCorrected.HasValue
            ? (ReadErrorsCorrected ?? 0) + (WriteErrorsCorrected ?? 0)
            : null;
    /// <summary>
    /// Turns the numeric status into a name through DriveHealthCheck.HealthName.
    /// </summary>
    public string? HealthName => DriveHealthCheck.HealthName(HealthStatus);

    /// <summary>Whether the drive reported anything about its health through Windows: a status, a counter or SMART data.</summary>
    public bool Shared =>
        HealthStatus is not null || OperationalStatus.Count > 0
        || UncorrectedErrors is not null || CorrectedErrors is not null || WearPercent is not null
        || TemperatureC is not null || PowerOnHours is not null || Reallocated is not null
        || Pending is not null || OfflineUncorrectable is not null || PredictsFailure is not null;
}

public sealed record DriveCheckResult(
    DriveVerdict Verdict,
    string Summary,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Facts)
{
    public string VerdictName => DriveVerdictText.Name(Verdict);
    public string Tone => DriveVerdictText.Tone(Verdict);
    /// <summary>
    /// Puts each reason on its own bulleted line; an empty list gives an empty string.
    /// </summary>
    public string ReasonsText => string.Join("\n", Reasons.Select(r => "•  " + r));
    public string FactsText => string.Join(" · ", Facts);
}
