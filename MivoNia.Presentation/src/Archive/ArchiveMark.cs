namespace MivoNia.Presentation.Archive;

/// <summary>
/// Отметка на ленте архива — почти всегда интервал: <b>нарушение длилось</b> с <see cref="Start"/>
/// до <see cref="End"/>. Открытый интервал (<see cref="End"/> = null) обозначает разовое событие.
/// </summary>
/// <param name="End">Конец. null — разовое событие без длительности.</param>
/// <param name="OpenStart">
/// Начало условное — начало запроса: интервал вошёл в диапазон уже открытым.
/// Левый конец в таких строках означает только это, а не «нарушение началось при
/// открытии окна».
/// </param>
/// <param name="OpenEnd">Конец условный — интервал продолжается до запрошенного конца.</param>
public sealed record ArchiveMark(
    int Lane,
    DateTimeOffset Start,
    DateTimeOffset? End,
    string Text,
    bool OpenStart = false,
    bool OpenEnd = false)
{
    /// <summary>Конец отметки — её конец, либо начало для разового события.</summary>
    public DateTimeOffset Last => End ?? Start;
}
