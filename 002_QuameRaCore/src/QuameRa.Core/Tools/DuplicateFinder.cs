/*
 * Finds duplicate files in two passes. Search gathers files under the chosen folders, either from
 * a drive's file table or by walking its folders, and passes each one through the folder and file
 * filters. Files that share a size, and an upper-cased name when MatchName is set, are read
 * through Hash and grouped by equal SHA-256. When FindSimilar is set, Similar gets the file list,
 * the identical groups and the same hashes dictionary, so a file hashed in the first pass is not
 * read again. Similar builds sets from name patterns first, then from scored pairs joined by
 * union-find, and tags each member by comparing its hash with same-size members.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>
/// Stage names the phase. Done and Total count work within that phase and are both zero while files
/// are still being listed; during listing, FilesScanned carries the running count.
/// </summary>
public sealed record DuplicateProgress(string Stage, int FilesScanned, int Done, int Total)
{
    /// <summary>
    /// Set only by the FileTable and Scanning reports; every other report leaves it empty.
    /// </summary>
    public string Folder { get; init; } = "";
}

/// <summary>
/// SkippedRoots counts chosen folders that lie inside a protected path. FastDrives counts drive
/// roots read from the file table, and SlowDrives counts drive roots that were walked.
/// </summary>
public sealed record DuplicateResults(
    IReadOnlyList<DuplicateGroup> Identical,
    IReadOnlyList<SimilarGroup> Similar,
    int FilesScanned,
    int SkippedRoots,
    int FastDrives = 0,
    int SlowDrives = 0);

/// <summary>
/// Finds files with the same contents: files are listed, those of the same size are read and
/// compared by SHA-256. An in-depth search also finds files that are only alike, by how their
/// names read, their sizes, their contents and, for pictures, how they look.
/// </summary>
public static partial class DuplicateFinder
{
    /// <summary>
    /// Walk sends a Scanning report only after at least this many new files since its last report.
    /// </summary>
    private const int ReportEvery = 500;

    /// <summary>Lists the files under the chosen folders and finds the identical and, when asked, the similar ones.</summary>
    public static DuplicateResults Search(DuplicateSearchOptions options, IProgress<DuplicateProgress> progress, CancellationToken ct)
    {
        // Blank or not fully qualified protected entries are dropped, so a relative path guards
        // nothing. The rest are normalised with Full so that Inside compares paths in the same
        // form.
        var guarded = options.Protected.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p)).Select(Full).ToList();
        bool IsGuarded(string path) => guarded.Any(g => Inside(path, g));

        var roots = new List<string>();
        var skippedRoots = 0;
        // Folders that don't exist are passed over without being counted as skipped. Duplicates
        // collapse after normalising, so "C:\Docs\" and "c:\docs" become one root.
        foreach (var folder in options.Folders.Where(Directory.Exists).Select(Full).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A protected folder lying deeper inside a root does not skip the root; KeepFolder
            // cuts that subtree instead.
            if (IsGuarded(folder)) skippedRoots++;
            else roots.Add(folder);
        }
        // A folder inside another chosen one is searched once, with it.
        roots = roots.Where(r => !roots.Any(o => o != r && Inside(r, o))).ToList();

        // Applied to subfolders only, never to the roots. It won't enter reparse points or system
        // folders, enters hidden ones only with IncludeHidden, and skips any folder named AppData
        // at any depth as well as guarded ones.
        bool KeepFolder(string path, FileAttributes a) =>
            (a & (FileAttributes.ReparsePoint | FileAttributes.System)) == 0 && (options.IncludeHidden || (a & FileAttributes.Hidden) == 0)
            && !string.Equals(Path.GetFileName(path), "AppData", StringComparison.OrdinalIgnoreCase) && !IsGuarded(path);
        // Files below MinSize are dropped here, so they are never hashed or compared for likeness.
        bool KeepFile(long size, FileAttributes a) =>
            size >= options.MinSize && (a & (FileAttributes.ReparsePoint | FileAttributes.System)) == 0
            && (options.IncludeHidden || (a & FileAttributes.Hidden) == 0);

        var files = new List<DuplicateFile>();
        // A path met twice, compared without regard to case, is added to files only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int fast = 0, slow = 0;
        void Found(string path, long size, DateTime written)
        {
            if (seen.Add(path)) files.Add(new DuplicateFile(path, size, written));
        }

        foreach (var root in roots)
        {
            // True when the root is its own path root, such as "C:\", since Full keeps the
            // separator on a root.
            var isDrive = string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase);
            if (isDrive && OperatingSystem.IsWindows() && root.Length == 3 && root[1] == ':')
            {
                // A whole drive is read from its file table when it can be: far quicker than a walk.
                progress.Report(new DuplicateProgress("FileTable", files.Count, 0, 0) { Folder = root });
                // For "C:\" the volume path becomes "\\.\C:". KeepFolder prunes the table's
                // folders as well. A null result falls through to the walk below, and the drive
                // then counts as slow.
                if (NtfsFileTable.TryList("\\\\.\\" + root[..2], root, KeepFolder, ct) is { } table)
                {
                    foreach (var f in table.Where(f => KeepFile(f.Size, f.Attributes))) Found(f.Path, f.Size, f.LastWriteUtc);
                    fast++;
                    continue;
                }
            }
            // Only drive roots are counted; an ordinary folder that is walked counts as neither
            // fast nor slow.
            if (isDrive) slow++;
            // The count callback lets Walk report the total across all roots so far, not just this
            // root's files.
            Walk(root, KeepFolder, KeepFile, Found, () => files.Count, progress, ct);
        }

        // Only files of the same size (and name, when asked) can be identical: just those are read.
        var hashes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Without MatchName the name part is empty, so size alone decides. Groups of one are
        // dropped before any file is read: with three 10 KB files and one 12 KB file, only the
        // three are hashed.
        var candidates = files.GroupBy(f => (f.Size, Name: options.MatchName ? Path.GetFileName(f.Path).ToUpperInvariant() : ""))
            .Where(g => g.Count() > 1).ToList();
        var total = candidates.Sum(g => g.Count());
        var done = 0;
        var identical = new List<DuplicateGroup>();
        foreach (var group in candidates)
        {
            foreach (var f in group)
            {
                if (done % 20 == 0) progress.Report(new DuplicateProgress("Comparing", files.Count, done, total));
                // A null hash marks an unreadable file. It stays in hashes so that Similar neither
                // reads it again nor treats it as a match.
                hashes[f.Path] = Hash(f.Path, ct);
                done++;
            }
            // Unreadable files are left out. Within one size group, files split by hash, and only
            // hashes held by two or more files make a group.
            identical.AddRange(group.Where(f => hashes[f.Path] is not null).GroupBy(f => hashes[f.Path]!)
                .Where(h => h.Count() > 1)
                .Select(h => new DuplicateGroup(h.Key, h.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList())));
        }
        // Groups with the most WastedBytes come first; ties are ordered by first path.
        identical = identical.OrderByDescending(g => g.WastedBytes).ThenBy(g => g.Files[0].Path, StringComparer.OrdinalIgnoreCase).ToList();

        var similar = options.FindSimilar ? Similar(files, identical, hashes, options, progress, ct) : [];
        return new DuplicateResults(identical, similar, files.Count, skippedRoots, fast, slow);
    }

    /// <summary>
    /// Walks iteratively, depth-first, with an explicit stack instead of recursion.
    /// </summary>
    private static void Walk(string root, Func<string, FileAttributes, bool> keepFolder, Func<long, FileAttributes, bool> keepFile,
        Action<string, long, DateTime> found, Func<int> count, IProgress<DuplicateProgress> progress, CancellationToken ct)
    {
        // AttributesToSkip is 0 so hidden and system entries reach keepFolder and keepFile, which
        // make the decision. IgnoreInaccessible passes over entries that can't be opened.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        var reported = 0;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            // If a folder can't be listed, entries it already yielded stay found, the rest of that
            // folder is lost, and the loop moves on to the next folder.
            try
            {
                foreach (var entry in dir.EnumerateFileSystemInfos("*", options))
                {
                    if (entry is DirectoryInfo sub)
                    {
                        // A folder that is not kept is never pushed, so its whole subtree is
                        // skipped.
                        if (keepFolder(sub.FullName, sub.Attributes)) pending.Push(sub);
                    }
                    else if (entry is FileInfo file && keepFile(file.Length, file.Attributes))
                        found(file.FullName, file.Length, file.LastWriteTimeUtc);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
            // The first folder always reports. While no file has been found, reported stays 0, so
            // every folder reports; after that, a report goes out every ReportEvery new files.
            if (count() - reported >= ReportEvery || reported == 0)
            {
                reported = count();
                progress.Report(new DuplicateProgress("Scanning", reported, 0, 0) { Folder = dir.FullName });
            }
        }
    }

    // ----- Similar files -----

    /// <summary>
    /// Groups of files that are alike without all being identical. Pictures are always compared,
    /// other files only when <see cref="NameRules.AnyFileType"/> is set; a name pattern gathers
    /// every file it matches.
    /// </summary>
    private static List<SimilarGroup> Similar(List<DuplicateFile> files, List<DuplicateGroup> identical, Dictionary<string, string?> hashes,
        DuplicateSearchOptions options, IProgress<DuplicateProgress> progress, CancellationToken ct)
    {
        var rules = options.Names;
        // Each raw set holds its files with a per-file score and reason, the set's score, and the
        // pattern that gathered it, or null for a scored set.
        var raw = new List<(List<(DuplicateFile File, double Score, string Why)> Files, double Score, string? Pattern)>();

        // Name patterns first: what one gathers isn't compared again.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Patterns run in order. A file taken by an earlier pattern is not offered to a later one.
        // A pattern that matches fewer than two free files takes nothing. Pattern sets carry score
        // 0.
        foreach (var pattern in rules.Patterns)
        {
            var matched = files.Where(f => !taken.Contains(f.Path) && NameFits(Path.GetFileName(f.Path), pattern)).ToList();
            if (matched.Count < 2) continue;
            taken.UnionWith(matched.Select(f => f.Path));
            raw.Add((matched.Select(f => (f, 0.0, $"Name matches \"{pattern}\"")).ToList(), 0, pattern));
        }

        // From here on, a file's index in pool is its id in keys, looks, parent, best and prints.
        var pool = files.Where(f => !taken.Contains(f.Path)
            && (rules.AnyFileType || FileKinds.Of(f.Path) == FileKind.Pictures)).ToList();
        var keys = pool.Select(f => NameKey(Path.GetFileName(f.Path), rules)).ToList();

        // How each picture looks, when the app can tell.
        var looks = new ulong?[pool.Count];
        var pictures = Enumerable.Range(0, pool.Count).Where(i => FileKinds.Of(pool[i].Path) == FileKind.Pictures).ToList();
        // Without a PictureHash every look stays null, so PictureLikeness gives 0 and picture
        // pairs come only from their names.
        if (options.PictureHash is { } look)
            for (var n = 0; n < pictures.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                if (n % 20 == 0) progress.Report(new DuplicateProgress("Pictures", files.Count, n, pictures.Count));
                looks[pictures[n]] = look(pool[pictures[n]].Path);
            }

        // The pairs worth a closer look: pictures that look alike, and files whose names start alike.
        var pairs = new HashSet<(int, int)>();
        // Every pair of pictures is compared by look. A pair is kept for full scoring if it is
        // within 0.15 of MinSimilarity, so 0.8 keeps pairs at 0.65 or more. Indices come in
        // ascending order, so each pair is stored lower index first.
        for (var a = 0; a < pictures.Count; a++)
            for (var b = a + 1; b < pictures.Count; b++)
                if (PictureLikeness(looks[pictures[a]], looks[pictures[b]]) >= options.MinSimilarity - 0.15)
                    pairs.Add((pictures[a], pictures[b]));
        // Buckets hold files whose keys share their first three characters and whose Family
        // matches. "holiday photo" goes with "holiday trip" but not with "photo". Files with empty
        // keys are never paired by name.
        foreach (var bucket in Enumerable.Range(0, pool.Count).Where(i => keys[i].Length > 0)
                     .GroupBy(i => (Start: keys[i][..Math.Min(3, keys[i].Length)], Kind: Family(pool[i].Path))))
        {
            var members = bucket.ToList();
            // In a bucket of more than 3000 members only identical keys are paired, which bounds
            // the pair count. Pairs are stored lower index first, so one already found by look is
            // not added twice.
            for (var a = 0; a < members.Count; a++)
                for (var b = a + 1; b < members.Count; b++)
                    if (members.Count <= 3000 || keys[members[a]] == keys[members[b]])
                        pairs.Add((Math.Min(members[a], members[b]), Math.Max(members[a], members[b])));
        }

        var prints = new Dictionary<int, HashSet<ulong>?>();
        var parent = Enumerable.Range(0, pool.Count).ToArray();
        // Union-find: each index starts as its own root, and Root points every node it passes
        // straight at the root.
        int Root(int i) => parent[i] == i ? i : parent[i] = Root(parent[i]);
        // For each file, the strongest pair it took part in, used as that file's score and reason.
        var best = new Dictionary<int, (double Score, double Content, string Why)>();
        var done = 0;
        foreach (var (a, b) in pairs)
        {
            ct.ThrowIfCancellationRequested();
            if (done++ % 200 == 0) progress.Report(new DuplicateProgress("Similar", files.Count, done, pairs.Count));
            var name = NameLikeness(keys[a], keys[b]);
            // The smaller size over the larger: 900 and 1000 bytes give 0.9.
            var size = (double)Math.Min(pool[a].Size, pool[b].Size) / Math.Max(pool[a].Size, pool[b].Size);
            var picture = looks[a] is not null && looks[b] is not null ? PictureLikeness(looks[a], looks[b]) : (double?)null;
            double content = 0;
            // Equal size and equal SHA-256 count as full content match; Known hashes on demand and
            // caches the result. Otherwise, with AnyFileType, block overlap is measured only for
            // pairs without two picture looks whose names reach 0.5 or sizes 0.9.
            if (pool[a].Size == pool[b].Size && Known(pool[a].Path) is { } ha && ha == Known(pool[b].Path)) content = 1;
            else if (rules.AnyFileType && picture is null && (name >= 0.5 || size >= 0.9))
                content = Overlap(Print(a), Print(b));
            // ByName lets a pair through on name alone when MatchNames is set and the names reach
            // MinNameSimilarity.
            var likeness = new Likeness(name, size, content, picture, options.MatchNames && name >= options.MinNameSimilarity);
            if (likeness.Score < options.MinSimilarity && !likeness.ByName) continue;
            // Joining the roots merges both files' whole sets, so A–B and B–C put A, B and C
            // together.
            parent[Root(a)] = Root(b);
            // A higher score replaces the stored one; an equal score is replaced only by higher
            // content.
            foreach (var i in new[] { a, b })
                if (!best.TryGetValue(i, out var was) || (was.Score, was.Content).CompareTo((likeness.Score, content)) < 0)
                    best[i] = (likeness.Score, content, likeness.Why);
        }
        foreach (var set in best.Keys.GroupBy(Root).Where(g => g.Count() > 1))
        {
            var members = set.OrderBy(i => pool[i].Path, StringComparer.OrdinalIgnoreCase).ToList();
            // A set's score is the highest score among its members.
            raw.Add((members.Select(i => (pool[i], best[i].Score, best[i].Why)).ToList(), members.Max(i => best[i].Score), null));
        }

        // Which files in each set are exact copies of one another, by SHA-256.
        var toHash = raw.SelectMany(g => g.Files.Where(f => g.Files.Count(o => o.File.Size == f.File.Size) > 1))
            .Select(f => f.File.Path).Where(p => !hashes.ContainsKey(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Only members that share a size with another member of their own set are hashed. Paths
        // already in hashes, including null ones, are not read again.
        for (var n = 0; n < toHash.Count; n++)
        {
            if (n % 20 == 0) progress.Report(new DuplicateProgress("Hashing", files.Count, n, toHash.Count));
            hashes[toHash[n]] = Hash(toHash[n], ct);
        }
        // For each hash, how many files the identical groups hold with it.
        var copies = identical.Where(g => g.Hash is not null).GroupBy(g => g.Hash!).ToDictionary(g => g.Key, g => g.Sum(x => x.Files.Count));

        var groups = new List<SimilarGroup>();
        foreach (var (members, score, pattern) in raw)
        {
            var similarFiles = members.Select(m =>
            {
                var hash = hashes.GetValueOrDefault(m.File.Path);
                var sameSize = members.Where(o => o.File != m.File && o.File.Size == m.File.Size).ToList();
                // Unreadable is tested before Identical, so a null hash never matches another
                // null.
                var match = sameSize.Count == 0 ? HashMatch.UniqueSize
                    : hash is null ? HashMatch.Unreadable
                    : sameSize.Any(o => hashes.GetValueOrDefault(o.File.Path) == hash) ? HashMatch.Identical
                    : HashMatch.Different;
                // A hash held by three files in the identical groups gives 2 here: the file itself
                // is not counted.
                return new SimilarFile(m.File, m.Score, m.Why)
                {
                    Hash = hash,
                    Match = match,
                    CopiesElsewhere = hash is not null && copies.TryGetValue(hash, out var n) ? n - 1 : 0,
                };
            }).ToList();
            // A set of nothing but copies of one file is already shown among the identical ones.
            if (pattern is null && similarFiles.All(f => f.Match == HashMatch.Identical) && similarFiles.Select(f => f.Hash).Distinct().Count() == 1) continue;
            groups.Add(new SimilarGroup(score, similarFiles, pattern));
        }
        // False sorts before true, so pattern sets come first, then higher score, then larger
        // total size.
        return groups.OrderBy(g => g.Pattern is null).ThenByDescending(g => g.Score)
            .ThenByDescending(g => g.Files.Sum(f => f.File.Size)).ToList();

        // A null result is cached too, so an unreadable file is tried only once.
        string? Known(string path)
        {
            if (!hashes.TryGetValue(path, out var hash)) hashes[path] = hash = Hash(path, ct);
            return hash;
        }
        HashSet<ulong>? Print(int i)
        {
            if (!prints.TryGetValue(i, out var print)) prints[i] = print = Fingerprint(pool[i].Path, ct);
            return print;
        }
    }

    /// <summary>
    /// A pattern with * or ? must match the whole name; plain text matches anywhere in it, so "img"
    /// fits "Holiday_IMG_01.jpg". Both forms ignore case.
    /// </summary>
    private static bool NameFits(string name, string pattern) =>
        pattern.IndexOfAny(['*', '?']) >= 0
            ? System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true)
            : name.Contains(pattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>Files are only compared with their own kind: pictures with pictures, others with the same ending.</summary>
    private static string Family(string path) =>
        FileKinds.Of(path) == FileKind.Pictures ? "picture" : Path.GetExtension(path).ToLowerInvariant();

    /// <summary>
    /// The share of the 64 bits that agree: 8 differing bits give 1 − 8/64 = 0.875. A missing look
    /// gives 0.
    /// </summary>
    private static double PictureLikeness(ulong? a, ulong? b) =>
        a is null || b is null ? 0 : 1 - BitOperations.PopCount(a.Value ^ b.Value) / 64.0;

    /// <summary>
    /// Matches "copy" or "copy of", optionally followed by a number with or without brackets, and a
    /// bare "(n)" such as "(2)".
    /// </summary>
    [GeneratedRegex(@"\b(?:copy of|copy)\b(?:\s*\(?\d+\)?)?|\(\d+\)", RegexOptions.IgnoreCase)]
    private static partial Regex CopyMarks();

    /// <summary>
    /// Matches version tags such as "v2", "ver 1.3", "version 4" and "rev 2", and standalone words
    /// such as final, draft, old, new, backup and original.
    /// </summary>
    [GeneratedRegex(@"\b(?:v(?:er(?:sion)?)?\s*\d+(?:\.\d+)*|final|draft|old|new|edited|edit|rev(?:ision)?\s*\d*|latest|backup|orig(?:inal)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionWords();

    /// <summary>
    /// Matches year-month-day with a 19xx or 20xx year, day-month-year style forms with two- or
    /// four-digit years, and times such as 12:30 or 12:30:45, but only when no digit touches either
    /// end.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:(?:19|20)\d{2}[-_.]?(?:0[1-9]|1[0-2])[-_.]?(?:0[1-9]|[12]\d|3[01])|\d{1,2}[-_.]\d{1,2}[-_.](?:\d{4}|\d{2})|\d{2}[-_.:]\d{2}(?:[-_.:]\d{2})?)(?!\d)")]
    private static partial Regex Dates();

    [GeneratedRegex(@"\d+")]
    private static partial Regex Numbers();

    [GeneratedRegex(@"[\s_\-.,()\[\]]+")]
    private static partial Regex Separators();

    /// <summary>A file's name with what the rules say to pass over taken out: copy marks, version words, dates, numbers, extra words.</summary>
    private static string NameKey(string fileName, NameRules rules)
    {
        // The extension is dropped and the name lower-cased before anything else, so keys compare
        // without regard to case.
        var name = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        // Copy marks go before numbers so that "(2)" is removed whole. Dates go before numbers so
        // a date is removed as one unit. Each removal leaves a space so neighbouring words stay
        // apart.
        if (rules.IgnoreCopyMarks) name = CopyMarks().Replace(name, " ");
        if (rules.IgnoreVersionWords) name = VersionWords().Replace(name, " ");
        if (rules.IgnoreDates) name = Dates().Replace(name, " ");
        if (rules.IgnoreNumbers) name = Numbers().Replace(name, " ");
        // Each extra word is escaped, so it is taken literally, and it is removed only when no
        // letter or digit touches it on either side.
        foreach (var word in rules.ExtraWords.Where(w => w.Length > 0))
            name = Regex.Replace(name, @"(?<![\p{L}\p{N}])" + Regex.Escape(word.ToLowerInvariant()) + @"(?![\p{L}\p{N}])", " ");
        // "Report final (2).docx" with copy marks and version words ignored becomes "report".
        return Separators().Replace(name, " ").Trim();
    }

    /// <summary>How alike two names read, 0–1: one less each letter that has to change.</summary>
    private static double NameLikeness(string a, string b)
    {
        // An empty key scores 0, even against another empty key.
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 1;
        // Edit distance kept in one row. "report" against "reports" needs one insertion, so the
        // result is 1 − 1/7 ≈ 0.857.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                // Before it is overwritten, row[j] is the cell above; row[j−1] is the cell to the
                // left; diagonal holds the previous row's value at j−1.
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return 1 - (double)row[b.Length] / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// At most 2048 blocks of 4096 bytes, so only the first 8 MiB of a file is fingerprinted.
    /// </summary>
    private const int BlockBytes = 4096, PrintBlocks = 2048;

    /// <summary>The file's first blocks, each summed up in 64 bits, so two files can be told how much of them is the same.</summary>
    private static HashSet<ulong>? Fingerprint(string path, CancellationToken ct)
    {
        try
        {
            // The sharing flags let a file be read even while another program has it open for
            // writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BlockBytes, FileOptions.SequentialScan);
            var print = new HashSet<ulong>();
            var block = new byte[BlockBytes];
            for (var n = 0; n < PrintBlocks; n++)
            {
                ct.ThrowIfCancellationRequested();
                // Each read fills the whole block unless the end of the file comes first, so only
                // the last block can be short.
                var read = stream.ReadAtLeast(block, BlockBytes, throwOnEndOfStream: false);
                if (read == 0) break;
                var sum = 14695981039346656037UL;
                // Each byte is xor-ed in and then multiplied, starting from a fixed seed, so equal
                // blocks always give equal values.
                for (var i = 0; i < read; i++) sum = (sum ^ block[i]) * 1099511628211UL;
                // Kept as a set, so a block repeated in a file counts once.
                print.Add(sum);
            }
            return print;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Shared blocks over all distinct blocks: prints of 30 and 50 blocks sharing 20 give 20 / 60 ≈
    /// 0.33.
    /// </summary>
    private static double Overlap(HashSet<ulong>? a, HashSet<ulong>? b)
    {
        if (a is null || b is null || a.Count == 0 || b.Count == 0) return 0;
        var both = a.Count(b.Contains);
        return (double)both / (a.Count + b.Count - both);
    }

    // ----- Hashes and the copy to keep -----

    /// <summary>The file's SHA-256 in lower-case hex, or null when it can't be read.</summary>
    public static string? FullHash(string path) => Hash(path, CancellationToken.None);

    /// <summary>
    /// Read errors return null. Cancellation is not caught, so it reaches the caller as an
    /// OperationCanceledException.
    /// </summary>
    private static string? Hash(string path, CancellationToken ct)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Read 1 MiB at a time, with cancellation checked after each read.
            var buffer = new byte[1 << 20];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.AppendData(buffer, 0, read);
            }
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// The copy most likely to be the original: one without "Copy" or (1) in its name, outside
    /// Downloads, and the oldest; then the shortest path.
    /// </summary>
    public static DuplicateFile SuggestKeep(IReadOnlyList<DuplicateFile> files) =>
        files.OrderBy(f => CopyMarks().IsMatch(Path.GetFileNameWithoutExtension(f.Path)))
            .ThenBy(f => f.Path.Split('\\', '/').Any(part => part.Equals("Downloads", StringComparison.OrdinalIgnoreCase)))
            .ThenBy(f => f.LastWriteUtc)
            .ThenBy(f => f.Path.Length)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .First();

    /// <summary>
    /// An absolute path with no trailing separator, except on a root such as "C:\", which keeps its
    /// separator.
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// A separator is added before the prefix test, so "C:\Docs2" is not inside "C:\Docs". A root
    /// that already ends in one, like "C:\", is used as it is.
    /// </summary>
    private static bool Inside(string path, string folder) =>
        string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
