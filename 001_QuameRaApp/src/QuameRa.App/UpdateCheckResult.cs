using QuameRa.Core.Updates;

namespace QuameRa.App;

/// <summary>What came out of asking whether there is an update.</summary>
public sealed record UpdateCheckResult(bool Available, UpdateInfo? Info, string Message);
