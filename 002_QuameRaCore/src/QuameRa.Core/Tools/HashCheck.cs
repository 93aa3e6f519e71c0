namespace QuameRa.Core.Tools;

/// <summary>Файл и посчитанные для него хеши.</summary>
public sealed record FileHashes(string Path, long Size, IReadOnlyDictionary<HashKind, string> Hashes);

/// <summary>Итог сверки одного хеша с содержимым файла.</summary>
public sealed record HashCheck(HashVerdict Verdict, HashKind? Kind, ExpectedHash? Entry);
