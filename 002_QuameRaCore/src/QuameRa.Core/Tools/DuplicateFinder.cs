using System.Collections.Generic;

namespace QuameRa.Core.Tools;

public sealed record DuplicateProgress(string Stage, int FilesScanned, int Done, int Total)
{
    public string Folder { get; init; } = "";
}

public sealed record DuplicateResults(
    IReadOnlyList<DuplicateGroup> Identical,
    IReadOnlyList<SimilarGroup> Similar,
    int FilesScanned,
    int SkippedRoots,
    int FastDrives = 0,
    int SlowDrives = 0);
