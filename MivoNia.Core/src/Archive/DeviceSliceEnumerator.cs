/*
 * Yields slices of 2-byte values, each as a start number, a count and a byte offset, reading from
 * byte 14. Blocks supply their own start and count; without them, the data holds a run count and
 * then runs, each with a start and a count.
 */
namespace MivoNia.Core.Archive;

using MivoNia.Core.Model;
using System.Linq;

/// <summary>Перебирает срезы значений устройства: по списку блоков, а без него — по отрезкам, записанным в самих данных.</summary>
internal struct DeviceSliceEnumerator(byte[] data, List<ArchiveBlock>? blocks)
{
    private readonly List<ArchiveBlock>? _blocks = blocks;
    private readonly byte[] _data = data;
    private int _offset = 14;
    private int _next;
    private int _runs = -1;
    /// <summary>Текущий срез: с какого номера, сколько значений и где в данных они начинаются.</summary>
    public (int FromDo, int Take, int Offset) Current { get; private set; }

    public readonly DeviceSliceEnumerator GetEnumerator()
    {
        return this;
    }

    public bool MoveNext()
    {
        if (_blocks != null)
        {
            if (_next >= _blocks.Count)
            {
                return false;
            }

            ArchiveBlock block = _blocks[_next++];
            // A truncated block is clamped, but the offset still advances by the full block, so
            // the next block finds no room and ends the enumeration.
            int take = Math.Min(block.Count, (_data.Length - _offset) / 2);
            if (take <= 0)
            {
                _next = _blocks.Count;
                return false;
            }

            Current = (block.Start, take, _offset);
            _offset += block.Count * 2;
            return true;
        }

        if (_runs < 0)
        {
            // The run count is read only on the first call and is 0 when fewer than 2 bytes
            // remain.
            _runs = _data.Length >= _offset + 2 ? (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_offset)) : 0;
            _offset += 2;
        }

        if (_next >= _runs || _offset + 4 > _data.Length)
        {
            return false;
        }

        _next++;
        int from = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_offset));
        // At offset 16, a run with start 5 and count 3 gives Current (5, 3, 20) and moves the
        // offset to 26.
        int take2 = Math.Min((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_offset + 2)), (_data.Length - _offset - 4) / 2);
        Current = (from, take2, _offset + 4);
        _offset += 4 + (take2 * 2);
        return true;
    }
}
