using System.Buffers.Binary;
using System.Text;

namespace MivoNia.Core.Archive;

/// <summary>
/// One record of an archive file, as its frame carried it: the kind, the time and a body laid out as
/// <see cref="ArchiveFormat"/> describes. The body is decoded only when asked for.
/// </summary>
public sealed class ArchiveRecord
{
    private readonly byte[] data;

    private ArchiveRecord(byte[] data) => this.data = data;

    /// <summary>The payload must hold at least the kind and the time (9 bytes), as the frame readers check.</summary>
    public static ArchiveRecord Parse(byte[] payload) => new(payload);

    public ArchiveRecordKind Kind => (ArchiveRecordKind)data[0];

    public DateTimeOffset Time => new(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(1)), TimeSpan.Zero);

    public bool IsEvent => Kind is ArchiveRecordKind.Event or ArchiveRecordKind.KeyedEvent;

    public bool IsSnapshot => Kind is ArchiveRecordKind.First or ArchiveRecordKind.Change or ArchiveRecordKind.Control
        or ArchiveRecordKind.FastBefore or ArchiveRecordKind.Fast;

    /// <summary>How long the device's reads took; zero for a group and for any other record.</summary>
    public TimeSpan ReadDuration => IsSnapshot && data.Length >= 13
        ? TimeSpan.FromTicks(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(9)))
        : TimeSpan.Zero;

    /// <summary>A snapshot holding every value of its layout rather than runs of changed ones.</summary>
    public bool IsFullDevice => IsSnapshot && data.Length > 13 && data[13] != 0;

    public (ArchiveEventKind Kind, string Key, string Text) Event()
    {
        if (!IsEvent) throw new InvalidOperationException($"Запись {Kind} — не событие.");
        var (reason, key, text, _) = ParseEvent(Kind, data);
        return (reason, key, text);
    }

    /// <summary>Fields are empty for an event written without them.</summary>
    public static (ArchiveEventKind Reason, string Key, string Text, IReadOnlyDictionary<string, string> Fields) ParseEvent(
        ArchiveRecordKind kind, byte[] body)
    {
        if (body.Length < 10) throw new InvalidDataException("Запись события короче заголовка.");
        var reason = (ArchiveEventKind)body[9];
        var offset = 10;
        var key = Text(body, ref offset);
        var text = Text(body, ref offset);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (kind == ArchiveRecordKind.KeyedEvent)
        {
            var count = Int32(body, ref offset);
            for (var index = 0; index < count; index++)
            {
                var name = Text(body, ref offset);
                fields[name] = Text(body, ref offset);
            }
        }
        return (reason, key, text, fields);
    }

    public (int Seconds, int Samples, float[] Min, float[] Avg, float[] Max) Minute()
    {
        if (Kind != ArchiveRecordKind.Minute || data.Length < 15)
            throw new InvalidOperationException($"Запись {Kind} — не минута.");
        var count = (data.Length - 15) / 12;
        float[] min = new float[count], avg = new float[count], max = new float[count];
        for (int index = 0, offset = 15; index < count; index++, offset += 12)
        {
            min[index] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset));
            avg[index] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset + 4));
            max[index] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset + 8));
        }
        return (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(9)),
            BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(11)), min, avg, max);
    }

    /// <summary>The parameter values a Parameters record carries, by index into the header's parameters.</summary>
    internal List<(int Index, double Value)> Parameters()
    {
        var result = new List<(int Index, double Value)>();
        if (Kind != ArchiveRecordKind.Parameters || data.Length < 11) return result;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(9));
        for (int index = 0, offset = 11; index < count && offset + 10 <= data.Length; index++, offset += 10)
            result.Add((BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)),
                BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(offset + 2))));
        return result;
    }

    /// <summary>The device words of a snapshot: the header's blocks for a full record, its own runs otherwise.</summary>
    internal DeviceSliceEnumerator DeviceSlices(ArchiveHeader header) =>
        new(data, IsFullDevice ? header.Blocks : null);

    /// <summary>Writes the device words of this snapshot into a register map; words past the map are dropped.</summary>
    internal void ApplyDevice(ArchiveHeader header, ushort[] map)
    {
        foreach (var (start, count, offset) in DeviceSlices(header))
            for (var index = 0; index < count; index++)
                if (start + index < map.Length)
                    map[start + index] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 2 * index));
    }

    /// <summary>Writes the channel values of a group snapshot; channels past the array are dropped.</summary>
    internal void ApplyGroup(float[] values)
    {
        var offset = ArchiveFormat.SnapshotData;
        if (IsFullDevice)
        {
            for (var index = 0; offset + 4 <= data.Length; index++, offset += 4)
                if (index < values.Length) values[index] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset));
            return;
        }
        if (data.Length < offset + 2) return;
        var runs = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
        offset += 2;
        for (var run = 0; run < runs && offset + ArchiveFormat.RunHeaderSize <= data.Length; run++)
        {
            int start = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 2));
            offset += ArchiveFormat.RunHeaderSize;
            for (var index = start; index < start + count && offset + 4 <= data.Length; index++, offset += 4)
                if (index < values.Length) values[index] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset));
        }
    }

    private static int Int32(byte[] body, ref int offset)
    {
        if (offset + 4 > body.Length) throw new InvalidDataException("Запись события оборвана.");
        var value = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
        offset += 4;
        return value;
    }

    private static string Text(byte[] body, ref int offset)
    {
        var length = Int32(body, ref offset);
        if (length < 0 || length > body.Length - offset) throw new InvalidDataException("Запись события оборвана.");
        var text = Encoding.UTF8.GetString(body, offset, length);
        offset += length;
        return text;
    }
}
