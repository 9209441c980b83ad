/*
 * Turns trial run results into display rows, strings and tones for the UI shells. Indicator lines
 * come from Line, and step and multi-step rows pick their column values out of the indicators.
 * Those rows take their verdict text and tone from Summary, whose order of precedence also sets
 * each step's state in both Steps overloads. Event lines, elapsed and clock strings, and the final
 * outcome text and comment are built from the run's outcome object. All methods are static and
 * keep no state of their own, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Presentation.Trials;

/// <summary>
/// Перевод результатов прогона в строки и цвета для оболочек.
/// </summary>
public static class TrialLooks
{
    /// <summary>
    /// Builds one display line for an indicator, showing "—" when there is no norm. When the value
    /// lies near the norm limit, a fixed caveat sentence is appended to the note, or replaces it if
    /// the note is null or whitespace. A near-limit result therefore always carries the caveat.
    /// </summary>
    public static TrialResultLine Line(IndicatorResult result)
    {
        return new TrialResultLine(
            result.Caption,
            TrialText.ValueWithDelta(result),
            result.Norm?.Describe() ?? "—",
            TrialText.Verdict(result.Verdict),
            ToneOf(result.Verdict),
            result.NearLimit
                ? string.IsNullOrWhiteSpace(result.Note)
                    ? "Значение в пределах погрешности измерений от границы нормы; вывод — по измеренному значению."
                    : result.Note + " Значение в пределах погрешности измерений от границы нормы; вывод — по измеренному значению."
                : result.Note);
    }

    /// <summary>
    /// Unreliable and OutOfTolerance both map to Warning, and any verdict not listed falls to
    /// Neutral. Summary uses the same tones, so the step states derived from Summary's tone in
    /// Steps stay consistent with these lines.
    /// </summary>
    public static Tone ToneOf(TrialVerdict verdict) => verdict switch
    {
        TrialVerdict.Conforms => Tone.Success,
        TrialVerdict.NotConforms => Tone.Danger,
        TrialVerdict.Unreliable or TrialVerdict.OutOfTolerance => Tone.Warning,
        _ => Tone.Neutral,
    };

    /// <summary>
    /// Строка итога по нескольким шагам: статизм или ΔU 0–100 %, коэффициент пересчёта
    /// мощности α — справочно. Без показателей и без пересчёта мощности строки нет.
    /// </summary>
    public static TrialResultRow CrossRow(TrialOutcome outcome)
    {
        // Returns null when there are no cross-step indicators and no power correction, so callers
        // must handle a missing row.
        if (outcome.Cross.Count == 0 && outcome.Power == null) return null;
        List<TrialResultLine> lines = outcome.Cross.Select(Line).ToList();
        if (outcome.Power is { } power)
        {
            // The α line is informational only: it has a Neutral tone and "справочно" as its
            // verdict. It does not affect the row summary, which is computed from Cross alone.
            lines.Add(new TrialResultLine(
                "Коэффициент пересчёта мощности α",
                TrialText.Number(power.Alpha, 3),
                "—",
                "справочно",
                Tone.Neutral,
                $"Номинал с поправкой {TrialText.Number(power.RatedCorrectedKw, 1)} кВт."));
        }
        (string summary, Tone tone) = Summary(outcome.Cross, false);
        // Droop takes priority for the headline. The all-points voltage indicator is used only
        // when droop is absent or has a null Value. For example, if droop has no value and
        // VoltageAllPoints does, the headline is that value and the detail becomes "ΔU 0–100 %".
        // If neither has a value, both the headline and the detail are empty.
        IndicatorResult droop = outcome.Cross.FirstOrDefault(item => item.Indicator == TrialIndicator.Droop);
        IndicatorResult chosen = droop is { Value: not null }
            ? droop
            : outcome.Cross.FirstOrDefault(item => item.Indicator == TrialIndicator.VoltageAllPoints);
        string headline = droop is { Value: not null }
            ? "статизм " + TrialText.Value(droop)
            : chosen is { Value: not null }
                ? Short(chosen)
                : string.Empty;
        string detail = droop is { Value: not null }
            ? string.Empty
            : chosen is { Value: not null }
                ? "ΔU 0–100 %"
                : string.Empty;
        // The step columns are left empty, and step index -1 with NaN start and end times mark a
        // row that belongs to no single step or time span.
        return new TrialResultRow(
            "Σ", "По нескольким шагам", string.Empty, string.Empty, string.Empty, string.Empty, detail, headline, summary, tone, lines,
            Array.Empty<string>(), -1, double.NaN, double.NaN);
    }

    /// <summary>
    /// Строка шага в таблице результатов: переходные и установившиеся величины по столбцам
    /// (у батареи и источника постоянного тока — их показатели под теми же столбцами), вывод
    /// по показателям шага, строки показателей и пометки.
    /// </summary>
    public static TrialResultRow Row(int number, TrialStepResult result)
    {
        (string summary, Tone tone) = Summary(result.Indicators, result.Notes.Count > 0);
        // Cell returns the first indicator in the step's own list that matches any of the given
        // kinds. So when a step holds several of them, the step's order decides which one is
        // shown, not the order of the arguments.
        string steadyF = Cell(result, TrialIndicator.SteadyFrequency, TrialIndicator.FrequencyValue,
            TrialIndicator.DcSetpointDeviation);
        // «δf / β»: the frequency band follows the steady deviation when the step measured both.
        string band = Cell(result, TrialIndicator.FrequencyBand);
        if (band.Length > 0)
            steadyF = steadyF.Length > 0 ? steadyF + " / " + band : band;
        // A battery step has no frequency: the column shows the voltage at the end of discharge.
        if (steadyF.Length == 0 && result.Discharge is { } discharge && double.IsFinite(discharge.EndVoltageV))
            steadyF = TrialText.Number(discharge.EndVoltageV, 1);
        // The step number is formatted with the invariant culture. Battery and DC indicators share
        // columns with the generator ones because each Cell call lists kinds from several object
        // types.
        return new TrialResultRow(
            number.ToString(System.Globalization.CultureInfo.InvariantCulture), result.Caption,
            Cell(result, TrialIndicator.TransientVoltage, TrialIndicator.BatteryCapacity),
            Cell(result, TrialIndicator.VoltageRecovery, TrialIndicator.BatteryCapacityAh),
            Cell(result, TrialIndicator.TransientFrequency, TrialIndicator.CurrentLimit, TrialIndicator.DischargeTime),
            Cell(result, TrialIndicator.FrequencyRecovery, TrialIndicator.DischargeDeviation),
            Cell(result, TrialIndicator.SteadyVoltage, TrialIndicator.PhaseVoltage, TrialIndicator.DcVoltage,
                TrialIndicator.BatteryMinVoltage),
            steadyF, summary, tone, result.Indicators.Select(Line).ToList(), result.Notes,
            result.StepIndex, result.StartS, result.EndS);
    }

    // The first indicator of the step among the column's kinds, compact (the header names the
    // unit); empty when the step has none of them.
    private static string Cell(TrialStepResult result, params TrialIndicator[] kinds)
        => result.Indicators.FirstOrDefault(item => kinds.Contains(item.Indicator)) is { } found
            ? TrialText.Value(found, compact: true)
            : string.Empty;

    /// <summary>
    /// Сводный вывод по показателям: сначала несоблюдение, затем нагрузка вне допуска, затем
    /// недостоверность, затем соответствие; без показателей — «выполнен», с отсылкой к пометкам,
    /// если они были.
    /// </summary>
    public static (string Summary, Tone Tone) Summary(IReadOnlyCollection<IndicatorResult> indicators, bool hasNotes)
    {
        // Precedence runs NotConforms, then OutOfTolerance, then Unreliable, then Conforms. For
        // example, a step with Conforms, Unreliable and NotConforms indicators yields "не
        // соответствует" with Danger, because a single failing indicator outweighs all the others.
        if (indicators.Any(item => item.Verdict == TrialVerdict.NotConforms))
            return ("не соответствует", Tone.Danger);
        if (indicators.Any(item => item.Verdict == TrialVerdict.OutOfTolerance))
            return ("справочно: нагрузка вне допуска", Tone.Warning);
        if (indicators.Any(item => item.Verdict == TrialVerdict.Unreliable))
            return ("недостоверно", Tone.Warning);
        if (indicators.Any(item => item.Verdict == TrialVerdict.Conforms))
            return ("соответствует", Tone.Success);
        // Reached only when indicators exist but none carries one of the four verdicts above, for
        // example reference-only indicators.
        if (indicators.Count > 0)
            return ("справочно", Tone.Neutral);
        // Reached only for an empty collection; hasNotes just chooses between the two wordings.
        return (hasNotes ? "выполнен, см. пометки" : "выполнен", Tone.Neutral);
    }

    /// <summary>
    /// Identical to TrialText.Value in its non-compact form.
    /// </summary>
    private static string Short(IndicatorResult result) => TrialText.Value(result);

    /// <summary>
    /// Очерёдность шагов по плану: выполненные, текущий и ожидающие; после прерывания
    /// невыполненные шаги помечаются «не выполнялся».
    /// </summary>
    public static List<TrialStepItem> Steps(
        IReadOnlyList<PlannedStep> plan,
        IReadOnlyList<TrialStepResult> results,
        int currentNumber,
        bool running,
        string interruptReason)
    {
        List<TrialStepItem> result = new();
        for (int index = 0; index < plan.Count; index++)
        {
            PlannedStep planned = plan[index];
            int number = index + 1;
            // Captions containing an arrow get no level text. For current-limit steps the level
            // comes from the program text; otherwise the planned percent is shown with one
            // decimal, e.g. 75 becomes "75.0 %" or its culture-specific form.
            string level = planned.Step.Caption.Contains('→')
                ? string.Empty
                : TrialProgramText.StepLevel(
                    planned.Step,
                    planned.Step.LevelUnit == LevelUnit.CurrentLimitPercent
                        ? TrialProgramText.Level(planned.Step)
                        : TrialText.Number(planned.LevelPercent, 1) + " %");
            // Results are matched to plan steps by position: result i belongs to step i. Extra
            // results are ignored, and steps past the end of the list count as not finished.
            TrialStepResult finished = index < results.Count ? results[index] : null;
            TrialStepState state;
            string detail = string.Empty;
            if (finished != null)
            {
                // An interruption is recognised by an ordinal match of a note prefix. It outranks
                // the verdict-based state, so an aborted step shows as Interrupted even if an
                // indicator failed.
                bool aborted = finished.Notes.Any(item => item.StartsWith("Шаг прерван", StringComparison.Ordinal));
                (string _, Tone tone) = Summary(finished.Indicators, false);
                // Danger gives Failed and Warning gives Warning, while Success and Neutral tones
                // both count as Done.
                state = aborted ? TrialStepState.Interrupted
                    : tone == Tone.Danger ? TrialStepState.Failed
                    : tone == Tone.Warning ? TrialStepState.Warning
                    : TrialStepState.Done;
                List<string> details = new();
                if (finished.FinishedEarly)
                    details.Add("завершён досрочно");
                if (finished.Repeats > 0)
                    details.Add($"повтор: {finished.Repeats}");
                if (aborted)
                    details.Add("прерван");
                // For example, a step finished early with two repeats gets "завершён досрочно,
                // повтор: 2".
                detail = string.Join(", ", details);
            }
            else if (running && number == currentNumber)
                state = TrialStepState.Current;
            else
                state = TrialStepState.Pending;
            // Applies only after the run has stopped with an interrupt reason. With currentNumber
            // 3, unfinished steps 3, 4 and 5 get "не выполнялся" but keep the Pending state.
            if (finished == null && !running && interruptReason != null && number >= currentNumber)
                detail = "не выполнялся";
            result.Add(new TrialStepItem(number, planned.Step.Caption, level, planned.Step.Section, state, detail));
        }
        return result;
    }

    /// <summary>
    /// Шаги набора с результатами прогона; <paramref name="results"/> — по одному
    /// результату на шаг, по порядку набора.
    /// </summary>
    public static List<TrialStepItem> Steps(IReadOnlyList<TrialStep> steps, IReadOnlyList<TrialStepResult> results, string interruptReason)
    {
        // Unlike the plan overload, there is no current step and no arrow check. The level always
        // comes from the program text, and when an interrupt reason is given, every step without a
        // result is marked "не выполнялся" whatever its position.
        List<TrialStepItem> result = new();
        for (int index = 0; index < steps.Count; index++)
        {
            TrialStep step = steps[index];
            TrialStepResult finished = index < results.Count ? results[index] : null;
            TrialStepState state = TrialStepState.Pending;
            List<string> details = new();
            if (finished != null)
            {
                bool aborted = finished.Notes.Any(item => item.StartsWith("Шаг прерван", StringComparison.Ordinal));
                (string _, Tone tone) = Summary(finished.Indicators, false);
                state = aborted ? TrialStepState.Interrupted
                    : tone == Tone.Danger ? TrialStepState.Failed
                    : tone == Tone.Warning ? TrialStepState.Warning
                    : TrialStepState.Done;
                if (finished.FinishedEarly)
                    details.Add("завершён досрочно");
                if (finished.Repeats > 0)
                    details.Add($"повтор: {finished.Repeats}");
                if (aborted)
                    details.Add("прерван");
            }
            else if (interruptReason != null)
                details.Add("не выполнялся");
            result.Add(new TrialStepItem(
                index + 1, step.Caption, TrialProgramText.StepLevel(step, TrialProgramText.Level(step)), step.Section, state, string.Join(", ", details)));
        }
        return result;
    }

    public static TrialEventLine Event(TrialEvent item)
    {
        // Kinds are matched as exact, case-sensitive strings; any unknown kind is shown as
        // Neutral.
        Tone tone = item.Kind switch
        {
            "dropout" or "interrupt" or "alarm" or "link" => Tone.Danger,
            "warning" or "skip" or "repeat" => Tone.Warning,
            "unload" or "compensation" or "operator" => Tone.Info,
            "end" => Tone.Success,
            _ => Tone.Neutral,
        };
        return new TrialEventLine(Elapsed(item.TimeS), TrialText.EventKind(item.Kind), item.Text, tone);
    }

    /// <summary>Мм:сс, от часа — ч:мм:сс.</summary>
    public static string Elapsed(double seconds)
    {
        // Fractions are floored and negative values clamp to zero. For example, 3725.9 s becomes
        // 3725 s, shown as "1:02:05", and 59.5 s is shown as "00:59".
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>чч:мм:сс от «0».</summary>
    public static string Clock(double seconds)
    {
        // The hour field is always at least two digits, so 3725 s is shown as "01:02:05" and 100
        // hours as "100:00:00".
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// Итоговый вывод по прогону — текст и тон. <paramref name="kind"/> передаётся
    /// в оговорку о нагрузке.
    /// </summary>
    public static (string Text, Tone Tone) Outcome(TrialOutcome outcome, TrialObjectKind kind = TrialObjectKind.Genset)
    {
        // Collects the caveats: the count of unreliable indicators, the load note for the given
        // kind, and the distinct captions of normed indicators that were not measured. The load
        // note is lowercased at its first letter and stripped of trailing periods, and the
        // captions are lowercased, so they read inside a semicolon-joined sentence.
        List<string> Reservations(TrialOutcome item)
        {
            List<string> reservations = new();
            int unreliable = item.AllIndicators().Count(value => value.Verdict == TrialVerdict.Unreliable);
            if (unreliable > 0)
                reservations.Add($"недостоверных показателей: {unreliable} (см. результаты шагов)");
            string loadNote = TrialText.LoadOffNote(item, kind);
            if (loadNote != null)
                reservations.Add(char.ToLower(loadNote[0], TextFormat.Culture)
                    + loadNote[1..].TrimEnd('.'));
            List<string> missing = item.NotMeasuredNormed().Select(value => TrialIndicators.Caption(value.Indicator)).Distinct().ToList();
            if (missing.Count > 0)
                reservations.Add("не измерены нормированные показатели: " + string.Join(", ", missing).ToLower(TextFormat.Culture));
            return reservations;
        }

        // Conforms stays Success even with caveats, while Undetermined is a Warning. The caveats
        // are computed only for these two kinds.
        switch (outcome.Kind)
        {
            case TrialOutcomeKind.Conforms:
            {
                List<string> reservations = Reservations(outcome);
                return reservations.Count == 0
                    ? ("Итог: соответствует требованиям.", Tone.Success)
                    : ("Итог: соответствует требованиям, с оговорками — " + string.Join("; ", reservations) + ".", Tone.Success);
            }
            case TrialOutcomeKind.Measured:
                return ("Итог: измерения выполнены — набор «без норм», соответствие не оценивалось.", Tone.Info);
            case TrialOutcomeKind.Undetermined:
            {
                // ни один из нормированных не подтверждён — отказ от ложного «соответствует».
                List<string> reservations = Reservations(outcome);
                return ("Итог: соответствие не установлено — ни один нормированный показатель не подтверждён"
                        + (reservations.Count == 0 ? "." : ": " + string.Join("; ", reservations) + "."),
                    Tone.Warning);
            }
            case TrialOutcomeKind.NotConforms:
            {
                // Step failures come first in step order, numbered as StepIndex + 1, followed by
                // cross-step failures.
                var failures = outcome.Steps
                    .SelectMany(step => step.Indicators
                        .Where(item => item.Verdict == TrialVerdict.NotConforms)
                        .Select(item => $"шаг {step.StepIndex + 1}: {FailureText(item)}"))
                    .Concat(outcome.Cross.Where(item => item.Verdict == TrialVerdict.NotConforms)
                        .Select(item => "по нескольким шагам: " + FailureText(item)))
                    .ToList();
                // Only the first three failures are written out. For example, five failures give
                // three entries and then "; и ещё 2".
                string shown = string.Join("; ", failures.Take(3)) + (failures.Count > 3 ? $"; и ещё {failures.Count - 3}" : string.Empty);
                return ("Итог: не соответствует требованиям — " + shown + ".", Tone.Danger);
            }
            default:
                // Covers every kind not handled above; the interrupt reason is inserted as it
                // stands.
                return ("Итог: прервано — " + outcome.InterruptReason + ".", Tone.Warning);
        }
    }

    /// <summary>
    /// Короткий комментарий к итогу: оговорки при соответствии, число показателей вне нормы,
    /// пометка о наборе «без норм» или причина прерывания.
    /// </summary>
    public static string OutcomeComment(TrialOutcome outcome)
    {
        // Unlike the caveat list in Outcome, missing indicators are counted by distinct indicator
        // kind rather than by caption, and only counts are reported.
        int unreliable = outcome.AllIndicators().Count(item => item.Verdict == TrialVerdict.Unreliable);
        int missing = outcome.NotMeasuredNormed().Select(item => item.Indicator).Distinct().Count();
        List<string> reservations = new();
        if (unreliable > 0)
            reservations.Add($"недостоверных показателей: {unreliable}");
        if (missing > 0)
            reservations.Add($"не измерено нормированных показателей: {missing}");
        // A load note alone makes the comment read «с оговорками» with nothing after it, since it
        // adds no counted item. The note is always checked for the Genset kind here.
        bool hasReservation = unreliable > 0 || missing > 0 || TrialText.LoadOffNote(outcome, TrialObjectKind.Genset) != null;
        // Conforms with no caveats gives an empty string. The NotConforms count comes from
        // Failures() rather than the list built in Outcome, and the interrupt reason loses its
        // trailing periods, with null becoming empty.
        return outcome.Kind switch
        {
            TrialOutcomeKind.Conforms => hasReservation ? "с оговорками" + (reservations.Count > 0 ? " — " + string.Join("; ", reservations) : string.Empty) : string.Empty,
            TrialOutcomeKind.NotConforms => $"показателей вне нормы: {outcome.Failures().Count()}",
            TrialOutcomeKind.Measured => "набор «без норм» — соответствие не оценивалось",
            TrialOutcomeKind.Undetermined => "ни один нормированный показатель не подтверждён",
            _ => outcome.InterruptReason?.TrimEnd('.') ?? string.Empty,
        };
    }

    // Показатель, измеренное значение и норма, если она задана.
    private static string FailureText(IndicatorResult item)
    {
        // Gives "caption value" alone, or adds "при норме" with the norm description when the
        // indicator has a norm.
        string measured = TrialText.ValueWithDelta(item);
        NormRow norm = item.Norm;
        return norm == null ? item.Caption + " " + measured : $"{item.Caption} {measured} при норме {norm.Describe()}";
    }
}
