/*
 * Turns archived detail streams into per-key trend values, and tells how long a sampled value may
 * be held on a chart. A decoder is chosen from the stream header: group streams map channels
 * straight to keys, while device streams decode register maps through the device type. The device
 * decoder keeps state between items, so items must be fed in order, and Reset must be called
 * before the same instance is reused. It records which register addresses feed each requested
 * input or meter, and re-decodes only the parts whose registers changed. An event record type for
 * archive events sits alongside.
 */
using System.Collections.Frozen;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Archive;

public static partial class ArchiveDetailSeries
{
    /// <summary>
    /// Ties the hold limit to the state reader's look-back window, so a gap longer than that window
    /// ends a held value.
    /// </summary>
    public static readonly TimeSpan MaxSilence = ArchiveStateReader.LookBack;

    /// <summary>
    /// Resolves the archive folder under root and passes it to the overload that takes the folder.
    /// </summary>
    public static IReadOnlyDictionary<string, List<TrendPoint>> Read(
        string root, string streamId, IReadOnlyCollection<string> keys,
        DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default, TimeProvider? clock = null)
        => Read(ArchiveFiles.Folder(root), streamId, keys, from, to, cancellationToken, clock);

    /// <summary>
    /// Returns null without a last sample. If a next sample exists, the value holds to `to` when
    /// the gap is within MaxSilence, otherwise only to `last`. With no next sample and no active
    /// writer it ends at `last`. With an active writer it ends at the earliest of now, last plus
    /// MaxSilence, and to. Example with a five-minute limit: last 10:00, next 10:07 gives 10:00.
    /// </summary>
    internal static DateTimeOffset? HeldUntil(
        DateTimeOffset? last, DateTimeOffset? next, bool writing, DateTimeOffset to, DateTimeOffset now)
    {
        if (last is not { } prev) return null;
        if (next is { } after) return after - prev <= MaxSilence ? to : prev;
        if (!writing) return prev;
        var quiet = prev + MaxSilence;
        var current = now < quiet ? now : quiet;
        return current < to ? current : to;
    }

    /// <summary>
    /// Yields key/value pairs for one archived state item; Reset clears per-stream state before a
    /// new pass.
    /// </summary>
    private abstract class Decoder
    {
        public abstract IEnumerable<(string Key, double? Value)> Values(ArchiveStateItem item);
        public virtual void Reset() { }

        /// <summary>
        /// Device streams get a decoder only when the profile's device type has the same register
        /// count as the header; kinds other than group and device detail get none.
        /// </summary>
        public static Decoder? Create(ArchiveHeader header, IReadOnlyCollection<string> keys)
        {
            if (header.Kind == ArchiveStreamKind.GroupDetail) return new GroupDecoder(header, keys);
            if (header.Kind != ArchiveStreamKind.DeviceDetail) return null;
            var type = ArchiveProfiles.DeviceType(header);
            return type is null || type.RegisterCount != header.RegisterCount
                ? null : DeviceDecoderState.Create(type, header, keys);
        }
    }

    private sealed class GroupDecoder(ArchiveHeader header, IReadOnlyCollection<string> keys) : Decoder
    {
        public override IEnumerable<(string Key, double? Value)> Values(ArchiveStateItem item)
        {
            // Keeps only the requested keys that appear among the decoded channels, in the
            // caller's order; a value may be null.
            var values = ArchiveLayout.GroupTrendValues(header.Channels, item.Values);
            return keys.Where(values.ContainsKey).Select(key => (key, values[key]));
        }
    }

    private sealed class DeviceDecoderState : Decoder
    {
        private readonly DeviceTypeModel type;
        private readonly ArchiveHeader header;
        private readonly Part[] parts;
        private readonly (string Key, int Part, int Channel)[] columns;
        /// <summary>
        /// For each register address, a bitmask of the parts that read it.
        /// </summary>
        private readonly ulong[] depends;
        private readonly bool broken;
        /// <summary>
        /// Last result, returned again unchanged when an item touches no part.
        /// </summary>
        private (string Key, double? Value)[]? last;
        /// <summary>
        /// Parts to decode on the next item whatever it touches; all ones, so the first item
        /// decodes everything.
        /// </summary>
        private ulong pending = ulong.MaxValue;
        private readonly (string Id, int Address)[] refreshMeters;
        /// <summary>
        /// Last refresh counter seen for each meter, used to drop meter values that were not
        /// refreshed.
        /// </summary>
        private readonly Dictionary<string, ushort> lastCounters = new(StringComparer.Ordinal);

