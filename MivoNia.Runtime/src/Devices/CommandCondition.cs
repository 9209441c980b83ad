using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Runtime.Devices;

/// <summary>
/// Что кнопку команды открывает, а что держит закрытой.
/// </summary>
public abstract record CommandCondition;

/// <summary>
/// Условие «значение регистра под маской входит (или, при <paramref name="Not"/>, не входит) в список».
/// </summary>
/// <param name="Address">Адрес регистра.</param>
/// <param name="Mask">Маска.</param>
/// <param name="Values">Допустимые значения.</param>
/// <param name="Reason">Причина отказа.</param>
/// <param name="Not">Обратить проверку.</param>
/// <param name="Kind">Признак условия.</param>
public sealed record RegisterIn(int Address, ushort Mask, ushort[] Values, string Reason, bool Not = false,
    ConditionKind Kind = ConditionKind.Value) : CommandCondition
{
    /// <summary>
    /// Выполняется ли условие на словах опроса.
    /// </summary>
    /// <param name="words">Слова опроса.</param>
    /// <returns>Выполняется ли условие.</returns>
    public bool Holds(ReadOnlySpan<ushort> words)
    {
        // A register outside the polled words fails the check, so the command stays closed.
        if (Address < 0 || Address >= words.Length) return false;
        var value = (ushort)(words[Address] & Mask);
        // Not flips the result, so the value then must be absent from the list.
        return (Array.IndexOf(Values, value) >= 0) != Not;
    }
}

/// <summary>
/// Условие «регистры под масками равны ожидаемым».
/// </summary>
/// <param name="Address">Адрес первого регистра.</param>
/// <param name="Expected">Ожидаемые значения.</param>
/// <param name="Masks">Маски; без них сравнивается слово целиком.</param>
/// <param name="Reason">Причина отказа.</param>
/// <param name="Kind">Признак условия.</param>
public sealed record RegistersEqual(int Address, ushort[] Expected, ushort[]? Masks, string Reason,
    ConditionKind Kind = ConditionKind.Value) : CommandCondition
{
    /// <summary>
    /// Выполняется ли условие на словах опроса.
    /// </summary>
    /// <param name="words">Слова опроса.</param>
    /// <returns>Выполняется ли условие.</returns>
    public bool Holds(ReadOnlySpan<ushort> words)
    {
        if (Address < 0 || Address + Expected.Length > words.Length) return false;
        for (var index = 0; index < Expected.Length; index++)
        {
            // Without masks the whole word is compared. When masks are given, there must be at
            // least as many as expected values.
            ushort mask = Masks is null ? (ushort)0xFFFF : Masks[index];
            if ((words[Address + index] & mask) != (Expected[index] & mask)) return false;
        }
        return true;
    }
}

/// <summary>
/// Условие, которое проверяется на месте, без регистров.
/// </summary>
/// <param name="Check">Проверка.</param>
public sealed record LocalCondition(Func<string> Check) : CommandCondition;

/// <summary>
/// Условия команды — из описания типа устройства.
/// </summary>
public static class CommandConditions
{
    /// <summary>
    /// Условия управления нагрузкой: дистанционный режим, если тип его описывает.
    /// </summary>
    /// <param name="type">Тип устройства.</param>
    /// <returns>Условия управления.</returns>
    public static IReadOnlyList<CommandCondition> LoadControl(DeviceTypeModel type)
    {
        CommandCondition? remote = RemoteMode(type);
        // If the type knows neither mode code, there is no condition and load control stays open.
        return remote is null ? Array.Empty<CommandCondition>() : [remote];
    }

    /// <summary>
    /// Никто, кроме своих подключений, не занимает порты модуля.
    /// </summary>
    /// <param name="type">Тип устройства.</param>
    /// <param name="own">Число своих подключений к общему порту.</param>
    /// <returns>Условия или <c>null</c>, если тип не описывает порты модуля.</returns>
    public static IReadOnlyList<CommandCondition>? NobodyElse(DeviceTypeModel type, int own)
    {
        ModulePortsModel? ports = type.Ports;
        // The control port must have no connections. The shared port may have from 0 up to max(1,
        // own) connections. For example, own 0 allows {0, 1} and own 2 allows {0, 1, 2}.
        return ports is null ? null : [
            new RegisterIn(ports.Control.ConnectionsAddress, 0xFFFF, [0], "К порту управления модуля подключён другой клиент — с телефона только просмотр."),
            new RegisterIn(ports.Shared.ConnectionsAddress, 0xFFFF,
                [.. Enumerable.Range(0, Math.Max(1, own) + 1).Select(count => (ushort)count)],
                "К общему порту модуля подключился другой клиент — с телефона только просмотр."),
        ];
    }

    /// <summary>
    /// Регистр режима управления стоит в одном из режимов, допускающих запись извне.
    /// </summary>
    /// <param name="type">Тип устройства.</param>
    /// <returns>Условие или <c>null</c>, если тип таких кодов не знает.</returns>
    public static CommandCondition? RemoteMode(DeviceTypeModel type)
    {
        List<ushort> allowed = [];
        // Either the remote-AUTO or the remote code allows writing, as in StateTexts.IsRemote.
        if (type.Codes.TryGetCode(ControlMode.RemoteAuto, out ushort code)) allowed.Add(code);
        if (type.Codes.TryGetCode(ControlMode.Remote, out code)) allowed.Add(code);
        return allowed.Count == 0 ? null : new RegisterIn(type.ControlModeAddress, 0xFFFF, [.. allowed],
            "Не включено дистанционное управление.", Kind: ConditionKind.RemoteMode);
    }

