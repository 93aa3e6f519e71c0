using System.IO;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One set of duplicates: either exact copies sharing one SHA-256, or files
/// that are only similar and are checked by their SHA-256 before any can be ticked.
/// </summary>
public sealed class DuplicateGroupItem : ObservableObject
{
    private string _badge = "";
    private string _badgeTip = "";
    private bool _badgeWarn;

    public DuplicateGroupItem(DuplicateGroup group, DuplicatesViewModel owner)
    {
        Owner = owner;
        Hash = group.Hash;
        // Files[0] assumes the group holds at least one file; an empty group throws here.
        Header = $"{group.Files.Count} copies of {Path.GetFileName(group.Files[0].Path)} · " +
                 $"{ByteSize.Format(group.Size)} each · {ByteSize.Format(group.WastedBytes)} extra";

        var keep = DuplicateFinder.SuggestKeep(group.Files);
        // false sorts before true, so the kept file leads and the rest follow by path, ignoring
        // case. If keep matches none of them, no file is marked.
        Files = group.Files
            .OrderBy(f => f != keep)                       // the likely original first
            .ThenBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new DuplicateFileItem(f, this) { IsLikelyOriginal = f == keep })
            .ToList();

        // Written to the field directly, since nothing can be listening during construction.
        _badge = "SHA-256 Match";
        BadgeTip = "Every copy has the same SHA-256: " + group.Hash!;
    }

    /// <summary>A group of similar files, which need not be exact copies.</summary>
    public DuplicateGroupItem(SimilarGroup group, DuplicatesViewModel owner)
    {
        Owner = owner;
        IsSimilar = true;
        Pattern = group.Pattern;
        // Score × 100 gives a percentage, so 0.92 gives 92.
        Likeness = group.Score * 100;
        Header = $"{group.Files.Count} similar files · " +
                 $"{ByteSize.Format(group.Files.Sum(f => f.File.Size))} in all";

        Files = group.Files.Select(f => new DuplicateFileItem(f.File, this, f)).ToList();

        // The badge and tip set here are overwritten below by a name pattern, then by any
        // identical count; the last that applies wins.
        _badge = $"Up to {QuameRa.Core.Tools.Likeness.Pct(group.Score)} Alike";
        BadgeTip = "How alike the closest two files in this set are. Similar files " +
                   "aren't exact copies, so check them before removing any.";

        if (group.Pattern is not null)
        {
            Header = $"{group.Files.Count} files matching \"{group.Pattern}\" · " +
                     $"{ByteSize.Format(group.Files.Sum(f => f.File.Size))} in all";
            _badge = "Name Pattern";
            BadgeTip = "Every file here matches a name pattern you typed. Only their " +
                       "SHA-256 hashes were compared, so check the others before removing any.";
        }

        // IdenticalFiles stays 0 unless some files share a SHA-256.
        if (group.IdenticalFiles > 0)
        {
            IdenticalFiles = group.IdenticalFiles;
            Header += $" · {group.IdenticalFiles:N0} identical (same SHA-256)";
            _badge = $"{group.IdenticalFiles:N0} Identical";
            BadgeTip = $"{group.IdenticalFiles:N0} of these files have the same SHA-256 " +
                       "as another file here, so they are exact copies and can be " +
                       "ticked. The others are only alike. At least one copy of each " +
                       "always stays.";
        }
    }

    public DuplicatesViewModel Owner { get; }

    /// <summary>True for the "similar files" section.</summary>
    public bool IsSimilar { get; }

    /// <summary>How many of this set's files came out byte-identical, when the group also holds merely alike ones.</summary>
    public int IdenticalFiles { get; }

    public string Hash { get; }

    public double Likeness { get; }
    public string? Pattern { get; }

    /// <summary>A matched-name group has no single likeness, so it shows a badge instead.</summary>
    public bool ShowMeter => IsSimilar && Pattern is null;
    public string Header { get; }
    public List<DuplicateFileItem> Files { get; }

    public string Badge { get => _badge; set => Set(ref _badge, value); }
    public string BadgeTip { get => _badgeTip; set => Set(ref _badgeTip, value); }
    public bool BadgeWarn { get => _badgeWarn; set => Set(ref _badgeWarn, value); }
}
