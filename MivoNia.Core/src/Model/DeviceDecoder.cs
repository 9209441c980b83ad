/*
 * Decodes a raw register snapshot into device data using the device type's register map. Decode
 * reads each input's step states, optional per-step counters, masks and auto block. It then reads
 * the alarm words once and shares them with the visible alarm list, every meter and every
 * apparatus. Meter treats DC meters separately and blanks quantities whose links are down; other
 * meters get phase order, wiring, optional THD and a refresh counter chained from the previous
 * reading. OnPower sums the rated powers of steps that decode as On, and DecodeBlock with Fill
 * scales raw numbers into an array indexed by quantity.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;
using MivoNia.Core.Steps;

namespace MivoNia.Core.Model;

/// <summary>Расшифровка снимка встроенного автомата по карте устройства.</summary>
public static class DeviceDecoder
{
    /// <summary>
    /// Расшифровывает снимок памяти в значения автомата, вводов, приборов и прикладных блоков.
    /// </summary>
    public static DeviceData Decode(DeviceTypeModel type, RegisterSnapshot snapshot, DeviceData? previous = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(snapshot);
        // A snapshot larger than the map passes, while a shorter one throws before any register is
        // read.
        if (snapshot.Count < type.RegisterCount)
            throw new ArgumentException("Размер снимка меньше карты устройства.", nameof(snapshot));

        var order = type.ByteOrder;
        var codes = type.Codes;
        var control = snapshot.U16(type.ControlModeAddress);

        // Arrays are sized by count but filled by each model's Index, so indexes must run
        // 0..Count-1: a skipped index leaves its slot at the default, and an index past the end
        // throws.
        var inputs = new InputData[type.Inputs.Count];
        foreach (var input in type.Inputs)
        {
            var steps = new StepData[input.StepCount];
            for (var i = 0; i < steps.Length; i++)
            {
                var slot = input.StepStates[i];
                var raw = slot.Read(snapshot.Words);
                // A step without a counter address carries null rather than a counter value.
                var counter = input.StepCounterAddresses[i]
                    is { } root ? (uint?)snapshot.U32(root, order) : null;
                steps[i] = new StepData(codes.Step(raw), raw, counter);
            }

            // Each mask is sliced from its own address, so its registers are read independently of
            // the step state registers.
            var mask = StepMask.Decode(snapshot.Words.Slice(input.Mask.Address, input.Mask.RegisterCount), input.Mask, order);
            var hide = input.HideMask is { } hm
                ? StepMask.Decode(snapshot.Words.Slice(hm.Address, hm.RegisterCount), hm, order)
                : null;
            inputs[input.Index] = new InputData(
                steps,
                input,
                mask,
                hide,
                input.Auto?.Read(snapshot.Words, order));
        }

        // Reading the alarm words once means the alarm list, meters and apparatus all decode the
        // same alarm state.
        var alarmWords = AlarmWords(type, snapshot);
        var alarms = new List<AlarmBitModel>();
        if (type.Alarms is { } block)
        {
            // Интерлоки связанного аппарата показываются у этого аппарата, а не в общем списке.
            var hidden = type.Apparatus.SelectMany(apparatus => apparatus.Interlocks)
                .Select(interlock => interlock.Bit.Position).ToHashSet();
            for (var word = 0; word < alarmWords.Length; word++)
            {
                var raised = alarmWords[word];
                // Words with no raised bits need no per-bit scan.
                if (raised == 0) continue;
                // The bit position is global across words: with 16-bit words, bit 3 of word 2 is
                // position 35, and any position claimed by an apparatus interlock is left out of
                // the list.
                for (var bit = 0; bit < block.WordBits; bit++)
                    if ((raised & 1 << bit) != 0 && !hidden.Contains(word * block.WordBits + bit))
                        alarms.Add(block.Get(word, bit));
            }
        }

        // Each meter continues the refresh chain of the previous reading at the same index;
        // without previous data, every meter starts a new chain.
        var meters = new MeterReading[type.Meters.Count];
        foreach (var meter in type.Meters)
            meters[meter.Index] = Meter(type, meter, snapshot, alarmWords, previous?.Meters[meter.Index].Refresh);

        var apparatus = type.Apparatus.Select(item =>
        {
            var values = new double?[item.Values.Count];
            for (var i = 0; i < values.Length; i++)
            {
                var value = item.Values[i];
                var raw = snapshot.Number(value.Address, value.Type, order);
                // Code values keep the raw number unscaled, and other values are multiplied by
                // Scale, so raw 2305 with Scale 0.1 gives 230.5; an unreadable raw value stays
                // null.
                values[i] = value.IsCode ? raw : raw is { } number ? number * value.Scale : null;
            }
            return new ApparatusData(
                item,
                snapshot.U16(item.StateAddress),
                item.ActiveAlarms(alarmWords),
                item.ActiveInterlocks(alarmWords),
                values);
        }).ToArray();

        return new DeviceData(snapshot, codes.Control(control), control, inputs, meters, apparatus, alarmWords, alarms);
    }

    internal static uint[] AlarmWords(DeviceTypeModel type, RegisterSnapshot snapshot)
    {
        // Without an alarm block the result is empty, so alarm-based lookups receive no words.
        if (type.Alarms is not { } block) return [];
        var result = new uint[block.Dwords];
        // In Word units each entry is the single register at Address+i; otherwise each entry spans
        // two registers at Address+2i, combined in the device byte order, so for i=3 the read
        // starts at Address+6 instead of Address+3.
        for (var i = 0; i < result.Length; i++)
            result[i] = block.Unit == MaskUnit.Word
                ? snapshot.U16(block.Address + i)
                : snapshot.U32(block.Address + i * 2, type.ByteOrder);
        return result;
    }

    internal static MeterReading Meter(
        DeviceTypeModel type,
        MeterModel meter,
        RegisterSnapshot snapshot,
        IReadOnlyList<uint> alarmWords,
        MeterRefresh? previousRefresh)
    {
        var order = type.ByteOrder;
        var codes = type.Codes;
        var meterType = meter.Type;
        var dc = meter.Dc;
        if (dc is not null)
        {
            // Измеритель постоянного тока: отдельных полей THD и обновлений у него нет.
            var links = dc.Links(alarmWords);
            var values = DecodeBlock(snapshot, meter.Address, meterType.Sec1, order).ToArray();
            // Each DC quantity is cleared when its source link is down, so it reads as missing
            // rather than as a number; power needs all links online.
            if (!links.Voltmeter)
                values[(int)Quantity.Udc] = null;
            if (!links.AmmetersOnline)
                values[(int)Quantity.Idc] = null;
            if (!links.AllOnline)
                values[(int)Quantity.P] = null;
            return new MeterReading(PhaseOrder.UnknownCode, null, null, null, new PowerValues(values), null, links);
        }
        // Both offsets are optional in the meter type; a missing phase-order offset leads to
        // UnknownCode, and a missing wiring offset leads to a null name.
        var order1Raw = meterType.PhaseOrderOffset is { } orderOff
            ? (ushort?)snapshot.U16(meter.Address + orderOff)
            : null;
        var wiringRaw = meterType.WiringOffset is { } wiringOff
            ? (ushort?)snapshot.U16(meter.Address + wiringOff)
            : null;

        double?[]? thd = null;
        // THD is read only when the meter has a THD address and its type defines a THD block.
        if (meter.ThdAddress is { } thdAddress && meterType.Thd is { } thdBlock)
        {
            thd = new double?[PowerValues.Count];
            Fill(thd, snapshot, thdAddress, thdBlock, order);
        }

        var order1 = order1Raw is { } raw1 ? codes.Phase(raw1) : PhaseOrder.UnknownCode;
        MeterRefresh? refresh = null;
        // The reading counts as usable only when the phase order is neither Disconnected nor
        // UnknownCode, so a counter change while disconnected is not taken as fresh data.
        if (meter.RefreshAddress is { } refreshAddress)
            refresh = MeterRefresh.Next(
                previousRefresh,
                snapshot.U16(refreshAddress),
                meter.RefreshPerSecondAddress is { } perSecond ? snapshot.U16(perSecond) : null,
                order1 is not (PhaseOrder.Disconnected or PhaseOrder.UnknownCode),
                snapshot);
        // The same THD values are overlaid on both the Sec1 block and the optional Fast block.
        return new MeterReading(
            order1,
            order1Raw,
            wiringRaw is { } wire ? codes.WiringName(wire) : null,
            wiringRaw,
            DecodeBlock(snapshot, meter.Address, meterType.Sec1, order, thd),
            meterType.Fast is { } fast ? DecodeBlock(snapshot, meter.Address, fast, order, thd) : null,
            refresh: refresh);
    }

    /// <summary>
    /// Активная (Вт) и реактивная (вар) мощность включённых ступеней ввода.
    /// </summary>
    internal static (long ActiveW, long ReactiveVar) OnPower(
        DeviceTypeModel type, LoadInputModel input, ReadOnlySpan<ushort> words)
    {
        long activeW = 0, reactiveVar = 0;
        // StepActiveW and StepReactiveVar are indexed in parallel with StepStates, and only steps
        // decoding as On add to the sums.
        for (var i = 0; i < input.StepCount; i++)
            if (type.Codes.Step(input.StepStates[i].Read(words)) == StepState.On)
            {
                activeW += input.StepActiveW[i];
                reactiveVar += input.StepReactiveVar[i];
            }
        return (activeW, reactiveVar);
    }

    private static PowerValues DecodeBlock(
        RegisterSnapshot snapshot,
        int meterAddress,
        MeterBlockModel block,
        ByteOrder order,
        double?[]? thd = null)
    {
        var values = new double?[PowerValues.Count];
        Fill(values, snapshot, meterAddress, block, order);
        // The overlay replaces only the quantities in MeterQuantities.Thd, writing null where the
        // THD slot was unreadable.
        if (thd is not null)
            foreach (var quantity in MeterQuantities.Thd)
                values[(int)quantity] = thd[(int)quantity];
        return new PowerValues(values);
    }

    private static void Fill(
        double?[] values, RegisterSnapshot snapshot, int meterAddress, MeterBlockModel block, ByteOrder order)
    {
        // Quantities absent from the block stay null, and a later entry for the same quantity
        // overwrites an earlier one.
        foreach (var value in block.Values)
        {
            var raw = snapshot.Number(meterAddress + value.Offset, block.Type, order);
            values[(int)value.Quantity] = raw is { } number ? number * value.Scale : null;
        }
    }
}
