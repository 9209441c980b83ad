using System.Diagnostics;

namespace MivoNia.Core.Registers;

/// <summary>An immutable copy of the register map taken by one poll.</summary>
public sealed class RegisterSnapshot
{
    private readonly ushort[] words;
    private readonly bool[]? polled;

    /// <summary>Ticks per second of <see cref="Monotonic"/>.</summary>
    public long MonotonicFrequency { get; init; } = Stopwatch.Frequency;

    /// <summary>
    /// The arrays are kept as given, not copied, so the caller must not change them afterwards.
    /// </summary>
    public RegisterSnapshot(ushort[] words, DateTimeOffset timestamp, TimeSpan readDuration, long sequence, bool[]? polled = null)
    {
        ArgumentNullException.ThrowIfNull(words);
        // Flags must match the map length one to one; null means every address was read.
        if (polled is not null && polled.Length != words.Length)
        {
            throw new ArgumentException("Размер признаков опроса не совпадает с размером карты.", nameof(polled));
        }
        this.words = words;
        this.polled = polled;
        Timestamp = timestamp;
        ReadDuration = readDuration;
        Sequence = sequence;
    }

    public int Count => words.Length;

    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Ticks of MonotonicFrequency, 0 unless set. At 10 000 000 Hz, a difference of 2 000 000 ticks
    /// is 0.2 s.
    /// </summary>
    public long Monotonic { get; init; }

    public TimeSpan ReadDuration { get; }

    public long Sequence { get; }

    public ReadOnlySpan<ushort> Words => words;

    public ushort this[int address] => words[address];

    /// <summary>Whether <paramref name="address"/> was read by the poll; all are when no flags were given.</summary>
    public bool IsPolled(int address) => polled is null || polled[address];

    public ushort U16(int address) => words[address];

    public short I16(int address) => (short)words[address];

    /// <summary>
    /// This reads address and address + 1, so the last address throws.
    /// </summary>
    public uint U32(int address, ByteOrder order) => RegisterCodec.ToUInt32(words[address], words[address + 1], order);

    public int I32(int address, ByteOrder order) => RegisterCodec.ToInt32(words[address], words[address + 1], order);

    public float F32(int address, ByteOrder order) => RegisterCodec.ToSingle(words[address], words[address + 1], order);

    /// <summary>The raw value at <paramref name="address"/>, or null when it is not a finite number.</summary>
    public double? Number(int address, RegisterType type, ByteOrder order)
    {
        // Only F32 can produce a non-finite value; the integer types always return a number.
        double value = RegisterCodec.ReadNumber(words, address, type, order);
        if (!double.IsFinite(value))
        {
            return null;
        }
        return value;
    }
}
