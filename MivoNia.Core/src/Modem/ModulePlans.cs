/*
 * Turns a module profile into a ModulePlan, a flat description of what the modem reads and records
 * for that device type: identity registers, poll blocks, fields, summary channels, meters,
 * parameters, event sources, commands, text templates and archive headers. Build is the entry
 * point, and each private helper projects one part of the device type model into Plan records.
 * Texts and headers hold placeholder slots such as {label}, {serial} and {key} instead of a
 * concrete device's values. Summary channels are paired by index with
 * ArchiveLayout.DeviceTrendChannels, so the formula order here must follow that list. EventFields
 * also serves outside callers by merging the registers that events are read from.
 */
using System.Text.Json;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

/// <summary>
/// Сборка контракта записи из профиля типа.
/// </summary>
public static class ModulePlans
{
    /// <summary>
    /// Both values are passed unchanged as the last two arguments of PlanCommands in Build.
    /// </summary>
    public const int DataAgeMs = 1000;
    public const int ExpiryMs = 5000;

    /// <summary>
    /// Placeholder tokens used in text templates and header fields, alongside the inline slots
    /// "{reason}", "{counter}" and "{seconds}"; the plan stores the slot, not a real label, serial
    /// or key.
    /// </summary>
    public const string LabelSlot = "{label}";
    public const string SerialSlot = "{serial}";
    public const string KeySlot = "{key}";

    /// <summary>
    /// Throws ArgumentNullException for a null profile and ArgumentException when the device type
    /// defines no serial-number register, because identity needs it.
    /// </summary>
    public static ModulePlan Build(ModuleProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var type = profile.DeviceType;
        var serial = type.Serial
            ?? throw new ArgumentException($"В профиле «{profile.Caption}» нет регистра заводского номера — модем такой модуль не записывает.", nameof(profile));

        // These archive blocks are used both to lay out DeviceFields and in the detail archive
        // header.
        var blocks = type.PollPlan
            .Select(range => new ArchiveBlock(range.Start, range.Count)).ToArray();
        // Each meter's address span is used below to mark which poll blocks overlap a meter.
        var meterRanges = type.Meters
            .Select(meter => new AddressRange(meter.Address, meter.Type.Size)).ToArray();

        var fields = new DeviceFields(type, blocks)
            .Fields.Select(field => new PlanField(
                field.Start, field.Width, field.Type, field.Scale, field.Rule, field.Title,
                field.Step, field.Percent, field.Nominal, field.Currents)).ToArray();
        // Code parameters get scale 1 so the raw code is kept unscaled.
        var parameters = type.Parameters
            .Select(parameter => new PlanParameter(
                parameter.Address, parameter.RegisterType,
                parameter.IsCode ? 1 : parameter.Scale, parameter.IsCode, ParameterRule.Of(parameter))).ToArray();
        var inputs = type.Inputs.Select(Input).ToArray();

        // A poll block is flagged when its Start..End intersects any meter span. Remote command
        // codes keep only modes that have a code, with duplicates removed. The step-on code is
        // null when the type defines none.
        return new ModulePlan
        {
            Ide = profile.IdeText,
            Model = profile.Name,
            ProfileVersion = profile.Version,
            Fingerprint = profile.Fingerprint,
            Identity = new PlanIdentity(
                ByteOrderText.ToText(type.ByteOrder),
                new PlanRegister(serial.Address, serial.Type),
                serial.Digits,
                type.Ports is { } ports
                    ? new PlanPorts(ports.Control.Port, ports.Control.ConnectionsAddress,
                        ports.Shared.Port, ports.Shared.ConnectionsAddress) : null,
                type.Clock is { } clock
                    ? new PlanClock(clock.Address, clock.Type, clock.UnitMinutes) : null),
            RegisterCount = type.RegisterCount,
            Blocks = type.PollPlan.Select(range => new PlanBlock(
                range.Start, range.Count,
                meterRanges.Any(meter => range.Start <= meter.End && meter.Start <= range.End))).ToArray(),
            Fields = fields,
            Channels = Channels(type),
            Meters = type.Meters.Select(meter => Meter(type, meter)).ToArray(),
            Parameters = parameters,
            Events = new PlanEvents(
                EventFields(type),
                type.Codes.TryGetCode(StepState.On, out var stepOn) ? (ushort?)stepOn : null,
                inputs,
                Alarms(type),
                type.Apparatus.Select(Apparatus).ToArray(),
                type.ControlModeAddress),
            Commands = new PlanCommands(
                type.LoadSetpoint is { } setpoint ? LoadSetpoint(setpoint) : null,
                type.AlarmReset is { } reset ? new PlanWrite(reset.Address, reset.Value) : null,
                type.Heartbeat is { } heartbeat
                    ? new PlanHeartbeat(heartbeat.Address, heartbeat.Value, (int)heartbeat.Period.TotalMilliseconds) : null,
                [.. new[] { ControlMode.Remote, ControlMode.RemoteAuto }
                    .Select(mode => type.Codes.TryGetCode(mode, out var code) ? (ushort?)code : null)
                    .OfType<ushort>().Distinct()],
                DataAgeMs,
                ExpiryMs),
            Texts = new PlanTexts(
                $"{profile.Name} №{SerialSlot}",
                ArchiveIds.Device(KeySlot),
                ModuleEventTexts.LinkKey(KeySlot),
                ModuleEventTexts.LinkLost(LabelSlot, "{reason}"),
                ModuleEventTexts.LinkLost(LabelSlot, null),
                ModuleEventTexts.LinkRestored(LabelSlot),
                ModuleEventTexts.ClockKey(KeySlot),
                ModuleEventTexts.ClockMark(LabelSlot, "{counter}"),
                ModuleEventTexts.FieldsKey(KeySlot),
                "Запись завершена."),
            Headers = Headers(profile, blocks),
        };
    }

