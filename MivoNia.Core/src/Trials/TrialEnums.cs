/*
 * Enumerations shared by trials: object and source kinds, battery, cable and discharge settings,
 * norm filters and limits, measured quantities, indicators, outcomes, verdicts and section kinds.
 * Most carry JsonStringEnumConverter, so JSON holds member names: renaming a member stops stored
 * text from parsing, while reordering does not. StepChecks, TransientQuantities and
 * TrialSectionKind have no converter and appear in JSON as numbers.
 */
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

[JsonConverter(typeof(JsonStringEnumConverter<AerodromeSourceKind>))]
public enum AerodromeSourceKind { DieselUnit, StaticConverter }

[JsonConverter(typeof(JsonStringEnumConverter<BatteryCorrection>))]
public enum BatteryCorrection { Iec, Rd34 }

/// <summary>None — the type is not given; it comes last, so 0 stays LeadAcidVented.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<BatteryKind>))]
public enum BatteryKind { LeadAcidVented, LeadAcidVrla, NickelCadmium, LithiumIon, None }

[JsonConverter(typeof(JsonStringEnumConverter<CableMaterial>))]
public enum CableMaterial { Copper, Aluminium }

[JsonConverter(typeof(JsonStringEnumConverter<DcSourceKind>))]
public enum DcSourceKind { GroundPowerUnit, Converter, Charger, Generator }

[JsonConverter(typeof(JsonStringEnumConverter<DischargeEnd>))]
public enum DischargeEnd { EndVoltage, Duration, Operator, Interrupted, Cell }

[JsonConverter(typeof(JsonStringEnumConverter<DischargeMode>))]
public enum DischargeMode { ConstantCurrent, ConstantPower }

[JsonConverter(typeof(JsonStringEnumConverter<DropoutEpisode>))]
public enum DropoutEpisode { Repeat, Skip, Interrupt }

[JsonConverter(typeof(JsonStringEnumConverter<EnvelopeQuantity>))]
public enum EnvelopeQuantity { Voltage, Frequency }

[JsonConverter(typeof(JsonStringEnumConverter<EquipmentKind>))]
public enum EquipmentKind { Meter, CurrentTransformer, VoltageTransformer, LoadBank, Other }

[JsonConverter(typeof(JsonStringEnumConverter<ErrorForm>))]
public enum ErrorForm { Relative, Reduced, Absolute }

[JsonConverter(typeof(JsonStringEnumConverter<FanSupply>))]
public enum FanSupply { TestedSource, SeparateNetwork }

[JsonConverter(typeof(JsonStringEnumConverter<HoldMode>))]
public enum HoldMode { Time, UntilSettled, TimeAfterSettled }

[JsonConverter(typeof(JsonStringEnumConverter<LevelUnit>))]
public enum LevelUnit { Percent, Kilowatt, RatedCorrected, CurrentLimitPercent }

[JsonConverter(typeof(JsonStringEnumConverter<MeasuredQuantity>))]
public enum MeasuredQuantity
{
    Voltage,
    Current,
    Frequency,
    ActivePower,
    PowerFactor,
    VoltageThd,
    DcVoltage,
    DcCurrent,
}

/// <summary>
/// Any is the zero member here and in NormDrive, NormStepSize and ProgramDrives, so a value left
/// unset reads as Any.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<NormDirection>))]
public enum NormDirection { Any, Up, Down }

[JsonConverter(typeof(JsonStringEnumConverter<NormDrive>))]
public enum NormDrive { Any, Diesel, Gas, Turbine }

/// <summary>
/// AtMost is zero, so a limit never assigned reads as AtMost.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<NormLimit>))]
public enum NormLimit { AtMost, AtLeast, Within, Range, Required }

[JsonConverter(typeof(JsonStringEnumConverter<NormStepSize>))]
public enum NormStepSize { Any, Full, Half }

[JsonConverter(typeof(JsonStringEnumConverter<PowerFactorMode>))]
public enum PowerFactorMode { Unity, Rated, Custom }

[JsonConverter(typeof(JsonStringEnumConverter<ProgramDrives>))]
public enum ProgramDrives { Any, Reciprocating, Turbine }

[JsonConverter(typeof(JsonStringEnumConverter<StepApproach>))]
public enum StepApproach { Auto, Jump, ManufacturerSteps }

/// <summary>
/// Each flag is a distinct power of two, so a set of checks is one integer: Transient | Table is 1
/// + 4 = 5. Test a check with HasFlag or a bitwise AND.
/// </summary>
[Flags]
public enum StepChecks
{
    None = 0,
    Transient = 1,
    Steady = 2,
    Table = 4,
    PowerCorrection = 8,
    TurbineStability = 16,
    CurrentLimit = 32,
    EngineStart = 64,
    Discharge = 128,
    Autonomy = 256,
}

/// <summary>
/// Both is Voltage | Frequency, value 3, so HasFlag(Voltage) is true for Both; HasFlag(None) is
/// true for every value.
/// </summary>
[Flags]
public enum TransientQuantities
{
    None = 0,
    Voltage = 1,
    Frequency = 2,
    Both = Voltage | Frequency,
}

/// <summary>
/// Values are positional from zero, SteadyVoltage 0 through BatteryMinVoltage 38; adding a member
/// at the end keeps existing numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrialIndicator>))]
public enum TrialIndicator
{
    SteadyVoltage,
    SteadyFrequency,
    FrequencyBand,
    VoltageLoadChange,
    VoltageAllPoints,
    Droop,
    VoltageUnbalance,
    VoltageThd,
    TransientVoltage,
    TransientFrequency,
    VoltageRecovery,
    FrequencyRecovery,
    VoltageRecoveryBand,
    FrequencyRecoveryBand,
    NoTrip,
    StabilityPower,
    StabilityPowerFactor,
    StabilityFrequency,
    LoadHeld,
    PhaseVoltage,
    FrequencyValue,
    PhaseVoltageUnbalance,
    VoltageThdLoad,
    VoltageEnvelope,
    FrequencyEnvelope,
    DcVoltage,
    DcSetpointDeviation,
    DcLoadRegulation,
    DcVoltageDrift,
    CurrentLimit,
    StartDip,
    StartRecovery,
    StartMinVoltage,
    BatteryCapacity,
    BatteryCapacityAh,
    DischargeTime,
    DischargeDeviation,
    AutonomyHeld,
    BatteryMinVoltage,
}

[JsonConverter(typeof(JsonStringEnumConverter<TrialObjectKind>))]
public enum TrialObjectKind { Genset, Aerodrome, DcSource, Battery }

/// <summary>
/// Conforms is zero here and in TrialVerdict, so a default value reads as conforming.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrialOutcomeKind>))]
public enum TrialOutcomeKind { Conforms, NotConforms, Interrupted, Measured, Undetermined }

/// <summary>
/// Every member has an explicit ushort value, so numbers stay fixed if members move. Zero is not a
/// member, so default(TrialSectionKind) matches no name; Checksum is 0xFFFF, the largest ushort.
/// </summary>
public enum TrialSectionKind : ushort
{
    Description = 1,
    Seconds = 2,
    FastWindow = 3,
    TableRow = 4,
    Event = 5,
    StepResult = 6,
    Completion = 7,
    Checksum = 0xFFFF,
}

[JsonConverter(typeof(JsonStringEnumConverter<TrialVerdict>))]
public enum TrialVerdict { Conforms, NotConforms, NoNorm, NotMeasured, Unreliable, OutOfTolerance }
