using QuameRa.Core.Tools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

/// <summary>One hash of a file: its name ("MD5"), the hex, and whether it's the
/// one the list matched.</summary>
public sealed record HashLine(string Label, string Hash, bool IsMatch);

/// <summary>One key: value line for the detail box.</summary>
public sealed record FileFact(string Label, string Value);

/// <summary>One file in the hash list, with its hashes and how it checked out.</summary>
public sealed class HashFileRow : ObservableObject
{
    /// <summary>
    /// Both stay null when the file can't be statted, and Facts then leaves out the Created and
    /// Modified lines.
    /// </summary>
    private readonly DateTime? _created, _modified;
    private bool _isChecked;
    private HashKind _shown;
    private HashCheck? _check;
    private string _status = "Waiting";

    public HashFileRow(string path, HashKind shown)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        Folder = System.IO.Path.GetDirectoryName(path) ?? "";
        try
        {
            var info = new System.IO.FileInfo(path);
            // If this throws, Bytes stays 0 until SetHashes supplies the size read by the hasher.
            Bytes = info.Length;
            (_created, _modified) = (info.CreationTime, info.LastWriteTime);
        }
        // The hasher finds the error, with the one line we show for it.
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        _shown = shown;
    }

    public string Path { get; }
    public string Name { get; }
    public string Folder { get; }
    public long Bytes { get; private set; }
    public string Size => ByteSize.Format(Bytes);

    /// <summary>Every hash we work out, one read of the file.</summary>
    public IReadOnlyDictionary<HashKind, string>? Hashes { get; private set; }
    /// <summary>
    /// True until exactly one of SetHashes or SetError has run.
    /// </summary>
    public bool IsPending => Hashes == null && Error == null;

    /// <summary>Hashed during the current run.</summary>
    internal bool DoneThisRun { get; set; }
    public string? Error { get; private set; }

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }

    /// <summary>The kind whose hash <see cref="Hash"/> shows.</summary>
    public HashKind Shown
    {
        get => _shown;
        set
        {
            // Set returns false when the kind is unchanged, so Hash is only re-raised on a real
            // change.
            if (!Set(ref _shown, value)) return;
            OnPropertyChanged(nameof(Hash));
        }
    }

    /// <summary>
    /// Empty while pending; "Not Available" when this kind wasn't worked out for the file.
    /// </summary>
    public string Hash => Hashes is not { } h ? "" :
        h.TryGetValue(Shown, out var hex) ? hex : "Not Available";

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public HashVerdict Verdict { get; private set; }
    public bool IsVerified => Verdict == HashVerdict.Match;

    /// <summary>Can't read and doesn't match are the same red to the eye.</summary>
    public bool IsMismatch => Verdict == HashVerdict.Mismatch || Error != null;

    /// <summary>One line per hash worked out, in the checker's order; the one
    /// the list matched is flagged.</summary>
    public IReadOnlyList<HashLine> Lines => Hashes is { } hashes
        ? HashChecker.Kinds.Where(hashes.ContainsKey).Select(k =>
            new HashLine(HashChecker.Name(k), hashes[k], IsVerified && _check?.Kind == k)).ToList()
        : [];

    /// <summary>The tooltip: the status and, once checked, which hash it was
    /// checked by and the details.</summary>
    public string StatusTip => Error != null ? Status
        : _check?.Kind is { } kind ? $"{Status} by its {HashChecker.Name(kind)}. {CheckDetails}"
        : Status;

    /// <summary>Plain English for the second line of the detail box.</summary>
    public string CheckDetails
    {
        get
        {
            // With no list entry, such as when the file is not in the list, there is nothing to
            // explain.
            if (_check?.Entry is not { } entry) return "";
            return Verdict switch
            {
                // Only say what the line called the file when that doesn't end
                // in our file name.
                HashVerdict.Match => entry.Name is { } name
                    && !name.Replace('\\', '/')
                        .EndsWith(Name, StringComparison.OrdinalIgnoreCase)
                    ? $"Its {HashChecker.Name(entry.Kind)} matches line {entry.Line} of the list, which names it {name}."
                    : $"Its {HashChecker.Name(entry.Kind)} matches line {entry.Line} of the list.",
                HashVerdict.Mismatch =>
                    $"Line {entry.Line} of the list expects {HashChecker.Name(entry.Kind)} {entry.Hash}.",
                _ => "",
            };
        }
    }

    /// <summary>Plain key: value lines for the detail box, empty ones left out.
    /// The stamps are when the file system says it was made and saved.</summary>
    public IReadOnlyList<FileFact> Facts => new List<FileFact>
    {
        new("Path", Path),
        new("Size", $"{ByteSize.Format(Bytes)} ({Bytes:N0} bytes)"),
        new("Created", _created?.ToString("f") ?? ""),
        new("Modified", _modified?.ToString("f") ?? ""),
    }.Where(f => f.Value.Length > 0).ToList();

    public void SetHashes(FileHashes result)
    {
        Hashes = result.Hashes;
        // The hasher's size replaces the one from the constructor, which may be 0 or out of date.
        Bytes = result.Size;
        // Hash, Size, Facts and Lines are computed, so each needs its own change notice.
        OnPropertyChanged(nameof(Hashes));
        OnPropertyChanged(nameof(Hash));
        OnPropertyChanged(nameof(Size));
        OnPropertyChanged(nameof(Facts));
        OnPropertyChanged(nameof(Lines));
    }

    public void SetError(string message)
    {
        Error = message;
        Status = "Can't Read: " + message;
        // IsMismatch depends on Error, so it is raised by hand. Status raises its own notice
        // through Set.
        OnPropertyChanged(nameof(IsMismatch));
    }

    public void Check(IReadOnlyList<ExpectedHash> list, string listFolder)
    {
        // A row that was never hashed, or failed to read, keeps its default verdict.
        if (Hashes == null) return;
        _check = HashChecker.Check(new FileHashes(Path, Bytes, Hashes), list, listFolder);
        Verdict = _check.Verdict;
        Status = Verdict switch
        {
            HashVerdict.Match => "Verified",
            HashVerdict.Mismatch => "Doesn't Match",
            HashVerdict.NotInList => "Not in the List",
            _ => "Hashed",
        };
        // These all read Verdict or _check, so each must be raised after both are set.
        OnPropertyChanged(nameof(Verdict));
        OnPropertyChanged(nameof(IsVerified));
        OnPropertyChanged(nameof(IsMismatch));
        OnPropertyChanged(nameof(Lines));
        OnPropertyChanged(nameof(CheckDetails));
        OnPropertyChanged(nameof(StatusTip));
    }

    /// <summary>The filter box: part of the file name, or part of any of its
    /// hashes, as the checker normalizes what was typed.</summary>
    public bool Matches(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        if (Name.Contains(filter.Trim(), StringComparison.CurrentCultureIgnoreCase)) return true;
        var hex = HashChecker.Normalize(filter);
        // Without the length test, an empty normalized filter would match every hash, because
        // Contains("") is true.
        return hex.Length > 0 && Hashes is { } h
            && h.Values.Any(v => v.Contains(hex, StringComparison.Ordinal));
    }
}
