using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>
/// Works out a file's MD5, SHA-1, SHA-256, SHA-384 and SHA-512 in one read, reads lists of
/// expected hashes (.sha256, .md5, SHA256SUMS, or hashes pasted from a download page) and checks
/// a file against them. Files are only read, never changed.
/// </summary>
public static partial class HashChecker
{
    /// <summary>Every kind worked out, in the order they are shown.</summary>
    public static IReadOnlyList<HashKind> Kinds { get; } =
        [HashKind.Sha256, HashKind.Sha384, HashKind.Sha512, HashKind.Sha1, HashKind.Md5];

    /// <summary>The name a kind goes by: "SHA-256".</summary>
    public static string Name(HashKind kind) => kind switch
    {
        HashKind.Md5 => "MD5",
        HashKind.Sha1 => "SHA-1",
        HashKind.Sha256 => "SHA-256",
        HashKind.Sha384 => "SHA-384",
        HashKind.Sha512 => "SHA-512",
        _ => kind.ToString(),
    };

    /// <summary>The kind a hex digest of this many characters is, or null.</summary>
    private static HashKind? KindOfLength(int length) => length switch
    {
        32 => HashKind.Md5,
        40 => HashKind.Sha1,
        64 => HashKind.Sha256,
        96 => HashKind.Sha384,
        128 => HashKind.Sha512,
        _ => null,
    };

    private static HashAlgorithmName Algorithm(HashKind kind) => kind switch
    {
        HashKind.Md5 => HashAlgorithmName.MD5,
        HashKind.Sha1 => HashAlgorithmName.SHA1,
        HashKind.Sha384 => HashAlgorithmName.SHA384,
        HashKind.Sha512 => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256,
    };

