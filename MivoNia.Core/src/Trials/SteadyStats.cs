using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>
/// Aggregate statistics computed over the steady-mode window of a trial.
/// </summary>
public sealed record SteadyStats
{
    /// <summary>Number of samples used.</summary>
    public int Count { get; init; }

    /// <summary>First included second (zero-based).</summary>
    public double StartS { get; init; }

    /// <summary>Last included second.</summary>
    public double EndS { get; init; }

    /// <summary>Window length, s.</summary>
    [JsonIgnore]
    public double WindowS => Count == 0 ? 0 : EndS - StartS + 1.0;

    /// <summary>Average RMS voltage per phase, V.</summary>
    public double[] MeanU { get; init; } = Array.Empty<double>();

    /// <summary>Minimum RMS voltage per phase, V.</summary>
    public double[] MinU { get; init; } = Array.Empty<double>();

    /// <summary>Maximum RMS voltage per phase, V.</summary>
    public double[] MaxU { get; init; } = Array.Empty<double>();

    /// <summary>Average frequency, Hz.</summary>
    public double MeanF { get; init; }

    /// <summary>Minimum frequency, Hz.</summary>
    public double MinF { get; init; }

    /// <summary>Maximum frequency, Hz.</summary>
    public double MaxF { get; init; }

    /// <summary>Average three-phase active power, W.</summary>
    public double MeanP { get; init; }

    /// <summary>Average three-phase reactive power, var.</summary>
    public double MeanQ { get; init; }

    /// <summary>Average RMS current per phase, A.</summary>
    public double[] MeanI { get; init; } = Array.Empty<double>();

    /// <summary>Average total power factor.</summary>
    public double MeanPowerFactor { get; init; }

    /// <summary>Average per-phase voltage THD over the steady window, %.</summary>
    public double[] MeanThdU { get; init; } = Array.Empty<double>();

    /// <summary>Average per-phase current THD over the steady window, %.</summary>
    public double[] MeanThdI { get; init; } = Array.Empty<double>();

    /// <summary>Voltage level deviation.</summary>
    public double VoltageDeviation { get; init; }

    /// <summary>Average frequency deviation.</summary>
    public double FrequencyDeviation { get; init; }

    /// <summary>Number of aggregation windows the averages were computed over
    /// (null when not recorded).</summary>
    public int? GostWindows { get; init; }

    /// <summary>Frequency-conformity statistic, Hz.</summary>
    public double FrequencyBand { get; init; }

    /// <summary>Voltage unbalance factor of the steady-window mean voltages.</summary>
    public double Unbalance { get; init; }

    /// <summary>Per-phase average phase voltage of the steady window, V.</summary>
    public double[] MeanUph { get; init; } = Array.Empty<double>();

    /// <summary>Per-phase minimum phase voltage of the steady window, V.</summary>
    public double[] MinUph { get; init; } = Array.Empty<double>();

    /// <summary>Per-phase maximum phase voltage of the steady window, V.</summary>
    public double[] MaxUph { get; init; } = Array.Empty<double>();

    /// <summary>Phase unbalance of the steady-window mean phase voltages, V.</summary>
    public double PhaseUnbalanceV { get; init; } = double.NaN;

    /// <summary>True when per-phase voltages were actually measured.</summary>
    public bool MeasuredPhases { get; init; }

    /// <summary>Average DC-bus voltage over the steady window, V.</summary>
    public double? MeanUdc { get; init; }

    /// <summary>Minimum DC-bus voltage.</summary>
    public double? MinUdc { get; init; }

    /// <summary>Maximum DC-bus voltage.</summary>
    public double? MaxUdc { get; init; }

    /// <summary>Average DC current, A.</summary>
    public double? MeanIdc { get; init; }

    /// <summary>Minimum DC current.</summary>
    public double? MinIdc { get; init; }

    /// <summary>Maximum DC current.</summary>
    public double? MaxIdc { get; init; }

    /// <summary>Average DC-bus voltage over the first minute of steady mode
    /// (null when unavailable).</summary>
    public double? UdcFirstMinute { get; init; }

    /// <summary>Average DC-bus voltage over the last minute of the steady window
    /// (null when unavailable).</summary>
    public double? UdcLastMinute { get; init; }

    /// <summary>A DC steady point: the window carried DC-bus voltage.</summary>
    [JsonIgnore]
    public bool Direct => MeanUdc is not null;

    /// <summary>The worst (greatest) per-phase steady-window THD, %.</summary>
    [JsonIgnore]
    public double MaxThdU => MeanThdU.Where(finite => double.IsFinite(finite)).DefaultIfEmpty(double.NaN).Max();

    /// <summary>Minimum per-phase steady-window voltage over all phases, V.</summary>
    [JsonIgnore]
    public double LowestUph => MinUph.Where(finite => double.IsFinite(finite)).DefaultIfEmpty(double.NaN).Min();

    /// <summary>Maximum per-phase steady-window voltage over all phases, V.</summary>
    [JsonIgnore]
    public double HighestUph => MaxUph.Where(finite => double.IsFinite(finite)).DefaultIfEmpty(double.NaN).Max();
}
