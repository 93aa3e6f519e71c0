namespace QuameRa.Core.Tools;

/// <summary>Строка из файла с контрольными суммами.</summary>
public sealed record ExpectedHash(HashKind Kind, string Hash, string? Name, int Line);
