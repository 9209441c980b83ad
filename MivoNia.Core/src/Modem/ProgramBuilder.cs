using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

/// <summary>
/// Plan de programación: el contenido fiel de un fichero de entradas antes
/// de decidir en qué JSON o dispositivo se implementa.
/// </summary>
public sealed record PlanEvents(
    IReadOnlyList<PlanRange> Fields,
    ushort? OnCode,
    IReadOnlyList<PlanInput> Inputs,
    PlanAlarms? Alarms,
    IReadOnlyList<PlanApparatus> Apparatus,
    int Mode);

public sealed record PlanRange(int Address, int Count);

public sealed record PlanInput(
    string Id,
    string Name,
    IReadOnlyList<PlanStep> Steps,
    PlanRange? Hide,
    PlanAuto? Auto);

/// <summary>
/// One power step at a register address, with active power in W and reactive power in var.
/// </summary>
public sealed record PlanStep(
    int Address, RegisterType Type, long ActiveW, long ReactiveVar);

public sealed record PlanAuto(
    PlanValue On, PlanValue? Active, IReadOnlyList<PlanValue> Setpoints);

/// <summary>
/// Alarm block at Address; NotAlarms lists the bits inside it that do not signal an alarm.
/// </summary>
public sealed record PlanAlarms(
    int Address, bool Words16, int Count,
    IReadOnlyList<PlanBit> NotAlarms);
