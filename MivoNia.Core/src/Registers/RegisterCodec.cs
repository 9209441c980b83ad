/*
 * Converts between pairs of 16-bit register words and 32-bit integers or floats under four byte
 * orders, and reads or encodes typed register values. ToUInt32 and FromUInt32 do the byte
 * shuffling. The signed and float variants only reinterpret those 32 bits. ReadNumber takes one or
 * two words from a span according to RegisterType. Encode goes the other way: it divides by the
 * scale, rejects values that need rounding or fall outside the type's range, then produces one or
 * two words.
 */
using System.Numerics;

namespace MivoNia.Core.Registers;

/// <summary>Converts between register words and numeric values.</summary>
public static class RegisterCodec
{
    public static uint ToUInt32(ushort first, ushort second, ByteOrder order)
    {
        // b1…b4 are the bytes in wire order: high then low byte of the first word, then of the
        // second. Words 0x1234 and 0x5678 give 0x12345678 under Order1234 and 0x56781234 under
        // Order3412.
        uint b1 = (uint)(first >> 8);
        uint b2 = first & 0xFFu;
        uint b3 = (uint)(second >> 8);
        uint b4 = second & 0xFFu;
        return order switch
        {
            ByteOrder.Order1234 => b1 << 24 | b2 << 16 | b3 << 8 | b4,
            ByteOrder.Order3412 => b3 << 24 | b4 << 16 | b1 << 8 | b2,
            ByteOrder.Order4321 => b4 << 24 | b3 << 16 | b2 << 8 | b1,
            ByteOrder.Order2143 => b2 << 24 | b1 << 16 | b4 << 8 | b3,
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
    }

    public static (ushort, ushort) FromUInt32(uint value, ByteOrder order)
    {
        // Value bytes are taken most significant first. Each switch arm is the same permutation as
        // in ToUInt32, so the two methods undo each other for every order.
        uint b1 = value >> 24;
        uint b2 = value >> 16 & 0xFFu;
        uint b3 = value >> 8 & 0xFFu;
        uint b4 = value & 0xFFu;
        (uint w1, uint w2, uint w3, uint w4) = order switch
        {
            ByteOrder.Order1234 => (b1, b2, b3, b4),
            ByteOrder.Order3412 => (b3, b4, b1, b2),
            ByteOrder.Order4321 => (b4, b3, b2, b1),
            ByteOrder.Order2143 => (b2, b1, b4, b3),
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
        return ((ushort)(w1 << 8 | w2), (ushort)(w3 << 8 | w4));
    }

    /// <summary>Which of the two words (0 or 1) and which bit in it hold bit <paramref name="bit"/> of the 32-bit value.</summary>
    public static (int, int) LocateBit(int bit, ByteOrder order)
    {
        if (bit is < 0 or > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(bit));
        }
        (ushort first, ushort second) = FromUInt32(1u << bit, order);
        // A single set bit encodes to exactly one non-zero word, and Log2 gives its position. Bit
        // 0 under Order1234 yields (1, 0), and under Order3412 it yields (0, 0).
        return first == 0
            ? (1, BitOperations.Log2(second))
            : (0, BitOperations.Log2(first));
    }

    /// <summary>
    /// The cast reads the same 32 bits as a signed value, so 0xFFFFFFFF becomes -1.
    /// </summary>
    public static int ToInt32(ushort first, ushort second, ByteOrder order) => (int)ToUInt32(first, second, order);

    public static float ToSingle(ushort first, ushort second, ByteOrder order) =>
        BitConverter.Int32BitsToSingle(ToInt32(first, second, order));

    public static (ushort, ushort) FromInt32(int value, ByteOrder order) => FromUInt32((uint)value, order);

    public static (ushort, ushort) FromSingle(float value, ByteOrder order) =>
        FromUInt32((uint)BitConverter.SingleToInt32Bits(value), order);

    /// <summary>Reads the raw (unscaled) value of a register of <paramref name="type"/> at <paramref name="address"/>.</summary>
    public static double ReadNumber(ReadOnlySpan<ushort> words, int address, RegisterType type, ByteOrder order) => type switch
    {
        RegisterType.U16 or RegisterType.Bits16 => words[address],
        RegisterType.I16 => (short)words[address],
        RegisterType.ByteLow => words[address] & 0xFF,
        RegisterType.ByteHigh => words[address] >> 8,
        RegisterType.U32 or RegisterType.Bits32 => (double)ToUInt32(words[address], words[address + 1], order),
        RegisterType.I32 => (double)ToInt32(words[address], words[address + 1], order),
        RegisterType.F32 => ToSingle(words[address], words[address + 1], order),
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>Encodes an engineering value into register words, rejecting values that need rounding or exceed the type's range.</summary>
    public static ushort[] Encode(double engineeringValue, RegisterType type, double scale, ByteOrder order)
    {
        // Both checks run before the division, so NaN and infinity never reach the rounding or
        // range tests.
        if (!double.IsFinite(engineeringValue))
        {
            throw new ArgumentException("Значение должно быть конечным числом.");
        }
        if (scale == 0 || !double.IsFinite(scale))
        {
            throw new ArgumentException("Недопустимый масштаб.");
        }

        // The raw register value is engineering value divided by scale, so 12.5 with scale 0.1
        // gives 125.
        double raw = engineeringValue / scale;
        if (type != RegisterType.F32)
        {
            double rounded = Math.Round(raw);
            // The tolerance scales with magnitude (at least 1) to absorb floating error such as
            // 122.99999999999999. A true fraction, such as 12.34 with scale 0.1, giving 123.4, is
            // rejected.
            if (Math.Abs(raw - rounded) > 1e-9 * Math.Max(1, Math.Abs(raw)))
            {
                throw new ArgumentException($"Значение {engineeringValue} нельзя представить с масштабом {scale} без округления.");
            }
            raw = rounded;
        }

        switch (type)
        {
            case RegisterType.U16:
            case RegisterType.Bits16:
                EnsureRange(raw, ushort.MinValue, ushort.MaxValue);
                return [(ushort)raw];
            case RegisterType.I16:
                EnsureRange(raw, short.MinValue, short.MaxValue);
                // The casts follow EnsureRange, so the value fits. Going through short keeps the
                // two's-complement bits: -1 is stored as 0xFFFF.
                return [(ushort)(short)raw];
            case RegisterType.U32:
            case RegisterType.Bits32:
            {
                EnsureRange(raw, uint.MinValue, uint.MaxValue);
                (ushort first, ushort second) = FromUInt32((uint)raw, order);
                return [first, second];
            }
            case RegisterType.I32:
            {
                EnsureRange(raw, int.MinValue, int.MaxValue);
                (ushort first, ushort second) = FromInt32((int)raw, order);
                return [first, second];
            }
            case RegisterType.F32:
            {
                (ushort first, ushort second) = FromSingle((float)raw, order);
                return [first, second];
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(type));
        }
    }

    private static void EnsureRange(double raw, double min, double max)
    {
        // Bounds are inclusive and apply to the already rounded raw value.
        if (raw < min || raw > max)
        {
            throw new ArgumentException($"Значение {raw} вне диапазона {min}…{max}.");
        }
    }
}
