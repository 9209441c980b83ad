namespace MivoNia.Core.Registers;

/// <summary>A contiguous run of register addresses.</summary>
public readonly record struct AddressRange(int Start, int Count)
{
    /// <summary>The last address in the range.</summary>
    public int End => Start + Count - 1;

    /// <summary>
    /// Both ends are inclusive. With Count 0, End is Start - 1 and nothing is contained.
    /// </summary>
    public bool Contains(int address) => address >= Start && address <= End;

    /// <summary>
    /// Inclusive on both ends: (0, 2) and (2, 2) overlap, but (0, 2) and (2, 1) do not.
    /// </summary>
    public bool Overlaps(AddressRange other) => Start <= other.End && other.Start <= End;

    public override string ToString() => Count == 1 ? $"{Start}" : $"{Start}…{End}";
}
