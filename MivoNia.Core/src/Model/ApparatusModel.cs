using System.Globalization;
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// A device read from the controller: where it stands, the register and codes of its state, its
/// readings, its alarm and blocking bits and its command. Sections and Inputs are derived from the
/// places once, here.
/// </summary>
public sealed class ApparatusModel
{
    /// <summary>The location over one 32-bit register word: every device has 32 positions.</summary>
    public const int MaxAlarms = 32;

    /// <summary>Device settings (уставки registers).</summary>
    public IReadOnlyList<ParameterModel> Settings { get; internal set; } = Array.Empty<ParameterModel>();

    /// <summary>
    /// Places must hold at least one entry, because Place, Input and Section read Places[0].
    /// </summary>
    internal ApparatusModel(int index, string id, string name, string kind, ApparatusView view,
        IReadOnlyList<InputPlace> places, int stateAddress, EnumTypeModel stateEnum,
        IReadOnlyList<ApparatusValueModel> values, IReadOnlyList<AlarmBitModel> alarms,
        IReadOnlyList<InterlockModel> interlocks, ApparatusCommandModel? command,
        bool blockWhenLoaded, bool confirmUnderLoad, ApparatusEvents events)
    {
        Index = index;
        Id = id;
        Name = name;
        Kind = kind;
        View = view;
        Places = places;
        StateAddress = stateAddress;
        StateEnum = stateEnum;
        Values = values;
        Alarms = alarms;
        Interlocks = interlocks;
        Command = command;
        BlockWhenLoaded = blockWhenLoaded;
        ConfirmUnderLoad = confirmUnderLoad;
        Events = events;

        // Keeps sections in order of first appearance across all places. A section reached from
        // two places is listed once, by equality.
        var sections = new List<StepSectionModel>();
        foreach (var section in places.SelectMany(place => place.Sections))
        {
            if (!sections.Contains(section))
                sections.Add(section);
        }
        Sections = sections;
        // A device on two sections of one input lists that input once, in order of first
        // appearance.
        Inputs = places.Select(place => place.Input).Distinct().ToArray();
    }

    public int Index { get; }

    public string Id { get; }

    public string Name { get; }

    public string Kind { get; }

    public ApparatusView View { get; }

    /// <summary>
    /// Every place of the device: on an input's whole voltage or on some of its sections.
    /// </summary>
    public IReadOnlyList<InputPlace> Places { get; }

    /// <summary>The sections of the device, from its places: a point on the whole voltage has none.</summary>
    public IReadOnlyList<StepSectionModel> Sections { get; }

    /// <summary>The inputs this device is installed on, without repeats.</summary>
    public IReadOnlyList<LoadInputModel> Inputs { get; }

    /// <summary>
    /// The place of a device installed in one point, the first of several otherwise.
    /// </summary>
    public InputPlace Place => Places[0];

    /// <summary>The input of <see cref="Place"/>.</summary>
    public LoadInputModel Input => Place.Input;

    /// <summary>
    /// The section of <see cref="Place"/>, <c>null</c> for a device installed on a whole voltage.
    /// </summary>
    public StepSectionModel? Section => Place.Section;

    /// <summary>
    /// Absolute address of the register that holds the device state.
    /// </summary>
    public int StateAddress { get; }

    /// <summary>The codes the state can take, by value.</summary>
    public EnumTypeModel StateEnum { get; }

    /// <summary>Measured values displayed with this device.</summary>
    public IReadOnlyList<ApparatusValueModel> Values { get; }

    /// <summary>Every bit that has an alarm text.</summary>
    public IReadOnlyList<AlarmBitModel> Alarms { get; }

    /// <summary>Blocking bits the PLC sets for this device.</summary>
    public IReadOnlyList<InterlockModel> Interlocks { get; }

    /// <summary>
    /// The command register and the values it may be written with.
    /// </summary>
    public ApparatusCommandModel Command { get; }

    public bool BlockWhenLoaded { get; }

    public bool ConfirmUnderLoad { get; }

    public ApparatusEvents Events { get; }

    /// <summary>The PLC's own upper earthing blocking switch, null for other devices.</summary>
    public InterlockModel? Earthing => Interlocks.FirstOrDefault(interlock => interlock.IsEarthing);