    /// <summary>
    /// Formula order for an AC meter, 17 entries. Multi-quantity entries such as [Uab, Ubc, Uca]
    /// become summed channels. This order must match the per-meter order in DeviceTrendChannels,
    /// because Channels pairs them by index.
    /// </summary>
    private static readonly Quantity[][] AlternatingChannels =
    [
        [Quantity.P], [Quantity.Q], [Quantity.S],
        [Quantity.Uab, Quantity.Ubc, Quantity.Uca], [Quantity.Ua, Quantity.Ub, Quantity.Uc],
        [Quantity.Ia, Quantity.Ib, Quantity.Ic], [Quantity.F], [Quantity.PF],
        [Quantity.Uab], [Quantity.Ubc], [Quantity.Uca], [Quantity.Ua],
        [Quantity.Ub], [Quantity.Uc], [Quantity.Ia], [Quantity.Ib], [Quantity.Ic],
    ];

    /// <summary>
    /// Каналы сводки в порядке <see cref="ArchiveLayout.DeviceTrendChannels"/>.
    /// </summary>
    private static PlanChannel[] Channels(DeviceTypeModel type)
    {
        // Formulas are appended in the same order as the tracked channels: inputs first, then
        // meters, each meter followed by its THD channels.
        var formulas = new List<(PlanChannelKind Type, int? Input, bool Reactive, int? Meter,
            PlanValue[]? Values, bool Sum, PlanDcNeed Dc)>();
        foreach (var input in type.Inputs)
        {
            // Every input gets an active-load channel, plus a reactive one only when HasReactive
            // is set.
            formulas.Add((PlanChannelKind.Load, input.Index, false, null, null, false, PlanDcNeed.None));
            if (input.HasReactive)
                formulas.Add((PlanChannelKind.Load, input.Index, true, null, null, false, PlanDcNeed.None));
        }
        foreach (var meter in type.Meters)
        {
            // A DC meter gives three channels: power, which needs all DC sources; voltage, which
            // needs the voltmeter; and current, which needs the ammeters.
            if (meter.Kind == MeterKind.DC)
            {
                formulas.Add(MeterFormula(meter, [Quantity.P], PlanDcNeed.All));
                formulas.Add(MeterFormula(meter, [Quantity.Udc], PlanDcNeed.Voltmeter));
                formulas.Add(MeterFormula(meter, [Quantity.Idc], PlanDcNeed.Ammeters));
            }
            else
            {
                foreach (var quantities in AlternatingChannels)
                    formulas.Add(MeterFormula(meter, quantities, PlanDcNeed.None));
            }
            // THD channels come after the meter's base channels, one per quantity in
            // MeterQuantities.Thd.
            if (meter.HasThd)
                foreach (var quantity in MeterQuantities.Thd)
                    formulas.Add(MeterFormula(meter, [quantity], PlanDcNeed.None));
        }

        var tracked = ArchiveLayout.DeviceTrendChannels(type);
        // Only the counts are compared. An equal count in a different order would attach titles to
        // the wrong formulas, so both orders must be changed together.
        if (tracked.Count != formulas.Count)
            throw new InvalidOperationException($"Каналы сводки ({tracked.Count}) и формулы плана ({formulas.Count}) разошлись.");
        return tracked.Select((channel, index) =>
        {
            var (kind, input, reactive, meter, values, sum, dc) = formulas[index];
            return new PlanChannel(channel.Key, channel.Title, channel.Unit,
                kind, input, reactive, meter, values, sum, dc);
        }).ToArray();
    }

