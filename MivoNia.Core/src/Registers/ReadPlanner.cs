/*
 * Turns wanted register ranges into read blocks no larger than maxBlock. Plan drops empty ranges,
 * sorts them, joins neighbours separated by at most maxGap unread addresses, then cuts each joined
 * run into fixed-size chunks. Full covers addresses 0 to registerCount-1 by calling Plan with a
 * gap of 0. FullAtomic walks the map in maxBlock steps instead, pulling a block's end back so that
 * it does not split a multi-register range.
 */
namespace MivoNia.Core.Registers;

/// <summary>Groups wanted register ranges into read blocks.</summary>
public static class ReadPlanner
{
    /// <summary>The largest number of holding registers one read may request.</summary>
    public const int MaxRegistersPerRead = 125;

    /// <summary>Default number of unused registers that may be read to join two ranges.</summary>
    public const int DefaultMaxGap = 8;

    /// <summary>Merges ranges closer than <paramref name="maxGap"/> and splits the result into blocks of at most <paramref name="maxBlock"/>.</summary>
    public static IReadOnlyList<AddressRange> Plan(IEnumerable<AddressRange> ranges, int maxGap = DefaultMaxGap, int maxBlock = MaxRegistersPerRead)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        if (maxBlock is < 1 or > MaxRegistersPerRead)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBlock));
        }
        if (maxGap < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxGap));
        }

        // Sorting by Start, then End, puts every mergeable neighbour directly after the run it
        // joins, so one pass is enough.
        AddressRange[] ordered = ranges
            .Where(range => range.Count > 0)
            .OrderBy(range => range.Start)
            .ThenBy(range => range.End)
            .ToArray();

        var merged = new List<AddressRange>();
        foreach (AddressRange range in ordered)
        {
            if (merged.Count > 0)
            {
                AddressRange last = merged[^1];
                // With last covering 10…11 and maxGap 8, a range starting at 20 joins (20 <= 11 +
                // 1 + 8), and one starting at 21 opens a new run.
                if (range.Start <= last.End + 1 + maxGap)
                {
                    // Max keeps the old end when the new range lies wholly inside last.
                    int end = Math.Max(last.End, range.End);
                    merged[^1] = new AddressRange(last.Start, end - last.Start + 1);
                    continue;
                }
            }
            merged.Add(range);
        }

        var blocks = new List<AddressRange>();
        foreach (AddressRange range in merged)
        {
            // A merged run 0…299 with maxBlock 125 gives blocks at 0 (125), 125 (125) and 250
            // (50).
            for (int start = range.Start; start <= range.End; start += maxBlock)
            {
                blocks.Add(new AddressRange(start, Math.Min(maxBlock, range.End - start + 1)));
            }
        }
        return blocks;
    }

    /// <summary>Blocks covering the whole map from address 0.</summary>
    public static IReadOnlyList<AddressRange> Full(int registerCount, int maxBlock = MaxRegistersPerRead)
    {
        // A zero or negative size yields no blocks rather than an empty or negative range.
        if (registerCount <= 0)
        {
            return Array.Empty<AddressRange>();
        }
        return Plan([new AddressRange(0, registerCount)], 0, maxBlock);
    }

    /// <summary>Blocks covering the whole map without cutting through any of the <paramref name="atomic"/> ranges where possible.</summary>
    public static IReadOnlyList<AddressRange> FullAtomic(int registerCount, IEnumerable<AddressRange> atomic, int maxBlock = MaxRegistersPerRead)
    {
        ArgumentNullException.ThrowIfNull(atomic);
        if (maxBlock is < 1 or > MaxRegistersPerRead)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBlock));
        }

        // Only ranges of two or more registers that start inside the map can be split. Ties on
        // Start are kept longest first.
        AddressRange[] ordered = atomic
            .Where(range => range.Count > 1 && range.Start >= 0 && range.Start < registerCount)
            .OrderBy(range => range.Start)
            .ThenByDescending(range => range.End)
            .ToArray();

        var blocks = new List<AddressRange>();
        int start = 0;
        while (start < registerCount)
        {
            // Each block first takes the largest allowed size, clipped at the map's last address.
            int end = Math.Min(start + maxBlock - 1, registerCount - 1);
            bool changed;
            do
            {
                changed = false;
                foreach (AddressRange range in ordered)
                {
                    // Ranges are sorted by Start, so none after this one can begin inside the
                    // block.
                    if (range.Start > end)
                    {
                        break;
                    }
                    // A range starting at start itself cannot be kept whole by moving end, so it
                    // is still cut when longer than maxBlock. Pulling end back can make a range
                    // that already passed now cross it, hence the repeat. With start 0, end 9 and
                    // ranges 5…8 and 8…11, the first pass sets end to 7 and the second sets it to
                    // 4. End stays >= start, so every block is non-empty and the loop advances.
                    if (range.Start > start && range.End > end)
                    {
                        end = range.Start - 1;
                        changed = true;
                    }
                }
            }
            while (changed);

            blocks.Add(new AddressRange(start, end - start + 1));
            start = end + 1;
        }
        return blocks;
    }
}
