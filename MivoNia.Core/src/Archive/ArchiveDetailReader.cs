/*
 * Lists the current detail archive streams in a time range and turns each stream header into
 * display parameters. It then reads those parameters' values from a record, either from a register
 * word map or from per-channel float values. Streams picks the headers and Parameters builds each
 * stream's list. Number decodes a value, and Format, NumberText and OnlineText render it. IsSingle
 * chooses the float precision that NumberText and SameValue apply, so equal comparison follows the
 * shown text.
 */
using System.Globalization;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Archive;

public static class ArchiveDetailReader
{
    public const string NoData = "нет данных";

    /// <summary>
    /// Only headers marked current are kept. The dictionary is keyed case-insensitively by stream
    /// id, and the result puts group detail streams first and then sorts by title.
    /// </summary>
    public static IReadOnlyList<ArchiveHeader> Streams(string root, DateTimeOffset from, DateTimeOffset to)
    {
        var byStream = new Dictionary<string, ArchiveHeader>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in ArchiveTrendReader.Files(root, "detail", from, to, null))
        {
            var header = ArchiveTrendReader.Header(name);
            if (header is not null && header.IsCurrent)
            {
                // A later file with the same stream id overwrites an earlier one, so the last one
                // enumerated wins.
                byStream[header.StreamId] = header;
            }
        }
        return byStream.Values
            .OrderBy(header => header.Kind == ArchiveStreamKind.GroupDetail ? 0 : 1)
            .ThenBy(header => header.Title)
            .ToArray();
    }

    /// <summary>
    /// Snapshots are never gaps. Because &amp;&amp; binds tighter than ||, the three message
    /// prefixes, compared ordinally, are only checked for Note events, while ConnectionLost always
    /// counts.
    /// </summary>
    public static bool IsGap(ArchiveRecord record)
    {
        if (!record.IsEvent)
        {
            return false;
        }
        var (kind, _, message) = record.Event();
        return kind == ArchiveEventKind.ConnectionLost ||
            kind == ArchiveEventKind.Note &&
            (message.StartsWith("Нет данных", StringComparison.Ordinal) ||
             message.StartsWith("Запись завершена", StringComparison.Ordinal) ||
             message.StartsWith("Группа изменена", StringComparison.Ordinal));
    }

    /// <summary>
    /// There are two paths. Group detail headers give one parameter per channel, carrying its
    /// index. Other headers give the described registers first, then every uncovered block word as
    /// a raw U16 value.
    /// </summary>
    public static IReadOnlyList<ArchiveParameter> Parameters(ArchiveHeader header)
    {
        var parameters = new List<ArchiveParameter>();
        if (header.Kind == ArchiveStreamKind.GroupDetail)
        {
            for (int channel = 0; channel < header.Channels.Count; channel++)
            {
                var entry = header.Channels[channel];
                var isMeasure = entry.Key.StartsWith("measure:", StringComparison.Ordinal);
                switch (entry.Key)
                {
                    case "metersOnline":
                    case "devicesOnline":
                        parameters.Add(new ArchiveParameter(
                            entry.Key,
                            entry.Key == "metersOnline" ? "Измерители на связи" : "Устройства на связи",
                            "Связь",
                            string.Empty,
                            ArchiveParameterKind.OnlineFlags,
                            Channel: channel,
                            Names: entry.Key == "metersOnline"
                                ? (header.Meters ?? new List<string>())
                                : (header.Devices ?? new List<string>())));
                        // The continue skips the generic Channel add below, so the two online
                        // counters are listed once, as flags, with an empty name list when the
                        // header has none.
                        continue;
                }
                parameters.Add(new ArchiveParameter(
                    entry.Key,
                    entry.Title,
                    isMeasure ? "Измерения" : "Нагрузка",
                    entry.Unit,
                    ArchiveParameterKind.Channel,
                    Channel: channel));
            }
            return parameters;
        }

        // Для описанных адресов сырые слова не дублируются, неописанные остаются.
        var covered = new bool[Math.Max(0, header.RegisterCount)];
        // Один адрес с разным числом регистров считается один раз.
        foreach (var register in header.Registers.DistinctBy(register => register.Key).OrderBy(register => register.Address))
        {
            // A register whose type string does not parse marks nothing covered, so its words
            // still appear as raw words.
            if (!Enum.TryParse<RegisterType>(register.Type, out var type))
            {
                continue;
            }
            // Every word the type spans is marked. For example, a two-word type at address 10
            // covers 10 and 11, so the block loop adds neither @10 nor @11.
            for (int address = register.Address; address < register.Address + RegisterTypes.Width(type) && address < covered.Length; address++)
            {
                covered[address] = true;
            }
            // Команды — не величины регистра.
            if (register.Command == true)
            {
                // Commands have already marked their words covered, so they appear neither as
                // register nor as raw word parameters.
                continue;
            }
            parameters.Add(new ArchiveParameter(
                register.Key,
                register.Title,
                string.IsNullOrWhiteSpace(register.Group) ? "Прочее" : register.Group,
                register.Unit,
                ArchiveParameterKind.Register,
                register.Address,
                type,
                register.Scale,
                register.Kind));
        }
        foreach (var block in header.Blocks)
        {
            for (int address = block.Start; address < block.Start + block.Count && address < covered.Length; address++)
            {
                if (covered[address])
                {
                    continue;
                }
                parameters.Add(new ArchiveParameter(
                    $"@{address}",
                    $"Адрес {address}",
                    "Неописанные адреса",
                    string.Empty,
                    ArchiveParameterKind.RawWord,
                    Address: address,
                    Type: RegisterType.U16));
            }
        }
        return parameters;
    }

    /// <summary>
    /// A missing or unparsable order name falls back to Order3412.
    /// </summary>
    public static ByteOrder ByteOrderOf(ArchiveHeader header)
    {
        return Enum.TryParse<ByteOrder>(header.ByteOrder, out var order) ? order : ByteOrder.Order3412;
    }

    // Число величины записи; null означает, что прочитать его нельзя.
    public static double? Number(ArchiveParameter parameter, ushort[]? map, float[]? values, ByteOrder order)
    {
        // Register and RawWord parameters read the word map at Address. Channel and OnlineFlags
        // parameters read the float array at Channel.
        switch (parameter.Kind)
        {
            case ArchiveParameterKind.Register:
                // The whole register must fit. A two-word type at address 9 in a 10-word map gives
                // null.
                if (map is null || parameter.Address + RegisterTypes.Width(parameter.Type) > map.Length)
                {
                    return null;
                }
                // Bit states are returned raw, with no scale, so Format can print them as an
                // unsigned mask.
                if (parameter.IsBits)
                {
                    // Двоичное состояние 16-битное — одно слово.
                    return parameter.Type == RegisterType.Bits16
                        ? map[parameter.Address]
                        : RegisterCodec.ToUInt32(map[parameter.Address], map[parameter.Address + 1], order);
                }
                // Scale applies only to finite results. NaN or infinity gives null, which Format
                // shows as NoData unless its F32 check caught it first.
                var number = RegisterCodec.ReadNumber(map, parameter.Address, parameter.Type, order);
                return double.IsFinite(number)
                    ? number * parameter.Scale
                    : null;
            case ArchiveParameterKind.RawWord:
                return map is not null && parameter.Address < map.Length ? map[parameter.Address] : null;
            case ArchiveParameterKind.Channel:
            case ArchiveParameterKind.OnlineFlags:
                // A NaN channel value means the channel had no data.
                return values is not null && parameter.Channel < values.Length && !float.IsNaN(values[parameter.Channel])
                    ? values[parameter.Channel]
                    : null;
        }
        return null;
    }

    /// <summary>
    /// True for values stored as 32-bit floats: every group channel and F32 registers. It selects
    /// float precision in SameValue and NumberText.
    /// </summary>
    public static bool IsSingle(ArchiveParameter parameter)
    {
        return parameter.Kind == ArchiveParameterKind.Channel ||
            parameter.Kind == ArchiveParameterKind.Register && parameter.Type == RegisterType.F32;
    }

    public static bool SameValue(double value, double target, bool single)
    {
        // Два числа одинаковы настолько, насколько одинаково то, что выводится, или то,
        // что различимо не ближе 1e-9 относительно величины
        if (single)
        {
            // Both values go through float to decimal, so ones that print alike compare equal. For
            // example, 0.1 and the double of 0.1f both become 0.1.
            var left = Seven(value);
            var right = Seven(target);
            if (left is not null && right is not null)
            {
                return left == right;
            }
        }
        // The tolerance is absolute for targets up to 1 and relative above. A target of 1000
        // allows a difference up to 1e-6.
        return Math.Abs(value - target) <= 1e-9 * Math.Max(1, Math.Abs(target));
    }

    private static decimal? Seven(double value)
    {
        // Converting a float to decimal keeps at most seven significant digits. Values above the
        // magnitude guard or not finite as float give null, so the caller falls back to the
        // tolerance test.
        return Math.Abs(value) < 7.9e+27 && float.IsFinite((float)value)
            ? (decimal)(float)value
            : null;
    }

    public static string NumberText(double value, bool single, CultureInfo culture)
    {
        // Whole doubles within 1e-9 and below 1e15 print with no decimals, for example
        // 2.0000000001 prints "2". Other values get up to six decimals, for example 3.14159265
        // gives "3.141593".
        return single && Math.Abs(value) < 7.9e+27 && float.IsFinite((float)value)
            ? ((decimal)(float)value).ToString("0.######", culture)
            : value.ToString(Math.Abs(value - Math.Round(value)) < 1e-9 && Math.Abs(value) < 1e15 ? "0" : "0.######", culture);
    }

    public static string Format(ArchiveParameter parameter, ushort[]? map, float[]? values, ByteOrder order, CultureInfo culture)
    {
        if (parameter.Kind == ArchiveParameterKind.OnlineFlags)
        {
            if (values is null || parameter.Channel >= values.Length || float.IsNaN(values[parameter.Channel]))
            {
                return NoData;
            }
            // Flags are stored as a float and truncated to long, and bit i stands for names[i].
            var flags = (long)values[parameter.Channel];
            var names = parameter.Names ?? Array.Empty<string>();
            return OnlineText(flags, names);
        }
        // This runs before Number because Number turns a non-finite float into null, which would
        // otherwise read as NoData.
        if (parameter.Kind == ArchiveParameterKind.Register && parameter.Type == RegisterType.F32 &&
            map is not null && parameter.Address + 1 < map.Length &&
            !float.IsFinite(RegisterCodec.ToSingle(map[parameter.Address], map[parameter.Address + 1], order)))
        {
            return "не число";
        }
        var number = Number(parameter, map, values, order);
        if (number is not double value)
        {
            return NoData;
        }
        if (parameter.IsBits)
        {
            // The mask is printed as a plain unsigned integer, with no decimals or scale.
            return ((uint)value).ToString(culture);
        }
        return NumberText(value, IsSingle(parameter), culture);
    }

    // Отсутствующие имена не теряются, а прямо говорят, кого сейчас не видно
    public static string OnlineText(long flags, IReadOnlyList<string> names)
    {
        var present = 0;
        var missing = new List<string>();
        for (int index = 0; index < names.Count; index++)
        {
            // Only bits below names.Count are read, so any higher set bits are ignored. Flags 5
            // with names A, B and C give "2 из 3; нет связи: B", and no names give "0 из 0".
            if ((flags & 1L << index) != 0)
            {
                present++;
            }
            else
            {
                missing.Add(names[index]);
            }
        }
        return missing.Count == 0
            ? $"{present} из {names.Count}"
            : $"{present} из {names.Count}; нет связи: {string.Join(", ", missing)}";
    }

    /// <summary>
    /// Unknown kinds fall back to the enum name.
    /// </summary>
    public static string KindText(ArchiveRecordKind kind)
    {
        return kind switch
        {
            ArchiveRecordKind.First => "первый",
            ArchiveRecordKind.Change => "изменение",
            ArchiveRecordKind.Control => "опорный",
            ArchiveRecordKind.FastBefore => "быстрое окно, до",
            ArchiveRecordKind.Fast => "быстрое окно, после",
            _ => kind.ToString(),
        };
    }
}

/// <summary>
/// Pairs a record with its header and its decoded map and values. IsData holds only for snapshot
/// records.
/// </summary>
public readonly record struct ArchiveStateItem(
    ArchiveHeader Header,
    ArchiveRecord Record,
    ushort[]? Map,
    float[]? Values,
    bool Known,
    bool Writing = false)
{
    public bool IsData => Record.IsSnapshot;
    public DateTimeOffset Time => Record.Time;
}