    /// <summary>
    /// Sum is true when more than one quantity is given. Quantities with no register are dropped,
    /// so Values can be shorter than the list or empty; for example, a meter lacking Uca yields two
    /// values for the line-voltage group.
    /// </summary>
    private static (PlanChannelKind, int?, bool, int?, PlanValue[]?, bool, PlanDcNeed) MeterFormula(
        MeterModel meter, Quantity[] quantities, PlanDcNeed dc) =>
        (PlanChannelKind.Meter, null, false, meter.Index,
            [.. quantities.Select(quantity => Register(meter, quantity)).OfType<PlanValue>()],
            quantities.Length > 1, dc);

    private static PlanValue? Register(MeterModel meter, Quantity quantity)
    {
        // A THD value lives in the meter's separate THD block. It is null when the meter has no
        // THD address, its type has no THD table, or the quantity is not listed.
        if (StateTexts.IsThd(quantity))
        {
            if (meter.ThdAddress is not { } block || meter.Type.Thd is not { } thd)
                return null;
            // If a quantity appears more than once in the table, the last entry wins.
            var value = thd.Values.LastOrDefault(value => value.Quantity == quantity);
            return value == null ? null : new PlanValue(block + value.Offset, thd.Type, value.Scale);
        }
        // The Fast value table is preferred, with Sec1 as fallback. The address is the meter base
        // plus offset, for example 200 + 6 = 206.
        var type = meter.Type.Fast ?? meter.Type.Sec1;
        var measured = type.Values.LastOrDefault(value => value.Quantity == quantity);
        return measured == null ? null : new PlanValue(meter.Address + measured.Offset, type.Type, measured.Scale);
    }

    private static PlanMeter Meter(DeviceTypeModel type, MeterModel meter)
    {
        // A DC meter carries only its voltmeter and ammeter source bits, with no phase order or
        // refresh tracking.
        if (meter.Dc is { } dc)
            return new PlanMeter(meter.Id, meter.Name, true, null, null, null,
                new PlanBit(dc.Voltmeter.Dword, dc.Voltmeter.Bit),
                [.. dc.Ammeters.Select(bit => new PlanBit(bit.Dword, bit.Bit))]);

        PlanRegister? phaseOrder = null;
        ushort[]? codes = null;
        // The phase order is read as U16 at the meter base plus offset. The accepted codes are
        // those defined for the four PhaseOrder states, deduplicated and sorted.
        if (meter.Type.PhaseOrderOffset is int offset)
        {
            phaseOrder = new PlanRegister(meter.Address + offset, RegisterType.U16);
            codes = [.. new[] { PhaseOrder.Error, PhaseOrder.Abc, PhaseOrder.Cba, PhaseOrder.None }
                .Select(order => type.Codes.TryGetCode(order, out var code) ? (ushort?)code : null)
                .OfType<ushort>().Distinct().Order()];
        }

        PlanRefresh? refresh = null;
        // Refresh tracking exists only when the meter has a refresh register. Its stale limit
        // comes from MeterRefresh.StaleAfter, in milliseconds.
        if (meter.RefreshAddress is int address)
            refresh = new PlanRefresh(address, meter.RefreshPerSecondAddress,
                (int)MeterRefresh.StaleAfter.TotalMilliseconds,
                ModuleEventTexts.RefreshKey(KeySlot, meter.Id),
                ModuleEventTexts.MeterStale(LabelSlot, meter.Name),
                ModuleEventTexts.MeterRefreshed(LabelSlot, meter.Name, "{seconds}"));
        return new PlanMeter(meter.Id, meter.Name, false, phaseOrder, codes, refresh, null, null);
    }

