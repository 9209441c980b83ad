using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Archive;

/// <summary>
/// The archive codec: the file's magic and JSON header, the day folders, and the payload of every
/// record kind. ArchiveFileWriter frames a payload (length, payload, CRC); ArchiveRecord reads it back.
/// </summary>
/// <remarks>
/// Byte layout. All numbers are little-endian; every payload starts with the record kind (1 byte) and
/// the UTC ticks of its time (8 bytes), as ArchiveFrames.Scan and ArchiveFileReader expect.
/// <list type="bullet">
/// <item>Snapshot (First, Change, Control, FastBefore, Fast): [9..12] u32 read duration in ticks
/// (clamped), [13] 1 for a full record, 0 for runs, [14..] the values (DeviceSliceEnumerator). A full
/// device record holds the words of the header's blocks in block order, 2 bytes each; a full group
/// record one f32 per channel. A runs record holds a u16 run count, then per run u16 start, u16 count
/// and the values (2 bytes a word, 4 bytes a channel). A group channel without a value is NaN.</item>
/// <item>Trend (20): [9..10] u16 samples (clamped), [11..] per channel f32 min, avg, max — a fixed size,
/// <see cref="TrendRecordSize"/>.</item>
/// <item>Minute (21): [9..10] u16 seconds, [11..14] i32 samples, [15..] per channel f32 min, avg, max.</item>
/// <item>Parameters (22): [9..10] u16 count, then per change u16 parameter index and f64 value.</item>
/// <item>Event (30) and KeyedEvent (31): [9] the ArchiveEventKind, then the key and the text; a
/// KeyedEvent (an event with fields) goes on with an i32 field count and the name and value of each.
/// A string is an i32 byte count and its UTF-8 bytes.</item>
/// </list>
/// The header is the camel-case JSON of <see cref="ArchiveHeader"/>, enums by name, nulls left out.
/// The magic "LQAR" follows the trial file's "LQTS". Day folders are named dd-MM-yyyy by UTC day.
/// </remarks>
public static class ArchiveFormat
{
    /// <summary>The first four bytes of every archive file.</summary>
    public static ReadOnlySpan<byte> Magic => "LQAR"u8;

    /// <summary>Where the values of a snapshot record start.</summary>
    public const int SnapshotData = 14;

    /// <summary>A run's start and count.</summary>
    public const int RunHeaderSize = 4;

    private const int Prefix = 9;
    private const int TrendData = 11;
    private const int MinuteData = 15;

