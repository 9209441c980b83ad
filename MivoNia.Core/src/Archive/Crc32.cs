/*
 * Computes IEEE CRC-32 checksums, used by ArchiveTrendReader to validate each trend record's
 * payload.
 */
namespace MivoNia.Core.Archive;

/// <summary>CRC-32 with the IEEE 802.3 polynomial (reflected 0xEDB88320), table-driven. Chainable across spans.</summary>
public static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data) => Append(0, data);

    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        // Inverting on entry and exit lets a result be passed back in, so Append(Compute(a), b)
        // equals the CRC of a followed by b.
        crc = ~crc;
        foreach (var value in data)
            crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }
}
