namespace MivoNia.Core.Archive;

public static partial class ArchiveStateReader
{
    /// <summary>
    /// The records of a detail stream in [from, to), each with the state it leaves: the register map of a
    /// device, the channel values of a group. Records from lookBack before from are read as well, so the
    /// state at from is known. Until a full record has been read the state is not Known and its Map and
    /// Values are null; events carry no state. Every item gets its own copy of the state.
    /// </summary>
    public static IEnumerable<ArchiveStateItem> Read(ArchiveFiles files, string streamId, DateTimeOffset from, DateTimeOffset to, TimeSpan lookBack, CancellationToken cancellationToken = default)
    {
        if (to <= from) yield break;
        var start = from - lookBack;
        ArchiveHeader? previous = null;
        ushort[] map = [];
        float[] values = [];
        var known = false;
        foreach (var path in files.Files("detail", start, to, streamId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var header = ArchiveTrendReader.Header(path);
            if (header is not { IsCurrent: true } || !header.StreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase) ||
                header.Kind is not (ArchiveStreamKind.DeviceDetail or ArchiveStreamKind.GroupDetail)) continue;
            // A file of another layout starts from an unknown state; every file opens on a full record.
            if (!SameLayout(previous!, header))
            {
                map = new ushort[Math.Max(0, header.RegisterCount)];
                values = new float[header.Channels.Count];
                Array.Fill(values, float.NaN);
                known = false;
            }
            previous = header;
            var device = header.Kind == ArchiveStreamKind.DeviceDetail;
            var writing = files.IsWriting(path);
            using var reader = Open(path);
            if (reader is null) continue;
            var counter = 0;
            foreach (var record in reader.ReadRecordsFrom(start, Margin))
            {
                if ((++counter & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (record.Time >= to) break;
                if (record.IsSnapshot)
                {
                    if (device) record.ApplyDevice(header, map);
                    else record.ApplyGroup(values);
                    known |= record.IsFullDevice;
                }
                else if (!record.IsEvent) continue;
                // Records before the look-back only build the state.
                if (record.Time < start) continue;
                var data = record.IsSnapshot && known;
                yield return new ArchiveStateItem(header, record,
                    data && device ? (ushort[])map.Clone() : null,
                    data && !device ? (float[])values.Clone() : null,
                    known, writing);
            }
        }
    }

    private static ArchiveFileReader? Open(string path)
    {
        try { return ArchiveFileReader.Open(path); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }
}
