namespace QuameRa.Core.Util;

/// <summary>An exit code the command line returns, and what it means.</summary>
public sealed record CliExitCode(int Code, string Meaning);
