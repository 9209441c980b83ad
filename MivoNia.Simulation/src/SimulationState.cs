using MivoNia.Core.Codes;

namespace MivoNia.Simulation;

/// <summary>Snapshot of a plugin meter: the power it absorbs, its disconnect jumper and the
/// voltage/current measurement the DC system reports.</summary>
public sealed record SimMeterState(string Name, double Kw, double Kvar,
                                   bool Disconnected, double VoltageV = 0.0, double CurrentA = 0.0)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, so it stays false
    /// unless given and is left out of Deconstruct, yet it still counts in record equality and is
    /// carried over by a with-expression.
    /// </summary>
    public bool Frozen { get; init; }

    /// <summary>
    /// Null when no value was given, which is distinct from a count of 0. Like Frozen it is
    /// init-only, so two snapshots whose positional values match still compare unequal when their
    /// counters differ.
    /// </summary>
    public ushort? Counter { get; init; }
}

/// <summary>Snapshot of the modelled generating unit: its configuration, its protection state,
/// and the quantities it regulates — voltage needs kVAr support, frequency needs active-power
/// balance — plus harmonic distortion and the unit's own load.</summary>
public sealed record SimSourceState(GeneratorSettings Settings, bool Tripped, string TripReason,
                                    double VoltageV, double FrequencyHz, double ThdU,
                                    double LoadKw);

/// <summary>Snapshot of a DC source: its configuration, the terminal voltage and current it
/// delivers, whether a current limit bound, and — for the battery — its charge (null for a
/// rectifier or converter, which has none).</summary>
public sealed record SimDcSourceState(DcSourceSettings Settings, double VoltageV, double CurrentA,
                                      bool Limited, double? Charge = null);

/// <summary>Snapshot of a switching apparatus — circuit-breaker (single, or the 10-pole
/// automatic breaker <see cref="Signal.BA"/>), disconnector, earthing switch or key-operated
/// presence contact.</summary>
/// <param name="Name">The apparatus.</param>
/// <param name="Place">Its cell or panel (only a circuit-breaker carries one).</param>
/// <param name="Code">The apparatus's numeric code, the group along with its signals.</param>
/// <param name="Value">Its <b>own</b> on/off value (on/off or presence); null for a multi-valued apparatus.</param>
/// <param name="Closed">Whether its contact conducts — for a circuit-breaker that is its relay's
/// <b>energization</b> (<c>CB</c>), not its position (<c>Position</c>), and for an apparatus
/// that has nothing to do with the relay (its portion of the network breaker, an earthing
/// switch) it is as it stands in the network.</param>
/// <param name="Forced">The held commanded value, null when nothing is held.</param>
/// <param name="Earthed">Whether its earthing switch (<c>SE</c>) closes together with it and forces
/// it open — the disconnector under an <i>interrogated</i> earthing switch; null when it is
/// not earthable.</param>
/// <param name="RemainS">The switching operation countdown, in seconds.</param>
/// <param name="CurrentA">The current the apparatus's place carries.</param>
/// <param name="ManualRun">Whether its switching operation is stretched with its coil <b>and contact field</b>
/// modules' interrogation times beyond the bare <see cref="FieldSimulator.DelayS"/>, saved with
/// the scenario alongside its duration.</param>
/// <param name="ValueCodes">The numeric codes of the apparatus's clause-2 multi-value settings
/// (6.10) — of its single module's signals, which must agree: on/off, LS, SB...</param>
public sealed record SimApparatusState(string Name, string Place, ushort Code, EnumValueModel? Value,
                                       bool Closed, ushort? Forced, bool? Earthed, double RemainS,
                                       double CurrentA, bool ManualRun,
                                       IReadOnlyList<ushort> ValueCodes)
{
    /// <summary>Whether this network was read off a substation whose configuration could not be
    /// loaded — a saved FIRCOM file, a PCM600 project, or one adopted beyond the current catalogue
    /// — so the apparatus <i>closed</i> and the power they carry are what the <i>file</i>
    /// declares, not what running the loaded signal map would derive. <see langword="false"/> on
    /// the modelled network and on a live one read over FIRCOM, where nothing is declared ahead
    /// of the run.</summary>
    public bool FromLoadedNetwork { get; init; }

    /// <summary>The power this apparatus's place currently carries. Only a <b>predefined</b>
    /// network reports power per path; on a loaded catalogue it is the current the place's
    /// non-earthable apparatus pass — opening one of those zeroes it. Attribution on an
    /// earthable place is then not individually decidable — its disconnector and earthing
    /// switch always carry the same current — and on networks with several in-series
    /// non-earthable switches it over-reports.</summary>
    public double PowerKw { get; init; }
}
