/*
 * Runs the file tools against a fresh temporary folder that each test instance creates and Dispose
 * deletes, so every test starts empty. Write is the shared helper that builds files under that
 * root, and SearchRoot runs a duplicate search over the whole root. Each test builds its own
 * files, calls a tool, and checks what the tool reports. Where a tool moves or renames files, the
 * test also checks the disk afterwards, then restores or undoes and checks again.
 */
using System.Text;
using QuameRa.Core.Tools;

namespace QuameRa.Tests;

/// <summary>The file tools: Duplicate Finder, Empty Folders, Large Files, Hash Checker and Mass Rename, on temp folders.</summary>
public sealed class FileToolsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named temp
    /// folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("quamera-files-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Takes a path relative to the root, creates missing parent folders, writes the text and
    /// returns the full path; the optional UTC time is set after writing, because the write itself
    /// would replace it.
    /// </summary>
    private string Write(string relative, string text, DateTime? written = null)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (written is { } when) File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    /// <summary>
    /// MinSize 1 lets the tiny test files count, and the given folders are excluded; progress is
    /// discarded and the search can't be cancelled.
    /// </summary>
    private DuplicateResults SearchRoot(params string[] guarded) => DuplicateFinder.Search(
        new DuplicateSearchOptions { Folders = [_root], MinSize = 1, Protected = guarded }, new Progress<DuplicateProgress>(), CancellationToken.None);

    [Fact]
    public void Duplicates_AreFoundByContent_AndTheOriginalIsKept_AndMovedCopiesComeBack()
    {
        var original = Write("docs/report.txt", "the same words", new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));
        var copy = Write("docs/report - Copy.txt", "the same words", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Write("docs/other.txt", "not the words!");                        // the same size, other contents
        Write("guarded/report.txt", "the same words");                    // never searched

        // Protecting the guarded folder keeps its identical file out, so exactly one group of two
        // files is expected.
        var results = SearchRoot(Path.Combine(_root, "guarded"));

        var group = Assert.Single(results.Identical);
        // The copy is expected first in the group, and the group hash must equal a full-content
        // hash of the original.
        Assert.Equal([copy, original], group.Files.Select(f => f.Path));
        Assert.Equal(DuplicateFinder.FullHash(original), group.Hash);
        // The copy mark counts for more than being older.
        Assert.Equal(original, DuplicateFinder.SuggestKeep(group.Files).Path);

        var target = Path.Combine(_root, "moved");
        var dupe = group.Files.Single(f => f.Path == copy);
        // Each move carries the duplicate, the file it matched and the shared hash; the fixed time
        // pins the batch folder name checked below.
        var (batch, skipped) = DuplicateMover.Move(target, [(dupe, original, group.Hash!)], new DateTime(2026, 1, 2, 3, 4, 5));
        Assert.Empty(skipped);
        Assert.False(File.Exists(copy));
        // The batch folder is named "Duplicates " plus the move time as year-month-day and a
        // six-digit hours-minutes-seconds stamp, and it holds the report file.
        Assert.True(File.Exists(Path.Combine(target, "Duplicates 2026-01-02 030405", DuplicateMover.ReportName)));

        var listed = Assert.Single(DuplicateMover.List(target));
        // Restore returns null on success and puts the copy back at its old path; a fresh List
        // then shows a restore time on that move.
        Assert.Null(DuplicateMover.Restore(listed, Assert.Single(listed.Moves), DateTime.Now));
        Assert.Equal("the same words", File.ReadAllText(copy));
        Assert.NotNull(Assert.Single(DuplicateMover.List(target)).Moves[0].RestoredOn);
    }

    [Fact]
    public void Duplicates_WithNamesMatched_AndSimilarSought_KeepOneGroupForEachName()
    {
        // Four files with the same contents, two for each name, so only the name requirement can
        // split them.
        foreach (var name in new[] { "a/x.txt", "b/x.txt", "a/y.txt", "b/y.txt" }) Write(name, "the same words");

        // With MatchName on, files must share a name as well as contents; FindSimilar is on too,
        // and the identical groups must still be one per name.
        var results = DuplicateFinder.Search(new DuplicateSearchOptions { Folders = [_root], MatchName = true, FindSimilar = true },
            new Progress<DuplicateProgress>(), CancellationToken.None);

        Assert.Equal(["x.txt", "y.txt"], results.Identical.Select(g => Path.GetFileName(g.Files[0].Path)).Order());
    }

    [Fact]
    public void EmptyFolders_AreFound_AndProtectedOnesRefused()
    {
        Directory.CreateDirectory(Path.Combine(_root, "a"));
        Directory.CreateDirectory(Path.Combine(_root, "b", "c"));
        Write("d/f.txt", "x");

        // A folder holding only empty folders counts as empty, but only the top one is reported: b
        // is listed and c is not, while d is excluded by its file.
        Assert.Equal([Path.Combine(_root, "a"), Path.Combine(_root, "b")], EmptyFolderFinder.Find(_root));
        // Protecting b\c removes both it and its parent b from the results.
        Assert.Equal([Path.Combine(_root, "a")], EmptyFolderFinder.Find(_root, [], [Path.Combine(_root, "b", "c")]));

        // Each call must return a reason: a path inside a folder named AppData, a folder inside a
        // protected folder, and the drive root.
        Assert.NotNull(EmptyFolderFinder.WhyNotAllowed(Path.Combine(_root, "AppData", "x"), []));
        Assert.NotNull(EmptyFolderFinder.WhyNotAllowed(Path.Combine(_root, "b"), [_root]));
        Assert.NotNull(EmptyFolderFinder.WhyNotAllowed(Path.GetPathRoot(_root)!, []));

        // IsStillEmpty checks the disk again, so a file added after the search makes the folder no
        // longer empty.
        Write("a/new.txt", "x");
        Assert.False(EmptyFolderFinder.IsStillEmpty(Path.Combine(_root, "a")));
    }

    [Fact]
    public void LargeFiles_AboveTheSize_SkipProtectedFolders()
    {
        // Sizes come from shifts: 2L << 20 is 2 MiB, 1L << 20 is 1 MiB, 10L << 10 is 10 KiB and 3L
        // << 20 is 3 MiB; SetLength sizes each file without writing data.
        foreach (var (name, size) in new[] { ("big.bin", 2L << 20), ("mid.bin", 1L << 20), ("small.bin", 10L << 10), ("keep/huge.bin", 3L << 20) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, name))!);
            using var file = File.Create(Path.Combine(_root, name));
            file.SetLength(size);
        }

        var found = LargeFileFinder.Find(_root, 1L << 20, 500, [Path.Combine(_root, "keep")]);

        // mid.bin at exactly 1 MiB is found, so a file equal to the threshold counts; small.bin is
        // too small and huge.bin is protected.
        Assert.Equal(["big.bin", "mid.bin"], found.Select(f => Path.GetFileName(f.Path)));
        Assert.True(LargeFileFinder.IsProtected(Path.Combine(_root, "keep", "x"), [Path.Combine(_root, "keep")]));
    }

    [Fact]
    public void Hashes_OfAKnownInput_AreVerifiedAgainstAList_AndAChangedFileIsCaught()
    {
        var path = Write("abc.txt", "abc");
        var hashes = HashChecker.ComputeFile(path, _ => { }, CancellationToken.None);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hashes.Hashes[HashKind.Sha256]);
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hashes.Hashes[HashKind.Md5]);

        var list = HashChecker.ParseList("# made by sha256sum\n" + HashChecker.ChecksumLine(hashes.Hashes[HashKind.Sha256], "abc.txt") +
                                         "\nMD5 (other.txt) = 00000000000000000000000000000000\n");
        Assert.Equal(2, list.Count);
        Assert.Equal((HashKind.Sha256, "abc.txt", 2), (list[0].Kind, list[0].Name, list[0].Line));
        Assert.Equal(HashVerdict.Match, HashChecker.Check(hashes, list, _root).Verdict);

        // The name stays the same, so Check finds the entry but returns Mismatch together with
        // that entry.
        File.WriteAllText(path, "abd");
        var changed = HashChecker.Check(HashChecker.ComputeFile(path, _ => { }, CancellationToken.None), list, _root);
        Assert.Equal((HashVerdict.Mismatch, list[0]), (changed.Verdict, changed.Entry));
        Assert.Equal(HashVerdict.NotInList, HashChecker.Check(HashChecker.ComputeFile(Write("new.txt", "x"), _ => { }, CancellationToken.None), list, _root).Verdict);
    }

    /// <summary>
    /// Each file's contents equal its name, and all share size 1 and fixed dates, so only the names
    /// tell them apart.
    /// </summary>
    private RenameFile Listed(string name) =>
        new(Write(name, name), 1, new DateTime(2024, 1, 1), new DateTime(2024, 1, 1));

    [Fact]
    public void Rename_PlansTokensAndNumbers_ReportsACollision_AndIsUndone()
    {
        var files = new[] { Listed("b.txt"), Listed("a.txt"), Listed("c.txt") };
        // The names already present in each folder are compared ignoring case, and they include 03
        // - c.txt, so the name planned for c collides.
        var existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            [_root] = new(["a.txt", "b.txt", "c.txt", "03 - c.txt"], StringComparer.OrdinalIgnoreCase),
        };
        var rules = new RenameRules { Pattern = "{num:2} - {name}", Order = RenameOrder.Name };

        // Numbers follow name order while the results keep input order: a gets 01, b gets 02 and c
        // gets 03, with {num:2} padding to two digits.
        var plan = MassRenamer.Plan(files, rules, existing, new HashSet<string>());

        Assert.Equal(["02 - b.txt", "01 - a.txt", "03 - c.txt"], plan.Select(p => p.NewName));
        Assert.Equal([RenameState.Ready, RenameState.Ready, RenameState.Problem], plan.Select(p => p.State));

        var journal = Path.Combine(_root, "journal", "last-rename.json");
        var moves = plan.Where(p => p.State == RenameState.Ready).Select(p => new RenameMove(p.File.Path, p.NewPath)).ToList();
        var done = MassRenamer.Rename(moves, journal);
        Assert.Equal(2, done.Done.Count);
        Assert.True(File.Exists(Path.Combine(_root, "01 - a.txt")));

        // Undo reverses both moves from the loaded journal and deletes the journal file; a.txt's
        // contents show the right file went back.
        var undone = MassRenamer.Undo(RenameJournal.Load(journal)!, journal);
        Assert.Equal(2, undone.Done.Count);
        Assert.Equal("a.txt", File.ReadAllText(Path.Combine(_root, "a.txt")));
        Assert.False(File.Exists(journal));
    }

    [Fact]
    public void Rename_TakenToken_ReadsTheDateFromThePicturesExif()
    {
        // A JPEG holding only an Exif block: a first directory pointing at the Exif one, which holds DateTimeOriginal.
        byte[] tiff = [(byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0, 0x69, 0x87, 4, 0, 1, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0,
                       1, 0, 0x03, 0x90, 2, 0, 20, 0, 0, 0, 44, 0, 0, 0, 0, 0, 0, 0, .. Encoding.ASCII.GetBytes("2023:07:14 09:30:00\0")];
        var path = Path.Combine(_root, "photo.jpg");
        // The second length byte is 8 plus the block length and the byte before it is 0, so the
        // sum must fit in one byte.
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xE1, 0, (byte)(8 + tiff.Length), .. "Exif\0\0"u8, .. tiff, 0xFF, 0xD9]);

        // A file with no readable date gives null, as the plain text file shows.
        var taken = PictureDates.Taken(path);
        Assert.Equal(new DateTime(2023, 7, 14, 9, 30, 0), taken);
        Assert.Null(PictureDates.Taken(Write("plain.jpg", "not a picture")));

        var file = new RenameFile(path, 1, new DateTime(2024, 1, 1), new DateTime(2024, 1, 1), taken);
        var plan = MassRenamer.Plan([file], new RenameRules { Pattern = "{taken} {num:3}" }, new Dictionary<string, HashSet<string>>(), new HashSet<string>());
        // {taken} is written as year-month-day, {num:3} pads the counter to three digits starting
        // at 1, and the extension is kept.
        Assert.Equal("2023-07-14 001.jpg", plan[0].NewName);
    }
}
