namespace QuameRa.Core.Tools;

/// <summary>
///     Запись о прошлой проверке памяти: когда проверяли и нашли ли ошибки.
/// </summary>
public sealed record MemoryTestResult(DateTime When, bool ErrorsFound);
