namespace MivoNia.Core.Archive;

/// <summary>
/// One clock reading: which counter value was seen and what UTC the computer believed when it was taken.
/// Marks from different sources that share a counter value let the relation between their clocks be learned
/// by observing them move together rather than by trusting the clocks themselves.
/// </summary>
public readonly record struct ClockMark(uint Counter, DateTime Utc);

/// <summary>
/// How one source's clock relates to another's, read from marks that share a counter value.
/// </summary>
public sealed record ClockSkew(string First, string Second, TimeSpan Offset, int Pairs, DateTime LastUtc)
{
    /// <summary>How far the second clock is ahead of the first.</summary>
    public TimeSpan Offset { get; init; } = Offset;

    /// <summary>How many recent mark pairs the offset was taken from.</summary>
    public int Pairs { get; init; } = Pairs;

    /// <summary>
    /// Time of the most recent pair, taken from the first source's mark.
    /// </summary>
    public DateTime LastUtc { get; init; } = LastUtc;

    /// <summary>
    /// True only when the offset is strictly more than Tolerance in either direction.
    /// </summary>
    public bool Warn => Offset.Duration() > ClockMarks.Tolerance;
}

public static class ClockMarks
{
    /// <summary>Beyond this apart, two marks are assumed to have been made at different times.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(12);

    /// <summary>More than this between two clocks is reported as a warning.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    /// <summary>How many of the most recent pairs are used.</summary>
    public const int Recent = 50;

    /// <summary>The median of how far each pair's clocks are apart, over marks made recently enough to be
    /// comparable. Null while either side has no comparable marks.</summary>
    public static ClockSkew? Compare(string first, IReadOnlyList<ClockMark> firstMarks,
        string second, IReadOnlyList<ClockMark> secondMarks)
    {
        var offsets = new List<(DateTime At, long Ticks)>();
        var earlier = ByCounter(firstMarks);
        var later = ByCounter(secondMarks);
        foreach (var (counter, times) in earlier)
        {
            if (!later.TryGetValue(counter, out var others)) continue;
            foreach (var time in times)
            {
                // Pairs each first-side time with the closest second-side time for the same
                // counter. On a tie, the earlier-listed mark wins.
                var other = Nearest(others, time);
                if ((other - time).Duration() > Window) continue;

                // Only where this counter fell near a time on this side too. Without it a counter that wrapped
                // around, or a stretch where this clock wasn't being marked, would pair marks made far apart.
                if (Nearest(times, other) != time) continue;
                // Positive when the second clock reads later than the first.
                offsets.Add((time, (other - time).Ticks));
            }
        }
        if (offsets.Count == 0) return null;

        // The 50 most recent pairs, ordered by first-side time.
        var recent = offsets.OrderBy(o => o.At).TakeLast(Recent).ToList();
        var sorted = recent.Select(o => o.Ticks).Order().ToList();
        // An even count averages the middle two and truncates, so ticks {−10, 4, 6, 30} give 5.
        long median = sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        return new ClockSkew(first, second, TimeSpan.FromTicks(median), recent.Count, recent[^1].At);
    }

    /// <summary>Every pair of sources, in name order. Pairs without comparable marks are left out rather than
    /// reported as zero.</summary>
    public static IReadOnlyList<ClockSkew> CompareAll(IReadOnlyDictionary<string, IReadOnlyList<ClockMark>> sources)
    {
        // Ordinal order makes First always the ordinally smaller name. n sources give n(n−1)/2
        // comparisons.
        var names = sources.Keys.Order(StringComparer.Ordinal).ToList();
        var result = new List<ClockSkew>();
        for (var i = 0; i < names.Count; i++)
            for (var j = i + 1; j < names.Count; j++)
            {
                var skew = Compare(names[i], sources[names[i]], names[j], sources[names[j]]);
                if (skew != null) result.Add(skew);
            }
        return result;
    }

    private static Dictionary<uint, List<DateTime>> ByCounter(IReadOnlyList<ClockMark> marks)
    {
        var result = new Dictionary<uint, List<DateTime>>();
        foreach (var mark in marks)
        {
            if (!result.TryGetValue(mark.Counter, out var times)) result[mark.Counter] = times = [];
            times.Add(mark.Utc);
        }
        return result;
    }

    private static DateTime Nearest(List<DateTime> times, DateTime time)
    {
        // Never empty, because ByCounter creates each list with one time.
        var best = times[0];
        foreach (var candidate in times)
            if ((candidate - time).Duration() < (best - time).Duration()) best = candidate;
        return best;
    }
}
