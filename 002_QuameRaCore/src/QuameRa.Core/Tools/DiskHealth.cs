using QuameRa.Core.Util;

namespace QuameRa.Core.Tools;

/// <summary>
///     Краткий вердикт о здоровье диска. Предназначен для отображения
///     в интерфейсе, поэтому все вычисляемые поля уже отформатированы
///     в читаемые строки.
/// </summary>
public sealed record DiskHealth(
    string      Id,                   // идентификатор для проверки целостности
    string      Name,                 // отображаемое имя (модель)
    string      Type,                 // SSD / HDD
    long        Size,                 // размер в байтах
    string      Health,               // состояние диска по данным ОС
    int?        TemperatureC,         // температура, °C
    int?        WearPercent,          // износ ресурса, %
    long?       UncorrectedErrors,    // неисправимые ошибки чтения/записи
    long?       PowerOnHours,         // время работы, ч
    IntegrityResult Result,
    string?     Note)                 // пояснение к оценке
{
    /// <summary>
    /// A size of zero or less counts as unknown and is shown as an empty string.
    /// </summary>
    public string SizeText
        => Size > 0 ? ByteSize.Format(Size) : "";

    public string TemperatureText
        => TemperatureC is { } t ? $"{t} °C" : "";

    public string WearText
        => WearPercent is { } w ? $"{w}%" : "";

    /// <summary>
    /// Null becomes empty; unlike the hours, no digit grouping is applied.
    /// </summary>
    public string ErrorsText
        => UncorrectedErrors?.ToString() ?? "";

    /// <summary>
    /// N0 groups digits by the current culture with no decimals: 12345 gives "12,345 h" under
    /// en-US.
    /// </summary>
    public string PowerOnText
        => PowerOnHours is { } h ? $"{h:N0} h" : "";

    /// <summary>Название вердикта текстом.</summary>
    public string ResultName
        => IntegrityResultText.Name(Result);

    /// <summary>Оттенок вердикта, см. <see cref="IntegrityResultText.Tone"/>.</summary>
    public string Tone
        => IntegrityResultText.Tone(Result);
}
