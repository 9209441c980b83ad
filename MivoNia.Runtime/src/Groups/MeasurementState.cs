/*
 * Merges the readings of a group's meters into one measurement snapshot. GroupMeasurement.Compute
 * asks each meter why it is unavailable, given its device's runtime state, and keeps the ones with
 * no reason. It then picks a reference meter and sums additive quantities over the kept meters,
 * while non-additive quantities, phase order and wiring text come from the reference. The
 * resulting MeasurementState records how many meters counted and which ones, describes the source,
 * and warns about any that were left out.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Groups;

public sealed record MeasurementState(
    MeasurementMode Mode,
    /// <summary>Сколько измерителей зачтено в сумму среди всех назначенных.</summary>
    int Available,
    int Total,
    MeterSource? Reference,
    PowerValues Sec1,
    PowerValues? Fast,
    PhaseOrder PhaseOrder,
    string WiringText,
    string SourceText,
    string? Warning)
{
    public bool HasData => Available > 0;

    /// <summary>Часть измерителей группы не дала данных: числа — по зачтённым, но это не группа целиком.</summary>
    public bool IsPartial => Available > 0 && Available < Total;

    /// <summary>
    /// Compute fills this with the meters that counted. States built with the constructor alone
    /// keep the empty default, so IsAvailable is false for every meter there.
    /// </summary>
    public IReadOnlyList<MeterSource> AvailableMeters { get; init; } = Array.Empty<MeterSource>();

    public bool IsAvailable(MeterSource meter) => AvailableMeters.Contains(meter);
}

public sealed class GroupMeasurement
{
    private readonly MeterSource? configuredReference;

    internal GroupMeasurement(MeasurementMode mode, IReadOnlyList<MeterSource> meters, MeterSource? reference)
    {
        Mode = mode;
        Meters = meters;
        // Falls back to the first meter. It stays null only when no reference is passed and the
        // list is empty.
        configuredReference = reference ?? meters.FirstOrDefault();
    }

    public MeasurementMode Mode { get; }
    public IReadOnlyList<MeterSource> Meters { get; }

    /// <summary>
    /// An empty group reports AC.
    /// </summary>
    public MeterKind Kind => Meters.Count > 0 ? Meters[0].Meter.Kind : MeterKind.AC;

    public bool IsDirectCurrent => Kind == MeterKind.DC;

    /// <summary>
    /// Uses the configured reference, not the one Compute picks when that meter is unavailable. It
    /// is null when the meter has no DC settings.
    /// </summary>
    public double? NominalVoltage => configuredReference?.Meter.Dc?.NominalVoltage;

    public MeasurementState Compute() => Compute(static device => device.State);

    public MeasurementState Compute(Func<IDeviceLink, DeviceRuntimeState> stateOf)
    {
        // Available and Total are both zero here, so HasData and IsPartial are false.
        if (Mode == MeasurementMode.None || Meters.Count == 0)
        {
            return new
                MeasurementState(Mode, 0, 0, null, PowerValues.Empty, null, PhaseOrder.NoData, "—", "Измерители не назначены", null);
        }

        // Caches the state per device, so meters that share a device are read once per call and
        // see the same state.
        var states = new Dictionary<IDeviceLink, DeviceRuntimeState>();
        DeviceRuntimeState StateOf(MeterSource meter)
        {
            if (!states.TryGetValue(meter.Device, out var state))
            {
                states[meter.Device] = state = stateOf(meter.Device);
            }
            return state;
        }

        // Aligned by index with Meters. A null entry means the meter counts.
        var reasons = Meters.Select(meter => meter.UnavailabilityOf(StateOf(meter))).ToArray();
        var available = Meters
            .Where((_, index) => reasons[index] is null)
            .ToArray();

        if (available.Length == 0)
        {
            // Only a single-meter group names the reason in the warning.
            var reason = Meters.Count == 1 ? "Измеритель недоступен: " + reasons[0] + "." : "Нет доступных измерителей группы.";
            return new MeasurementState(Mode, 0, Meters.Count, null, PowerValues.Empty, null, PhaseOrder.NoData, "—", "Нет доступных измерителей", reason);
        }

        var selectedReference = SelectReference(available);
        var referenceReading = selectedReference.ReadingOf(StateOf(selectedReference));

        var sec1Items = available.Select(meter => meter.ReadingOf(StateOf(meter))).ToArray();
        var sec1 = Combine(
            sec1Items.Select(reading => reading.Sec1).ToArray(),
            referenceReading.Sec1);

        // Fast values are combined only when every counted meter has them. If one is missing, Fast
        // is null for the whole group.
        PowerValues? fast = sec1Items.All(reading => reading.Fast is not null)
            ? Combine(sec1Items.Select(reading => reading.Fast!).ToArray(), referenceReading.Fast!)
            : null;

        string? warning = null;
        if (available.Length < Meters.Count)
        {
            var unavailable = Meters
                .Select((meter, index) => (meter, reason: reasons[index]))
                .Where(item => item.reason is not null)
                .Select(item => $"«{item.meter.Meter.Name}» ({item.reason})");
            // For example, with 2 of 3 meters counted, the text reads "доступно 2 из 3" and lists
            // the missing meter with its reason.
            warning = $"Частичные измерения: доступно {available.Length} из {Meters.Count}. " +
                      $"Недоступны: {string.Join(", ", unavailable)}.";
        }

        var source = available.Length == 1
            ? selectedReference.Title
            : $"Сумма {available.Length} из {Meters.Count} измерителей, опорный — {selectedReference.Meter.Name}";

        // PhaseOrder and the wiring text come from the same reference reading.
        return new MeasurementState(Mode, available.Length, Meters.Count,
            selectedReference, sec1, fast, referenceReading.PhaseOrder, referenceReading.WiringText, source, warning)
        { AvailableMeters = available };
    }

    /// <summary>
    /// Keeps the configured reference if it counted. Otherwise it scans Meters cyclically, starting
    /// just after the configured meter. Example: with A, B, C, configured B and C unavailable,
    /// offset 1 gives C and offset 2 gives A, so A is returned.
    /// </summary>
    private MeterSource SelectReference(IReadOnlyList<MeterSource> available)
    {
        if (configuredReference is not null && available.Contains(configuredReference))
        {
            return configuredReference;
        }

        // A start of -1 makes offset 1 land on index 0, so the scan begins at the first meter.
        var start = configuredReference is null ? -1 : IndexOf(configuredReference);
        for (var offset = 1; offset <= Meters.Count; offset++)
        {
            var candidate = Meters[(start + offset + Meters.Count) % Meters.Count];
            if (available.Contains(candidate))
            {
                return candidate;
            }
        }
        return available[0];
    }

    /// <summary>
    /// Matches by reference identity, not by Equals.
    /// </summary>
    private int IndexOf(MeterSource meter)
    {
        for (var index = 0; index < Meters.Count; index++)
        {
            if (ReferenceEquals(Meters[index], meter))
            {
                return index;
            }
        }
        return -1;
    }

    private static readonly Quantity[] Quantities = Enum.GetValues<Quantity>();

    /// <summary>
    /// A single source is returned unchanged, PF included. Otherwise, additive quantities are
    /// summed and become null if any source lacks a value; all others are copied from the
    /// reference. Example: P of 3 and 5 gives 8, S of 4 and 6 gives 10, so PF becomes 0.8.
    /// </summary>
    private static PowerValues Combine(IReadOnlyList<PowerValues> sources, PowerValues reference)
    {
        if (sources.Count == 1)
        {
            return sources[0];
        }

        // Sized by PowerValues.Count and indexed by each Quantity's integer value.
        var results = new double?[PowerValues.Count];
        foreach (var quantity in Quantities)
        {
            if (StateTexts.IsAdditive(quantity))
            {
                var sum = 0.0;
                var complete = true;
                foreach (var source in sources)
                {
                    if (source[quantity] is { } value)
                    {
                        sum += value;
                    }
                    else
                    {
                        complete = false;
                    }
                }
                results[(int)quantity] = complete ? sum : null;
            }
            else
            {
                results[(int)quantity] = reference[quantity];
            }
        }

        // The PF slot is overwritten with the ratio of the combined P to S, only when both exist
        // and S exceeds 1e-6 in magnitude; otherwise the reference's PF stays.
        if (results[(int)Quantity.P] is { } activeForCos
            && results[(int)Quantity.S] is { } power
            && Math.Abs(power) > 1e-6)
        {
            results[(int)Quantity.PF] = activeForCos / power;
        }

        return new PowerValues(results);
    }
}
