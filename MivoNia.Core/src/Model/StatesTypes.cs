/*
 * Maps load-input step states to registers. Word steps take one register each, while byte steps
 * pack two per register, and byte order decides which byte holds an even step. StepStateSlot
 * locates one step's value, then reads it from a register array or merges it into a word.
 */
using System.Collections.Generic;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

public static class StatesTypes
{
    public static IReadOnlyList<string> Keys { get; } = [StatesType.Word.ToKey(), StatesType.Byte.ToKey()];

    public static bool TryParse(string? key, out StatesType type)
    {
        switch (key?.Trim().ToLowerInvariant())
        {
            // Blank or whitespace text counts as word; null and unknown keys return false, still
            // setting word.
            case "" or "word":
                type = StatesType.Word;
                return true;
            case "byte":
                type = StatesType.Byte;
                return true;
            default:
                type = StatesType.Word;
                return false;
        }
    }

    public static string ToKey(this StatesType type) => type == StatesType.Byte ? "byte" : "word";

    /// <summary>Регистров под шаги: байтовые шаги идут два подряд в каждом регистре.</summary>
    public static int Registers(this StatesType type, int steps) =>
        type == StatesType.Byte ? (steps + 1) / 2 : steps;

    /// <summary>Четные шаги — младший байт первого регистра.</summary>
    public static bool FirstInLowByte(ByteOrder order) =>
        order is ByteOrder.Order3412 or ByteOrder.Order2143;
}

/// <summary>Куда читать/писать состояние шага указанного разрешения.</summary>
public readonly record struct StepStateSlot(int Address, RegisterType Type)
{
    public static StepStateSlot Of(int statesAddress, int index, StatesType type, ByteOrder order)
    {
        if (type == StatesType.Word) return new StepStateSlot(statesAddress + index, RegisterType.U16);

        // Step goes to register base+index/2; when FirstInLowByte is true, index 4 takes the low
        // byte of base+2 and index 5 its high byte, otherwise the two are swapped.
        var low = (index % 2 == 0) == StatesTypes.FirstInLowByte(order);
        return new StepStateSlot(statesAddress + index / 2, low ? RegisterType.ByteLow : RegisterType.ByteHigh);
    }

    public ushort Read(ReadOnlySpan<ushort> words) => Type switch
    {
        RegisterType.ByteLow => (ushort)(words[Address] & 0xFF),
        RegisterType.ByteHigh => (ushort)(words[Address] >> 8),
        _ => words[Address],
    };

    /// <summary>
    /// Replaces only this step's byte and keeps the neighbour's; a code above 0xFF is cut to its
    /// low byte.
    /// </summary>
    public ushort Write(ushort word, ushort code) => Type switch
    {
        RegisterType.ByteLow => (ushort)((word & 0xFF00) | (code & 0xFF)),
        RegisterType.ByteHigh => (ushort)((word & 0x00FF) | ((code & 0xFF) << 8)),
        _ => code,
    };

    public string Text => Type switch
    {
        RegisterType.ByteLow => $"{Address}, младший байт",
        RegisterType.ByteHigh => $"{Address}, старший байт",
        _ => Address.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
