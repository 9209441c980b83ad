/*
 * Delegate taking a time range and a workplace string, returning read-only SourceSegment lists.
 */
namespace MivoNia.Presentation.Charts;

public delegate IReadOnlyList<SourceSegment> SourcePlanner(DateTimeOffset from, DateTimeOffset to, string workplace);
