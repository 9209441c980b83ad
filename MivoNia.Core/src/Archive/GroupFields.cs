/*
 * Builds archive fields for a meter group whose values arrive as a list of nullable doubles in
 * channel order, and filters changed channels. Each channel becomes a one-word F32 field at its
 * list index. A deadband rule is set only for channels keyed by a measured quantity. Changed
 * compares the current and last written lists with these rules, and suppresses power factor at low
 * current.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;

namespace MivoNia.Core.Archive;

/// <summary>
/// Collection descriptors for a meter measurement group.
/// </summary>
public sealed class GroupFields : ArchiveFieldSet
{
    private readonly ArchiveField[] fields;

    /// <summary>
    /// Initializes descriptors for a meter group.
    /// </summary>
    /// <param name="channels">Channels in reading order.</param>
    /// <param name="nominalVoltage">Nominal DC voltage of the DC meter.</param>
    public GroupFields(IReadOnlyList<ArchiveChannel> channels, double? nominalVoltage)
    {
        List<ArchiveField> result = [];
        for (int index = 0; index < channels.Count; index++)
        {
            ArchiveChannel channel = channels[index];
            // Start is the channel's index in the value lists, not a register address;
            // unrecognised keys keep the Exact rule.
            ArchiveField field = new(index, 1, RegisterType.F32, 1, DeadbandRule.Exact,
                channel.Title);
            if (channel.Key.StartsWith("measure:", StringComparison.Ordinal))
            {
                string code = channel.Key["measure:".Length..];
                if (StateTexts.TryParseQuantity(code, out Quantity quantity))
                {
                    DeadbandRule rule = quantity == Quantity.Udc ? DeadbandRule.DcVoltage :
                        DeviceFields.Rule(quantity);
                    // Voltage and THD channels use a plain relative deadband here. A DC voltage
                    // without a positive nominal still gets the DcVoltage rule, but with no
                    // Nominal set.
                    if (rule == DeadbandRule.DcVoltage && nominalVoltage is > 0)
                        field = field with { Rule = rule, Nominal = nominalVoltage.Value };
                    else if (rule is DeadbandRule.Voltage or DeadbandRule.Thd)
                        field = field with { Rule = DeadbandRule.Relative, Step = 0.01, Percent = 1 };
                    else field = field with { Rule = rule };
                }
            }

            result.Add(field);
        }

        // Indices of the group's Ia, Ib and Ic channels; every power-factor field in the group
        // shares this one list.
        int[] currents = new[] { Quantity.Ia, Quantity.Ib, Quantity.Ic }.Select(quantity =>
            channels.ToList().FindIndex(channel => channel.Key == "measure:" +
                StateTexts.ToKey(quantity))).Where(index => index >= 0).ToArray();
        for (int index = 0; index < result.Count; index++)
            if (result[index].Rule == DeadbandRule.PowerFactor)
                result[index] = result[index] with { Currents = currents };
        fields = result.ToArray();
    }

    /// <inheritdoc />
    public override IReadOnlyList<ArchiveField> Fields => fields;

    /// <summary>Changed channel indices by deadbands.</summary>
    public List<int> Changed(
        IReadOnlyList<double?> current,
        IReadOnlyList<double?> written,
        ArchiveSettings settings,
        bool exact)
    {
        List<int> result = [];
        // Stops at the shortest of the three lengths, so channels missing from either list are
        // never reported.
        for (int index = 0; index < fields.Length && index < current.Count && index < written.Count; index++)
        {
            double first = current[index] ?? double.NaN;
            double second = written[index] ?? double.NaN;
            // Comparing as float hides differences below single precision, and float Equals treats
            // NaN as equal to NaN, so two missing values count as unchanged.
            if (((float)first).Equals((float)second))
                continue;

            ArchiveField field = fields[index];
            if (exact || field.Rule == DeadbandRule.Exact)
            {
                result.Add(index);
                continue;
            }

            if (field.Rule == DeadbandRule.PowerFactor)
            {
                double? average = AverageCurrent(field, current);
                if (average is { } value && value < settings.PowerFactorMinCurrentA)
                    continue;
            }

            if (Exceeds(field, first, second, settings)) result.Add(index);
        }

        return result;
    }

    /// <summary>
    /// Indices past the end of the list, null values and non-finite values are skipped; null means
    /// no current is known and the power factor is not suppressed.
    /// </summary>
    private static double? AverageCurrent(ArchiveField field, IReadOnlyList<double?> values)
    {
        if (field.Currents is not { Length: > 0 }) return null;
        double sum = 0;
        int count = 0;
        foreach (int index in field.Currents)
        {
            if (index >= values.Count) continue;
            double? value = values[index];
            if (value.HasValue && double.IsFinite(value.Value))
            {
                sum += Math.Abs(value.Value);
                count++;
            }
        }

        return count == 0 ? null : sum / count;
    }
}
