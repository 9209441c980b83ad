/*
 * Immutable records describe a plan: apparatus with on and off code lists, and a command set
 * bundling a load setpoint register, an alarm-reset write, a timed heartbeat write, remote modes
 * and millisecond timings.
 */
using System.Collections.Generic;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

/// <summary>
/// Record equality compares OnCodes and OffCodes by list reference, not contents, so apparatus with
/// equal codes held in separate lists are unequal.
/// </summary>
public sealed record PlanApparatus(
  string Id,
  string Name,
  int State,
  string Events,
  IReadOnlyList<ushort> OnCodes,
  IReadOnlyList<ushort> OffCodes);

public sealed record PlanLoadSetpoint(
  string Name,
  int Address,
  RegisterType Type,
  double Scale,
  string Unit,
  double Min,
  double Max,
  string Write);

public sealed record PlanWrite(int Address, ushort Value);
public sealed record PlanHeartbeat(int Address, ushort Value, int PeriodMs);

public sealed record PlanCommands(
  PlanLoadSetpoint LoadSetpoint,
  PlanWrite AlarmReset,
  PlanHeartbeat Heartbeat,
  IReadOnlyList<ushort> RemoteModes,
  int DataAgeMs,
  int ExpiryMs);
