using System.Text.Json.Serialization;
using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

/// <summary>
/// Outcome of one load step. After is not serialized and is rebuilt from Steady and Final.
/// </summary>
public sealed class TrialStepResult
{
    public int StepIndex { get; set; }
    public double LevelPercent { get; set; }
    public double TargetKw { get; set; }
    public double StartS { get; set; }
    public double EndS { get; set; }
    public bool Skipped { get; set; }
    public int Repeats { get; set; }
    public bool FinishedEarly { get; set; }

    /// <summary>Zielstrom der Stufe.</summary>
    public double? TargetA { get; set; }

    /// <summary>Beharrung; <see langword="null"/>, wenn sie nicht eintrat.</summary>
    public SteadyStats? Steady { get; set; }

    /// <summary>Letzter Messwert.</summary>
    public SteadyStats? Final { get; set; }

    /// <summary>
    /// Die Probe nach diesem Auslasten — bevorzugt den stabilen Messabschnitt,
    /// sonst den letzten Messwert.
    /// </summary>
    [JsonIgnore]
    public SteadyStats? After => Steady ?? Final;

    public CurrentLimitCheck? CurrentLimit { get; set; }
    public List<TransientStats> Transients { get; set; } = new();
    public EngineStartStats? Start { get; set; }
    public DischargeStats? Discharge { get; set; }

    public string Caption { get; set; } = "";
    public List<IndicatorResult> Indicators { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>Ein Kennwert mit seiner Wertung.</summary>
public sealed record IndicatorResult
{
    public TrialIndicator Indicator { get; init; }
    public string Caption { get; init; } = "";

    public double? Value { get; init; }

    /// <summary>Oberes Ende eines Wertebereichs.</summary>
    public double? ValueHigh { get; init; }

    public NormRow? Norm { get; init; }
    /// <summary>
    /// Defaults to NotMeasured. If a Norm is set, the outcome counts the row as a reservation.
    /// </summary>
    public TrialVerdict Verdict { get; init; } = TrialVerdict.NotMeasured;

    /// <summary>Begründung der Wertung.</summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// Credited rows count as a reservation in the outcome even when rated Conforms.
    /// </summary>
    public bool Credited { get; init; }

    /// <summary>
    /// Load-reference rows also count as a reservation, whatever their verdict.
    /// </summary>
    public bool LoadReference { get; init; }

    public double? Delta { get; init; }

    /// <summary>Im Grenzbereich.</summary>
    public bool NearLimit { get; init; }

    /// <summary>
    /// Not serialized, because the unit is always derived from Indicator.
    /// </summary>
    [JsonIgnore] public string Unit => TrialIndicators.Unit(Indicator);
}
