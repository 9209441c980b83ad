using MivoNia.Core.Codes;

namespace MivoNia.Simulation;

/// <summary>
/// The simulated machine, as one consistent <b>snapshot</b>. The lists hold the
/// inputs, the apparatus and the meters; the source states are optional.
/// Immutable: a changed state is a new instance.
/// </summary>
public sealed record SimulatorState(
    ControlMode Mode,
    IReadOnlyList<SimInputState> Inputs,
    IReadOnlyList<SimApparatusState> Apparatus,
    IReadOnlyList<SimMeterState> Meters,
    IReadOnlyList<uint> AlarmWords,
    IReadOnlyList<uint> AlarmConditions,
    DateTimeOffset? LastHeartbeat,
    bool HeartbeatLost,
    int Clients,
    bool LinkEnabled,
    bool BreakersLocked = false,
    SimSourceState? Source = null,
    SimDcSourceState? DcSource = null);
