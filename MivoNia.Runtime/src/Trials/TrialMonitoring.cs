using MivoNia.Core.Trials;

namespace MivoNia.Runtime.Trials;

/// <summary>Description of a stage transition.</summary>
public sealed record TrialTransitionInfo(
    int StepNumber, double FromPercent, double ToPercent, double CommandS, bool Evaluated);

/// <summary>Plan for a discharge-test protective stop.</summary>
public sealed record TrialStopPlan(
    double LoadKw, IReadOnlyList<double> LevelsKw,
    double MaxDropPercent, bool DropFromPassport,
    bool Direct = false, bool Battery = false)
{
    /// <summary>Load unit.</summary>
    public string Unit => Direct ? "А" : "кВт";

    /// <summary>Rating unit.</summary>
    public string Base => Direct ? "I ном" : "P ном";

    /// <summary>Ascending trip thresholds.</summary>
    public string PathText =>
        string.Join(" → ", LevelsKw.Select(level => TrialText.Number(level, 1))) + " " + Unit;
}

/// <summary>Unload progress record.</summary>
public sealed record TrialUnloadProgress(IReadOnlyList<double> LevelsKw, int Done);

/// <summary>Progress of a crew-independent phase until target-voltage end.</summary>
/// <param name="NominalRemainingS">Remaining time to nominal capacity (for additional discharge);
/// null in other phases.</param>
public sealed record TrialDischargeProgress(
    bool Autonomy, DischargeTarget Target, double StartS,
    double ElapsedS, double CapacityAh, double? Percent, double? RemainingS,
    double LimitS, double EndVoltageV, double? NominalRemainingS = null)
{
    /// <summary>In-point ETA: whichever comes first, final voltage or nominal capacity.</summary>
    public string? Forecast =>
        RemainingS is { } remaining && !(NominalRemainingS is { } nominal && remaining > nominal)
            ? "до конечного ≈ " + TrialText.Duration(remaining)
            : NominalRemainingS is { } rest
                ? rest > 0 ? "до номинальной ёмкости ≈ " + TrialText.Duration(rest)
                    : "номинальная ёмкость отдана"
                : null;
}

/// <summary>Alternating-load dwell window (forced).</summary>
public sealed record TrialHoldWindow(double ElapsedS, double PlannedS);