        /// <summary>
        /// Exactly one of Input or Meter is set; Values holds that part's trend channels.
        /// </summary>
        private sealed record Part(LoadInputModel? Input, MeterModel? Meter, double?[] Values);

        private DeviceDecoderState(DeviceTypeModel type, ArchiveHeader header,
            Part[] parts, (string Key, int Part, int Channel)[] columns)
        {
            this.type = type; this.header = header; this.parts = parts; this.columns = columns;
            depends = new ulong[type.RegisterCount];
            for (var part = 0; part < parts.Length; part++) Mark(parts[part], Bit(part));
            // Refresh checks run only for meters whose refresh address lies inside the register
            // map and that have a requested column.
            refreshMeters = type.Meters
                .Where(meter =>
                    meter.RefreshAddress is { } address && address < type.RegisterCount
                    && columns.Any(column => MeterOf(column.Key) == meter.Id))
                .Select(meter => (meter.Id, meter.RefreshAddress!.Value)).ToArray();
            try
            {
                // A trial decode of an all-zero map; if the type cannot decode, broken is set and
                // every column later yields null.
                var snapshot = new RegisterSnapshot(new ushort[type.RegisterCount], header.Created, TimeSpan.Zero, 0);
                DeviceDecoder.Decode(type, snapshot);
            }
            catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
            {
                broken = true;
            }
        }

        public static DeviceDecoderState? Create(
            DeviceTypeModel type, ArchiveHeader header, IReadOnlyCollection<string> keys)
        {
            var trend = ArchiveLayout.DeviceTrend(type);
            var parts = new List<Part>();
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            var columns = new List<(string, int, int)>();
            foreach (var key in keys)
            {
                var column = trend.FindIndex(item => item.Key == key);
                // Only keys with three colon-separated segments and role "input" or "meter" that
                // exist in the trend are kept.
                if (column < 0 || key.Split(':') is not [var role and ("input" or "meter"), var id, var _])
                    continue;
                var prefix = role + ":" + id + ":";
                if (!index.TryGetValue(prefix, out var part))
                {
                    // An input holds one channel, or two when it has reactive power; an unknown id
                    // skips the key without creating a part.
                    if (role == "input" && type.Inputs.FirstOrDefault(item => item.Id == id) is { } input)
                        parts.Add(new(input, null, new double?[input.HasReactive ? 2 : 1]));
                    else if (role == "meter" && type.Meters.FirstOrDefault(item => item.Id == id) is { } meter)
                        parts.Add(new(null, meter, new double?[ArchiveLayout.TrendCount(meter)]));
                    else continue;
                    index[prefix] = part = parts.Count - 1;
                }
                // Channel is the offset from the first trend column with the same prefix: prefix
                // starting at column 4 and key at column 6 gives channel 2.
                columns.Add((key, part, column - trend.FindIndex(item => item.Key.StartsWith(
                    prefix, StringComparison.Ordinal))));
            }
            return columns.Count == 0 ? null
                : new(type, header, [.. parts], [.. columns]);
        }

        public override void Reset() { last = null; pending = ulong.MaxValue; lastCounters.Clear(); }

        public override IEnumerable<(string Key, double? Value)> Values(ArchiveStateItem item)
        {
            // A full-device record touches every part; otherwise only parts that depend on the
            // record's written slices, plus any pending ones.
            var touched = pending | (item.Record.IsFullDevice ? ulong.MaxValue : Touched(item.Record));
            // The cached array itself is returned and stored when nothing changed.
            var current = last = touched == 0 && last is not null ? last : Decode(item.Map, item.Record, touched);
            if (refreshMeters.Length == 0) return current;
            var map = item.Map;
            List<string>? repeated = null;
            foreach (var (id, address) in refreshMeters)
            {
                var counter = map[address];
                // The first counter seen for a meter is only stored; an unchanged counter
                // afterwards marks that meter's columns for removal.
                if (lastCounters.TryGetValue(id, out var previous) && previous == counter)
                    (repeated ??= new()).Add(id);
                else lastCounters[id] = counter;
            }
            return repeated is null ? current
                : current.Where(column => MeterOf(column.Key) is not { } meter || !repeated.Contains(meter));
        }

