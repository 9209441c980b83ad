using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// One group's periodic slice of the archive layout (module 22 §3): the [GroupState] and [Trend] channel
/// sets of a group stream, and the group manifest fragment. Pure — every contract is unit-tested. The section
/// sequences are shared ([ArchiveLayout]): a channel number means the same in every consumer.
/// </summary>
internal static class ArchiveGroupLayout
{
    /// <summary>
    /// The [GroupState] values and the group slice of [PerPhaseMeasurements] (verbatim §3 — a non-poll
    /// refresh reads the whole [Tags.MeasurementGroups.Group] block, so its validity masks span the group).
    /// Block = kind, nominal; Detail = the fast-cycle snapshot; Trend = installed power then the trend channels.
    /// </summary>
    public static GroupValuesResult GroupValues(GroupController group)
    {
        GroupState state = group.State;
        MeasurementState measurement = group.Measurement.Compute();
        // The fast snapshot is preferred over the one-second one; with no data every quantity and
        // trend value below stays null.
        PowerValues? values = measurement.HasData ? measurement.Fast ?? measurement.Sec1 : null;
        IReadOnlyList<MeterSource> members = group.Measurement.Meters;
        // Member devices come first, then meter devices, and a repeated id, compared
        // case-insensitively, keeps its first position. This order sets the devicesOnline bits and
        // the order of DeviceIds and DeviceTitles, so the three stay aligned.
        IDeviceLink[] devices = group.Members.Select(member => member.Device)
            .Concat(members.Select(meter => meter.Device))
            .DistinctBy(device => device.Device.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var kind = group.Measurement.Kind; // the measured block drives the section (module 22 §3)
        IReadOnlyList<Quantity> quantities = MeterQuantities.Of(kind);
        IReadOnlyList<LoadKind> kinds = group.Kinds;

        var channels = ArchiveLayout.GroupStateChannels(kinds);
        // Group-state channels take the first slots and the kind's quantities follow from
        // channels.Count on, so a quantity's index is its position plus the channel count.
        double?[] detail = new double?[channels.Count + quantities.Count];
        for (int index = 0; index < channels.Count; index++)
        {
            // Power values are divided by 1000, so 12500 W is stored as 12.5; an unmatched channel
            // name stays null but keeps its slot.
            detail[index] = channels[index].Item1 switch
            {
                "installed" => state.InstalledW / 1000.0,
                "installedQ" => state.InstalledVar / 1000.0,
                "available" => state.AvailableW / 1000.0,
                "availableL" => state.AvailableInductiveVar / 1000.0,
                "availableC" => state.AvailableCapacitiveVar / 1000.0,
                "auto" => state.IsAutoMode ? 1.0 : 0.0,
                "meters" => measurement.Available,
                "metersOnline" => Bitmask(members.Select(measurement.IsAvailable)),
                "devicesOnline" => Bitmask(devices.Select(device => device.State.CanUseData)),
                _ => null,
            };
        }
        for (int index = 0; index < quantities.Count; index++)
            detail[channels.Count + index] = values?[quantities[index]];

        ComparedBlock compared = new(kind, group.Measurement.NominalVoltage);
        bool reactive = group.HasReactive;
        // The head holds installed power, plus installed reactive power when the group has
        // reactive loads, and the trend channels start right after it: at 2 when reactive,
        // otherwise at 1.
        double?[] trend = new double?[(reactive ? 2 : 1) + ArchiveLayout.TrendCount(kind)];
        trend[0] = state.InstalledW / 1000.0;
        if (reactive) trend[1] = state.InstalledVar / 1000.0;
        ArchiveLayout.WriteTrend(values, kind, trend, reactive ? 2 : 1);

        return new GroupValuesResult(detail, trend, values,
            devices.Select(device => device.Device.Id).ToArray(),
            devices.Select(device => ArchiveLayout.DeviceLabel(device.Device)).ToArray(),
            members.Select(meter => meter.Meter.Name + " (" + ArchiveLayout.DeviceLabel(meter.Device.Device) + ")").ToArray(),
            kinds, compared,
            devices.Select(device => ArchiveIds.SerialKey(device.Device.Serial)).Where(serial => serial.Length > 0)
                .Distinct(StringComparer.Ordinal).ToArray()); // the member-device serials — the manifest's slice
    }

    /// <summary>The device bitmask of a group's member slot (module 22 §3): bit n set when member n is online.</summary>
    internal static double Bitmask(IEnumerable<bool> online)
    {
        // The mask is a double because it is stored in the double-valued detail array.
        double mask = 0;
        int slot = 0;
        foreach (bool on in online)
        {
            if (slot >= 24) break; // a real group never passes 24; the mask width is the group's limit (module 22 §3)
            // Bit n adds 2^n, so online flags true, false, true give 1 + 4 = 5; with at most 24
            // slots the int shift and the double sum stay exact.
            if (on) mask += 1 << slot;
            slot++;
        }
        return mask;
    }
}

/// <summary>
/// The group values slice of one archive pass (module 22 §3) — what the recorder folds into the group stream's
/// common head ([ArchiveStatus], [Common]); the identity fields feed the manifest fragment.
/// </summary>
internal sealed record GroupValuesResult(double?[] Detail, double?[] Trend, PowerValues? Values,
    string[] DeviceIds, string[] DeviceTitles, string[] MeterTitles,
    IReadOnlyList<LoadKind> Kinds, ComparedBlock Block, string[] DeviceSerials);

/// <summary>
/// The group facts the manifest carries to the viewer (module 22 §3–§4): the group's kinds and the kind its
/// values measure. The profile's discriminator and each metrology block's comparability predicate:
/// a non-measuring kind (alternating) contributes null, and alternating reads count only with the same profile.
/// </summary>
/// <param name="Kind">the kind the counters measure — also this profile's metrology key</param>
/// <param name="NominalVoltage">the meters' nominal voltage; null when not published</param>
internal sealed record ComparedBlock(MeterKind Kind, double? NominalVoltage = null)
{
    /// <summary>The group's metrology block — its measured kind and, when known, its meters' nominal voltage
    /// (module 22 §3–§4). A single meter's own numbers, so a profile equal to it is its standing baseline.</summary>
    public static ComparedBlock Of(MeterModel meter) => new(meter.Kind, meter.Dc?.NominalVoltage);

    /// <summary>The alternating manifest's metrology block: nothing is counted, nothing is compared.</summary>
    public static ComparedBlock Alternating { get; } = new(MeterKind.AC);
}
