using MivoNia.Core.Codes;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// The sets of quantities each kind of meter reports, and texts for the meter kind.
/// </summary>
public static class MeterQuantities
{
    /// <summary>
    /// Readings of an alternating-current meter: every quantity that is neither a direct-current
    /// nor a harmonic distortion reading.
    /// </summary>
    public static IReadOnlyList<Quantity> Alternating { get; } = Enum.GetValues<Quantity>()
        .Where(quantity => !StateTexts.IsDirectCurrent(quantity) && !StateTexts.IsThd(quantity))
        .ToArray();

    /// <summary>
    /// Harmonic distortion readings.
    /// </summary>
    public static IReadOnlyList<Quantity> Thd { get; } = Enum.GetValues<Quantity>()
        .Where(quantity => StateTexts.IsThd(quantity))
        .ToArray();

    /// <summary>
    /// Readings of a direct-current meter.
    /// </summary>
    public static IReadOnlyList<Quantity> Direct { get; } = [Quantity.P, Quantity.Udc, Quantity.Idc];

    /// <summary>
    /// The readings a meter of <paramref name="kind"/> reports.
    /// </summary>
    public static IReadOnlyList<Quantity> Of(MeterKind kind) => kind == MeterKind.DC ? Direct : Alternating;

    /// <summary>What <paramref name="supply"/> comes to: a direct-current supply has a direct-current meter.</summary>
    public static MeterKind MeterKindOf(this SupplyKind supply) =>
        supply == SupplyKind.DC ? MeterKind.DC : MeterKind.AC;

    /// <summary>The kind of meter in words: «переменного тока» or «постоянного тока».</summary>
    public static string ToText(this MeterKind kind) => kind == MeterKind.DC
        ? "постоянного тока"
        : "переменного тока";
}

/// <summary>
/// The direct-current meter of a battery input: its nominal voltage and the alarm bits that report
/// a lost link with its voltmeter and each ammeter.
/// </summary>
public sealed class DcMeterModel
{
    /// <summary>Most ammeters one battery can have.</summary>
    public const int MaxAmmeters = 16;

    /// <summary>Lowest accepted nominal voltage (V).</summary>
    public const double MinNominalVoltage = 1;

    /// <summary>Highest accepted nominal voltage (V).</summary>
    public const double MaxNominalVoltage = 10000;

    /// <summary>
    /// Registers of a battery's block: Udc, Idc and P, in that order, each a 32-bit float.
    /// </summary>
    public const int Size = 6;

    /// <summary>Register offsets of the readings within the block, two registers each.</summary>
    public const int VoltageOffset = 0, CurrentOffset = 2, PowerOffset = 4;

    /// <summary>The type a battery's reading is declared with: six registers at zero.</summary>
    public static MeterTypeModel MeterType { get; } = new(
        id: "shch01p", name: "Щ01П", size: DcMeterModel.Size, wiringOffset: null, phaseOrderOffset: null,
        sec1: new MeterBlockModel("sec1", offset: 0, RegisterType.F32, [
            new(Quantity.Udc, VoltageOffset, 1),
            new(Quantity.Idc, CurrentOffset, 1),
            new(Quantity.P, PowerOffset, 1)]), fast: null);

    internal DcMeterModel(LoadInputModel input, double nominalVoltage,
        AlarmBitModel voltmeter, IReadOnlyList<AlarmBitModel> ammeters)
    {
        Input = input;
        NominalVoltage = nominalVoltage;
        Voltmeter = voltmeter;
        Ammeters = ammeters;
    }

    public LoadInputModel Input { get; }

    /// <summary>
    /// What the battery works at (V).
    /// </summary>
    public double NominalVoltage { get; }

    /// <summary>The alarm bit that reports no link with the voltmeter.</summary>
    public AlarmBitModel Voltmeter { get; }

    /// <summary>One alarm bit per ammeter, in register order.</summary>
    public IReadOnlyList<AlarmBitModel> Ammeters { get; }

    /// <summary>
    /// A single ammeter gets no number. Otherwise the number is one-based, so index 0 gives
    /// "Амперметр 1".
    /// </summary>
    public string AmmeterName(int index) => Ammeters.Count == 1 ? "Амперметр" : $"Амперметр {index + 1}";

    /// <summary>Which meters are online: a meter is online while its alarm bit is clear.</summary>
    public DcLinkState Links(IReadOnlyList<uint> alarmWords) => new(
        Voltmeter: !IsSet(alarmWords, Voltmeter),
        Ammeters: Ammeters.Select(bit => !IsSet(alarmWords, bit)).ToArray());

    /// <summary>The reason a battery cannot be drawn, <c>null</c> when it can.</summary>
    public string? Unavailability(DcLinkState links)
    {
        var broken = new List<string>();
        var alarms = new List<string>();
        if (!links.Voltmeter)
        {
            broken.Add("вольтметром");
            alarms.Add(Voltmeter.DisplayCode);
        }
        // Only positions present in both lists are checked. An ammeter with no link flag is never
        // reported as broken.
        var brokenAmmeters = Enumerable.Range(0, Math.Min(links.Ammeters.Count, Ammeters.Count))
            .Where(index => !links.Ammeters[index]).ToArray();
        if (brokenAmmeters.Length > 0)
        {
            // A single ammeter is named without a number. One broken among several gives its
            // number, and several give a list, as "амперметрами 1, 3".
            broken.Add(Ammeters.Count == 1
                ? "амперметром"
                : brokenAmmeters.Length == 1
                    ? $"амперметром {brokenAmmeters[0] + 1}"
                    : "амперметрами " + string.Join(", ", brokenAmmeters.Select(index => (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))));
            // Alarm codes follow the same order as the ammeter numbers listed above.
            alarms.AddRange(brokenAmmeters.Select(index => Ammeters[index].DisplayCode));
        }
        // Nothing is broken, so the battery can be drawn.
        if (broken.Count == 0)
            return null;
        // The broken meters are joined with "и", and the alarm word is plural when more than one
        // code is listed. For example, voltmeter and ammeter 2 give "нет связи с вольтметром и
        // амперметром 2 (аварии …, …)".
        return $"нет связи с {string.Join(" и ", broken)} ({(alarms.Count == 1 ? "авария" : "аварии")} {string.Join(", ", alarms)})";
    }

    /// <summary>
    /// A word index beyond the words read counts as clear, so that meter reads as online. The int
    /// cast lets bit 31 test the sign bit.
    /// </summary>
    private static bool IsSet(IReadOnlyList<uint> words, AlarmBitModel bit) =>
        bit.Dword < words.Count && ((int)words[bit.Dword] & (1 << bit.Bit)) != 0;
}

/// <param name="Voltmeter">Whether the voltmeter is online.</param>
/// <param name="Ammeters">Whether each ammeter is, in register order.</param>
public sealed record DcLinkState(bool Voltmeter, IReadOnlyList<bool> Ammeters)
{
    /// <summary>Every ammeter is — <c>true</c> for a battery without them, which is not a ground for refusal.</summary>
    public bool AmmetersOnline => Ammeters.All(online => online);

    /// <summary>The voltmeter and every ammeter are online.</summary>
    public bool AllOnline => Voltmeter && AmmetersOnline;
}
