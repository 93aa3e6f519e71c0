using System.Security.Cryptography;

namespace QuameRa.Core.Tools;

/// <summary>Names and rules for the wipe levels from the menus.</summary>
public static class WipeMethods
{
    /// <summary>
    /// Any level other than Quick or Thorough is named Secure.
    /// </summary>
    public static string LevelName(WipeLevel l) => l switch { WipeLevel.Quick => "Quick", WipeLevel.Thorough => "Thorough", _ => "Secure" };

    /// <summary>The way one wipe level overwrites, or <c>null</c> for Quick (WipeFile only renames).</summary>
    public static WipeMethod? ForLevel(WipeLevel level, MediaKind kind, WipeMethod secure) => level switch
    {
        WipeLevel.Quick => null,
        WipeLevel.Thorough => Recommended(kind, WipeMethod.Zeros),
        _ => Recommended(kind, secure),
    };

    /// <summary>
    /// Why a format can't cover a drive, or <c>null</c> when it can. Both limits are real: MBR can't
    /// describe a drive past 2 TB (the partition math overflows), and Windows' own format switch refuses
    /// FAT32 past 32 GB.
    /// </summary>
    public static string? FormatProblem(long size, DiskFormat? format)
    {
        if (format is null) return null;
        // 2L << 40 is 2,199,023,255,552 bytes (2 TiB), and a drive of exactly that size still
        // passes.
        if (!format.Gpt && size > (2L << 40))
            return "MBR can only use the first 2 TB of a drive this size. Choose GPT.";
        // 32L << 30 is 34,359,738,368 bytes (32 GiB).
        if (format.FileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && size > (32L << 30))
            return "Windows only formats drives up to 32 GB as FAT32. Choose exFAT or NTFS.";
        return null;
    }

    /// <summary>
    /// The diskpart script for one wipe: take the disk online, clean it, and, when the user picked a
    /// format, partition it. <c>noerr</c> keeps going past steps that have nothing to do (cleaning a disk
    /// that was never partitioned isn't a failure).
    /// </summary>
    public static List<string> DiskpartScript(int disk, DiskFormat? format)
    {
        // Order matters: the disk is selected before anything acts on it, and its read-only flag
        // is cleared and the disk brought online before clean runs.
        var script = new List<string>
        {
            "rescan",
            $"select disk {disk}",
            // A drive with a read-only attribute set won't be cleaned; `noerr` keeps the script going on a drive that has no such flag
            "attributes disk clear readonly noerr",
            "online disk noerr",
            "clean",
        };
        if (format is not null)
        {
            // Only the MBR conversion carries noerr, so a failing GPT conversion stops the script
            // before it partitions.
            script.Add(format.Gpt ? "convert gpt" : "convert mbr noerr");
            script.Add("create partition primary");
            string label = format.SafeLabel;
            // An empty label leaves out the label= argument entirely.
            script.Add($"format fs={format.FileSystem.ToLowerInvariant()} quick" + (label.Length > 0 ? $" label=\"{label}\"" : ""));
            // noerr lets the script finish when no drive letter can be assigned.
            script.Add("assign noerr");
        }
        return script;
    }

