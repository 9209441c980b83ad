/*
 * Decodes a module plan from JSON and turns a block of 16-bit register words into per-channel
 * values. Channels first resolves the plan's byte order, reads the alarm words and decides which
 * meters are usable, then fills each channel. Load channels sum the power of the steps whose code
 * equals the plan's on-code. Other channels read one scaled register value or average several,
 * gated by meter usability and DC alarm bits. Order throws InvalidDataException when the byte
 * order text does not parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

public static class ModulePlanJson
{
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive matching; the enum converter also
    /// accepts integer values on read, and nulls are omitted on write.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static byte[] Serialize(ModulePlan plan) => JsonSerializer.SerializeToUtf8Bytes(plan, Options);

    public static ModulePlan Deserialize(ReadOnlySpan<byte> json) => JsonSerializer.Deserialize<ModulePlan>(json, Options);
}

public static class ModulePlanCalculator
{
    public static ByteOrder Order(ModulePlan plan) =>
        ByteOrderText.TryParse(plan.Identity.ByteOrder, out var order)
            ? order
            : throw new InvalidDataException($"Порядок байтов «{plan.Identity.ByteOrder}» не известен.");

    /// <summary>Значения каналов плана; <c>null</c> — нет данных по каналу.</summary>
    public static double?[] Channels(
        ModulePlan plan,
        ReadOnlySpan<ushort> words,
        IReadOnlyList<bool> stale = null)
    {
        var order = Order(plan);
        var alarms = AlarmWords(plan, words, order);
        var usable = new bool[plan.Meters.Count];
        for (var i = 0; i < usable.Length; i++)
        {
            // A meter is stale only when the list has a true flag at its index; a null or shorter
            // list leaves the remaining meters fresh.
            usable[i] = IsUsable(plan.Meters[i], words, stale != null && i < stale.Count && stale[i]);
        }

        var values = new double?[plan.Channels.Count];
        for (var index = 0; index < values.Length; index++)
        {
            var channel = plan.Channels[index];
            if (channel.Kind == PlanChannelKind.Load)
            {
                // Load returns an integer sum that is divided by 1000, e.g. 1500 becomes 1.5;
                // Input.Value throws when a load channel has no input.
                values[index] = Load(plan, plan.Events.Inputs[channel.Input.Value], words, channel.Reactive) / 1000d;
                continue;
            }

            var meter = plan.Meters[channel.Meter.Value];
            // A skipped channel keeps null, which marks it as having no data.
            if (!usable[channel.Meter.Value] || !Linked(meter, channel.Dc, alarms))
            {
                continue;
            }

            // A null value list is treated as empty, so both readers return null for it.
            values[index] = channel.Mean
                ? Average(channel.Values ?? Array.Empty<PlanValue>(), words, order)
                : Single(channel.Values ?? Array.Empty<PlanValue>(), words, order);
        }

        return values;
    }

    public static double? Single(IReadOnlyList<PlanValue> values, ReadOnlySpan<ushort> words, ByteOrder order)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var value = RegisterCodec.ReadNumber(words, values[0].Address, values[0].Type, order);
        // A non-finite reading such as NaN gives null instead of a scaled number.
        return double.IsFinite(value) ? value * values[0].Scale : null;
    }

    public static long Load(ModulePlan plan, PlanInput input, ReadOnlySpan<ushort> words, bool reactive)
    {
        // With no on-code, no step can match, so the load is 0 rather than null.
        if (plan.Events.OnCode is not { } on)
        {
            return 0;
        }

        var total = 0L;
        foreach (var step in input.Steps)
        {
            if (StepCode(step, words) == on)
            {
                total += reactive ? step.ReactiveVar : step.ActiveW;
            }
        }

        return total;
    }

    /// <summary>
    /// ByteLow keeps the low 8 bits and ByteHigh the high 8, e.g. word 0x1234 gives 0x34 and 0x12.
    /// </summary>
    public static ushort StepCode(PlanStep step, ReadOnlySpan<ushort> words) => step.Type switch
    {
        RegisterType.ByteLow => (ushort)(words[step.Address] & 0xFF),
        RegisterType.ByteHigh => (ushort)(words[step.Address] >> 8),
        _ => words[step.Address],
    };

    /// <summary>
    /// DC meters are always usable; other meters need fresh data and, when a phase register is set,
    /// a phase value listed in PhaseUsable, where a null list means unusable.
    /// </summary>
    public static bool IsUsable(PlanMeter meter, ReadOnlySpan<ushort> words, bool stale) =>
        meter.Dc
        || (!stale
            && (meter.Phase is not { } phase
                || meter.PhaseUsable?.Contains(words[phase.Address]) == true));

    public static bool Linked(PlanMeter meter, PlanDcNeed need, IReadOnlyList<uint> alarms)
    {
        // Non-DC meters and channels that need nothing are never gated by alarms.
        if (!meter.Dc || need == PlanDcNeed.None)
        {
            return true;
        }

        // A missing voltmeter or ammeter list counts as healthy; a set alarm bit marks it faulty.
        var voltmeter = meter.Voltmeter is null || !IsSet(alarms, meter.Voltmeter);
        var ammeters = meter.Ammeters?.All(ammeter => !IsSet(alarms, ammeter)) != false;
        return need switch
        {
            PlanDcNeed.Voltmeter => voltmeter,
            PlanDcNeed.Ammeters => ammeters,
            _ => voltmeter && ammeters,
        };
    }

    public static uint[] AlarmWords(ModulePlan plan, ReadOnlySpan<ushort> words, ByteOrder order)
    {
        if (plan.Events.Alarms is not { } alarms)
        {
            return Array.Empty<uint>();
        }

        var result = new uint[alarms.Count];
        for (var i = 0; i < result.Length; i++)
        {
            // With Words16 each alarm word is one register; otherwise alarm i is built from
            // registers Address+2i and Address+2i+1 in the plan's byte order.
            result[i] = alarms.Words16
                ? words[alarms.Address + i]
                : RegisterCodec.ToUInt32(
                    words[alarms.Address + i * 2],
                    words[alarms.Address + i * 2 + 1],
                    order);
        }

        return result;
    }

    /// <summary>
    /// A bit in a word past the read alarm words counts as clear.
    /// </summary>
    public static bool IsSet(IReadOnlyList<uint> words, PlanBit bit) =>
        bit.Word < words.Count && (words[bit.Word] & (1u << bit.Bit)) != 0;

    public static double? Average(
        IReadOnlyList<PlanValue> values,
        ReadOnlySpan<ushort> words,
        ByteOrder order)
    {
        double total = 0;
        var count = 0;
        foreach (var value in values)
        {
            var number = RegisterCodec.ReadNumber(words, value.Address, value.Type, order);
            if (!double.IsFinite(number))
            {
                continue;
            }

            total += number * value.Scale;
            count++;
        }

        // Non-finite readings are left out of both sum and count, e.g. 10, NaN and 20 at scale 1
        // give 15; if none are finite, the result is null.
        return count == 0 ? null : total / count;
    }
}
