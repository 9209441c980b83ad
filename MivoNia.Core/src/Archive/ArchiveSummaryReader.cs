/*
 * Reads per-minute summary archives for one stream. Read picks the files for a range, keeps only
 * current headers of this stream with a device or group summary kind, and loads each file's
 * records into a list. Scan maps the requested keys to channel columns per file and yields minutes
 * within [from, to) in strictly rising time, with NaN for channels a file lacks. Minutes gathers
 * those minutes into one trend list per key. StreamHeaders and LastTime walk the days that
 * ArchiveTrendReader reports to list the current streams and to find the latest moment the records
 * cover.
 */
using System.IO;

namespace MivoNia.Core.Archive;

/// <summary>Одна точка параметра: значение и момент.</summary>
public readonly record struct ParameterPoint(DateTimeOffset Time, double Value)
{
    /// <summary>
    /// NaN marks a missing value.
    /// </summary>
    public bool HasValue => !double.IsNaN(Value);
}

public static partial class ArchiveSummaryReader
{
    public const string FileKind = "summary";

    public static IEnumerable<string> Files(string root, DateTimeOffset from, DateTimeOffset to, string? streamId = null) => ArchiveTrendReader.Files(root, FileKind, from, to, streamId);

    /// <summary>Читает минутные min/avg/max по ключам из сводного архива.</summary>
    public static IReadOnlyDictionary<string, List<TrendPoint>> Minutes(string root, string streamId, IReadOnlyCollection<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default) => Minutes(ArchiveFiles.Folder(root), streamId, keys, from, to, cancellationToken);
    /// <summary>
    /// Duplicate keys are dropped so each key gets one list, and Scan is given the same array, so
    /// index i in each minute's arrays belongs to queried[i]. A key absent from the archive still
    /// gets one NaN point per minute. For example, keys a, b, a become a, b, and each minute adds
    /// one point to each of the two lists.
    /// </summary>
    public static IReadOnlyDictionary<string, List<TrendPoint>> Minutes(ArchiveFiles files, string streamId, IReadOnlyCollection<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        string[] queried = keys.Distinct(StringComparer.Ordinal).ToArray();
        var result = queried.ToDictionary(key => key, _ => new List<TrendPoint>(), StringComparer.Ordinal);
        foreach (SummaryMinute minute in Scan(files, streamId, queried, from, to, cancellationToken))
            for (int index = 0; index < queried.Length; index++) result[queried[index]].Add(new(minute.Time, minute.Min[index], minute.Avg[index], minute.Max[index]));
        return result;
    }

    /// <summary>Минуты отдаются потоком без накопления истории. Ключ минуты является началом её интервала.</summary>
    public static IEnumerable<SummaryMinute> Scan(string root, string streamId, IReadOnlyList<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default) => Scan(ArchiveFiles.Folder(root), streamId, keys, from, to, cancellationToken);
    public static IEnumerable<SummaryMinute> Scan(ArchiveFiles files, string streamId, IReadOnlyList<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        // An empty or reversed range, or no keys, yields nothing.
        if (to <= from || keys.Count == 0) yield break;
        // A minute whose time is at or before the last one yielded is skipped, so where files
        // overlap, the first file read wins.
        var last = DateTimeOffset.MinValue;

        // Files are looked up from one minute before from, while records before from are still
        // dropped below.
        foreach ((ArchiveHeader header, IEnumerable<ArchiveRecord> records, _) in Read(files, streamId, from.AddMinutes(-1), to, cancellationToken))
        {

            // Columns are found per file because channel layouts can differ; -1 means the key is
            // not in this file.
            var columns = keys.Select(key => header.Channels.FindIndex(channel => channel.Key == key)).ToArray();
            foreach (ArchiveRecord record in records)
            {
                if (record.Kind != ArchiveRecordKind.Minute || record.Time < from || record.Time >= to || record.Time <= last) continue;
                (int seconds, int samples, var publishedMin, var publishedAvg, var publishedMax) = record.Minute();
                // Fresh arrays for every minute, because SummaryMinute keeps the array references,
                // and reusing them would change minutes already yielded.
                var minimum = new float[keys.Count]; var average = new float[keys.Count]; var maximum = new float[keys.Count];
                for (int index = 0; index < keys.Count; index++)
                {
                    int column = columns[index];
                    // A column past the end of the published arrays also counts as missing.
                    bool present = column >= 0 && column < publishedMin.Length;
                    minimum[index] = present ? publishedMin[column] : float.NaN;
                    average[index] = present ? publishedAvg[column] : float.NaN;
                    maximum[index] = present ? publishedMax[column] : float.NaN;
                }
                last = record.Time;
                yield return new SummaryMinute(record.Time, seconds, samples, minimum, average, maximum);
            }
        }
    }