    /// <summary>References of every place, as in the documentation: "YA0, YA65".</summary>
    public string Reference => string.Join(", ", Places.Select(static place => place.Reference));

    /// <summary>
    /// The text of the place of a device installed in one point, <see cref="ServedText"/> otherwise.
    /// </summary>
    public string PlaceText => Places.Count == 1 ? Place.Text : ServedText;

    /// <summary>
    /// The names of the inputs the device is installed on, the sections it stands on shown in
    /// brackets when they are not all of them: "A1, АВ (I)".
    /// </summary>
    public string ServedText => string.Join(", ", Inputs.Select(input =>
    {
        // Brackets appear only when the input has sections and the device stands on fewer than all
        // of them. For example, a device on one of two sections gives "АВ (I)", and on both gives
        // "АВ".
        var onSections = Sections.Where(section => section.Input == input).ToArray();
        return input.HasSections && onSections.Length != input.Sections.Count
            ? input.Name + " (" + string.Join(", ", onSections.Select(static section => section.Name)) + ")"
            : input.Name;
    }));

    /// <summary>
    /// The device's name with the "КСО" prefix for the default view: "КСО «1001»". Other views,
    /// and a name that already starts with "КСО", keep the name as it is.
    /// </summary>
    public string DisplayName =>
        View != ApparatusView.Kso || Name.StartsWith("КСО", StringComparison.OrdinalIgnoreCase)
            ? Name
            : "КСО «" + Name + "»";

    /// <summary>
    /// Counts only a place on the input's whole voltage. A place on one of that input's sections
    /// does not make this true.
    /// </summary>
    public bool IsPlacedOn(LoadInputModel input) =>
        Places.Any(place => place.Input == input && place.Section == null);

    /// <summary>
    /// A place on a whole voltage has a null section, so it never matches here.
    /// </summary>
    public bool IsPlacedOn(StepSectionModel section) =>
        Places.Any(place => place.Section == section);

    /// <summary>
    /// Roles are compared case-sensitively, and the first value with the role wins, as in
    /// ValueIndex.
    /// </summary>
    public ApparatusValueModel? Value(string role) =>
        Values.FirstOrDefault(value => string.Equals(value.Role, role, StringComparison.Ordinal));

    /// <summary>
    /// The position of <paramref name="role"/> in <see cref="Values"/>, <c>-1</c> for a model that
    /// reports no such reading. This is where a role's data sits in <see cref="ApparatusData.Values"/>:
    /// <c>data.Values[model.ValueIndex(role)]</c>.
    /// </summary>
    public int ValueIndex(string role)
    {
        // Returns the first match, so it agrees with Value(role) when a role is declared twice.
        for (var index = 0; index < Values.Count; index++)
            if (string.Equals(Values[index].Role, role, StringComparison.Ordinal))
                return index;
        return -1;
    }

    /// <summary>
    /// The alarm bits of this device set in <paramref name="alarmWords"/>.
    /// </summary>
    public IReadOnlyList<AlarmBitModel> ActiveAlarms(IReadOnlyList<uint> alarmWords) =>
        Alarms.Where(bit => bit.IsSet(alarmWords)).ToArray();

    /// <summary>
    /// The blocking bits the PLC set in <paramref name="alarmWords"/>, a device's
    /// <see cref="ApparatusModel.Interlocks"/>. Same registers as
    /// <see cref="ApparatusModel.Alarms"/>, a bit that is both is listed in both.
    /// </summary>
    public IReadOnlyList<InterlockModel> ActiveInterlocks(IReadOnlyList<uint> alarmWords) =>
        Interlocks.Where(interlock => interlock.Bit.IsSet(alarmWords)).ToArray();

    /// <summary>
    /// The positive number that follows <paramref name="prefix"/> in a name, as in "Вход 1",
    /// <c>null</c> when the name does not have one.
    /// </summary>
    public static int? DefaultNumber(string? name, string prefix)
    {
        // The prefix match ignores case. NumberStyles.None accepts digits only, with no sign or
        // spaces, so the prefix must include any space before the number. "Вход 01" gives 1, while
        // "Вход 0", "Вход -1" and a number beyond int all give null.
        if (name is null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(name.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ||
            number <= 0)
            return null;
        return number;
    }
}