    private static PlanInput Input(LoadInputModel input)
    {
        // Steps 0..StepCount-1 index StepStates, StepActiveW and StepReactiveVar in parallel, so
        // each list needs at least StepCount entries or indexing fails.
        var steps = Enumerable.Range(0, input.StepCount).Select(step => new PlanStep(
            input.StepStates[step].Address, input.StepStates[step].Type,
            input.StepActiveW[step], input.StepReactiveVar[step])).ToArray();
        PlanRange? mask = input.HideMask is { } mask0
            ? new PlanRange(mask0.Address, mask0.RegisterCount) : null;
        PlanAuto? auto = null;
        // Auto mode always has an On value. Active is optional, and setpoints keep their
        // configured order.
        if (input.Auto is { } config)
            auto = new PlanAuto(Value(config.On),
                config.Active is { } active ? Value(active) : null,
                [.. config.Setpoints.Select(Value)]);
        return new PlanInput(input.Id, input.Name, steps, mask, auto);
    }

    /// <summary>
    /// Splits a mask into size units, each MaskUnits.Registers(unit) wide. For example, address 40,
    /// size 3, two registers per unit gives (40,2), (42,2), (44,2).
    /// </summary>
    internal static IEnumerable<(int Address, int Size)> MaskRanges(int address, int size, MaskUnit unit) =>
        Enumerable.Range(0, size).Select(index =>
            (address + index * MaskUnits.Registers(unit), MaskUnits.Registers(unit)));

    /// <summary>
    /// Matches the parameter projection in Build: code values keep scale 1.
    /// </summary>
    private static PlanValue Value(ParameterModel parameter) =>
        new(parameter.Address, parameter.RegisterType, parameter.IsCode ? 1 : parameter.Scale);

    /// <summary>
    /// The setpoint command carries the parameter's limits and its write role key, so the range can
    /// be applied when writing.
    /// </summary>
    private static PlanLoadSetpoint LoadSetpoint(ParameterModel parameter)
    {
        var (min, max) = parameter.Limits;
        return new PlanLoadSetpoint(parameter.Name, parameter.Address, parameter.RegisterType,
            parameter.Scale, parameter.Unit, min, max, ParameterRoles.ToKey(parameter.Write));
    }

    private static PlanAlarms? Alarms(DeviceTypeModel type)
    {
        // Null when the type has no alarm mask. Otherwise the mask goes with every apparatus
        // interlock bit, deduplicated by position (first kept) and sorted by position.
        if (type.Alarms is not { } alarms)
            return null;
        var bits = type.Apparatus.SelectMany(apparatus => apparatus.Interlocks).Select(interlock => interlock.Bit)
            .DistinctBy(bit => bit.Position).OrderBy(bit => bit.Position)
            .Select(bit => new PlanBit(bit.Dword, bit.Bit)).ToArray();
        return new PlanAlarms(alarms.Address, alarms.Unit == MaskUnit.Word, alarms.Dwords, bits);
    }

    /// <summary>
    /// Codes whose position is On or Off go into separate sorted, distinct lists. Codes with any
    /// other position appear in neither.
    /// </summary>
    private static PlanApparatus Apparatus(ApparatusModel apparatus) =>
        new(apparatus.Id, apparatus.Name, apparatus.StateAddress, ApparatusViews.ToKey(apparatus.Events),
            [.. apparatus.StateEnum.Values.Where(value => value.Position == ApparatusPosition.On)
                .Select(value => value.Code).Distinct().Order()],
            [.. apparatus.StateEnum.Values.Where(value => value.Position == ApparatusPosition.Off)
                .Select(value => value.Code).Distinct().Order()]);

