/*
 * Gathers a trial's per-step and cross-step indicator results and derives the overall outcome from
 * them. AllIndicators flattens the step indicators followed by Cross, the filter methods narrow
 * that sequence, and Decide reads those filters in a fixed priority.
 */
using System.Linq;
using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

public sealed class TrialOutcome
{
    public TrialOutcomeKind Kind { get; set; }
    public string? InterruptReason { get; set; }

    /// <summary>Laufzeit der Aufnahme.</summary>
    public double DurationS { get; set; }

    public List<TrialStepResult> Steps { get; set; } = new();

    public List<IndicatorResult> Cross { get; set; } = new();

    public PowerCorrectionResult? Power { get; set; }

    /// <summary>Nennlast-Richtigkeit.</summary>
    public RatedLoadCheck? RatedLoad { get; set; }
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Step indicators come first in step order, then Cross; the sequence is evaluated lazily on
    /// each call.
    /// </summary>
    public IEnumerable<IndicatorResult> AllIndicators()
        => Steps.SelectMany(step => step.Indicators).Concat(Cross);

    /// <summary>Kennwerte, die der Norm nicht entsprechen.</summary>
    public IEnumerable<IndicatorResult> Failures()
        => AllIndicators().Where(result => result.Verdict == TrialVerdict.NotConforms);

    /// <summary>Normgerechte Kennwerte ohne die reinen Zustandsprüfungen.</summary>
    public IEnumerable<IndicatorResult> ConfirmedIndicators()
        => AllIndicators().Where(item => item.Verdict == TrialVerdict.Conforms
            && !TrialIndicators.IsCondition(item.Indicator));

    /// <summary>
    /// Rows that are NotMeasured but carry no norm are excluded.
    /// </summary>
    public IEnumerable<IndicatorResult> NotMeasuredNormed()
        => AllIndicators().Where(item => item.Verdict == TrialVerdict.NotMeasured && item.Norm != null);

    /// <summary>Eine Berichtszeile, die der Bericht nicht ungeteilt wertet:
    /// „gemessen", unbekannt, ein Bezugswert, ein angerechneter Kennwert
    /// oder ein genormter, aber nicht gemessener Kennwert.</summary>
    public bool HasReservations()
        => AllIndicators().Any(item => item.Verdict is TrialVerdict.NoNorm or TrialVerdict.Unreliable
                                       || item.Credited || item.LoadReference)
           || NotMeasuredNormed().Any();

    /// <summary>
    /// Interruption outranks failure, and failure outranks missing norms; an interrupted trial with
    /// a failing indicator yields Interrupted. With norms but only conforming condition checks, the
    /// result is Undetermined.
    /// </summary>
    public TrialOutcomeKind Decide(bool hasNorms)
    {
        if (InterruptReason != null) return TrialOutcomeKind.Interrupted;
        if (Failures().Any()) return TrialOutcomeKind.NotConforms;
        if (!hasNorms) return TrialOutcomeKind.Measured;
        return ConfirmedIndicators().Any()
            ? TrialOutcomeKind.Conforms
            : TrialOutcomeKind.Undetermined;
    }
}
