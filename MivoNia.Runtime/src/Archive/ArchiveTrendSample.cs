using MivoNia.Core.Archive;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// The per-bucket min/avg/max payload of an archive trend query.
/// One instance corresponds to one time-bucket over the requested window; the
/// <see cref="Min"/>, <see cref="Avg"/>, and <see cref="Max"/> arrays are each
/// <see cref="Channels"/>-wide and indexed by channel position.
/// </summary>
/// <param name="StreamId">The archive stream the bucket belongs to.</param>
/// <param name="Channels">The channel selection this row corresponds to.</param>
/// <param name="Time">Time of the bucket.</param>
/// <param name="Samples">Number of underlying samples contributing to this bucket.</param>
/// <param name="Min">Per-channel minimum across the bucket; same length as <paramref name="Channels"/>.</param>
/// <param name="Avg">Per-channel arithmetic mean across the bucket; same length as <paramref name="Channels"/>.</param>
/// <param name="Max">Per-channel maximum across the bucket; same length as <paramref name="Channels"/>.</param>
public sealed record ArchiveTrendSample(string StreamId,
                                        IReadOnlyList<ArchiveChannel> Channels,
                                        DateTimeOffset Time,
                                        int Samples,
                                        float[] Min,
                                        float[] Avg,
                                        float[] Max);
