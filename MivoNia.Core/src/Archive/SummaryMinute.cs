/*
 * Holds one summary minute, with min/avg/max arrays indexed like the requested keys.
 */
namespace MivoNia.Core.Archive;

public readonly record struct SummaryMinute(DateTimeOffset Time, int Seconds, int Samples, float[] Min, float[] Avg, float[] Max);
