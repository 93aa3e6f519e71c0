namespace QuameRa.Core.Tools;

/// <summary>
///     Событие из журналов ОС, относящееся к диску или файловой системе,
///     - то, где видно, что носитель ведёт себя не штатно (повторяющиеся
///     ошибки, сообщения об обнаружении повреждения файловой системы).
/// </summary>
public sealed record DriveEventGroup(
    string   Source,                // источник события
    int      EventId,               // код события
    int      Count,                 // сколько раз встретилось за период
    DateTime Last,                  // время последнего
    string   Meaning,
    string?  Message)
{
    /// <summary>
    /// "g" is the current culture's short date plus short time, without seconds.
    /// </summary>
    public string LastText
        => Last.ToString("g");
}
