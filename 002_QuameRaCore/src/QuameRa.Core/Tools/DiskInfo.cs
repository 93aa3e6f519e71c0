namespace QuameRa.Core.Tools;

/// <summary>One line of the details panel, already words.</summary>
public sealed record DriveDetailLine(string Name, string Value);
