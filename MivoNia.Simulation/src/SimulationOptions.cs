using MivoNia.Core.Codes;

namespace MivoNia.Simulation;

/// <summary>
/// Settings of one controller simulator (<see cref="PlcSimulator"/>): the randomness of the run, the spread and
/// wear of the steps, the start control mode, the test sources and the time constants of the machine.
/// </summary>
public sealed class SimulationOptions
{
    /// <summary>Step of the background timer (<see cref="PlcSimulator.StartTimer"/>) in the demo.</summary>
    public static TimeSpan DefaultStepInterval { get; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Seed of the simulator's random numbers; null — a new sequence on every run.</summary>
    public int? RandomSeed { get; init; }

    /// <summary>Spread of the step power around its nominal, share (0.02 — ±2 %).</summary>
    public double StepPowerSpread { get; init; }

    /// <summary>Worn steps: (input index, step index) → share of the nominal the step really loads.</summary>
    public Dictionary<(int Input, int Step), double> WornSteps { get; init; } = [];

    /// <summary>Control mode at start.</summary>
    public ControlMode InitialMode { get; init; } = ControlMode.Remote;

    /// <summary>AC test source profile; <see cref="SourceProfile.Grid"/> — the grid, no source model.</summary>
    public SourceProfile SourceProfile { get; init; }

    /// <summary>DC test source; null — the nominal voltage of the set, no source model.</summary>
    public DcSourceSettings? DcSource { get; init; }

    /// <summary>Travel time of a switching apparatus after a command.</summary>
    public TimeSpan BreakerDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Time a fan waits for its louvres to open before it runs.</summary>
    public TimeSpan FanOpenDelay { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Time constant of the measured power (the meters' filter).</summary>
    public TimeSpan MeasurementLag { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Delay between an accepted step mask and the switching of the steps.</summary>
    public TimeSpan StepResponseDelay { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Relative measurement noise per percent of scale (0.001 — ±0.1 % at scale 1).</summary>
    public double Noise { get; init; } = 0.001;
}
