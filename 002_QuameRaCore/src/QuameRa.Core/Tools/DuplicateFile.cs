namespace QuameRa.Core.Tools;

/// <summary>A file found by the duplicate search: where it is, its size and when it was last written.</summary>
public sealed record DuplicateFile(string Path, long Size, DateTime LastWriteUtc);
