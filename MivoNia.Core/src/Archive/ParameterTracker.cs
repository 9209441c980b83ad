using MivoNia.Core.Codes;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Archive;

/// <summary>
/// Tracks one parameter record by its rules.
/// </summary>
public sealed class ParameterTracker
{
    /// <summary>Descriptions of the device parameters in the deterministic order.</summary>
    public List<ArchiveParameterInfo> Infos { get; }

    private readonly ParameterModel[] parameters;
    private readonly ParameterRule[] rules;
    private readonly ByteOrder order;
    /// <summary>
    /// Last recorded values, not last read. A skipped reading does not move the baseline.
    /// </summary>
    private readonly double[] values;
    private readonly long[] writtenMinute;
    private bool known;

    /// <summary>Initializes a tracker for a type.</summary>
    public ParameterTracker(DeviceTypeModel type)
    {
        parameters = type.Parameters.ToArray();
        rules = parameters.Select(ParameterRule.Of).ToArray();
        order = type.ByteOrder;
        values = new double[parameters.Length];
        writtenMinute = new long[parameters.Length];
        Infos = Describe(type);
    }

    /// <summary>Describes the device parameters for the manifest.</summary>
    public static List<ArchiveParameterInfo> Describe(DeviceTypeModel type) => type.Parameters.Select(parameter =>
    {
        string key = parameter.Key;
        string name = parameter.Name;
        string group = DeviceTypeLayout.ParameterGroupCaption(parameter.Group?.Name);
        string unit = parameter.IsCode ? string.Empty : parameter.Unit;
        int? decimals = parameter.Decimals;
        Dictionary<string, string>? codes = parameter.Codes == null ? null :
            parameter.Codes.Values.ToDictionary(value => value.Code.ToString(System.Globalization.CultureInfo.InvariantCulture),
                value => value.Text);
        return new ArchiveParameterInfo(key, name, group, unit, decimals, codes);
    }).ToList();

    /// <summary>True after the first complete device read.</summary>
    public bool Known => known;

    /// <summary>Remembers the current values and returns the changed ones.</summary>
    public List<(int Index, double Value)> Offer(ReadOnlySpan<ushort> words, DateTimeOffset time)
    {
        List<(int Index, double Value)> result = [];
        // Whole minutes since the epoch in UTC; used for the one-per-minute limit.
        long minute = time.UtcTicks / TimeSpan.TicksPerMinute;
        for (int index = 0; index < parameters.Length; index++)
        {
            // A failed read is tracked as NaN.
            double value = parameters[index].Read(words, order) ?? double.NaN;
            // Until a baseline exists, every parameter is reported and recorded.
            if (known && !rules[index].Changed(values[index], value)) continue;
            // A change held back by the minute limit is compared again against the old value on a
            // later call.
            if (known && rules[index].PerMinute && writtenMinute[index] == minute) continue;
            values[index] = value;
            writtenMinute[index] = minute;
            result.Add((index, value));
        }

        // Set even if some values were NaN, so only Gap makes the next call report everything
        // again.
        known = true;
        return result;
    }

    /// <summary>Returns the current values without touching the records.</summary>
    public List<(int Index, double Value)> All() =>
        values.Select((value, index) => (index, value)).ToList();

    /// <summary>After a device power loss or power-on the baseline is taken again.</summary>
    public void Gap() => known = false;
}
