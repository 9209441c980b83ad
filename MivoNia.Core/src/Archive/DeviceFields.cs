/*
 * Builds the archive field list for one device type from the register blocks that are actually
 * polled, and later compares two raw word snapshots field by field. The constructor keeps only
 * registers lying entirely inside polled addresses. It turns each non-overlapping register into a
 * typed field whose deadband rule comes from the register's metadata. Every remaining polled word
 * becomes a one-word U16 field. Power-factor fields are then linked to the phase-current fields
 * that share their key prefix. Changed reads those fields with the type's byte order and splits
 * the differences into deadband-filtered changes and passive changes.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;

namespace MivoNia.Core.Archive;

/// <summary>
/// Collection descriptors for the polled registers of a device.
/// </summary>
public sealed class DeviceFields : ArchiveFieldSet
{
    /// <summary>
    /// Sorted by start address; the indices into this array are what Changed returns and what
    /// power-factor Currents refer to.
    /// </summary>
    private readonly ArchiveField[] fields;
    private readonly ByteOrder order;

    /// <summary>
    /// Initializes descriptors for the registers covered by the polled blocks.
    /// </summary>
    /// <param name="type">Device type.</param>
    /// <param name="blocks">Polled register blocks.</param>
    public DeviceFields(DeviceTypeModel type, IReadOnlyList<ArchiveBlock> blocks)
    {
        order = type.ByteOrder;
        // Addresses at or beyond RegisterCount are ignored, both when marking blocks and when
        // accepting registers, so every later array index stays below count.
        int count = type.RegisterCount;
        bool[] polled = new bool[count];
        foreach (ArchiveBlock block in blocks)
            for (int address = block.Start; address < block.Start + block.Count && address < count; address++)
                polled[address] = true;

        int[] claims = new int[count];
        // A register qualifies only if every word from Address to End was polled; a register half
        // inside a block is dropped here and its polled words are archived raw below.
        List<RegisterDescriptor> registers = type.Registers.Where(register =>
            register.Address >= 0 && register.End < count &&
            Enumerable.Range(register.Address, register.Width).All(address => polled[address])).ToList();
        // Claims counts how many qualifying registers cover each address, so overlapping registers
        // can be detected regardless of their order.
        foreach (RegisterDescriptor register in registers)
            for (int address = register.Address; address <= register.End; address++)
                claims[address]++;

        List<ArchiveField> result = [];
        bool[] covered = new bool[count];
        foreach (RegisterDescriptor register in registers.OrderBy(register => register.Address))
        {
            // Any register sharing even one word with another is skipped entirely. For example, a
            // two-word register at 10 and a one-word register at 11 both give up address 11, and
            // words 10 and 11 fall through to the raw pass.
            if (Enumerable.Range(register.Address, register.Width)
                .Any(address => claims[address] > 1 || covered[address]))
                continue;

            result.Add(Field(type, register));
            for (int address = register.Address; address <= register.End; address++)
                covered[address] = true;
        }

        // Every polled word that no typed field covers becomes a one-word raw field, so no polled
        // data is silently left out of the archive.
        for (int address = 0; address < count; address++)
        {
            if (!polled[address] || covered[address]) continue;
            int current = address;
            List<RegisterDescriptor> owners = registers
                .Where(register => register.Address <= current && register.End >= current).ToList();
            // An address with no owning register also gets Passive, because All is true on an
            // empty list. Only words inside overlapping non-command registers are tracked exactly.
            DeadbandRule rule = owners.All(register => register.Role == RegisterRole.Command) ?
                DeadbandRule.Passive : DeadbandRule.Exact;
            result.Add(new ArchiveField(address, 1, RegisterType.U16, 1, rule,
                owners.FirstOrDefault()?.Title ?? $"Адрес {address}"));
        }

        // Raw fields were appended after typed ones, so sorting restores address order before
        // indices are recorded in byKey.
        result.Sort((left, right) => left.Start.CompareTo(right.Start));

        // Maps a register key to its field index; a field gets a key only when a register with
        // exactly the same start and width exists.
        Dictionary<string, int> byKey = new(StringComparer.Ordinal);
        for (int index = 0; index < result.Count; index++)
            if (Key(type, result[index]) is { } key)
                byKey[key] = index;

        for (int index = 0; index < result.Count; index++)
        {
            if (result[index].Rule != DeadbandRule.PowerFactor || Key(type, result[index]) is not { } key)
                continue;
            // The key minus its last segment names the meter phase group, and the phase-current
            // keys are looked up under that same prefix; missing currents are simply left out.
            string prefix = key[..key.LastIndexOf('/')];
            int[] currents = new[] { Quantity.Ia, Quantity.Ib, Quantity.Ic }
                .Select(quantity => byKey.TryGetValue(prefix + "/" + StateTexts.ToKey(quantity), out int found) ? found : -1)
                .Where(found => found >= 0).ToArray();
            result[index] = result[index] with { Currents = currents };
        }

        fields = result.ToArray();
    }

    /// <inheritdoc />
    public override IReadOnlyList<ArchiveField> Fields => fields;

    /// <summary>Changed field indices by deadbands, and changed passive field indices.</summary>
    public (List<int>, List<int>) Changed(
        ReadOnlySpan<ushort> current,
        ReadOnlySpan<ushort> written,
        ArchiveSettings settings,
        bool exact)
    {
        List<int> changed = [];
        List<int> passive = [];
        // Fields are compared word by word first, so unchanged fields skip decoding entirely.
        for (int index = 0; index < fields.Length; index++)
        {
            ArchiveField field = fields[index];
            bool same = true;
            for (int offset = 0; offset < field.Width; offset++)
            {
                if (current[field.Start + offset] != written[field.Start + offset])
                {
                    same = false;
                    break;
                }
            }

            if (same) continue;

            // Passive changes are reported separately and bypass both the exact flag and the
            // deadbands.
            if (field.Rule == DeadbandRule.Passive)
            {
                passive.Add(index);
                continue;
            }

            if (exact || field.Rule == DeadbandRule.Exact)
            {
                changed.Add(index);
                continue;
            }

            // Power-factor changes are dropped while the average phase current is below the
            // configured minimum; without linked finite currents the average is null and no
            // suppression happens.
            if (field.Rule == DeadbandRule.PowerFactor)
            {
                double? average = AverageCurrent(field, current);
                if (average is { } value && value < settings.PowerFactorMinCurrentA)
                    continue;
            }

            if (Exceeds(field, Value(field, current), Value(field, written), settings)) changed.Add(index);
        }

        return (changed, passive);
    }

    /// <summary>
    /// Decodes the field's words at its start address in the device byte order, then applies the
    /// scale, e.g. a raw 2305 with scale 0.1 gives 230.5.
    /// </summary>
    private double Value(ArchiveField field, ReadOnlySpan<ushort> words) =>
        RegisterCodec.ReadNumber(words, field.Start, field.Type, order) * field.Scale;

    /// <summary>
    /// Averages absolute values of the linked current fields, skipping non-finite ones, and returns
    /// null if none remain.
    /// </summary>
    private double? AverageCurrent(ArchiveField field, ReadOnlySpan<ushort> words)
    {
        if (field.Currents is not { Length: > 0 }) return null;
        double sum = 0;
        int count = 0;
        foreach (int index in field.Currents)
        {
            double value = Value(fields[index], words);
            if (double.IsFinite(value))
            {
                sum += Math.Abs(value);
                count++;
            }
        }

        return count == 0 ? null : sum / count;
    }

    private static string? Key(DeviceTypeModel type, ArchiveField field) =>
        type.Registers.FirstOrDefault(register =>
            register.Address == field.Start && register.Width == field.Width)?.Key;

    /// <summary>
    /// Rules are tried in priority order: command, meter refresh and clock registers become
    /// Passive, and a non-default Kind keeps Exact. Parameters, meter quantities and DC meter
    /// channels come next, and anything else falls back to the integer check.
    /// </summary>
    private static ArchiveField Field(DeviceTypeModel type, RegisterDescriptor register)
    {
        ArchiveField field = new(register.Address, register.Width, register.Type, register.Scale,
            DeadbandRule.Exact, register.Title);
        if (register.Role == RegisterRole.Command)
            return field with { Rule = DeadbandRule.Passive };
        if (register.Key.StartsWith("meters/", StringComparison.Ordinal) &&
            register.Key.Contains("/refresh/", StringComparison.Ordinal))
            return field with { Rule = DeadbandRule.Passive };
        if (register.Key == ModuleIdentity.ClockKey)
            return field with { Rule = DeadbandRule.Passive };
        if (register.Kind != default)
            return field;

        bool integer = register.Type is RegisterType.I16 or RegisterType.U16 or RegisterType.I32 or RegisterType.U32
            or RegisterType.Bits16 or RegisterType.Bits32 or RegisterType.ByteLow or RegisterType.ByteHigh;
        // Whole means an integer register type with an integral scale; such values change in unit
        // steps, so any change is recorded exactly.
        bool whole = integer && Math.Abs(register.Scale - Math.Round(register.Scale)) < 1e-12;

        if (register.IsParameter)
        {
            ParameterModel? parameter = type.Parameters.FirstOrDefault(item => item.Address == register.Address);
            if (parameter == null || parameter.IsCode) return field;
            if (!parameter.Writable) return field with { Rule = DeadbandRule.Passive };
            // The step sits just below one displayed digit, e.g. two decimals give 0.00999, so a
            // change of one last digit still passes despite rounding.
            if (parameter.Decimals is { } decimals)
                return field with { Rule = DeadbandRule.Relative, Step = Math.Pow(10, -decimals) * 0.999 };
            if (whole) return field;
            return field with { Rule = DeadbandRule.Relative, Step = 1e-6, Percent = 0.1 };
        }

        string[] parts = register.Key.Split('/');
        // Only four-part meter keys whose last part parses as a quantity take the quantity's rule;
        // relative ones get a 0.01 step and 1 percent.
        if (parts.Length == 4 && parts[0] == "meters" && StateTexts.TryParseQuantity(parts[3], out Quantity quantity))
        {
            DeadbandRule rule = Rule(quantity);
            if (rule != DeadbandRule.Relative) return field with { Rule = rule };
            return field with { Rule = rule, Step = 0.01, Percent = 1 };
        }

        if (parts.Length == 3 && parts[0] == "dcMeters")
        {
            string dcId = parts[1];
            double nominal = type.Meters.FirstOrDefault(meter => meter.Dc != null && meter.Id == dcId)?
                .Dc?.NominalVoltage ?? 0;
            // A voltage channel without a positive nominal voltage falls to the default relative
            // rule, because DcVoltage needs Nominal.
            return parts[2] switch
            {
                "u" when nominal > 0 => field with { Rule = DeadbandRule.DcVoltage, Nominal = nominal },
                "i" => field with { Rule = DeadbandRule.Current },
                "p" => field with { Rule = DeadbandRule.Power },
                _ => field with { Rule = DeadbandRule.Relative, Step = 0.01, Percent = 1 },
            };
        }

        if (whole) return field;
        return field with { Rule = DeadbandRule.Relative, Step = 0.01, Percent = 1 };
    }

    /// <summary>Selects the deadband rule for a measured quantity.</summary>
    /// <param name="quantity">Measured quantity.</param>
    public static DeadbandRule Rule(Quantity quantity) => quantity switch
    {
        Quantity.Ua or Quantity.Ub or Quantity.Uc or Quantity.Uab or Quantity.Ubc or Quantity.Uca => DeadbandRule.Voltage,
        Quantity.Ia or Quantity.Ib or Quantity.Ic or Quantity.Idc => DeadbandRule.Current,
        Quantity.F => DeadbandRule.Frequency,
        Quantity.PF => DeadbandRule.PowerFactor,
        Quantity.P or Quantity.Q or Quantity.S => DeadbandRule.Power,
        _ => StateTexts.IsThd(quantity) ? DeadbandRule.Thd : DeadbandRule.Relative,
    };
}
