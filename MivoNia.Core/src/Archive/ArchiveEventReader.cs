/*
 * Collects the non-service event records of the summary archive files that overlap a time window.
 * Read asks ArchiveFiles for the paths, Load returns each file's decoded events, and Distinct
 * sorts and removes duplicates across files. Load compares the file's current length with the
 * cached one and, on a change, has ReadFrom decode frames from the stored position onward. The
 * static Cache is shared by all callers and keyed by path, ignoring case, and each entry is locked
 * while it is extended.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MivoNia.Core.Archive;

/// <summary>
/// Reads the event records of the summary archive files. The decoded events of each file are kept in a bounded
/// cache, and only the frames appended since the last read are decoded.
/// </summary>
public static class ArchiveEventReader
{
    /// <summary>
    /// When the cache holds this many paths and a new path arrives, every entry is dropped at once
    /// rather than one being evicted.
    /// </summary>
    private const int CacheCapacity = 4096;

    private static readonly ConcurrentDictionary<string, FileEvents> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private sealed class FileEvents
    {
        /// <summary>
        /// Starting at -1 means a new entry never matches a real length, even 0, so its first load
        /// always decodes.
        /// </summary>
        public long Length = -1;
        /// <summary>
        /// The offset of the first frame not yet decoded. It is raised to the data start on first
        /// use.
        /// </summary>
        public long Position;
        public IReadOnlyList<ArchiveEventRecord> Events = Array.Empty<ArchiveEventRecord>();
        public FieldEvents? Fields;
        /// <summary>
        /// Makes FieldEvents.For run at most once per entry, even when it returns null.
        /// </summary>
        public bool FieldsResolved;
    }

    public static List<ArchiveEventRecord> Read(string root, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
        => Read(ArchiveFiles.Folder(root), from, to, cancellationToken);

    public static List<ArchiveEventRecord> Read(ArchiveFiles files, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        var q = new List<ArchiveEventRecord>();
        // An empty or reversed window returns an empty list without touching any file.
        if (to <= from) return q;
        foreach (string path in files.Files("summary", from, to))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var events = Load(path);
            if (events is null) continue;
            // The window is half-open: an event exactly at `to` is left out.
            foreach (ArchiveEventRecord e in events)
                if (e.Time >= from && e.Time < to && !IsService(e.Reason)) q.Add(e);
        }
        return Distinct(q);
    }

    public static bool IsService(ArchiveEventKind reason) => reason is
        ArchiveEventKind.ArchiveStarted or ArchiveEventKind.ArchiveStopped;

    public static List<ArchiveEventRecord> Distinct(IEnumerable<ArchiveEventRecord> events)
    {
        // Device-sourced records sort first within the same instant, so when keys collide the
        // device copy is the one kept.
        var sorted = events.OrderBy(item => item.Time).ThenBy(item => item.IsFromDevice ? 0 : 1).ToList();
        var seen = new HashSet<(long Ticks, ArchiveEventKind Reason, string Key, string Text)>();
        var r = new List<ArchiveEventRecord>(sorted.Count);
        foreach (ArchiveEventRecord e in sorted)
        {
            // A keyed event other than a Note is identified by its tick, reason and key alone, so
            // the same keyed event from two streams collapses into one. Otherwise stream id and
            // text also count.
            var key = (e.Time.UtcTicks, e.Reason, e.Key,
                e.Key.Length > 0 && e.Reason != ArchiveEventKind.Note ? string.Empty : e.StreamId + e.Text);
            if (seen.Add(key)) r.Add(e);
        }
        return r;
    }

    private static IReadOnlyList<ArchiveEventRecord>? Load(string path)
    {
        long length;
        try { length = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // If the length is unchanged, nothing was appended, and the cached list is returned
        // without locking.
        if (Cache.TryGetValue(path, out FileEvents? hit) && hit.Length == length) return hit.Events;
        ArchiveHeader? header = ArchiveTrendReader.Header(path);
        if (header is null || !header.IsCurrent) return null;
        // Reusing the existing entry lets decoding continue from its Position instead of from the
        // start.
        FileEvents entry = hit ?? new FileEvents();
        lock (entry)
        {
            // Checked again under the lock because another thread may have finished the same
            // decode.
            if (entry.Length == length) return entry.Events;
            try { ReadFrom(path, header, entry); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            { return entry.Events; }
            // This is the length measured before decoding. If the file grew meanwhile, the next
            // call sees a mismatch and continues.
            entry.Length = length;
            if (Cache.Count >= CacheCapacity && !Cache.ContainsKey(path)) Cache.Clear();
            Cache[path] = entry;
            return entry.Events;
        }
    }

    /// <summary>
    /// Decodes the frames after <see cref="FileEvents.Position"/>, so each data file is read once; the decoded
    /// events are kept in the cache. An append in progress is ignored until its length and CRC agree.
    /// </summary>
    private static void ReadFrom(string path, ArchiveHeader header, FileEvents entry)
    {
        long dataStart;
        using (ArchiveFileReader reader = ArchiveFileReader.Open(path)) dataStart = reader.DataStart;
        // The sharing flags let the writer keep appending while the file is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        long position = Math.Max(entry.Position, dataStart);
        // A frame is a 4-byte little-endian body length, the body, then a 4-byte CRC. These 5
        // bytes take the length and the body's first byte, the record kind.
        var length = new byte[5];
        // Building a new list leaves the list already handed to callers unchanged.
        List<ArchiveEventRecord> events = new(entry.Events);
        while (true)
        {
            stream.Position = position;
            if (!ReadExactly(stream, length, length.Length)) break;
            var bodyLength = BinaryPrimitives.ReadInt32LittleEndian(length);
            // At least 9 bytes cover the kind byte and the 8-byte timestamp read at body offset 1.
            if (bodyLength is < 9 or > 16_777_216) break;
            // For example, a 20-byte body at position 100 ends at 100 + 4 + 20 + 4 = 128.
            long end = position + 4 + bodyLength + 4;
            // A frame not yet fully written stops decoding, and the stored position returns to it
            // on a later read.
            if (end > stream.Length) break;
            var kind = (ArchiveRecordKind)length[4];
            if (kind is ArchiveRecordKind.Event or ArchiveRecordKind.KeyedEvent)
            {
                var body = new byte[bodyLength];
                var checksum = new byte[4];
                stream.Position = position + 4;
                if (!ReadExactly(stream, body, bodyLength)
                    || !ReadExactly(stream, checksum, 4)
                    || BinaryPrimitives.ReadUInt32LittleEndian(checksum) != Crc32.Compute(body)) break;
                var time = new DateTimeOffset(
                    BinaryPrimitives.ReadInt64LittleEndian(body.AsSpan(1)), TimeSpan.Zero);
                (ArchiveEventKind reason, string text, string key, IReadOnlyDictionary<string, string> fields) =
                    ArchiveRecord.ParseEvent(kind, body);
                if (reason == ArchiveEventKind.FieldsChanged)
                {
                    if (!entry.FieldsResolved)
                    {
                        entry.Fields = FieldEvents.For(header);
                        entry.FieldsResolved = true;
                    }
                    if (entry.Fields is { } fieldEvents) events.AddRange(fieldEvents.Decode(time, fields));
                }
                else events.Add(new ArchiveEventRecord(
                    time, header.StreamId, header.Title, reason, text, key, fields.Count > 0 ? fields : null));
            }
            // Other record kinds are skipped without reading their bodies.
            position = end;
        }
        // Position and Events are updated together, only after the loop ends.
        entry.Position = position;
        entry.Events = events;
    }

    private static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        var read = 0;
        while (read < count)
        {
            var n = stream.Read(buffer, read, count - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