    /// <summary>
    /// Диапазоны регистров, из которых читаются события: ступени, маски, автоматика,
    /// аварии, состояния аппаратов и режим управления.
    /// </summary>
    public static PlanRange[] EventFields(DeviceTypeModel type)
    {
        // Each step state, apparatus state and the control-mode register count as one register
        // each. Masks are split into units, and auto parameters use their Width.
        var ranges = new List<(int Address, int Count)>();
        foreach (var input in type.Inputs)
        {
            ranges.AddRange(input.StepStates.Select(slot => (slot.Address, 1)));
            if (input.HideMask is { } mask)
                ranges.AddRange(MaskRanges(mask.Address, mask.Size, mask.Unit));
            if (input.Auto is { } auto)
                foreach (var parameter in new ParameterModel?[] { auto.On, auto.Active }.OfType<ParameterModel>()
                             .Concat(auto.Setpoints))
                    ranges.Add((parameter.Address, parameter.Width));
        }
        if (type.Alarms is { } alarms)
            ranges.AddRange(MaskRanges(alarms.Address, alarms.Dwords, alarms.Unit));
        ranges.AddRange(type.Apparatus.Select(apparatus => (apparatus.StateAddress, 1)));
        ranges.Add((type.ControlModeAddress, 1));

        // Пересекающиеся диапазоны сливаются в один.
        var merged = new List<PlanRange>();
        // Negative addresses and non-positive counts are dropped before merging. Sorting by
        // address then count is what lets each range be compared only with the last merged one.
        foreach (var range in ranges.Where(range => range.Address >= 0 && range.Count > 0)
                     .Distinct().OrderBy(range => range.Address).ThenBy(range => range.Count))
        {
            // For example, (10,2), (11,3), (14,1): 11 < 12 extends to (10, max(2, 11+3-10)) =
            // (10,4); 14 < 14 fails, so (14,1) stays separate. Touching ranges are not joined.
            if (merged.Count > 0 && range.Address < merged[^1].Address + merged[^1].Count)
            {
                var last = merged[^1];
                merged[^1] = last with { Count = Math.Max(last.Count, range.Address + range.Count - last.Address) };
            }
            else
                merged.Add(new PlanRange(range.Address, range.Count));
        }
        return [.. merged];
    }

    private static PlanHeaders Headers(ModuleProfile profile, ArchiveBlock[] blocks)
    {
        // Clone is needed because RootElement stops being valid once the parsed document is
        // disposed at the end of this function.
        JsonElement Element(ArchiveHeader header)
        {
            using var document = JsonDocument.Parse(ArchiveFormat.SerializeHeader(header));
            return document.RootElement.Clone();
        }
        var type = profile.DeviceType;
        // The values source comes from the first meter's type and is null for a type with no
        // meters.
        string? source = type.Meters.Count == 0 ? null : ArchiveLayout.SourceName(type.Meters[0].Type);
        // The detail stream header carries the raw register layout: register count, byte order and
        // poll blocks.
        var detail = new ArchiveHeader
        {
            Kind = ArchiveStreamKind.DeviceDetail, StreamId = ArchiveIds.Device(KeySlot),
            Title = LabelSlot, Serial = SerialSlot, ConnectionRole = "observer", DeviceType = type.Id,
            Profile = ArchiveProfiles.ForHeader(profile), ProfileFormat = 2,
            ProfileIde = profile.IdeText, ProfileFingerprint = profile.Fingerprint,
            RegisterCount = type.RegisterCount, ByteOrder = type.ByteOrder.ToString(),
            Blocks = [.. blocks],
            ValuesSource = source,
        };
        // The summary stream shares the detail stream's id and profile. It adds the trend
        // channels, and parameter descriptions only when the type has parameters.
        var summary = new ArchiveHeader
        {
            Kind = ArchiveStreamKind.DeviceSummary, StreamId = detail.StreamId,
            Title = LabelSlot, Serial = SerialSlot, ConnectionRole = "observer",
            DeviceType = type.Id,
            Profile = detail.Profile, ProfileFormat = detail.ProfileFormat,
            ProfileIde = profile.IdeText, ProfileFingerprint = profile.Fingerprint,
            Channels = ArchiveLayout.DeviceTrendChannels(type),
            ValuesSource = source,
            Parameters = type.Parameters.Count > 0 ? ParameterTracker.Describe(type) : null,
        };
        return new PlanHeaders(Element(detail), Element(summary));
    }

    /// <summary>
    /// SHA-256 от JSON профиля в нижнем шестнадцатеричном виде.
    /// </summary>
    public static string Hash(byte[] json) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(json));
}