        private static string? MeterOf(string key) =>
            key.Split(':') is ["meter", var id, ..] ? id : null;

        private ulong Touched(ArchiveRecord record)
        {
            // Addresses past the register count are ignored.
            ulong bits = 0;
            foreach (var (start, count, _) in record.DeviceSlices(header))
                for (var address = start; address < start + count && address < depends.Length; address++)
                    bits |= depends[address];
            return bits;
        }

        /// <summary>
        /// Parts from index 63 on share bit 63, so touching any of them decodes them all.
        /// </summary>
        private static ulong Bit(int part) => 1UL << Math.Min(part, 63);

        private (string Key, double? Value)[] Decode(ushort[] map, ArchiveRecord record, ulong touched)
        {
            // Untouched parts keep their earlier values in their buffers.
            pending = 0;
            if (!broken)
                try
                {
                    var snapshot = new RegisterSnapshot(map, record.Time, record.ReadDuration, 0);
                    uint[]? alarms = null;
                    for (var part = 0; part < parts.Length; part++)
                        if ((touched & Bit(part)) == 0) continue;
                        else
                        {
                            var current = parts[part];
                            Array.Clear(current.Values);
                            if (current.Input is { } input)
                            {
                                var (powerP, powerQ) = DeviceDecoder.OnPower(type, input, map);
                                ArchiveLayout.WriteInputTrend(input, powerP, powerQ, current.Values, 0);
                            }
                            else if (current.Meter is { } meter)
                            {
                                // Alarm words are read at most once per item and shared by all DC
                                // meters; other meters get an empty set.
                                var meterAlarms = meter.Dc is null ? [] : alarms ??= DeviceDecoder.AlarmWords(type, snapshot);
                                ArchiveLayout.WriteMeterTrend(meter,
                                    DeviceDecoder.Meter(type, meter, snapshot, meterAlarms, null), current.Values, 0);
                            }
                        }
                }
                catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
                {
                    // A failed decode empties every part and forces a full decode on the next
                    // item.
                    foreach (var part in parts) Array.Clear(part.Values);
                    pending = ulong.MaxValue;
                }
            // A new array is built in requested column order from the part buffers.
            var result = new (string Key, double? Value)[columns.Length];
            for (var index = 0; index < result.Length; index++)
            {
                var (key, part, channel) = columns[index];
                result[index] = (key, parts[part].Values[channel]);
            }
            return result;
        }

        private void Mark(Part part, ulong bit)
        {
            if (part.Input is { } input)
                foreach (var slot in input.StepStates) Set(slot.Address, 1, bit);
            if (part.Meter is not { } meter) return;
            // A meter claims at least one register even when its value type reports size zero.
            Set(meter.Address, Math.Max(1, meter.Type.Size), bit);
            if (meter.ThdRange is { } thd) Set(thd.Start, thd.Count, bit);
            // DC meters also depend on the alarm block because their decode reads alarm words.
            if (meter.Dc is not null && type.Alarms is { } alarms) Set(alarms.Address, alarms.RegisterCount, bit);
        }

        private void Set(int start, int count, ulong bit)
        {
            // Negative starts are clipped to zero and the range is cut off at the register count.
            for (var address = Math.Max(0, start); address < start + count && address < depends.Length; address++)
                depends[address] |= bit;
        }
    }
}

public sealed record ArchiveEventRecord(
    DateTimeOffset Time, string StreamId, string StreamTitle, ArchiveEventKind Reason,
    string Key, string Text, IReadOnlyDictionary<string, string>? Fields = null)
{
    public bool IsFromDevice => ArchiveIds.IsDevice(StreamId);
    /// <summary>
    /// Returns an empty string when there are no fields or the name is absent.
    /// </summary>
    public string Field(string name) => Fields is not null && Fields.TryGetValue(name, out var value) ? value : string.Empty;
}