    private static readonly TimeSpan LiveSlack = TimeSpan.FromMinutes(2);

    /// <summary>Читает и сливает параметры из файлов summary архива за [from, to).</summary>
    public static IReadOnlyDictionary<string, List<ParameterPoint>> Parameters(string root, string streamId, IReadOnlyCollection<string> keys, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default, TimeProvider? clock = null) => Parameters(ArchiveFiles.Folder(root), streamId, keys, from, to, cancellationToken, clock);

    /// <summary>
    /// Returns the later of the two moments, and value when current is null or equal; for example,
    /// current 10:05 and value 10:03 give 10:05.
    /// </summary>
    private static DateTimeOffset Later(DateTimeOffset? current, DateTimeOffset value) => current is { } known && known > value ? known : value;

    /// <summary>
    /// Keeps one current header per stream id, ignoring case; the first one seen wins, and files
    /// within a day are taken in reverse listing order. Group summaries sort first, then by title.
    /// </summary>
    public static IReadOnlyList<ArchiveHeader> StreamHeaders(string root)
    {
        var headers = new Dictionary<string, ArchiveHeader>(StringComparer.OrdinalIgnoreCase);
        foreach (DateOnly day in ArchiveTrendReader.Days(root))
        {
            // Each day is read from UTC midnight up to one tick before the next midnight.
            DateTimeOffset start = new(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            foreach (string path in Files(root, start, start.AddDays(1).AddTicks(-1)).Reverse())
            {
                ArchiveHeader? header = ArchiveTrendReader.Header(path);
                if (header is { IsCurrent: true }) headers.TryAdd(header.StreamId, header);
            }
        }
        return headers.Values.OrderBy(header => header.Kind == ArchiveStreamKind.GroupSummary ? 0 : 1).ThenBy(header => header.Title).ToArray();
    }
    /// <summary>Последний момент, покрытый записями архива; пусто, если записей нет.</summary>
    public static DateTimeOffset? LastTime(string root)
    {
        // Returns the result from the first day, in the order Days gives, that has any records,
        // and does not look at later days.
        foreach (DateOnly day in ArchiveTrendReader.Days(root))
        {
            DateTimeOffset start = new(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            DateTimeOffset? last = null;
            foreach (string path in Files(root, start, start.AddDays(1).AddTicks(-1)))
            {
                ArchiveHeader? header = ArchiveTrendReader.Header(path);
                if (header is not { IsCurrent: true }) continue;
                try
                {
                    using ArchiveFileReader reader = ArchiveFileReader.Open(path);
                    foreach (ArchiveRecord record in reader.ReadRecords())
                    {
                        // A minute record covers its whole minute, so a minute keyed at 12:00 ends
                        // at 12:01; any other record ends at its own time.
                        DateTimeOffset end = record.Kind == ArchiveRecordKind.Minute ? record.Time.AddMinutes(1) : record.Time;
                        if (last is not { } current || end > current) last = end;
                    }
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { }
            }
            if (last is not null) return last;
        }
        return null;
    }

    private static IEnumerable<(ArchiveHeader Header, IEnumerable<ArchiveRecord> Records, bool IsWriting)> Read(ArchiveFiles files, string streamId,
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        foreach (string path in files.Files(FileKind, from, to, streamId))
        {
            // Cancellation is checked before each file.
            cancellationToken.ThrowIfCancellationRequested();
            ArchiveHeader? header = ArchiveTrendReader.Header(path);
            if (header is not { IsCurrent: true } || !header.StreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase) ||
                header.Kind is not (ArchiveStreamKind.DeviceSummary or ArchiveStreamKind.GroupSummary)) continue;
            // Each file is read into memory in full when its tuple is produced.
            yield return (header, Records(path, cancellationToken), files.IsWriting(path));
        }
    }
    private static List<ArchiveRecord> Records(string path, CancellationToken cancellationToken)
    {
        var records = new List<ArchiveRecord>();
        try
        {
            using ArchiveFileReader reader = ArchiveFileReader.Open(path);
            int counter = 0;
            // Cancellation is checked on every 1024th record, at counts 1024, 2048 and so on.
            foreach (ArchiveRecord record in reader.ReadRecords()) { if ((++counter & 1023) == 0) cancellationToken.ThrowIfCancellationRequested(); records.Add(record); }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return records;
    }

}
