namespace MivoNia.Presentation.Charts;

using MivoNia.Core.Archive;

/// <summary>
/// Один просмотр архива: доступные каналы, выбранные серии, графическое состояние.
/// </summary>
public sealed record ChartPage(
    IReadOnlyList<ChannelOption> Options,
    IReadOnlyList<ChartPick> Picks,
    ChartView View,
    bool HasArchive)
{
    /// <summary>Сдвиги часов архива.</summary>
    public IReadOnlyList<ClockSkew> Clocks { get; init; } = [];
}

/// <summary>Один канал, доступный для вывода — человекочитаемый ярлык и единица.</summary>
public sealed record ChannelOption(string Key, string Part, string Title, string Unit)
{
    /// <summary>Полное описание параметра из манифеста.</summary>
    public ArchiveParameterInfo? Parameter { get; init; }
}

/// <summary>
/// Область просмотра: техническое окно или множество разрешённых окон.
/// <see cref="Outside"/> открывает и сдвиг вне этих окон.
/// </summary>
public sealed record ViewScope(
    bool Technical,
    IReadOnlyList<(DateTime From, DateTime To)>? Windows)
{
    /// <summary>
    /// With null windows, Contains is always true and Intervals returns the whole range.
    /// </summary>
    public static ViewScope Staff { get; } =
        new(Technical: true, Windows: null);

    /// <summary>
    /// Same full view as Staff, but with no shift outside the windows.
    /// </summary>
    public static ViewScope Accounting { get; } =
        new(Technical: true, Windows: null)
        {
            Outside = false,
        };

    /// <summary>Клиентская область: только заданные окна и их аренды.</summary>
    public static ViewScope Client(
        IEnumerable<(DateTime From, DateTime To, int Rental)> windows)
    {
        // The input is listed once so both projections read the same sequence. An empty list
        // leaves no windows, so Contains is false everywhere and Intervals is empty.
        var listed = windows.ToList();
        return new ViewScope(
            Technical: false,
            Windows: listed.Select(static w => (w.From, w.To)).ToList())
        {
            Outside = false,
            Rentals = listed.Select(static w => w.Rental).ToHashSet(),
        };
    }

    /// <summary>Момент времени лежит в разрешённом окне.</summary>
    public bool Contains(DateTimeOffset time) =>
        Windows is null ||
        Windows.Any(window => window.From <= time.UtcDateTime
                              && time.UtcDateTime < window.To);

    /// <summary>
    /// Диапазон, разрезанный окнами: отображается только то, что попало в
    /// окно и не выходит за его границы.
    /// </summary>
    public IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> Intervals(
        DateTimeOffset from, DateTimeOffset to)
    {
        // An empty or reversed range gives no intervals, even with no windows.
        if (to <= from)
            return [];
        if (Windows is null)
            return [(from, to)];

        // Each window is read as UTC, whatever its Kind, and cut to the requested range; empty
        // pieces are dropped and the rest sorted by start. Example: range 10:00–14:00 with window
        // 12:00–16:00 gives 12:00–14:00.
        return Windows
            .Select(window => (
                From: from > new DateTimeOffset(window.From, TimeSpan.Zero)
                    ? from : new DateTimeOffset(window.From, TimeSpan.Zero),
                To: to < new DateTimeOffset(window.To, TimeSpan.Zero)
                    ? to : new DateTimeOffset(window.To, TimeSpan.Zero)))
            .Where(part => part.To > part.From)
            .OrderBy(part => part.From)
            .ToList();
    }

    /// <summary>Разрешён ли сдвиг вне окон.</summary>
    public bool Outside { get; init; } = true;

    /// <summary>Аренды, которым принадлежат окна; null — без ограничения.</summary>
    public IReadOnlySet<int>? Rentals { get; init; }
}
