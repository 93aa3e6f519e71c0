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

    public long? UncorrectedErrors =>
        ReadErrorsUncorrected.HasValue || WriteErrorsUncorrected.HasValue
            ? (ReadErrorsUncorrected ?? 0) + (WriteErrorsUncorrected ?? 0)
            : null;
    public long? CorrectedErrors =>
        ReadErrorsCorrected.HasValue || WriteErrorsCorrected.HasValue
            ? (ReadErrorsCorrected ?? 0) + (WriteErrorsCorrected ?? 0)
            : null;
    public string? HealthName => DriveHealthCheck.HealthName(HealthStatus);
}

public sealed record DriveCheckResult(
    DriveVerdict Verdict,
    string Summary,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Facts)
{
    public string VerdictName => DriveVerdictText.Name(Verdict);
    public string Tone => DriveVerdictText.Tone(Verdict);
    public string ReasonsText => string.Join("\n", Reasons.Select(r => "•  " + r));
    public string FactsText => string.Join(" · ", Facts);
}