    /// <summary>
    /// Every hash of the file, from a single read. <paramref name="bytesDone"/> hears how far
    /// the read has got. The file may be open in another program: it is read shared.
    /// </summary>
    public static FileHashes ComputeFile(string path, Action<long> bytesDone, CancellationToken ct)
    {
        var hashes = Kinds.ToDictionary(k => k, k => IncrementalHash.CreateHash(Algorithm(k)));
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            var buffer = new byte[1 << 20];
            long done = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var hash in hashes.Values) hash.AppendData(buffer, 0, read);
                done += read;
                bytesDone(done);
            }
            return new FileHashes(path, done,
                hashes.ToDictionary(h => h.Key, h => Convert.ToHexStringLower(h.Value.GetHashAndReset())));
        }
        finally
        {
            foreach (var hash in hashes.Values) hash.Dispose();
        }
    }

    // "SHA256 (name) = hex", as BSD and macOS write it.
    [GeneratedRegex(@"^\s*(?<kind>MD5|SHA-?1|SHA-?256|SHA-?384|SHA-?512)\s*\((?<name>.+)\)\s*=\s*(?<hex>[0-9A-Fa-f]+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex BsdLine();

    // "hex  name" or "hex *name", as sha256sum and md5sum write it.
    [GeneratedRegex(@"^\s*\\?(?<hex>[0-9A-Fa-f]+)\s(?:\s|\*)?(?<name>\S.*?)\s*$")]
    private static partial Regex GnuLine();

    // A hash anywhere in a line, such as one copied from a download page.
    [GeneratedRegex(@"(?<![0-9A-Za-z])[0-9A-Fa-f]{32,128}(?![0-9A-Za-z])")]
    private static partial Regex AnyHex();

    /// <summary>
    /// The hashes in a checksum file or pasted text, each with the line it was on and the file
    /// it names when the line names one. Lines without an MD5 to SHA-512 are passed over.
    /// </summary>
    public static IReadOnlyList<ExpectedHash> ParseList(string text)
    {
        var list = new List<ExpectedHash>();
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.TrimStart().StartsWith('#') || line.TrimStart().StartsWith(';')) continue;

            if (BsdLine().Match(line) is { Success: true } bsd && KindOfLength(bsd.Groups["hex"].Length) is { } bsdKind)
            {
                list.Add(new ExpectedHash(bsdKind, bsd.Groups["hex"].Value.ToLowerInvariant(), bsd.Groups["name"].Value.Trim(), i + 1));
                continue;
            }
            if (GnuLine().Match(line) is { Success: true } gnu && KindOfLength(gnu.Groups["hex"].Length) is { } gnuKind)
            {
                list.Add(new ExpectedHash(gnuKind, gnu.Groups["hex"].Value.ToLowerInvariant(), gnu.Groups["name"].Value, i + 1));
                continue;
            }
            foreach (Match hex in AnyHex().Matches(line))
                if (KindOfLength(hex.Length) is { } kind)
                    list.Add(new ExpectedHash(kind, hex.Value.ToLowerInvariant(), null, i + 1));
        }
        return list;
    }

    /// <summary>
    /// How the file stands against the list: a line with its hash (preferring one that names it)
    /// verifies it; a line that names it with another hash means it doesn't match; otherwise it
    /// isn't in the list. A line that names no file is taken to be about any file.
    /// </summary>
    public static HashCheck Check(FileHashes file, IReadOnlyList<ExpectedHash> list, string? listFolder)
    {
        if (list.Count == 0) return new HashCheck(HashVerdict.NoList, null, null);

        bool Same(ExpectedHash e) => file.Hashes.TryGetValue(e.Kind, out var hash) && hash == e.Hash;
        bool Named(ExpectedHash e) => e.Name is null || NameMatches(e, file.Path, listFolder);

        var match = list.Where(Same).OrderByDescending(e => e.Name is not null && Named(e)).FirstOrDefault();
        if (match is not null) return new HashCheck(HashVerdict.Match, match.Kind, match);

        var named = list.OrderByDescending(e => e.Name is not null).FirstOrDefault(Named);
        return named is not null
            ? new HashCheck(HashVerdict.Mismatch, named.Kind, named)
            : new HashCheck(HashVerdict.NotInList, null, null);
    }

    /// <summary>
    /// The hex digits in <paramref name="text"/>, lower case, with spaces, colons and dashes
    /// taken out; empty when it holds anything else.
    /// </summary>
    public static string Normalize(string text)
    {
        var hex = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not ':' and not '-').ToArray());
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        return hex.All(char.IsAsciiHexDigit) ? hex.ToLowerInvariant() : "";
    }

    private static readonly string[] ListEndings =
        [".md5", ".sha1", ".sha256", ".sha384", ".sha512", ".md5sum", ".sha1sum", ".sha256sum", ".sha384sum", ".sha512sum", "SUMS", "SUMS.txt"];

    /// <summary>True for a checksum file: .sha256, .md5 and the like, or SHA256SUMS.</summary>
    public static bool IsListFile(string path) =>
        ListEndings.Any(e => Path.GetFileName(path).EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the list line names the file at <paramref name="path"/>: the same path from the
    /// list's folder (or an absolute one), or the same file name when the line names no folder.
    /// </summary>
    public static bool NameMatches(ExpectedHash e, string path, string? listFolder)
    {
        if (e.Name is null) return false;
        var name = e.Name.Replace('\\', '/');
        if (name.StartsWith("./")) name = name[2..];
        if (!name.Contains('/')) return string.Equals(name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase);

        var local = name.Replace('/', Path.DirectorySeparatorChar);
        if (listFolder is null && !Path.IsPathFullyQualified(local)) return false;
        try
        {
            var full = Path.GetFullPath(Path.IsPathFullyQualified(local) ? local : Path.Combine(listFolder!, local));
            return string.Equals(full, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>One line of a checksum file, as sha256sum writes it in binary mode.</summary>
    public static string ChecksumLine(string hash, string name) => hash + " *" + name;
}
