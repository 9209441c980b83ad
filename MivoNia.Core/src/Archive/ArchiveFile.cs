using System.Buffers.Binary;
using System.Collections;

namespace MivoNia.Core.Archive;

public sealed class ArchiveFileWriter : IDisposable
{
    private readonly FileStream stream;
    private readonly byte[] frame = new byte[4];
    private bool closed;

    private ArchiveFileWriter(string path, FileStream stream, ArchiveHeader header)
    {
        Path = path;
        this.stream = stream;
        Header = header;
    }

    public string Path { get; }
    public ArchiveHeader Header { get; }
    public long Length => stream.Position;
    public long Records { get; private set; }

    // The header is on disk before the file gets its final name: a file still carrying the
    // suffix is, by definition, one that is still being written — or one we were stopped while
    // writing, which recovery finishes on the next start.
    public static ArchiveFileWriter Create(string basePath, ArchiveHeader header)
    {
        string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(basePath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        string writing = basePath + ".writing";
        // CreateNew fails if a file with the suffix is already there, so a file left for recovery
        // is never overwritten; FileShare.Read lets readers open the file while it grows.
        var stream = new FileStream(writing, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete, 64 * 1024);
        try
        {
            byte[] payload = ArchiveFormat.SerializeHeader(header);
            // Twelve bytes: the magic in the first four, then version 1.0 as two little-endian
            // words, then the length of the header payload.
            Span<byte> version = stackalloc byte[12];
            ArchiveFormat.Magic.CopyTo(version);
            BinaryPrimitives.WriteUInt16LittleEndian(version[4..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(version[6..], 0);
            BinaryPrimitives.WriteInt32LittleEndian(version[8..], payload.Length);
            stream.Write(version);
            stream.Write(payload);

            Span<byte> crc = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(crc, Crc32.Compute(payload));
            stream.Write(crc);
            // The header reaches the file before the writer is handed out, so a file found later
            // with the suffix always begins with a full header.
            stream.Flush();
            return new ArchiveFileWriter(writing, stream, header);
        }
        catch
        {
            // Errors from closing are swallowed, so the exception that is rethrown is the one from
            // writing.
            try { stream.Dispose(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A file whose header failed is removed rather than left for recovery.
            TryDelete(writing);
            throw;
        }
    }

    public void Append(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        // A frame is the payload's length, the payload, then its CRC, so a record takes length + 8
        // bytes: a 20-byte payload takes 28.
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        stream.Write(frame);
        stream.Write(data);
        BinaryPrimitives.WriteUInt32LittleEndian(frame, Crc32.Compute(data));
        stream.Write(frame);
        Records++;
    }

    public void Flush(bool toDisk)
    {
        if (closed) return;
        stream.Flush(toDisk);
    }

    // After the flush the length of the file is the length of valid data in it.
    // The file earns its final name last: one that is still writing is recovered,
    // one that carries its name can be trusted — without reading it through.
    public string Complete()
    {
        if (closed) return Path;
        stream.Flush(true);
        stream.Dispose();
        closed = true;
        return ArchiveRecovery.Rename(Path, ".archive");
    }

    // For the death path: release the handle and leave the file for recovery on the next start.
    public void Dispose()
    {
        if (closed) return;
        // Set before closing, so a handle that fails to close is not retried.
        closed = true;
        try { stream.Dispose(); }
        catch (IOException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

// Records are written in order of time, so a range of an archive can be found by a binary
// search over the file instead of reading it from the start.
public sealed class ArchiveFileReader : IDisposable
{
    private readonly FileStream stream;

    private ArchiveFileReader(FileStream stream, ArchiveHeader header, long dataStart)
    {
        this.stream = stream;
        Header = header;
        DataStart = dataStart;
        // An archive with no records is valid up to the end of its header.
        ValidLength = dataStart;
    }

    public ArchiveHeader Header { get; }
    public long DataStart { get; }

    // Records arrive whole, once their frame is checked. Reading stops at the first frame that
    // is not: that is the point at which a record that has not been completed begins.
    public long ValidLength { get; private set; }
    public long FileLength => stream.Length;

    // The file is shared with its writer, so a file that is still growing can be read. A header that
    // is not whole or not valid throws InvalidDataException.
    public static ArchiveFileReader Open(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
        try
        {
            var start = new byte[(int)Math.Min(stream.Length, 64 * 1024)];
            int read = stream.Read(start);
            var status = ArchiveFrames.ReadHeader(start.AsSpan(0, read), out var header, out int dataStart, out string error);
            if (status == ArchiveHeaderStatus.NeedMore && dataStart > read && dataStart <= stream.Length)
            {
                // A header longer than the first read: read it whole once more.
                start = new byte[dataStart];
                stream.Position = 0;
                stream.ReadExactly(start);
                status = ArchiveFrames.ReadHeader(start, out header, out dataStart, out error);
            }
            if (status != ArchiveHeaderStatus.Ok)
                throw new InvalidDataException(status == ArchiveHeaderStatus.Invalid ? error : "Заголовок архива не дописан.");
            return new ArchiveFileReader(stream, header, dataStart);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public IEnumerable<ArchiveRecord> ReadRecords() => ReadRecordsAt(DataStart);

    // Records from `from - margin` on: an interval of the trace opens on its own value, not on
    // the nearest sample.
    public IEnumerable<ArchiveRecord> ReadRecordsFrom(DateTimeOffset from, TimeSpan margin) =>
        ReadRecordsAt(Seek((from - margin).UtcTicks));

    public void Dispose() => stream.Dispose();

    private IEnumerable<ArchiveRecord> ReadRecordsAt(long position)
    {
        // The iterator body runs only on the first MoveNext, and it shares one stream with Seek,
        // so only one enumeration may run at a time.
        stream.Position = position;
        ValidLength = position;
        var frame = new byte[4];
        while (true)
        {
            if (!ReadExactly(frame)) yield break;
            int length = BinaryPrimitives.ReadInt32LittleEndian(frame);
            // A payload holds at least a kind byte and eight bytes of ticks. The upper bound stops
            // a damaged length before it allocates.
            if (length < 9 || length > MaxRecordLength) yield break;
            var payload = new byte[length];
            if (!ReadExactly(payload) || !ReadExactly(frame)) yield break;
            if (BinaryPrimitives.ReadUInt32LittleEndian(frame) != Crc32.Compute(payload)) yield break;
            // Moved only after the CRC matched, so a consumer that stops early leaves it at the
            // end of the last record it got.
            ValidLength = stream.Position;
            yield return ArchiveRecord.Parse(payload);
        }
    }

    // A binary search for the last record that lies before ticks; it stops once the span
    // that is left is no wider than SeekWindow.
    private long Seek(long ticks)
    {
        long low = DataStart;
        long high = stream.Length;
        long found = DataStart;
        int limit = PlausibleLength();
        var buffer = new byte[ChunkSize];

        // What is left of the span is read record by record from found.
        while (high - low > SeekWindow)
        {
            long middle = low + (high - low) / 2;
            // No record starts between middle and high, so the search goes on to the left.
            if (FindRecord(middle, high, limit, buffer) is not (long at, long value))
            {
                high = middle;
            }
            else if (value < ticks)
            {
                found = at;
                // Past the start of the found record, so the next middle cannot find it again.
                low = at + 1;
            }
            else
            {
                high = middle;
            }
        }
        return found;
    }

    // wordCount + channels * 12 + parameters * 10 + an identifier, a comment — with room above.
    // A length beyond that is how a frame that only looks like a record is rejected.
    private int PlausibleLength() =>
        Math.Max(SeekWindow, 17 + Header.WordCount * 2 + Header.Channels.Count * 12 + (Header.Parameters?.Count ?? 0) * 10 + 64);

    private (long Offset, long Ticks)? FindRecord(long start, long end, int limit, byte[] buffer)
    {
        long length = stream.Length;
        // Windows overlap by three bytes, so no length prefix is split between two of them.
        for (long window = start; window < end; window += ChunkSize - 3)
        {
            stream.Position = window;
            int read = ReadUpTo(buffer);
            // Fewer than four bytes means the end of the file: no length prefix fits.
            if (read < 4) return null;

            // Only offsets before end are tried. A record that starts there may still run past
            // end.
            for (int scan = (int)Math.Min(read - 3, end - window), index = 0; index < scan; index++)
            {
                int value = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(index));
                if (value < 9 || value > limit) continue;
                long at = window + index;
                // The whole frame, 4 + value + 4 bytes, must lie within the file.
                if (at + 8 + value > length) continue;
                if (CheckRecord(at, value, buffer, index, read) is long ticks)
                    return (at, ticks);
            }
        }
        return null;
    }

    // A record is checked in the buffer as far as its whole frame still fits: a frame across
    // two windows is read from the file, once.
    private long? CheckRecord(long offset, int length, byte[] buffer, int index, int read)
    {
        ReadOnlySpan<byte> payload;
        uint crc;
        if (index + 8 + length <= read)
        {
            payload = buffer.AsSpan(index + 4, length);
            crc = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(index + 4 + length));
        }
        else
        {
            var whole = new byte[length + 4];
            // This moves the stream, but the buffer stays as it was, so the scan of this window
            // goes on. The next window seeks again.
            stream.Position = offset + 4;
            if (ReadUpTo(whole) != whole.Length) return null;
            payload = whole.AsSpan(0, length);
            crc = BinaryPrimitives.ReadUInt32LittleEndian(whole.AsSpan(length));
        }

        // Four random bytes can pass the length test, so the CRC and a known kind byte must also
        // match.
        if (crc != Crc32.Compute(payload) || !Enum.IsDefined((ArchiveRecordKind)payload[0])) return null;
        long ticks = BinaryPrimitives.ReadInt64LittleEndian(payload[1..]);
        // A record must lie between two days before and three days after the archive was created.
        const long day = 864_000_000_000;
        // With no creation time in the header, any positive timestamp is accepted.
        return Header.Created == default
            ? ticks > 0 ? ticks : null
            : ticks > Header.Created.UtcTicks - 2 * day && ticks < Header.Created.UtcTicks + 3 * day ? ticks : null;
    }

    /// <summary>
    /// Returns fewer bytes than asked only at the end of the file.
    /// </summary>
    private int ReadUpTo(byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }

    private const int SeekWindow = 64 * 1024;
    private const int ChunkSize = 256 * 1024;
    private const int MaxRecordLength = 16 * 1024 * 1024;
}
