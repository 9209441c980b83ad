namespace MivoNia.Presentation.Charts;

/// <summary>
/// Чья команда идёт на панель: отрезок истории рабочего места с именем потока шины.
/// </summary>
/// <param name="From">Начало отрезка.</param>
/// <param name="To">Конец отрезка.</param>
/// <param name="Workplace">Имя рабочего места.</param>
/// <param name="Stream">Имя потока шины или пусто.</param>
/// <param name="Outside">Признак внешнего источника команды.</param>
public sealed record SourceSegment(string Workplace, DateTimeOffset From, DateTimeOffset To, string? Stream = null, bool Outside = false);
