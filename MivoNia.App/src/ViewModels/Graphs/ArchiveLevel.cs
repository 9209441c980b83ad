namespace MivoNia.App.ViewModels.Graphs;

/// <summary>Из чего строятся графики архива: минутная сводка или отдельные записи.</summary>
public enum ArchiveLevel
{
    /// <summary>Минутная сводка: мин, среднее и макс за минуту.</summary>
    Minutes,

    /// <summary>Отдельные записи архива (узкое окно, быстрая запись).</summary>
    Records,
}
