namespace MivoNia.Core.Archive;

public static partial class ArchiveDetailSeries
{
    /// <summary>
    /// The values of the keys (trend channel keys) as the detail archive recorded them: a point wherever a
    /// value changed, each holding until the next point. The state read from before from is given at its own
    /// time. A gap (a gap event or a silence longer than <see cref="MaxSilence"/>) ends the values with a NaN
    /// point; the last values are held as <see cref="HeldUntil"/> says, with a closing point.
    /// </summary>
    public static IReadOnlyDictionary<string, List<TrendPoint>> Read(
        ArchiveFiles files, string streamId, IReadOnlyCollection<string> keys,
        DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default, TimeProvider? clock = null)
    {
        var result = keys.Distinct(StringComparer.Ordinal)
            .ToDictionary(key => key, _ => new List<TrendPoint>(), StringComparer.Ordinal);
        if (to <= from || result.Count == 0) return result;
        var now = (clock ?? TimeProvider.System).GetUtcNow();
        ArchiveHeader? header = null;
        Decoder? decoder = null;
        DateTimeOffset? last = null, next = null;
        var writing = false;

        // Read past to by MaxSilence: the first sample there tells whether the last value holds through to.
        foreach (var item in ArchiveStateReader.Read(files, streamId, from, to + MaxSilence, MaxSilence, cancellationToken))
        {
            if (!item.IsData)
            {
                if (!ArchiveDetailReader.IsGap(item.Record)) continue;
                if (item.Time >= to) break;
                End(item.Time);
                decoder?.Reset();
                continue;
            }
            if (!item.Known) continue;
            if (item.Time >= to)
            {
                next = item.Time;
                break;
            }
            if (!ReferenceEquals(item.Header, header))
            {
                header = item.Header;
                decoder = Decoder.Create(header, result.Keys);
            }
            if (decoder is null) continue;
            if (last is { } previous && item.Time - previous > MaxSilence) End(previous);
            foreach (var (key, value) in decoder.Values(item))
            {
                var points = result[key];
                var number = value is { } known ? (float)known : float.NaN;
                // An unchanged value adds no point: the one before still holds.
                if (points.Count > 0 && points[^1].Avg.Equals(number)) continue;
                points.Add(new TrendPoint(item.Time, number, number, number));
            }
            last = item.Time;
            writing = item.Writing;
        }

        if (HeldUntil(last, next, writing, to, now) is { } until && until > last)
            foreach (var points in result.Values)
                if (points.Count > 0 && points[^1].HasValue && points[^1].Time < until)
                    points.Add(points[^1] with { Time = until });
        return result;

        void End(DateTimeOffset time)
        {
            foreach (var points in result.Values)
                if (points.Count > 0 && points[^1].HasValue)
                    points.Add(new TrendPoint(time, float.NaN, float.NaN, float.NaN));
            last = null;
        }
    }
}
