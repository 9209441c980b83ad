using System.Collections.Generic;
using MivoNia.Core.Archive;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

// Elements of a read plan.
public sealed record PlanRegister(int Address, RegisterType Type);

/// <summary>
/// Same address and type as PlanRegister, plus the Scale factor that the read value is multiplied
/// by.
/// </summary>
public sealed record PlanValue(int Address, RegisterType Type, double Scale);

/// <summary>
/// Each port is followed by its own connection count, so swapping the constructor arguments still
/// compiles but pairs a port with the wrong count.
/// </summary>
public sealed record PlanPorts(int ControlPort, int ControlConnections,
    int SharedPort, int SharedConnections);

public sealed record PlanClock(int Address, RegisterType Type, int UnitMinutes);

// A single block in a read plan.
public sealed record PlanBlock(int Start, int Count, bool Meters);

// One field of a record: start, width, type, scale, deadband rule, title and
// formatting parameters.
public sealed record PlanField(int Start, int Width, RegisterType Type, double Scale,
    DeadbandRule Rule, string Title, double Step = 0, double Percent = 0, double Nominal = 0,
    IReadOnlyList<int>? Currents = null);
