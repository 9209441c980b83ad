/*
 * Immutable records that together describe one chart: a time window, lanes of marks, timed rows
 * linked to lanes by name, and workplace segments.
 */
namespace MivoNia.Presentation.Charts;

/// <summary>
/// E is nullable, so a mark can have a start without an end.
/// </summary>
public sealed record ChartMark(long S, long? E, string Text, bool Os, bool Oe);
public sealed record ChartLane(string Title, string Color, IReadOnlyList<ChartMark> Marks)
{
    public bool Soft { get; init; }
}
public sealed record ChartRow(long T, string Lane, string Text);

/// <summary>Сегмент участка: интервал времени этого участка.</summary>
public sealed record ChartSegment(string Workplace, long From, long To);

public sealed record ChartView(
    long From,
    long To,
    bool Detail,
    IReadOnlyList<ChartPanel> Panels,
    IReadOnlyList<ChartLane> Lanes,
    IReadOnlyList<ChartRow> Rows,
    int Total,
    IReadOnlyList<string> Notes,
    IReadOnlyList<ChartSegment> Segments)
{
    public long Step { get; init; }
    /// <summary>
    /// Fine and Coarse start as empty arrays, so readers get an empty list, not null, when they are
    /// never set.
    /// </summary>
    public IReadOnlyList<ChartRange> Fine { get; init; } = Array.Empty<ChartRange>();
    public IReadOnlyList<ChartRange> Coarse { get; init; } = Array.Empty<ChartRange>();
}
