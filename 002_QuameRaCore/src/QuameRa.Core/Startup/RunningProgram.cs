namespace QuameRa.Core.Startup;

/// <summary>A program that was running, where it runs from (when known) and when it started (when known).</summary>
public sealed record RunningProgram(string Name, string? Path, DateTime? Started);
