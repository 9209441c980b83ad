/*
 * Converts step on/off states between logical masks indexed by step and physical controller masks.
 * In a physical mask each step has a configured bit, plus an optional top command bit. It also
 * packs masks into and out of 16-bit registers, either as words or as two-register dwords in a
 * given byte order.
 */
namespace MivoNia.Core.Steps;

using MivoNia.Core.Model;
using MivoNia.Core.Registers;

/// <summary>Битовая маска логических ступеней ввода.</summary>
public static class StepMask
{
    /// <summary>
    /// Negative or out-of-array indexes read as clear instead of throwing.
    /// </summary>
    public static bool IsSet(IReadOnlyList<uint> mask, int index) => index >= 0 && index / 32 < mask.Count && (mask[index / 32] & (1U << (index % 32))) != 0;

    public static uint[] FromStates(IReadOnlyList<bool> on)
    {
        var result = new uint[(on.Count + 31) / 32];
        for (var index = 0; index < on.Count; index++)
            if (on[index]) result[index / 32] |= 1U << (index % 32);
        return result;
    }

    public static uint[] ToCommand(IReadOnlyList<uint> logical, LoadInputModel input) =>
        ToCommand(logical, input.StepBits, input.Mask.Capacity, input.Mask.CommandBit, input.StepCaption);

    /// <summary>Логические ступени в командную маску: ступень с индексом i ставит бит <paramref name="stepBits"/>[i]; при <paramref name="commandBit"/> ставится и старший бит маски.</summary>
    public static uint[] ToCommand(IReadOnlyList<uint> logical, IReadOnlyList<int> stepBits, int bits, bool commandBit, Func<int, string?>? stepCaption = null)
    {
        if (bits <= 0) throw new ArgumentOutOfRangeException(nameof(bits));
        // Any set logical bit past the configured steps is an error, not silently dropped.
        for (var index = stepBits.Count; index < logical.Count * 32; index++)
            if (IsSet(logical, index)) throw new InvalidOperationException($"Маска содержит бит {index} сверх числа ступеней ввода ({stepBits.Count}).");

        var physical = new uint[(bits + 31) / 32];
        for (var index = 0; index < stepBits.Count; index++)
            if (IsSet(logical, index))
            {
                var bit = stepBits[index];
                // With commandBit, the top bit bits-1 is reserved, so no step may map to it.
                if (bit < 0 || bit >= bits || commandBit && bit == bits - 1) throw new InvalidOperationException($"Бит {bit} ({stepCaption?.Invoke(index) ?? $"ступень {index + 1}"}) вне маски, заданной конфигурацией.");
                physical[bit / 32] |= 1U << (bit % 32);
            }

        // For example, bits 16 and stepBits [0, 3] with step 1 set and commandBit on give bits 3
        // and 15, which is 0x8008.
        if (commandBit) physical[(bits - 1) / 32] |= 1U << ((bits - 1) % 32);
        return physical;
    }

    /// <summary>Физическая маска регистра входов в логические ступени: ступень i включена, если установлен бит <paramref name="stepBits"/>[i].</summary>
    public static bool[] ToSteps(IReadOnlyList<uint> physical, IReadOnlyList<int> stepBits) => [.. stepBits.Select(bit => IsSet(physical, bit))];

    /// <summary>Упаковывает маску в регистры контроллера согласно модели и порядку байт.</summary>
    public static ushort[] Encode(IReadOnlyList<uint> mask, InputMaskModel model, ByteOrder order)
    {
        var registers = new ushort[model.RegisterCount];
        for (var element = 0; element < model.Size; element++)
        {
            // Word units take the low half of a dword for even elements and the high half for odd
            // ones, so element 3 is bits 16–31 of dword 1.
            if (model.Unit == MaskUnit.Word) registers[element] = (ushort)(Element(mask, element / 2) >> (element % 2 * 16));
            else
            {
                // Dword units use two registers each, in the high-then-low pair RegisterCodec
                // returns for the byte order.
                var (high, low) = RegisterCodec.FromUInt32(Element(mask, element), order);
                registers[element * 2] = high;
                registers[element * 2 + 1] = low;
            }
        }

        return registers;
    }

    public static uint[] Decode(ReadOnlySpan<ushort> registers, InputMaskModel model, ByteOrder order)
    {
        // Result length follows Capacity; word halves are ORed into place, while dwords are
        // assigned whole.
        var result = new uint[(model.Capacity + 31) / 32];
        for (var element = 0; element < model.Size; element++)
        {
            if (model.Unit == MaskUnit.Word) result[element / 2] |= (uint)registers[element] << (element % 2 * 16);
            else result[element] = RegisterCodec.ToUInt32(registers[element * 2], registers[element * 2 + 1], order);
        }

        return result;
    }

    /// <summary>
    /// Elements past the end of the mask encode as zero, so a short mask pads the registers.
    /// </summary>
    private static uint Element(IReadOnlyList<uint> mask, int index) => index < mask.Count ? mask[index] : 0;
}