    private static readonly JsonSerializerOptions HeaderOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] SerializeHeader(ArchiveHeader header) =>
        JsonSerializer.SerializeToUtf8Bytes(header, HeaderOptions);

    /// <summary>Throws JsonException on text that is not a header.</summary>
    public static ArchiveHeader? DeserializeHeader(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<ArchiveHeader>(json, HeaderOptions);

    public static DateOnly UtcDay(DateTimeOffset time) => DateOnly.FromDateTime(time.UtcDateTime);

    /// <summary>The folder of one UTC day inside an archive area.</summary>
    public static string DayFolder(string area, DateOnly day) =>
        Path.Combine(area, day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));

    public static string DayFolder(string area, DateTimeOffset time) => DayFolder(area, UtcDay(time));

    /// <summary>A whole trend frame: length, payload, CRC.</summary>
    public static int TrendRecordSize(int channels) => 4 + (TrendData + 12 * channels) + 4;

    /// <summary>Bytes a runs record takes after its common start: the run count, then each run's header and values.</summary>
    public static int RunsSize(IReadOnlyList<(int Start, int Width)> runs, int bytesPerValue) =>
        2 + runs.Sum(run => RunHeaderSize + run.Width * bytesPerValue);

    public static byte[] EncodeEvent(DateTimeOffset time, ArchiveEventKind reason, string key, string text,
        IReadOnlyDictionary<string, string>? fields = null)
    {
        var keyed = fields is { Count: > 0 };
        var size = Prefix + 1 + Size(key) + Size(text);
        if (keyed)
            size += 4 + fields!.Sum(field => Size(field.Key) + Size(field.Value));
        var data = Start(keyed ? ArchiveRecordKind.KeyedEvent : ArchiveRecordKind.Event, time, size);
        data[Prefix] = (byte)reason;
        var offset = Put(data, Prefix + 1, key);
        offset = Put(data, offset, text);
        if (keyed)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset), fields!.Count);
            offset += 4;
            foreach (var (name, value) in fields)
                offset = Put(data, Put(data, offset, name), value);
        }
        return data;
    }

    public static byte[] EncodeParameters(DateTimeOffset time, IReadOnlyList<(int Index, double Value)> changes)
    {
        var data = Start(ArchiveRecordKind.Parameters, time, Prefix + 2 + changes.Count * 10);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(Prefix), checked((ushort)changes.Count));
        var offset = Prefix + 2;
        foreach (var (index, value) in changes)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), checked((ushort)index));
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset + 2), value);
            offset += 10;
        }
        return data;
    }

    public static byte[] EncodeTrend(DateTimeOffset time, int samples, double[] min, double[] avg, double[] max)
    {
        var data = Start(ArchiveRecordKind.Trend, time, TrendData + 12 * min.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(Prefix), (ushort)Math.Clamp(samples, 0, ushort.MaxValue));
        PutTriples(data, TrendData, min, avg, max);
        return data;
    }

    public static byte[] EncodeMinute(DateTimeOffset time, int seconds, int samples, double[] min, double[] avg, double[] max)
    {
        var data = Start(ArchiveRecordKind.Minute, time, MinuteData + 12 * min.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(Prefix), (ushort)Math.Clamp(seconds, 0, ushort.MaxValue));
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(Prefix + 2), samples);
        PutTriples(data, MinuteData, min, avg, max);
        return data;
    }

    /// <summary>The words of every block, in block order; words past the end of values are written as 0.</summary>
    public static byte[] EncodeDeviceFull(ArchiveRecordKind kind, DateTimeOffset time, TimeSpan readDuration,
        ReadOnlySpan<ushort> values, IReadOnlyList<ArchiveBlock> blocks)
    {
        var data = Snapshot(kind, time, readDuration, true, 2 * blocks.Sum(block => block.Count));
        var offset = SnapshotData;
        foreach (var block in blocks)
            offset = PutWords(data, offset, values, block.Start, block.Count);
        return data;
    }

    public static byte[] EncodeDeviceRuns(ArchiveRecordKind kind, DateTimeOffset time, TimeSpan readDuration,
        ReadOnlySpan<ushort> values, IReadOnlyList<(int Start, int Width)> runs)
    {
        var data = Snapshot(kind, time, readDuration, false, RunsSize(runs, 2));
        var offset = PutRunCount(data, runs.Count);
        foreach (var (start, count) in runs)
            offset = PutWords(data, PutRun(data, offset, start, count), values, start, count);
        return data;
    }

    public static byte[] EncodeGroupFull(ArchiveRecordKind kind, DateTimeOffset time, ReadOnlySpan<double?> values)
    {
        var data = Snapshot(kind, time, TimeSpan.Zero, true, 4 * values.Length);
        PutChannels(data, SnapshotData, values, 0, values.Length);
        return data;
    }

    public static byte[] EncodeGroupRuns(ArchiveRecordKind kind, DateTimeOffset time, ReadOnlySpan<double?> values,
        IReadOnlyList<(int Start, int Width)> runs)
    {
        var data = Snapshot(kind, time, TimeSpan.Zero, false, RunsSize(runs, 4));
        var offset = PutRunCount(data, runs.Count);
        foreach (var (start, count) in runs)
            offset = PutChannels(data, PutRun(data, offset, start, count), values, start, count);
        return data;
    }

    private static byte[] Start(ArchiveRecordKind kind, DateTimeOffset time, int size)
    {
        var data = new byte[size];
        data[0] = (byte)kind;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1), time.UtcTicks);
        return data;
    }

    private static byte[] Snapshot(ArchiveRecordKind kind, DateTimeOffset time, TimeSpan readDuration, bool full, int values)
    {
        var data = Start(kind, time, SnapshotData + values);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(Prefix), (uint)Math.Clamp(readDuration.Ticks, 0, uint.MaxValue));
        data[Prefix + 4] = full ? (byte)1 : (byte)0;
        return data;
    }

    private static int PutRunCount(byte[] data, int count)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(SnapshotData), checked((ushort)count));
        return SnapshotData + 2;
    }

    private static int PutRun(byte[] data, int offset, int start, int count)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), checked((ushort)start));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset + 2), checked((ushort)count));
        return offset + RunHeaderSize;
    }

    private static int PutWords(byte[] data, int offset, ReadOnlySpan<ushort> values, int start, int count)
    {
        for (var index = start; index < start + count; index++, offset += 2)
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), index < values.Length ? values[index] : (ushort)0);
        return offset;
    }

    private static int PutChannels(byte[] data, int offset, ReadOnlySpan<double?> values, int start, int count)
    {
        for (var index = start; index < start + count; index++, offset += 4)
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset),
                index < values.Length && values[index] is { } value && double.IsFinite(value) ? (float)value : float.NaN);
        return offset;
    }

    private static void PutTriples(byte[] data, int offset, double[] min, double[] avg, double[] max)
    {
        for (var index = 0; index < min.Length; index++, offset += 12)
        {
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset), (float)min[index]);
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset + 4), (float)avg[index]);
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset + 8), (float)max[index]);
        }
    }

    private static int Size(string text) => 4 + Encoding.UTF8.GetByteCount(text);

    private static int Put(byte[] data, int offset, string text)
    {
        var length = Encoding.UTF8.GetBytes(text, data.AsSpan(offset + 4));
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset), length);
        return offset + 4 + length;
    }
}
