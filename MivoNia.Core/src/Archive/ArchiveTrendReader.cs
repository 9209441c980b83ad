/*
 * Reads trend points for a set of channels over a half-open time window from archive files stored
 * in UTC day folders. Read takes the paths yielded by Files, keeps those whose cached Header
 * matches the stream, and has ReadFile bisect each file's fixed-size records to the window's
 * start. ReadFile then scans forward until the window ends. Afterwards each channel's points are
 * sorted and timestamps deduplicated. Headers are shared in a process-wide cache keyed
 * case-insensitively by path. Days and LocalDays list which calendar days hold archives.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace MivoNia.Core.Archive;

/// <summary>Bounded trend retrieval. Completed files use their header; an active file reads the Writer's committed prefix once.</summary>
public static class ArchiveTrendReader
{
    private const int HeaderCapacity = 4096;
    /// <summary>
    /// Once 4096 entries are reached, the whole cache is emptied before the next header is added,
    /// rather than evicting single entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ArchiveHeader> Headers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns points in [from, to). Native gaps and orientation changes are not interpolated.</summary>
    public static IReadOnlyDictionary<string, List<TrendPoint>> Read(
        string root,
        string streamId,
        IReadOnlyCollection<string> channelKeys,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken = default)
    {
        // Duplicate keys collapse to one list. The same ordinal comparison is used later when
        // matching header channel keys.
        var result = channelKeys.Distinct(StringComparer.Ordinal)
            .ToDictionary(key => key, _ => new List<TrendPoint>(), StringComparer.Ordinal);
        if (to <= from || result.Count == 0) return result; // a point at to belongs to the next half-open window

        foreach (var path in Files(root, "trend", from, to, streamId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var header = Header(path);
            // Files that cannot be opened, or that belong to another stream, contribute nothing.
            if (header == null || !header.StreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase)) continue;

            var channels = result.Keys
                .Select(key => (Key: key, Index: header.Channels.FindIndex(channel => channel.Key == key)))
                .Where(item => item.Index >= 0)
                .ToArray();
            if (channels.Length == 0) continue;
            // Channels are resolved to header positions per file, so a channel missing from one
            // file is simply absent there.
            ReadFile(path, header, channels, from, to, result, cancellationToken);
        }

        foreach (var points in result.Values)
        {
            // Files can overlap in time. After sorting, RemoveDuplicates keeps one point per
            // timestamp.
            points.Sort((left, right) => left.Time.CompareTo(right.Time));
            RemoveDuplicates(points);
        }
        return result;
    }

    /// <summary>Every archive of the given kind in the UTC day window, day by day; within a day ordered by opening time and file number.</summary>
    public static IEnumerable<string> Files(string root, string kind, DateTimeOffset from, DateTimeOffset to, string? streamId = null)
    {
        var first = ArchiveFormat.UtcDay(from);
        // Both ends are inclusive, so a window ending exactly at midnight still enumerates that
        // day's folder.
        var last = ArchiveFormat.UtcDay(to);
        var areas = ArchiveAreas.For(root, streamId);
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            var paths = new List<string>();
            foreach (var area in areas)
            {
                var dayFolder = ArchiveFormat.DayFolder(area, day);
                if (!Directory.Exists(dayFolder)) continue;
                // An area that fails to list is skipped; other areas for the same day are still
                // searched.
                try { paths.AddRange(Directory.GetFiles(dayFolder, "*." + kind + ".*")); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next area */ }
            }
            var current = day;
            var ordered = paths.Where(path => path.EndsWith(".archive", StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase))
                .OrderBy(path => Opened(path, current))
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (var path in ordered) yield return path;
        }
    }

    /// <summary>
    /// For a name like "a.trend.143005-2.archive", the stamp is "143005-2", giving id 2 and time
    /// 14:30:05 on the given day. A missing id defaults to 1. A readable header with a Created time
    /// takes precedence over the parsed time.
    /// </summary>
    private static (long Ticks, int Id) Opened(string path, DateOnly day)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var stamp = name[(name.LastIndexOf('.') + 1)..];
        var separator = stamp.IndexOf('-');
        var id = separator >= 0 && int.TryParse(stamp[(separator + 1)..], out var parsedId) ? parsedId : 1;
        var header = Header(path);
        if (header != null && header.Created != default) return (header.Created.UtcTicks, id);
        var time = TimeOnly.TryParseExact(separator >= 0 ? stamp[..separator] : stamp,
            "HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedTime)
            ? parsedTime
            : TimeOnly.MinValue;
        return (new DateTimeOffset(day.ToDateTime(time), TimeSpan.Zero).UtcTicks, id);
    }

    /// <summary>UTC day folders that contain at least one archive file, newest first.</summary>
    public static IReadOnlyList<DateOnly> Days(string root)
    {
        var result = new SortedSet<DateOnly>();
        foreach (var area in ArchiveAreas.All(root))
        {
            if (!Directory.Exists(area)) continue;
            try
            {
                // Day folders may sit at any depth. A folder counts only if its name parses as
                // dd-MM-yyyy and it holds a file with at least two dots.
                foreach (var folder in Directory.EnumerateDirectories(area, "*", SearchOption.AllDirectories))
                {
                    if (DateOnly.TryParseExact(Path.GetFileName(folder), "dd-MM-yyyy",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                        out var day) && Directory.EnumerateFiles(folder, "*.*.*").Any())
                        result.Add(day);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* missing storage */ }
        }
        // The SortedSet merges the same day found in several areas; reversing gives newest first.
        return result.Reverse().ToArray();
    }

    /// <summary>Local calendar days covered by ascending UTC day folders, newest first. Two UTC folders may map to one local day.</summary>
    public static IReadOnlyList<DateOnly> LocalDays(IEnumerable<DateOnly> utcDays, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var result = new SortedSet<DateOnly>();
        foreach (var day in utcDays)
        {
            var first = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            result.Add(DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(first, zone).DateTime));
            // Both the first and the last tick of the UTC day are converted. In a UTC+2 zone, UTC
            // day 10 spans local 10th 02:00 to 11th 01:59:59, adding both the 10th and the 11th.
            var last = TimeZoneInfo.ConvertTime(first.AddDays(1).AddTicks(-1), zone);
            result.Add(DateOnly.FromDateTime(last.DateTime));
        }
        return result.Reverse().ToArray();
    }

    public static ArchiveHeader? Header(string path)
    {
        if (Headers.TryGetValue(path, out var cached)) return cached;
        try
        {
            using var reader = ArchiveFileReader.Open(path);
            // A failed open throws before anything is stored, so unreadable files are not cached
            // and are retried on the next call.
            if (Headers.Count >= HeaderCapacity) Headers.Clear();
            Headers[path] = reader.Header;
            return reader.Header;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    private static void ReadFile(string path, ArchiveHeader header, (string Key, int Index)[] channels,
        DateTimeOffset from, DateTimeOffset to, Dictionary<string, List<TrendPoint>> result, CancellationToken cancellationToken)
    {
        long dataStart;
        FileStream stream;
        try
        {
            // The reader is used only to find where records begin. Reading is done through a
            // separate stream that allows the writer to keep writing or deleting.
            using var reader = ArchiveFileReader.Open(path);
            dataStart = reader.DataStart;
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return; }

        using (stream)
        {
            var recordSize = ArchiveFormat.TrendRecordSize(header.Channels.Count);
            // Record count is fixed at open. Integer division drops a trailing partial record
            // still being written.
            var available = (stream.Length - dataStart) / recordSize;
            if (available <= 0) return;

            // Trend records are fixed-size after the header, so the interval's first record is found by
            // bisecting on its timestamp without reading the whole file. The writer may keep appending.
            var record = new byte[recordSize];
            long low = 0, high = available;
            while (low < high)
            {
                var middle = (low + high) / 2;
                var timestamp = ReadTime(stream, dataStart + middle * recordSize, record);
                // A record that cannot be read is treated as earlier than from, which pushes low
                // forward. Low ends at the first record whose time is at or after from.
                if (timestamp == null || timestamp < from.UtcTicks) low = middle + 1;
                else high = middle;
            }
            stream.Position = dataStart + low * recordSize;
            for (long index = low; index < available; index++)
            {
                // Cancellation is checked once every 1024 records.
                if ((index & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (!ReadExactly(stream, record)) return;
                var length = BinaryPrimitives.ReadInt32LittleEndian(record);
                // A record is 4 length bytes, a payload of recordSize - 8 bytes, then a 4-byte CRC
                // of the payload. Any mismatch ends reading of this file.
                if (length != recordSize - 8) return;
                var payload = record.AsSpan(4, length);
                if (BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(4 + length)) != Crc32.Compute(payload)) return;
                // Records whose first payload byte is not 20 are skipped, but they do not stop the
                // scan.
                if (payload[0] != 20) continue;
                var time = BinaryPrimitives.ReadInt64LittleEndian(payload[1..]);
                // Records are in time order, so the first record at or after to ends the scan.
                if (time >= to.UtcTicks) return;
                var point = new DateTimeOffset(time, TimeSpan.Zero);
                foreach (var channel in channels)
                {
                    // Each channel takes 12 bytes starting at payload offset 11, read as three
                    // little-endian floats.
                    var offset = 11 + channel.Index * 12;
                    result[channel.Key].Add(new TrendPoint(point,
                        BinaryPrimitives.ReadSingleLittleEndian(payload[offset..]),
                        BinaryPrimitives.ReadSingleLittleEndian(payload[(offset + 4)..]),
                        BinaryPrimitives.ReadSingleLittleEndian(payload[(offset + 8)..])));
                }
            }
        }
    }

    private static long? ReadTime(FileStream stream, long position, byte[] buffer)
    {
        stream.Position = position;
        // Only the length prefix, the kind byte and the 8-byte time are read. The time sits at
        // offset 5 and is not checked against the CRC.
        var span = buffer.AsSpan(0, 4 + 1 + sizeof(long));
        var read = 0;
        while (read < span.Length)
        {
            var count = stream.Read(span[read..]);
            // Returns null at end of file, which covers a file truncated after available was
            // computed.
            if (count == 0) return null;
            read += count;
        }
        return BinaryPrimitives.ReadInt64LittleEndian(span[5..]);
    }

    private static bool ReadExactly(FileStream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }

    private static void RemoveDuplicates(List<TrendPoint> points)
    {
        if (points.Count < 2) return;
        var write = 1;
        for (var index = 1; index < points.Count; index++)
            if (points[index].Time != points[write - 1].Time) points[write++] = points[index];
        points.RemoveRange(write, points.Count - write);
    }
}
