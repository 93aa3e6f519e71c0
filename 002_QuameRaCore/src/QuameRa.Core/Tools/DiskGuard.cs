namespace QuameRa.Core.Tools;

/// <summary>A drive that must stay, what it holds, and the reason its disks can't be erased.</summary>
public sealed record KeptDrive(string Root, string Holds, string Reason);

/// <summary>
/// Decides which disks can be erased. Everything here is Windows-free: the lists arrive already read,
/// so the decision is testable against any imaginable machine instead of only the one running the tests.
///
/// The disk Windows starts from can never be erased, nor any disk a kept drive lies on.
/// </summary>
public static class DiskGuard
{
    public const string StartupUnknown =
        "QuameRa couldn't tell which disk Windows starts from, so no drive can be erased.";

    public static string CouldNotPlace(string holds) =>
        $"QuameRa couldn't tell which disk holds {holds}, so no drive can be erased.";

    /// <summary>The disk rows, ready to show.</summary>
    public static List<WipeDisk> Judge(
        IEnumerable<DiskMedia> disks,
        IReadOnlyList<VolumeOnDisk> volumes,
        int? startup,
        IEnumerable<KeptDrive> kept,
        Func<string, IReadOnlyList<int>> disksOf,
        Func<string, string?> protectedReason)
    {
        // Set up front, because one kept drive that can't be found builds the same answer for the whole machine.
        string? uncertain = startup is null ? StartupUnknown : null;

        // Disk -> the drive that holds it, so that drive's own disk can say it keeps it. Every disk the
        // kept drive spans, since a redundant drive has several.
        var heldBy = new Dictionary<int, string>();
        // Only the first unplaceable kept drive sets the message; every disk shares that one
        // answer.
        foreach (var keptDrive in kept)
        {
            var over = DisksUnder(keptDrive.Root, volumes, disksOf);
            if (over.Count == 0)
            {
                uncertain ??= CouldNotPlace(keptDrive.Holds);
                continue;
            }
            // When two kept drives share a disk, the first one's reason stays.
            foreach (var number in over) heldBy.TryAdd(number, keptDrive.Reason);
        }

        var result = new List<WipeDisk>();
        foreach (var disk in disks)
        {
            var onThis = volumes.Where(v => v.Disks.Contains(disk.Number)).ToList();
            // Length 3 keeps only drive-letter roots such as "C:\", leaving out folder mount
            // paths.
            var letters = onThis.SelectMany(v => v.Paths).Where(p => p.Length == 3)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

            string? reason = null;
            // Checks run in a fixed priority: startup disk, kept drive, protected letter, spanning
            // drive, unknown size, then uncertainty. The first reason found wins, and no reason
            // means the disk can be erased.
            if (disk.Number == startup) reason = "Windows starts from this drive.";
            else if (heldBy.TryGetValue(disk.Number, out var why)) reason = why;
            else foreach (var letter in letters) reason ??= protectedReason(letter);
            reason ??= onThis.Any(v => v.Disks.Count > 1) ? "A drive on this disk spans another disk." : null;
            reason ??= disk.Size <= 0 ? "Windows doesn't report this disk's size." : null;
            reason ??= uncertain;

            result.Add(new WipeDisk(disk.Number, disk.Model, disk.Serial, disk.Size, disk.Kind,
                disk.Removable || disk.IsUsb, letters, reason));
        }
        return result;
    }

    /// <summary>Every disk a drive is laid out on, from both sources together: the read volume list and
    /// the drive's own answer. Empty when neither could place it.</summary>
    internal static IReadOnlyList<int> DisksUnder(string? root, IReadOnlyList<VolumeOnDisk> volumes,
        Func<string, IReadOnlyList<int>> disksOf)
    {
        if (string.IsNullOrWhiteSpace(root)) return [];

        var numbers = new SortedSet<int>();
        foreach (var v in volumes.Where(v => v.Paths.Any(p => string.Equals(p, root, StringComparison.OrdinalIgnoreCase))))
            numbers.UnionWith(v.Disks);
        // A drive that can't answer falls back to the volume list alone. Any other exception still
        // goes to the caller.
        try { numbers.UnionWith(disksOf(root)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or EntryPointNotFoundException or InvalidOperationException) { }
        // The sorted set removes a disk that both sources report.
        return [.. numbers];
    }
}
