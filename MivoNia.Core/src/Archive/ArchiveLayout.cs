/*
 * Defines in one place how the archive lays out columns and trends for devices, meters and groups:
 * the order of the channels, their keys, captions and units. DeviceTrend declares the channels for
 * each control input and meter. DeviceTrendValues fills a double?[] in that same order by passing
 * a running offset through WriteInputTrend and WriteMeterTrend, and both rely on WriteTrend for
 * the fixed meter axes. For groups, GroupDetailChannels defines detail columns that carry raw
 * meter quantities under the measure: prefix, and GroupTrendValues folds such a row back into
 * trend keys through the same WriteTrend. The order of the static arrays is the contract, because
 * WriteTrend writes by fixed offsets that must match them.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;

namespace MivoNia.Core.Archive;
/// <summary>
/// Единая раскладка архива: какие величины пишутся для устройств, измерителей и групп и под какими именами.
///
/// Один источник и для записи, и для чтения: порядок семейств, названия величин, подписи колонок и набор
/// трендов.
/// </summary>
public static class ArchiveLayout {
    const string SetTitle = "Задано";
    const string SetReactiveTitle = "Задано Q";
    public const int MaxFlags = 24;
    /// <summary>
    /// Marks detail columns that hold raw meter quantities. GroupTrendValues strips the prefix to
    /// parse the quantity and reuses it for the folded trend keys.
    /// </summary>
    const string MeasurePrefix = "measure:";
    /// <summary>
    /// DC trend axes, which must stay in the order of the three writes in WriteTrend's DC branch:
    /// P, Udc, Idc.
    /// </summary>
    static readonly (string Key, string Title, string Unit)[] DcTrendQuantities = [
        ("p", "P", "кВт"),
        (StateTexts.ToKey(Quantity.Udc), StateTexts.ToCaption(Quantity.Udc), StateTexts.ToUnit(Quantity.Udc)),
        (StateTexts.ToKey(Quantity.Idc), StateTexts.ToCaption(Quantity.Idc), StateTexts.ToUnit(Quantity.Idc))];
    /// <summary>
    /// AC trend axes, 17 in all: eight aggregates at offsets 0 to 7, then nine phase values from
    /// offset 8. Reordering this array without changing WriteTrend puts values under the wrong
    /// keys.
    /// </summary>
    static readonly (string Key, string Title, string Unit)[] TrendQuantities = [
        ("p", "P", "кВт"), ("q", "Q", "квар"), ("s", "S", "кВА"), ("uLine", "Uл", "В"), ("uPhase", "Uф", "В"),
        ("i", "Iсред", "А"), ("f", "f", "Гц"), ("pf", "cos φ", ""),
        (StateTexts.ToKey(Quantity.Uab), "Uab", "В"), (StateTexts.ToKey(Quantity.Ubc), "Ubc", "В"),
        (StateTexts.ToKey(Quantity.Uca), "Uca", "В"), (StateTexts.ToKey(Quantity.Ua), "Ua", "В"),
        (StateTexts.ToKey(Quantity.Ub), "Ub", "В"), (StateTexts.ToKey(Quantity.Uc), "Uc", "В"),
        (StateTexts.ToKey(Quantity.Ia), "Ia", "А"), (StateTexts.ToKey(Quantity.Ib), "Ib", "А"),
        (StateTexts.ToKey(Quantity.Ic), "Ic", "А")
    ];
    /// <summary>
    /// Must equal the phase tail of TrendQuantities, because WriteTrend writes these quantities by
    /// position from offset 8.
    /// </summary>
    static readonly Quantity[] TrendPhases = [Quantity.Uab, Quantity.Ubc, Quantity.Uca,
        Quantity.Ua, Quantity.Ub, Quantity.Uc, Quantity.Ia, Quantity.Ib, Quantity.Ic];
    /// <summary>
    /// THD axes go after a meter's regular axes when HasThd is set. Because they are built from
    /// MeterQuantities.Thd, their count and order match the loop in WriteMeterTrend.
    /// </summary>
    static readonly (string Key, string Title, string Unit)[] ThdTrendQuantities = MeterQuantities.Thd
        .Select(quantity => (StateTexts.ToKey(quantity), StateTexts.ToCaption(quantity), StateTexts.ToUnit(quantity)))
        .ToArray();
    /// <summary>
    /// GroupStateChannels inserts optional reactive columns after entries 0 and 1, so these two
    /// must stay installed and available.
    /// </summary>
    static readonly (string Key, string Caption, string Unit)[] GroupState = [
        ("installed", "Задано", "кВт"), ("available", "Доступно", "кВт"), ("auto", "Режим АВТО", ""),
        ("meters", "Измерителей доступно", ""), ("metersOnline", "Измерители на связи (флаги)", ""),
        ("devicesOnline", "Устройства на связи (флаги)", "")
    ];
    /// <summary>
    /// A null, empty or whitespace serial gives the bare name; otherwise name "Unit" with serial
    /// "42" gives "Unit №42".
    /// </summary>
    public static string DeviceLabel(DeviceModel device)
        => string.IsNullOrWhiteSpace(device.Serial) ? device.Name : $"{device.Name} №{device.Serial}";
    /// <summary>Число точек тренда на один измеритель.</summary>
    public static int TrendPerMeter => TrendQuantities.Length;
    /// <summary>Точек тренда на измеритель заданного типа.</summary>
    public static int TrendCount(MeterKind kind)
        => kind == MeterKind.DC ? DcTrendQuantities.Length : TrendQuantities.Length;
    /// <summary>Точек тренда на конкретный измеритель: число зависит от типа, а у панельного с
    /// гармоническими — ещё и от числа гармоник.</summary>
    public static int TrendCount(MeterModel meter)
        => TrendCount(meter.Kind) + (meter.HasThd ? ThdTrendQuantities.Length : 0);
    /// <summary>
    /// Источник данных для колонок: быстрые показания, а без них — секундные.
    /// </summary>
    public static PowerValues? Source(MeterReading reading) => reading.Fast ?? reading.Sec1;
    /// <summary>
    /// Type-level counterpart of Source: "fast" when the meter type declares fast values, otherwise
    /// "sec1".
    /// </summary>
    public static string SourceName(MeterTypeModel type) => type.Fast != null ? "fast" : "sec1";
    /// <summary>Тренды устройства: по ключам «input:{id}:on[Q]» и «meter:{id}[:показатель]».</summary>
    /// <param name="type">Типизированная модель устроства</param>
    /// <returns>Коллекция трендов <see cref="TrendChannel"/></returns>
    public static List<TrendChannel>
        DeviceTrend(DeviceTypeModel type)
    {
        var channels = new List<TrendChannel>();
        foreach (var input in type.Inputs) {
            // showPart is true only with more than one input, so the caption of a single input
            // leaves out the input name.
            channels.Add(
                new TrendChannel($"input:{input.Id}:on", input.Name, SetTitle, "кВт", type.Inputs.Count > 1));
            // The Q channel comes right after its input's P channel, the same pairing that
            // WriteInputTrend writes.
            if (input.HasReactive)
                channels.Add(new TrendChannel($"input:{input.Id}:onQ", input.Name, SetReactiveTitle, "квар",
                    type.Inputs.Count > 1));
        }

        foreach (var meter in type.Meters) {
            // Keys become "meter:{id}:{axis}", and THD channels follow all regular axes of the
            // same meter, matching WriteMeterTrend.
            channels.AddRange(MeterChannels($"meter:{meter.Id}", meter.Name, type.Meters.Count > 1, meter.Kind));
            if (meter.HasThd)
                channels.AddRange(ThdTrendQuantities.Select(item => new TrendChannel($"meter:{meter.Id}:{item.Key}",
                    meter.Name, item.Title, item.Unit, type.Meters.Count > 1)));
        }

        return channels;
    }
    public static List<ArchiveChannel> DeviceTrendChannels(DeviceTypeModel type) => ToArchive(DeviceTrend(type));
    /// <summary>
    /// Doubles from the current device shaped exactly as <see cref="DeviceTrend"/> declares them.
    /// Reactive power is part of a control input only when the source register family publishes it,
    /// and <see cref="DeviceData.Inputs"/> follows the same device type rows by index.
    /// </summary>
    public static double?[] DeviceTrendValues(DeviceTypeModel type, DeviceData data) {
        // The length equals DeviceTrend's channel count: one per input, one more per reactive
        // input, plus TrendCount for each meter. Two inputs, one of them reactive, and one AC
        // meter without THD give 2 + 1 + 17 = 20.
        double?[] values = new double?[
            type.Inputs.Count +
            type.Inputs.Count(input => input.HasReactive) +
            type.Meters.Sum(TrendCount)];
        int offset = 0;
        foreach (var input in type.Inputs) {
            // Readings are looked up by the model's Index, not by the input's position in
            // type.Inputs.
            var source = data.Inputs[input.Index];
            offset = WriteInputTrend(input, source.OnActiveW, source.OnReactiveVar, values, offset);
        }

        // Each writer returns the next free offset, which keeps the meters packed in declaration
        // order.
        foreach (var meter in type.Meters) offset = WriteMeterTrend(meter, data.Meters[meter.Index], values, offset);
        return values;
    }
    internal static int WriteInputTrend(LoadInputModel input, long onActiveW, long onReactiveVar,
        double?[] target, int offset) {
        // Converts W and var to kW and kvar, so 1500 W becomes 1.5.
        target[offset++] = onActiveW / 1000.0;
        if (input.HasReactive) target[offset++] = onReactiveVar / 1000.0;
        return offset;
    }
    internal static int WriteMeterTrend(MeterModel meter, MeterReading reading, double?[] target, int offset) {
        // When Usable is null, WriteTrend writes nothing and THD is skipped, so those slots stay
        // null.
        var values = reading.Usable;
        WriteTrend(values, meter.Kind, target, offset);
        if (meter.HasThd && values != null)
            for (int i = 0; i < MeterQuantities.Thd.Count; i++)
                target[offset + TrendCount(meter.Kind) + i] = values[MeterQuantities.Thd[i]];
        // The offset still advances by the full TrendCount(meter) even without a reading, which
        // keeps later meters aligned.
        return offset + TrendCount(meter);
    }
    /// <summary>
    /// The writable and command flags become true or null; a false value is stored as null.
    /// </summary>
    public static List<ArchiveRegister> Registers(DeviceTypeModel type) => [
        .. type.Registers.Select(register => new ArchiveRegister(register.Key, register.Title, register.Address,
            register.Type.ToString(), register.Scale, register.Unit, register.Group, register.Kind.ToString(),
            register.Writable ? true : null, register.Role == RegisterRole.Command ? true : null))];
    public static List<(string Key, string Caption, string Unit)> GroupStateChannels(
        IReadOnlyList<LoadKind>? kinds) {
        // Null kinds count as a purely active group.
        kinds ??= [LoadKind.Active];
        // The resulting order is installed, [installedQ], available, [availableL], [availableC],
        // then the remaining GroupState entries.
        var channels = new List<(string, string, string)> { GroupState[0] };
        // Реактивная нагрузка полезна только там, где реально есть реактивные загрузки:
        // в активно-резистивной группе колонка installedQ всегда была бы нулевой.
        if (kinds.Any(kind => kind.IsReactive())) channels.Add(("installedQ", SetReactiveTitle, "квар"));
        channels.Add(GroupState[1]);
        if (kinds.Contains(LoadKind.Inductive)) channels.Add(("availableL", "Доступно Q", "квар(L)"));
        if (kinds.Contains(LoadKind.Capacitive)) channels.Add(("availableC", "Доступно Q", "квар(C)"));
        channels.AddRange(GroupState.Skip(2));
        return channels;
    }
    public static List<ArchiveChannel> GroupDetailChannels(IReadOnlyList<LoadKind>? kinds = null,
        MeterKind meterKind = MeterKind.AC) {
        // Detail columns are the group state columns followed by every quantity of
        // MeterQuantities.Of(meterKind), keyed measure:{key}.
        var channels = GroupStateChannels(kinds).Select(item => new ArchiveChannel(item.Key, item.Caption, item.Unit))
            .ToList();
        channels.AddRange(MeterQuantities.Of(meterKind)
            .Select(quantity => new ArchiveChannel(MeasurePrefix + StateTexts.ToKey(quantity),
                StateTexts.ToCaption(quantity), StateTexts.ToUnit(quantity))));
        return channels;
    }
    public static List<TrendChannel> GroupTrend(IReadOnlyList<LoadKind>? kinds = null, MeterKind meterKind = MeterKind.AC) {
        var channels = new List<TrendChannel>
            { new("installed", "Нагрузка", SetTitle, "кВт", false) };
        // Unlike GroupStateChannels, null kinds are not defaulted here and simply add no
        // installedQ channel.
        if (kinds is not null && kinds.Any(kind => kind.IsReactive())) channels.Add(new TrendChannel("installedQ", "Нагрузка", SetReactiveTitle, "квар", false));
        // Meter axes are keyed "measure:{axis}", the same keys that GroupTrendValues produces.
        channels.AddRange(MeterChannels("measure", "Измерения", false, meterKind));
        return channels;
    }
    public static List<ArchiveChannel> GroupTrendChannels(IReadOnlyList<LoadKind>? kinds = null,
        MeterKind meterKind = MeterKind.AC)
        => ToArchive(GroupTrend(kinds, meterKind));
    /// <summary>
    /// Значения тренда группы из детализированной строки: величины измерителя собираются по ключам
    /// с префиксом measure: и сводятся к осям тренда, остальные колонки переносятся как есть.
    /// </summary>
    /// <param name="detailChannels">Колонки детализации, см. <see cref="GroupDetailChannels"/>.</param>
    /// <param name="detail">Детализированные значения.</param>
    /// <returns>Значения тренда по ключам каналов.</returns>
    public static Dictionary<string, double?> GroupTrendValues(IReadOnlyList<ArchiveChannel> detailChannels, float[] detail) {
        var result = new Dictionary<string, double?>(StringComparer.Ordinal);
        // Indexed by (int)Quantity; any quantity missing from the row stays null.
        var quantities = new double?[PowerValues.Count];
        var meterKind = MeterKind.AC;
        // Stops at the shorter of the two inputs, so the result has no entry for columns past the
        // end of a short row.
        for (int i = 0; i < detailChannels.Count && i < detail.Length; i++) {
            string key = detailChannels[i].Key;
            // NaN in the stored float row means no value and becomes null.
            double? value = float.IsNaN(detail[i]) ? null : detail[i];
            if (!key.StartsWith(MeasurePrefix, StringComparison.Ordinal)) result[key] = value;
            else if (StateTexts.TryParseQuantity(key[MeasurePrefix.Length..], out var quantity)) {
                quantities[(int)quantity] = value;
                // A single direct-current quantity switches the whole fold to the three DC axes.
                if (StateTexts.IsDirectCurrent(quantity)) meterKind = MeterKind.DC;
            }
        }
        var measured = new double?[TrendCount(meterKind)];
        WriteTrend(new PowerValues(quantities), meterKind, measured, 0);
        var positions = meterKind == MeterKind.DC ? DcTrendQuantities : TrendQuantities;
        // An AC row yields 17 measure:{axis} keys and a DC row yields three, in the order
        // GroupTrend declares them.
        for (int i = 0; i < positions.Length; i++) result[MeasurePrefix + positions[i].Key] = measured[i];
        return result;
    }
    static IEnumerable<TrendChannel> MeterChannels(string keyPrefix, string part, bool showPart,
        MeterKind kind)
        => (kind == MeterKind.DC ? DcTrendQuantities : TrendQuantities).Select(item => new TrendChannel($"{keyPrefix}:{item.Key}",
            part, item.Title, item.Unit, showPart));
    /// <summary>
    /// The archive caption joins part and title with " · ", for example "Измерения · P".
    /// </summary>
    static List<ArchiveChannel> ToArchive(IEnumerable<TrendChannel> channels) => [.. channels.Select(channel => new ArchiveChannel(channel.Key, channel.Part + " · " + channel.Title, channel.Unit))];
    /// <summary>
    /// Writes the trend axes for <paramref name="values"/>.
    /// </summary>
    /// <param name="target">Target.</param>
    /// <param name="offset">Offset.</param>
    /// <param name="values">Values.</param>
    /// <param name="kind">Kind.</param>
    public static void WriteTrend(PowerValues? values, MeterKind kind, double?[] target, int offset) {
         // With null values the target slots are left untouched, so callers keep their preset
         // nulls.
         if (values == null) return;
        if (kind == MeterKind.DC) {
            target[offset] = values.P;
            target[offset + 1] = values[Quantity.Udc];
            target[offset + 2] = values[Quantity.Idc];
            return;
        }
        target[offset] = values.P;
        target[offset + 1] = values.Q;
        target[offset + 2] = values.S;
        // Line, phase and current averages use only the phases that have values.
        target[offset + 3] = Average(values[Quantity.Uab], values[Quantity.Ubc], values[Quantity.Uca]);
        target[offset + 4] = Average(values[Quantity.Ua], values[Quantity.Ub], values[Quantity.Uc]);
        target[offset + 5] = Average(values[Quantity.Ia], values[Quantity.Ib], values[Quantity.Ic]);
        target[offset + 6] = values.F;
        target[offset + 7] = values.PF;
        for (int i = 0; i < TrendPhases.Length; i++) target[offset + 8 + i] = values[TrendPhases[i]];
    }
    /// <summary>
    /// Missing values are ignored: (230, null, 232) gives 231, and when all are null the result is
    /// null, not 0.
    /// </summary>
    static double? Average(params double?[] values) {
        double sum = 0;
        int count = 0;
        foreach (double? value in values)
            if (value.HasValue) {
                sum += value.GetValueOrDefault();
                count++;
            }
        return count == 0 ? null : sum / count;
    }
}