    /// <summary>
    /// Команда не идёт, пока в регистрах защит стоит любая из выбранных.
    /// </summary>
    /// <param name="alarms">Блок защит.</param>
    /// <param name="bits">Биты.</param>
    /// <param name="order">Порядок байтов.</param>
    /// <param name="reason">Причина.</param>
    /// <param name="kind">Признак условия.</param>
    /// <returns>Совпадение регистра или <c>null</c>, если битов нет.</returns>
    public static RegistersEqual? BitsClear(AlarmBlockModel alarms, IEnumerable<AlarmBitModel> bits,
        ByteOrder order, string reason, ConditionKind kind = ConditionKind.Value)
    {
        var words = new ushort[alarms.RegisterCount];
        var any = false;
        foreach (AlarmBitModel bit in bits)
        {
            (int leaf, int position) = alarms.Unit == MaskUnit.Word ? (bit.Dword, bit.Bit) : LocateGlobalBit(bit, order);
            // Repeated bits OR into the same mask, and the register index must fall below
            // RegisterCount.
            words[leaf] |= (ushort)(1 << position);
            any = true;
        }
        // The collected bits act as masks against all-zero expected words, so the condition holds
        // only while every chosen bit is clear. With no bits it returns null rather than a
        // condition that always holds.
        return any ? new RegistersEqual(alarms.Address, new ushort[words.Length], words, reason, kind) : null;
    }

    /// <summary>
    /// Команда не идёт, если состояние ступеней, кроме исключённых, изменилось со времени опроса.
    /// </summary>
    /// <param name="input">Входной блок.</param>
    /// <param name="words">Слова опроса.</param>
    /// <param name="except">Ступени, которых команда касается сама.</param>
    /// <param name="reason">Причина отказа.</param>
    /// <returns>Условие «состояние ступеней прежнее».</returns>
    public static RegistersEqual StepsUnchanged(LoadInputModel input, ReadOnlySpan<ushort> words,
        IReadOnlyCollection<int> except, string reason)
    {
        var slots = Enumerable.Range(0, input.StepCount).Where(index => !except.Contains(index))
            .Select(index => input.StepStates[index]).ToArray();
        // With every step excluded, address 0 and an empty list fit any poll, so the condition
        // always holds.
        if (slots.Length == 0) return new RegistersEqual(0, [], null, reason);
        // Slots are spread over the span from the lowest to the highest address. Registers in gaps
        // keep mask 0, so they always match. For example, slots at 10 and 12 give three words, and
        // the middle mask stays 0.
        int start = slots.Min(slot => slot.Address), end = slots.Max(slot => slot.Address);
        var expected = new ushort[end - start + 1];
        var masks = new ushort[expected.Length];
        foreach (StepStateSlot slot in slots)
        {
            // The snapshot comes from this poll, so the words must reach the highest slot address.
            expected[slot.Address - start] = words[slot.Address];
            // The mask is OR-ed because a low and a high byte slot can share one register, which
            // then gets mask 0xFFFF.
            masks[slot.Address - start] |= SlotMask(slot);
        }
        return new RegistersEqual(start, expected, masks, reason);
    }

    /// <summary>
    /// Команда не идёт, пока ступень включена.
    /// </summary>
    /// <param name="type">Модель.</param>
    /// <param name="slot">Слот состояния ступени.</param>
    /// <param name="reason">Почему.</param>
    /// <returns>Условие или <c>null</c>, если тип не знает кода «включено».</returns>
    public static RegisterIn? StepNotOn(DeviceTypeModel type, StepStateSlot slot, string reason)
    {
        if (!type.Codes.TryGetCode(StepState.On, out ushort on)) return null;
        // В байтовом слоте код стоит в своей половине регистра.
        ushort expected = slot.Type == RegisterType.ByteHigh ? (ushort)((on & 0xFF) << 8)
            : slot.Type == RegisterType.ByteLow ? (ushort)(on & 0xFF) : on;
        // With Not set, this holds while the slot differs from the On code. For example, on 0x0001
        // in a high-byte slot is tested as 0x0100 under mask 0xFF00.
        return new RegisterIn(slot.Address, SlotMask(slot), [expected], reason, Not: true);
    }

    /// <summary>
    /// Уставка включения автомата равна нулю.
    /// </summary>
    /// <param name="auto">Автомат.</param>
    /// <param name="order">Порядок байтов.</param>
    /// <param name="reason">Причина отказа.</param>
    /// <returns>Условие проверки.</returns>
    public static RegistersEqual AutoOff(AutoModel auto, ByteOrder order, string reason)
    {
        // The setpoint is compared whole, so every register of the encoded zero must match in this
        // byte order.
        ushort[] zero = auto.On.Encode(0, order);
        return new RegistersEqual(auto.On.Address, zero, null, reason);
    }

    /// <summary>
    /// Маска слота состояния ступени: в байтовом слоте — своя половина регистра,
    /// иначе — весь регистр.
    /// </summary>
    /// <param name="slot">Слот состояния ступени.</param>
    /// <returns>Маска.</returns>
    public static ushort SlotMask(StepStateSlot slot) => slot.Type switch {
        RegisterType.ByteLow => 0x00FF,
        RegisterType.ByteHigh => 0xFF00,
        _ => 0xFFFF,
    };

    /// <summary>
    /// Регистр и позиция бита защиты, заданного внутри двойного слова.
    /// </summary>
    /// <param name="bit">Бит защиты.</param>
    /// <param name="order">Порядок байтов.</param>
    /// <returns>Номер регистра в блоке и позиция бита.</returns>
    internal static (int Word, int Position) LocateGlobalBit(AlarmBitModel bit, ByteOrder order)
    {
        (int word, int position) = RegisterCodec.LocateBit(bit.Bit, order);
        // Each double word spans two registers. For example, Dword 3 with word 1 gives register 7.
        return (bit.Dword * 2 + word, position);
    }
}
