/*
 * Two immutable records describe one transient between the CommandS power levels: TransientInput
 * carries the samples, rated and final values and tolerance half-bands, while TransientStats holds
 * the resulting extremes, times and band bounds, plus two derived voltage extremes that skip
 * non-finite entries.
 */
namespace MivoNia.Core.Trials;

public sealed record TransientInput
{
    public required IReadOnlyList<TrialSample> Samples { get; init; }
    public required double CommandS { get; init; }
    public double? ConfirmedS { get; init; }
    public required double FromKw { get; init; }
    public required double ToKw { get; init; }
    public required double RatedKw { get; init; }
    public required double RatedU { get; init; }
    public required double RatedF { get; init; }
    public required double[] FinalU { get; init; }
    public required double FinalF { get; init; }
    public required double VoltageHalfBandPercent { get; init; }
    public required double FrequencyHalfBandPercent { get; init; }

    /// <summary>
    /// Defaults to NaN rather than zero, so an unset value can be told apart from a real zero
    /// reading.
    /// </summary>
    public double FinalUdc { get; init; } = double.NaN;
    public (double Low, double High)? VoltageBandV { get; init; }
}

public sealed record TransientStats
{
    public bool Up { get; init; }
    public bool Detected { get; init; }
    public double StartS { get; init; }
    public double EndS { get; init; }
    /// <summary>
    /// Arrays default to empty rather than null, so LowestU and HighestU on a default record return
    /// NaN instead of throwing.
    /// </summary>
    public double[] InitialU { get; init; } = [];
    public double InitialF { get; init; }
    public double[] MinU { get; init; } = [];
    public double[] MaxU { get; init; } = [];
    public double MinF { get; init; }
    public double MaxF { get; init; }
    public double? VoltageRecoveryS { get; init; }
    public double? FrequencyRecoveryS { get; init; }
    public double? VoltageExitS { get; init; }
    public double? FrequencyExitS { get; init; }
    public double MaxGapMs { get; init; }
    public double[] InitialUph { get; init; } = [];
    public double[] MinUph { get; init; } = [];
    public double[] MaxUph { get; init; } = [];
    public double? InitialUdc { get; init; }
    public double? MinUdc { get; init; }
    public double? MaxUdc { get; init; }
    public double? BandLowV { get; init; }
    public double? BandHighV { get; init; }
    /// <summary>
    /// Derived from MinU and left out of JSON; ignores NaN and infinities, e.g. [NaN, 228.5, 231.0]
    /// gives 228.5, and an all-NaN or empty array gives NaN.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double LowestU => MinU.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Min();
    /// <summary>
    /// Same filtering over MaxU, e.g. [NaN, 240.2, 238.9] gives 240.2.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double HighestU => MaxU.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Max();
}
