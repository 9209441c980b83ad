/*
 * Enumerations for the device model: apparatus events and views, mask units, meter and supply
 * kinds, and parameter roles, types and write access. Register roles, states widths and value
 * kinds are here too. None has a JSON converter or explicit numbers, so each value is its position
 * from zero, and inserting a member shifts every later number.
 */
namespace MivoNia.Core.Model;

public enum ApparatusEvents { None, Position, State }

public enum ApparatusView { Kso, Breaker, Fan }

public enum MaskUnit { Dword, Word }

public enum MeterKind { AC, DC }

public enum ParameterRole
{
    None,
    PurgeTime,
    NominalCurrent,
    Setting,
    AutoOn,
    AutoSetpoint,
    AutoActive,
    AutoHysteresis,
    SourceLoad,
    LoadSetpoint,
}

public enum ParameterType { U16, I16, U32, I32, F32, Code }

public enum ParameterWrite { None, Any, Remote }

public enum RegisterRole { Data, Command }

public enum StatesType { Word, Byte }

public enum SupplyKind { AC3, AC1, DC }

public enum ValueKind
{
    Number,
    StepCode,
    ControlCode,
    PhaseCode,
    WiringCode,
    Bits,
    EnumCode,
    Identifier,
}