    /// <summary>
    /// Pulls the line out of diskpart's output that says why it failed, if there is one.
    /// </summary>
    public static string? DiskpartError(string output)
    {
        // Trim also strips the carriage return left behind by splitting CRLF output on '\n'.
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // The last line that mentions an error is the one taken, and earlier ones in the output
        // are passed over.
        int i = lines.FindLastIndex(l => l.Contains("error", StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        // "DiskPart encountered an error: Automount" on its own line, with the reason on the next
        string msg = lines[i].TrimEnd(':');
        if (i + 1 < lines.Count && lines[i].EndsWith(':')) msg += ": " + lines[i + 1];
        // Capped at 240 characters, with an ellipsis marking the cut.
        return msg.Length <= 240 ? msg : msg[..240] + "…";
    }

    /// <summary>The format card's starting point: the usual answer for this drive.</summary>
    public static DiskFormat Recommended(MediaKind kind, bool removable, long size, string label)
    {
        // A memory card is the same media in the same readers as a flash drive
        if (kind is MediaKind.FlashDrive)
            return new(size <= 32L << 30 ? "FAT32" : "exFAT", size > 2L << 40, label);
        // Every drive that isn't a flash drive gets GPT, whatever its size.
        return new(removable ? "exFAT" : "NTFS", true, label);
    }

    /// <summary>The format card's plain-language reason for the starting point.</summary>
    public static string RecommendedWhy(MediaKind kind, bool removable, long size)
    {
        // The label doesn't affect the reason, so an empty one is passed.
        DiskFormat format = Recommended(kind, removable, size, "");
        // The FAT32 test is case-sensitive, which holds because Recommended only returns the
        // uppercase literal.
        string what = kind == MediaKind.FlashDrive
            ? format.FileSystem == "FAT32" ? "works in almost every device, including old ones" : "works in Windows, Macs, TVs, cars and cameras"
            : removable ? "works in Windows and Macs, and on drives over 2 TB" : "is what Windows uses for its own drives";
        // Any other kind, Unknown included, falls back to the generic drive name.
        string drive = kind switch { MediaKind.FlashDrive => "flash drive", MediaKind.HardDrive => removable ? "USB hard drive" : "hard drive", MediaKind.Ssd or MediaKind.NvmeSsd => removable ? "USB SSD" : "SSD", _ => removable ? "USB drive" : "drive" };
        return $"Recommended for a {drive}: {format.PartitionStyle} with {format.FileSystem}, which {what}.";
    }

    /// <summary>A drive's default volume label, by what it is.</summary>
    public static string DefaultLabel(MediaKind kind, bool removable) => kind switch
    {
        MediaKind.FlashDrive => "Flash Drive",
        MediaKind.HardDrive => removable ? "USB Drive" : "Hard Drive",
        MediaKind.Ssd or MediaKind.NvmeSsd => removable ? "USB SSD" : "SSD",
        _ => removable ? "USB Drive" : "Data Drive",
    };

    /// <summary>The warning above the action set when more than one drive is ticked; null when there's only one.</summary>
    public static string? SelectedWarning(int ticked) => ticked >= 2 ? $"{ticked} Drives Selected: all {ticked} will be erased, one after another." : null;

    /// <summary>The Wipe window's title when the ticked drives are being given away or sold.</summary>
    public static string GiveAwayTitle(int ticked) => ticked <= 1 ? "Giving This Drive Away or Selling It?" : "Giving These Drives Away or Selling Them?";

    /// <summary>
    /// The level suggested for drives being given away or sold: Thorough when every drive is an SSD
    /// (both levels run its built-in secure erase), Secure otherwise, and also for an empty selection.
    /// </summary>
    public static WipeLevel GiveAwayLevel(IEnumerable<MediaKind> kinds)
    {
        var kindList = kinds.ToList();
        // All() is true on an empty list, so the count check is what sends an empty selection to
        // Secure.
        return kindList.Count > 0 && kindList.All(IsSsd) ? WipeLevel.Thorough : WipeLevel.Secure;
    }

    /// <summary>
    /// Whether a level suits drives being given away or sold: Quick leaves their files on the disk, and
    /// Thorough falls short when a flash drive is among them. Secure always suits.
    /// </summary>
    public static bool SuitsGivingAway(WipeLevel level, IEnumerable<MediaKind> kinds) => level switch
    {
        WipeLevel.Quick => false,
        WipeLevel.Thorough => !kinds.Contains(MediaKind.FlashDrive),
        _ => true,
    };

    /// <summary>
    /// Which level to pick for the kinds in a selection: one line per kind, in ordinal order by the
    /// line's text, followed by a line about Quick. An empty selection gets the advice for every kind.
    /// </summary>
    /// <remarks>
    /// Grouped by what a drive is: SSDs and NVMe SSDs share one line, a drive of unknown kind is
    /// treated as a hard drive, and two ticked drives of the same kind collapse into one line.
    /// </remarks>
    public static string GiveAwayAdvice(IEnumerable<MediaKind> kinds)
    {
        // NVMe SSDs fold into Ssd and Unknown into HardDrive before Distinct, so each shares its
        // group's one line.
        var groups = kinds.Select(k => IsSsd(k) ? MediaKind.Ssd : k == MediaKind.Unknown ? MediaKind.HardDrive : k).Distinct().ToList();
        if (groups.Count == 0) groups = [MediaKind.FlashDrive, MediaKind.HardDrive, MediaKind.Ssd];

        // Ordinal order puts the lines as Flash, Hard, SSDs, whatever order the drives were ticked
        // in.
        var lines = groups.Select(k => k switch
        {
            MediaKind.Ssd => "SSDs and NVMe SSDs: choose Thorough or Secure; both run the drive's Built-In Secure Erase.",
            MediaKind.FlashDrive => "Flash drives and memory cards: choose Secure. For top-secret data, physically destroy them instead.",
            _ => "Hard drives: choose Secure (DoD 3 Passes is plenty), or at least Thorough.",
        }).Order(StringComparer.Ordinal).ToList();
        // Added after sorting, so the Quick line is always last.
        lines.Add("Quick is only for drives you're keeping: it leaves the old files recoverable.");
        return string.Join("\n", lines);
    }

    /// <summary>The one line of advice the tick prompt and the window's note show when the level is Quick.</summary>
    public static string QuickGiveAwayNote(int drives)
        => drives <= 1 ? "Giving this drive away or selling it? Quick leaves old files recoverable: choose Thorough or Secure." : "Giving these drives away or selling them? Quick leaves old files recoverable: choose Thorough or Secure.";

    /// <summary>
    /// The line a wipe writes in its log when it stopped partway: whether anything was overwritten
    /// (<paramref name="wrote"/>), and whether the drive was still there (<paramref name="stillThere"/>)
    /// and could be set up for Windows again (<paramref name="setUp"/>).
    /// </summary>
    public static string PartialWipeText(bool wrote, bool stillThere, bool setUp)
    {
        string what = wrote
            ? "The wipe stopped partway: part of the drive was overwritten and its partitions are gone, so its old files may be partly unreadable."
            : "The wipe stopped as it began writing: the start of the drive, where its partitions are listed, may already be overwritten, so its old files may be partly unreadable.";
        // A missing drive takes precedence: when stillThere is false, setUp is ignored.
        string after = !stillThere ? " It wasn't set up again because Windows no longer sees the same drive (was it unplugged?). Plug it back in, press Refresh and wipe it again to finish."
            : setUp ? " Its partition data was removed so Windows can use it, but its old files aren't fully erased. Wipe it again to finish."
            : " Windows couldn't set it up again. Wipe it again to finish, or open Disk Management to initialize it.";
        return what + after;
    }

    /// <summary>An SSD the Wipe window would treat as one: solid state, or plugged in over NVMe.</summary>
    private static bool IsSsd(MediaKind k) => k is MediaKind.Ssd or MediaKind.NvmeSsd;

    /// <summary>The shortest name for a wipe, for tables and confirmations.</summary>
    public static string Name(WipeMethod m) => m switch
    {
        WipeMethod.Zeros => "1 Pass (Zeros)",
        WipeMethod.Dod3 => "DoD 3 Passes",
        WipeMethod.Dod7 => "DoD 7 Passes",
        WipeMethod.Pass30 => "30 Passes",
        _ => "Built-In Secure Erase",
    };

    /// <summary>The standard a wipe's passes are taken from.</summary>
    public static string Standard(WipeMethod m) => m switch
    {
        WipeMethod.Zeros => "NIST SP 800-88 Clear",
        WipeMethod.Dod3 => "DoD 5220.22-M",
        WipeMethod.Dod7 => "DoD 5220.22-M ECE",
        WipeMethod.Pass30 => "DoD 5220.22-M pattern, 10 times (not a standard)",
        _ => "NIST SP 800-88 Purge",
    };

    private static readonly WipePass Zero = new(0x00);
    private static readonly WipePass One = new(0xFF);
    /// <summary>
    /// Random carries no fill byte, and Overwriter reads Fill only for passes that aren't random.
    /// </summary>
    private static readonly WipePass Random = new(null);

    /// <summary>The passes a method runs, in order.</summary>
    public static IReadOnlyList<WipePass> Passes(WipeMethod m) => m switch
    {
        WipeMethod.Zeros => [Zero],
        WipeMethod.Dod3 => [Zero, One, Random],
        WipeMethod.Dod7 => [Zero, One, Random, Random, Zero, One, Random],
        WipeMethod.Pass30 => Enumerable.Repeat(new[] { Zero, One, Random }, 10).SelectMany(p => p).ToList(),
        _ => [], // firmware doesn't overwrite anything
    };

    /// <summary>The passes for a count: the named methods' own for 1, 3, 7 and 30, otherwise zeros first and random after.</summary>
    public static IReadOnlyList<WipePass> ForCount(int passes) => passes switch
    {
        1 => Passes(WipeMethod.Zeros),
        3 => Passes(WipeMethod.Dod3),
        7 => Passes(WipeMethod.Dod7),
        30 => Passes(WipeMethod.Pass30),
        _ => Enumerable.Range(0, passes).Select(i => i == 0 ? Zero : Random).ToList(),
    };

    /// <summary>What a drive gets when it's picked directly: built-in secure erase for SSDs, the given overwrite for anything else.</summary>
    public static WipeMethod Recommended(MediaKind kind, WipeMethod overwrite)
        => kind is MediaKind.Ssd or MediaKind.NvmeSsd ? WipeMethod.Firmware : overwrite;
}

/// <summary>Where an overwrite is as it runs.</summary>
/// <param name="PassName">The name of the pass being written or verified, so the stage reads plain language and not just a number.</param>
public sealed record OverwriteProgress(int Pass, int Passes, string PassName, long Done, long Total, bool Verifying);
