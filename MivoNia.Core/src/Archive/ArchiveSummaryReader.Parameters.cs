namespace MivoNia.Core.Archive;

public static partial class ArchiveSummaryReader
{
    /// <summary>
    /// The device parameters of the keys over [from, to), from the Parameters records of the summary files:
    /// a point wherever a value changed, the value in force at from given at from, and a closing point where
    /// the records stop covering time (the end of the last minute, or now for a file still being written
    /// within <see cref="LiveSlack"/>). Between files that leave time uncovered the value breaks with NaN.
    /// </summary>
    public static IReadOnlyDictionary<string, List<ParameterPoint>> Parameters(ArchiveFiles files, string streamId, IReadOnlyCollection<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default, TimeProvider? clock = null)
    {
        string[] queried = keys.Distinct(StringComparer.Ordinal).ToArray();
        var result = queried.ToDictionary(key => key, _ => new List<ParameterPoint>(), StringComparer.Ordinal);
        if (to <= from || queried.Length == 0) return result;
        var now = (clock ?? TimeProvider.System).GetUtcNow();
        var raw = queried.Select(_ => new List<ParameterPoint>()).ToArray();
        DateTimeOffset? covered = null;
        var live = false;
        foreach ((ArchiveHeader header, IEnumerable<ArchiveRecord> records, bool writing) in Read(files, streamId, from, to, cancellationToken))
        {
            // Parameter indices refer to this file's own list; a key it does not list gets nothing from it.
            var columns = queried.Select(key => header.Parameters?.FindIndex(info => info.Key == key) ?? -1).ToArray();
            var first = true;
            foreach (ArchiveRecord record in records)
            {
                if (record.Time >= to) break;
                // A file that starts later than the previous one stopped covering time leaves a break.
                if (first && covered is { } end && record.Time > end + LiveSlack)
                    foreach (var points in raw) points.Add(new ParameterPoint(end, double.NaN));
                first = false;
                if (record.Kind == ArchiveRecordKind.Parameters)
                    foreach ((int index, double value) in record.Parameters())
                        for (int column = 0; column < columns.Length; column++)
                            if (columns[column] == index) raw[column].Add(new ParameterPoint(record.Time, value));
                covered = Later(covered, record.Kind == ArchiveRecordKind.Minute ? record.Time.AddMinutes(1) : record.Time);
            }
            live = writing;
        }
        if (live && covered is { } reached && now - reached <= LiveSlack) covered = Later(covered, now);

        for (int column = 0; column < queried.Length; column++)
        {
            var points = raw[column];
            var target = result[queried[column]];
            // The value in force at from, from the last point before it.
            var leading = points.FindLastIndex(point => point.Time < from);
            if (leading >= 0 && points[leading].HasValue) target.Add(points[leading] with { Time = from });
            foreach (var point in points)
            {
                if (point.Time < from) continue;
                // The full set a file opens with repeats the values: only changes add points.
                if (target.Count > 0 && target[^1].Value.Equals(point.Value)) continue;
                target.Add(point);
            }
            if (target.Count > 0 && target[^1].HasValue && covered is { } until)
            {
                var close = until < to ? until : to;
                if (close > target[^1].Time) target.Add(target[^1] with { Time = close });
            }
        }
        return result;
    }
}
