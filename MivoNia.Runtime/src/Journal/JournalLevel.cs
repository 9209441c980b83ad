namespace MivoNia.Runtime.Journal;

/// <summary>
/// Важность записи журнала.
/// </summary>
public enum JournalLevel
{
    /// <summary>
    /// Info is value zero, so a default JournalLevel reads as Info.
    /// </summary>
    Info,
    Action,
    Warning,
    Alarm,
    Service,
}
