using MivoNia.Core.Codes;

namespace MivoNia.Simulation;

/// <summary>Snapshot of a load input: its step states and faults, the step nominals, the power the steps
/// absorb (filtered) and, for an input with AUTO, the external consumer, the total load and the active
/// setpoint with its hysteresis.</summary>
public sealed record SimInputState(string Name, IReadOnlyList<StepState> States, IReadOnlyList<bool> Faults,
                                   IReadOnlyList<long> Nominals, double MeasuredKw, double MeasuredKvar,
                                   bool HasAuto, bool IsAuto, double ExternalKw, double TotalKw,
                                   double ActiveSetpoint, double Hysteresis, int SetpointCount, int ActiveNumber);
