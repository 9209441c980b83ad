using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>
/// Hodograph of a transition (voltage/frequency from active power): time-series traces and a dashed setpoint line.
/// </summary>
public sealed record TransitionChartData
{
    public required string Title { get; init; }
    public required IReadOnlyList<TrialSample> Samples { get; init; }
    public bool PhaseVoltages { get; init; }
    public bool Direct { get; init; }
    public required double CommandS { get; init; }

    /// <summary>The output level before switching for the setpoint lines; <c>0</c> means unknown.</summary>
    public double FromKw { get; init; }

    /// <summary>Output level after the switch; <c>0</c> means unknown.</summary>
    public double ToKw { get; init; }

    public double FromA { get; init; }

    public double ToA { get; init; }
    public double RatedU { get; init; }
    public double RatedF { get; init; }
    public double? VoltageLimit { get; init; }
    public double? FrequencyLimit { get; init; }
    public (double Min, double Max)? VoltageBand { get; init; }
    public (double Min, double Max)? FrequencyBand { get; init; }

    public BandMarks? VoltageMarks { get; init; }

    public BandMarks? FrequencyMarks { get; init; }
}

/// <summary>
/// Critical regulator event marks in seconds: driving exit and coming back into the limit band.
/// </summary>
public sealed record BandMarks(double? ExitX, double? ExitS, double? ReturnX, double? ReturnS)
{
    /// <summary>Derives the marks from the trial statistics and the regulator's thresholds; <c>null</c> if both are missing.</summary>
    public static BandMarks? Of(TransientStats? stats, double commandS, double? exitS, double? recoveryS)
    {
        if (recoveryS is 0 && exitS is null)
        {
            return null;
        }

        // The offset is taken relative to the command, so the mark is on the chart's time axis:
        // StartS 12.0, exitS 0.4 and commandS 10.0 give ExitX 2.4. Callers must pass non-null
        // stats whenever exitS is set or recoveryS is positive.
        var exitX = exitS is { } e ? stats!.StartS + e - commandS : (double?)null;
        // A recovery time of zero or less counts as no return and leaves ReturnX null.
        var returnX = recoveryS is > 0 and var r ? stats!.StartS + r - commandS : (double?)null;
        // If neither mark can be placed, the result is null, including when recoveryS is null or
        // negative and exitS is null.
        return exitX is null && returnX is null
            ? null
            : new(exitX, exitS, returnX, recoveryS is > 0 ? recoveryS : null);
    }
}

/// <summary>
/// The field response over the entire duration of the check: a connection-quality sparkline.
/// </summary>
public sealed record TrendChartData
{
    public required string Title { get; init; }
    public required IReadOnlyList<TrialSample> Samples { get; init; }
    public bool PhaseVoltages { get; init; }
    public bool Direct { get; init; }
    public double? EndVoltageV { get; init; }
    public double StartS { get; init; }
    public double TargetKw { get; init; }
    public double TargetA { get; init; }
    public double RatedU { get; init; }
    public double RatedF { get; init; }
}
