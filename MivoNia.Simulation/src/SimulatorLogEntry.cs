namespace MivoNia.Simulation;

/// <summary>An entry of the simulator's log (<see cref="PlcSimulator.Log"/>): when and what happened.</summary>
public sealed record SimulatorLogEntry(DateTimeOffset Time, string Text);
