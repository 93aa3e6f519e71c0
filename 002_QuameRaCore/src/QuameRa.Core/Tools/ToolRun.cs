namespace QuameRa.Core.Tools;

/// <summary>How one of Windows' tools ended: its exit code and every line it wrote.</summary>
public sealed record ToolRun(int ExitCode, IReadOnlyList<string> Lines);
