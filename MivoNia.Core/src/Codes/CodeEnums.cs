/*
 * Enumerations for decoded device values: phase order, measured quantities and step states.
 * Numbers follow declaration order from zero, so PhaseOrder and StepState default to NoData.
 */
namespace MivoNia.Core.Codes;

public enum PhaseOrder { NoData, Error, Abc, Cba, Disconnected, None, UnknownCode }

public enum Quantity
{
    Ua,
    Ub,
    Uc,
    Uab,
    Ubc,
    Uca,
    Ia,
    Ib,
    Ic,
    P,
    Q,
    S,
    F,
    PF,
    Udc,
    Idc,
    ThdUa,
    ThdUb,
    ThdUc,
    ThdIa,
    ThdIb,
    ThdIc,
}

public enum StepState
{
    NoData,
    Off,
    On,
    Hidden,
    Alarm,
    Overheat,
    Locked,
    Disconnected,
    Undefined,
    UnknownCode,
}
