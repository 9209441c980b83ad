/*
 * Builds a module type's register map and, once at construction, a polling plan derived from it.
 * The constructor sorts the register descriptors and collects atomic ranges that must be read
 * whole: meter circuits with their THD, multi-register values and step-state blocks. It passes
 * these to ReadPlanner.FullAtomic with a 125-register request limit, then flags every address the
 * plan covers in PolledMask. Lookups find inputs, meters and apparatus by id, ignoring case.
 * Decoding hands this model to DeviceDecoder.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

public sealed record HeartbeatModel(int Address, ushort Value, TimeSpan Period);

public sealed record AlarmResetModel(int Address, ushort Value);

/// <summary>
/// Полная карта регистров одного типа модуля: опрос, замеры, аварии и управление.
/// </summary>
public sealed class DeviceTypeModel
{
    /// <summary>
    /// Register cap for one read request; the planner uses it, and it also decides whether
    /// step-state or meter ranges may be merged into one range.
    /// </summary>
    private const int MaxRegistersPerRequest = 125;

    internal DeviceTypeModel(
        string id,
        string name,
        ByteOrder byteOrder,
        int registerCount,
        CodeTableModel codes,
        int controlModeAddress,
        HeartbeatModel heartbeat,
        AlarmResetModel alarmReset,
        IReadOnlyList<LoadInputModel> inputs,
        IReadOnlyList<MeterModel> meters,
        IReadOnlyList<ApparatusModel> apparatus,
        AlarmBlockModel alarms,
        IReadOnlyList<RegisterDescriptor> registers,
        IReadOnlyList<ParameterGroupModel>? parameterGroups = null,
        IReadOnlyList<ParameterModel>? parameters = null,
        uint ide = 0,
        SerialRegisterModel? serial = null,
        ModulePortsModel? ports = null,
        ClockCounterModel? clock = null)
    {
        ParameterGroups = parameterGroups ?? [];
        Parameters = parameters ?? [];
        Ide = ide;
        Serial = serial;
        Ports = ports;
        Clock = clock;
        Id = id;
        Name = name;
        ByteOrder = byteOrder;
        RegisterCount = registerCount;
        Codes = codes;
        ControlModeAddress = controlModeAddress;
        Heartbeat = heartbeat;
        AlarmReset = alarmReset;
        Inputs = inputs;
        Meters = meters;
        Apparatus = apparatus;
        Alarms = alarms;

        // Ordinal даёт одну и ту же карту на любой локали запуска.
        Registers = registers
            .OrderBy(register => register.Address)
            .ThenBy(register => register.Key, StringComparer.Ordinal)
            .ToArray();

        // Atomic ranges come from three sources and may overlap; the planner receives them as they
        // are. Width-1 registers add nothing, since one register cannot be split.
        AtomicRanges = MeterRanges(meters)
            .Concat(Registers.Where(register => register.Width > 1).Select(register => register.Range))
            .Concat(inputs.SelectMany(StateRanges))
            .ToArray();

        // Computed only here, so PollPlan always returns this same list for the lifetime of the
        // type.
        PollPlan = ReadPlanner.FullAtomic(registerCount, AtomicRanges, MaxRegistersPerRequest);

        // One flag per address below registerCount; addresses covered by no plan range stay false.
        PolledMask = new bool[registerCount];
        foreach (var range in PollPlan)
        {
            // The loop is also bounded by registerCount, so a plan range reaching past the map
            // writes nothing out of bounds: a range 130..140 with RegisterCount 135 sets only
            // 130–134.
            for (var address = range.Start; address <= range.End && address < registerCount; address++)
            {
                PolledMask[address] = true;
            }
        }
    }

    public IReadOnlyList<AddressRange> AtomicRanges { get; }

    /// <summary>Регистры состояний шагов: одним диапазоном, если он умещается в запрос, иначе по смежным участкам.</summary>
    internal static IEnumerable<AddressRange> StateRanges(LoadInputModel input)
    {
        // No steps, no ranges.
        if (input.StepStates.Count == 0) yield break;

        // Duplicates are dropped because byte-packed steps share an address; after sorting, the
        // first and last entries give the span.
        var addresses = input.StepStates.Select(slot => slot.Address).Distinct().Order().ToArray();
        // Addresses 10, 11 and 200 give a span of 191, which is over 125, so they are split below.
        var span = addresses[^1] - addresses[0] + 1;

        if (span <= MaxRegistersPerRequest)
        {
            yield return new AddressRange(addresses[0], span);
            yield break;
        }

        // The addresses are split at gaps: 10, 11 and 200 yield [10, length 2] and [200, length
        // 1].
        var start = addresses[0];
        var end = start;
        foreach (var address in addresses.Skip(1))
        {
            if (address != end + 1)
            {
                yield return new AddressRange(start, end - start + 1);
                start = address;
            }

            end = address;
        }

        yield return new AddressRange(start, end - start + 1);
    }

    /// <summary>
    /// Цепь замера и её THD — одним диапазоном, если они умещаются в запрос.
    /// </summary>
    private static IEnumerable<AddressRange> MeterRanges(IReadOnlyList<MeterModel> meters)
    {
        foreach (var meter in meters)
        {
            // The circuit covers the meter type's Size registers, starting at the meter's address.
            var circuit = new AddressRange(meter.Address, meter.Type.Size);
            if (meter.ThdRange is not { } thd)
            {
                yield return circuit;
                continue;
            }

            // Circuit and THD are merged into one covering range, including any gap between them:
            // circuit 100..111 and THD 120..150 give 100..150, which is 51 registers and fits.
            var start = Math.Min(circuit.Start, thd.Start);
            var end = Math.Max(circuit.End, thd.End);
            if (end - start + 1 <= MaxRegistersPerRequest)
            {
                yield return new AddressRange(start, end - start + 1);
                continue;
            }

            // They are too far apart for one request, so they stay two separate atomic ranges.
            yield return circuit;
            yield return thd;
        }
    }

    public string Id { get; }

    public string Name { get; }

    public uint Ide { get; }

    /// <summary>Серийный номер корпуса.</summary>
    public SerialRegisterModel? Serial { get; }

    public ModulePortsModel? Ports { get; }

    /// <summary>Часы и счётчик.</summary>
    public ClockCounterModel? Clock { get; }

    public ByteOrder ByteOrder { get; }

    public int RegisterCount { get; }

    public CodeTableModel Codes { get; }

    public int ControlModeAddress { get; }

    public HeartbeatModel Heartbeat { get; }

    public AlarmResetModel AlarmReset { get; }

    public IReadOnlyList<LoadInputModel> Inputs { get; }

    public IReadOnlyList<MeterModel> Meters { get; }

    public IReadOnlyList<ApparatusModel> Apparatus { get; }

    public AlarmBlockModel Alarms { get; }

    public IReadOnlyList<ParameterGroupModel> ParameterGroups { get; }

    public IReadOnlyList<ParameterModel> Parameters { get; }

    /// <summary>
    /// Returns the first parameter with the load-setpoint role, or null when there is none.
    /// </summary>
    public ParameterModel? LoadSetpoint => Parameters.FirstOrDefault(parameter => parameter.Role == ParameterRole.LoadSetpoint);

    public IReadOnlyList<RegisterDescriptor> Registers { get; }

    public IReadOnlyList<AddressRange> PollPlan { get; }

    /// <summary>
    /// Indexed by register address; true where the poll plan reads that register.
    /// </summary>
    public bool[] PolledMask { get; }

    /// <summary>
    /// Sums the nominal power of all inputs; the result is zero when there are none.
    /// </summary>
    public long NominalPowerW => Inputs.Sum(input => input.NominalPowerW);

    /// <summary>
    /// Id comparison ignores case; when ids repeat, the first match wins.
    /// </summary>
    public LoadInputModel? FindInput(string id) =>
        Inputs.FirstOrDefault(input => string.Equals(input.Id, id, StringComparison.OrdinalIgnoreCase));

    public MeterModel? FindMeter(string id) =>
        Meters.FirstOrDefault(meter => string.Equals(meter.Id, id, StringComparison.OrdinalIgnoreCase));

    public ApparatusModel? FindApparatus(string id) =>
        Apparatus.FirstOrDefault(apparatus => string.Equals(apparatus.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches by reference, so the argument must be the same instance a meter's DC part points to;
    /// returns null when no meter links to it.
    /// </summary>
    public MeterModel? DcMeterOf(LoadInputModel input) => Meters.FirstOrDefault(meter => ReferenceEquals(meter.Dc?.Input, input));

    /// <summary>
    /// Same as passing null as the previous data.
    /// </summary>
    public DeviceData Decode(RegisterSnapshot snapshot) => DeviceDecoder.Decode(this, snapshot, null);

    public DeviceData Decode(RegisterSnapshot snapshot, DeviceData? previous) => DeviceDecoder.Decode(this, snapshot, previous);
}
