using System.IO;
using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>
/// One file shown under a duplicate group.
/// </summary>
public sealed class DuplicateFileItem : ObservableObject
{
    private bool _hashMismatch;
    private bool _sameAsAnother;

    public DuplicateFileItem(DuplicateFile file, DuplicateGroupItem group, SimilarFile? similar = null)
    {
        File = file;
        Group = group;

        if (similar is not null)
        {
            // Score is scaled to a percentage for the meter: a Score of 0.87 gives 87.
            Likeness = similar.Score * 100;
            // A name-pattern group has no single likeness, so its files show no percentage.
            LikenessText = group.Pattern is null ? QuameRa.Core.Tools.Likeness.Pct(similar.Score) : "";
            Why = similar.Why;

            FullHash = similar.Hash;
            Match = similar.Match;
            // Seeded from the hash check so CanTick is right before ShowHash ever runs.
            _sameAsAnother = similar.Match == HashMatch.Identical;
            CopiesElsewhere = similar.CopiesElsewhere;

            _hashTip = similar.Match switch
            {
                HashMatch.Identical =>
                    $"Same SHA-256 as another file in this set, so it's an exact copy. SHA-256: {similar.Hash}",

                HashMatch.Different =>
                    "Another file here has the same size, but its SHA-256 " +
                    "differs, so this isn't an exact copy." +
                    (similar.Hash is null ? "" : $" SHA-256: {similar.Hash}"),

                HashMatch.UniqueSize =>
                    "No other file in this set has this size, so it can't " +
                    "be an exact copy.",

                HashMatch.Unreadable =>
                    "This file couldn't be read for the hash check (it may be " +
                    "open in another program).",

                _ => "",
            };
        }
    }

    public DuplicateFile File { get; }
    public DuplicateGroupItem Group { get; }

    public string Name => Path.GetFileName(File.Path);
    public string Folder => Path.GetDirectoryName(File.Path) ?? "";
    public string Modified => File.LastWriteUtc.ToLocalTime().ToString("g");
    public string Size => ByteSize.Format(File.Size);

    /// <summary>What was found out about this file, for searching.</summary>
    public string Details => string.Join(" · ",
        new[] { Why, Size, Modified }.Where(s => s.Length > 0));

    /// <summary>This is the copy that <see cref="DuplicateFinder.SuggestKeep"/> left unticked.</summary>
    public bool IsLikelyOriginal { get; internal set; }

    /// <summary>
    /// What the file looks like next to the others: its SHA-256, or how it
    /// matches them on name and size. Empty while neither is known.
    /// </summary>
    public string Note
    {
        get
        {
            // A hash shown by ShowHash outranks the match details.
            if (!string.IsNullOrEmpty(Hash))
                return Hash;

            if (Group.IsSimilar)
                return string.Join(" · ",
                    new[] { MatchText, ElsewhereText, LikenessText, Why }.Where(s => s.Length > 0));

            return IsLikelyOriginal ? "Likely the original" : "";
        }
    }

    /// <summary>Where this file stands in the exact-copy test checked first.</summary>
    public HashMatch Match { get; }

    /// <summary>
    /// True when another file here has precisely the same SHA-256 - an exact
    /// copy of this one. The tick boxes turn on this fact rather than on what
    /// the file is called.
    /// </summary>
    public bool IsHashIdentical => Group.IsSimilar && _sameAsAnother;

    private string MatchText => Match switch
    {
        HashMatch.Identical => "Identical (SHA-256)",
        HashMatch.Different => "SHA-256 differs",
        HashMatch.UniqueSize => "",
        HashMatch.Unreadable => "Couldn't be hashed",
        _ => "",
    };

    /// <summary>
    /// How many identical copies of this file are listed under the exact-copy groups.
    /// </summary>
    public int CopiesElsewhere { get; }

    /// <summary>
    /// N0 adds group separators: 1 gives "1 identical copy under Identical", and 1200 gives "1,200
    /// identical copies under Identical" in an English culture.
    /// </summary>
    private string ElsewhereText => CopiesElsewhere == 0
        ? ""
        : $"{CopiesElsewhere:N0} identical " +
          (CopiesElsewhere == 1 ? "copy" : "copies") +
          " under Identical";

    public string LikenessText { get; } = "";
    public string Why { get; } = "";
    public double Likeness { get; }

    private string _hash = "";
    public string Hash { get => _hash; private set => Set(ref _hash, value); }

    private string _hashTip = "";
    public string HashTip { get => _hashTip; private set => Set(ref _hashTip, value); }

    public bool HashMismatch
    {
        get => _hashMismatch;
        private set => Set(ref _hashMismatch, value);
    }

    /// <summary>The whole SHA-256, kept so the clipboard gets the digest, not the digest plus "…".</summary>
    internal string? FullHash { get; private set; }

    internal void ShowHash(string? hash, bool mismatch, string note, bool sameAsAnother = false)
    {
        FullHash = hash;
        // hash must hold at least 12 characters; the cut keeps the row short while FullHash and
        // HashTip keep the whole digest.
        Hash = hash is null ? note : $"SHA-256 {hash[..12]}… · {note}";
        HashTip = hash is null ? note : $"SHA-256: {hash}";
        HashMismatch = mismatch;
        _sameAsAnother = sameAsAnother;

        // Note and IsHashIdentical are computed, so their change is raised by hand.
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(IsHashIdentical));

        // Once this file no longer matches the others, leave it unticked.
        if (!CanTick)
            IsChecked = false;

        OnPropertyChanged(nameof(CanTick));
        OnPropertyChanged(nameof(TickTip));
    }

    /// <summary>The only files safe to remove automatically are exact copies.</summary>
    public bool CanTick => Group.IsSimilar ? _sameAsAnother : !HashMismatch;

    public string TickTip => CanTick
        ? File.Path
        : Group.IsSimilar
            ? "This file's SHA-256 doesn't match any other file in this set, " +
              "so it isn't an exact copy and can't be ticked."
            : "This copy no longer has the same SHA-256 as the others, so it can't be ticked.";

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            var old = _isChecked;
            // A tick on a file that can't be ticked is stored as false; when that leaves the value
            // unchanged, the owner isn't told.
            if (!Set(ref _isChecked, value && CanTick)) return;

            // The owner gets the previous state along with this item.
            Group.Owner.Ticked(this, old);
        }
    }
}
