using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Pipeline;

/// <summary>
/// Append-only per device history, bounded both in time and in entry count.
/// All access is synchronised (thread-safe).
/// </summary>
public sealed class SnapshotRing
{
    /// <summary>
    /// Maximum number of stored samples per device.
    /// </summary>
    public const int MaxCount = 4000;

    /// <summary>
    /// A timestamp that goes back by more than one second starts a new epoch
    /// and wipes the ring.
    /// </summary>
    private static readonly TimeSpan staleEpochGap = TimeSpan.FromSeconds(1);

    private readonly object sync = new();
    private readonly LinkedList<SnapshotSample> samples = new();

    public SnapshotRing(TimeSpan span)
    {
        Span = span;
    }

    /// <summary>How much history the ring keeps (the time span).</summary>
    public TimeSpan Span { get; }

    /// <summary>How many samples the ring currently stores.</summary>
    public int Count { get { lock (sync) return samples.Count; } }

    /// <summary>The most recently stored sample, or <see langword="null"/> when empty.</summary>
    public SnapshotSample Latest { get { lock (sync) return samples.Last?.Value; } }

    internal void Add(SnapshotSample sample)
    {
        lock (sync)
        {
            var last = samples.Last;
            // Backward steps of up to one second are appended; only a larger jump clears the
            // history first.
            if (last is not null && sample.Time < last.Value.Time - staleEpochGap)
            {
                samples.Clear();
            }

            samples.AddLast(sample);

            // Age counts from the new sample's time: with a 5 s Span, a sample at t=100 s drops
            // those before t=95 s.
            var cutoff = sample.Time - Span;
            // Trims only from the front, so at most MaxCount samples remain after each Add.
            while (samples.First is { } oldest && (oldest.Value.Time < cutoff || samples.Count > MaxCount))
            {
                samples.RemoveFirst();
            }
        }
    }

    public IReadOnlyList<SnapshotSample> Window(DateTimeOffset from, DateTimeOffset to)
    {
        // Both bounds are inclusive; the copy lets callers iterate it outside the lock.
        lock (sync) return samples.Where(sample => sample.Time >= from && sample.Time <= to).ToArray();
    }

    /// <summary>
    /// The sample that is valid at the given time: the latest sample whose
    /// timestamp is not later than <paramref name="time"/>.
    /// </summary>
    public SnapshotSample At(DateTimeOffset time)
    {
        lock (sync)
        {
            // Null when the ring is empty or every sample is later than the time.
            for (var node = samples.Last; node is not null; node = node.Previous)
            {
                if (node.Value.Time <= time)
                {
                    return node.Value;
                }
            }

            return null;
        }
    }
}
