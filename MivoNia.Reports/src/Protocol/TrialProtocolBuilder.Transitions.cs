/*
 * Appends protocol sections to the shared `context.Document.Blocks` list, so the call order sets
 * the order of headings, tables, charts and notes in the document. `AddAerodromeSteady` writes one
 * table of steady-state modes, one row per step. `AddTransition` writes one load transition. It
 * sends DC sources and envelope-evaluated transitions to their own writers. Otherwise it writes a
 * chart with norm limits and recovery bands, a before/extreme/after table and the summary fields.
 * `AddEnvelopeTransition` writes the same kind of section with phase voltages, plus one envelope
 * chart and one verdict field for each quantity that the norms give an envelope for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>
/// Сборка модели протокола по результатам испытаний. Собственно расчёты — в ядре
/// (<see cref="TrialEvaluator"/>, <see cref="TrialMath"/>); здесь только отбор и
/// форматирование: задание, графики, сводная таблица и статистика.
/// </summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Выписка установившихся режимов — <b>нагрузочная характеристика</b>: по строке на шаг
    /// с мощностями, фазными напряжениями, током, частотой и небалансом фаз.
    /// </summary>
    private static void AddAerodromeSteady(Context context,
        IReadOnlyList<TrialStepResult> steady, Func<string, string> sub)
    {
        // Blocks are appended in order, so the level-2 heading must come first for the table and
        // paragraph to fall under it.
        var blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(sub("Установившиеся режимы (нагрузочная характеристика)"), 2));

        // Столбцы, которых нет ни у одного шага, не выводятся вообще — «нет» не означает «0».
        bool thd = steady.Any(step => double.IsFinite(step.Steady.MaxThdU));

        // The order of the columns must match the order of the cells built for each row below; the
        // numbers are relative column widths.
        var columns = new List<ReportColumn>
        {
            new("№", 0.45, ReportAlign.Left), new("Шаг", 2.2, ReportAlign.Left),
            new("P, кВт", 0.85, ReportAlign.Right), new("Q, квар", 0.85, ReportAlign.Right),
            new("cos φ", 0.75, ReportAlign.Right), new("U A, В", 0.85, ReportAlign.Right),
            new("U B, В", 0.85, ReportAlign.Right), new("U C, В", 0.85, ReportAlign.Right),
            new("I ср, А", 0.85, ReportAlign.Right), new("f, Гц", 0.85, ReportAlign.Right),
            new("Небаланс, В", 1.1, ReportAlign.Right),
        };
        // The distortion column is added last, and its cell is also added last on each row, which
        // keeps the column and the cells lined up.
        if (thd) columns.Add(new ReportColumn("Kи U, %", 0.8, ReportAlign.Right));

        var rows = steady.Select(step =>
        {
            var s = step.Steady;
            // A step that finished early gets the length of its evaluation window added to its
            // caption before IdleCaption is applied. The row caption is whatever IdleCaption
            // returns.
            string cap = IdleCaption(context, step,
                step.FinishedEarly ? step.Caption + $" (досрочно, окно {TrialText.Duration(s.WindowS)})" : step.Caption);
            // The step number is StepIndex + 1 in invariant culture, so index 0 is shown as 1.
            // Phase picks phase k (0 = A, 1 = B, 2 = C) from the per-phase means. Rows of
            // early-finished steps get the Warning tone.
            List<ReportCell> cells =
            [
                new((step.StepIndex + 1).ToString(CultureInfo.InvariantCulture)),
                new(cap, step.FinishedEarly ? Tone.Warning : Tone.None),
                new(ProtocolText.Fixed(s.MeanP, 1)), new(ProtocolText.Fixed(s.MeanQ, 1)),
                new(ProtocolText.Fixed(s.MeanPowerFactor, 3)),
                new(Phase(s.MeanUph, 0)), new(Phase(s.MeanUph, 1)), new(Phase(s.MeanUph, 2)),
                new(ProtocolText.Fixed(Mean(s.MeanI), 1)), new(ProtocolText.Fixed(s.MeanF, 2)),
                new(ProtocolText.Fixed(s.PhaseUnbalanceV, 1)),
            ];
            if (thd) cells.Add(new(ProtocolText.Fixed(s.MaxThdU, 1)));
            // The cast is needed because rows must be a list of IReadOnlyList<ReportCell>, not of
            // List<ReportCell>.
            return (IReadOnlyList<ReportCell>)cells;
        }).ToList();
        blocks.Add(new ReportTable(columns, rows, true));

        // The note about phase voltages derived from line voltages is added if even one step lacks
        // measured phases; otherwise nothing is appended.
        string fallback = steady.Any(step => !step.Steady.MeasuredPhases)
            ? " Фазные напряжения измеритель не передаёт — они получены из линейных (÷ √3), " +
              "небаланс фаз по ним не различим."
            : string.Empty;
        blocks.Add(new ReportParagraph(
            "Средние за окно оценки установившегося режима по посекундным значениям; напряжения — фазные " +
            "на разъёме (норма ГОСТ Р 54073 — на фазное); небаланс — разность наибольшего и наименьшего фазного." +
            fallback));
    }

    /// <summary>Выписка одного перехода: график, отсчёты подробно и его качественная оценка.</summary>
    private static void AddTransition(
        Context context, TrialFastWindow window, TransientStats? stats)
    {
        // The DC check runs first, so a DC passport takes the direct writer even when the norms
        // use Gost54073 or the source is an aerodrome one.
        if (context.Description.Passport.IsDcSource) { AddDirectTransition(context, window, stats); return; }
        // Оценка по огибающим и аэродромные источники — отдельная выписка.
        if (context.Description.Norms.Method == TransientMethod.Gost54073 || context.Description.Passport.IsAerodrome)
        { AddEnvelopeTransition(context, window, stats); return; }
        var blocks = context.Document.Blocks;
        // Однотипные шаги подряд стали бы неотличимыми заголовками — рядом с порядковым номером
        // показывается имя шага.
        var matched = context.Steps.LastOrDefault(item => item.StepIndex == window.StepIndex);
        // The heading depends on the step found for the window. With no step, it is the window
        // caption capitalised. If the captions match (ignoring case and surrounding spaces), it is
        // "Шаг N. caption". Otherwise both captions are shown. For example, StepIndex 2 with step
        // and window captions "Наброс 50 %" gives "Шаг 3. Наброс 50 %". LastOrDefault takes the
        // last step when several steps share an index.
        string heading = matched == null ? Capitalize(window.Caption)
            : string.Equals(matched.Caption.Trim(), window.Caption.Trim(), StringComparison.CurrentCultureIgnoreCase)
                ? $"Шаг {window.StepIndex + 1}. {matched.Caption}"
                : $"Шаг {window.StepIndex + 1} «{matched.Caption}»: {window.Caption}";
        blocks.Add(new ReportHeading(heading, 2));

        // The reduced samples feed the chart and the pre-command frequency average; the table
        // below uses stats and after instead.
        var reduced = TrialMath.ReduceToGenerator(window.Samples, context.Description.Passport.Line);
        // When the rated power is zero or negative, 1 is used to avoid dividing by zero, and the
        // percentages then equal the kW values. With 200 kW rated, a change from 50 to 150 kW is
        // 25 → 75 %.
        double ratedKw = context.Description.Passport.RatedPowerKw > 0
            ? context.Description.Passport.RatedPowerKw : 1;
        double fromPct = window.FromKw / ratedKw * 100, toPct = window.ToKw / ratedKw * 100;
        // Pre-command samples with a finite frequency are the fallback for the nominal frequency.
        var pre = reduced.Where(sample => sample.TimeS < window.CommandS && double.IsFinite(sample.F)).ToList();
        // The nominal frequency is the transient's finite initial frequency if there is one, else
        // the mean of the pre-command samples, else null.
        double? nominalFrequency = stats?.InitialF is { } initial && double.IsFinite(initial) ? initial
            : (pre.Count > 0 ? pre.Average(sample => sample.F) : null);
        // The prior droop is the Droop indicator from the outcome's cross results if present, else
        // the description's PriorDroop percent, else null.
        double? priorDip = context.Outcome?.Cross
            .FirstOrDefault(item => item.Indicator == TrialIndicator.Droop)?.Value
            ?? context.Description.PriorDroop?.Percent;

        // Пределы по нормативной документации (НТД) — ГОСТ Р 52776: переходное отклонение не
        // должно превышать наибольшее допускаемое по НТД.
        var norms = context.Description.Norms;
        // Without norms, both limits stay null, and nothing below draws or mentions them.
        var limits = ProtocolText.HasNorms(norms) ? TrialEvaluator.TransientLimits(
            norms, context.Description.Passport, fromPct, toPct, nominalFrequency, priorDip) : (null, null);

        // After is the new steady state of the matched step; it is null when no step matched, and
        // the recovery band and the "after" column then drop out.
        var after = matched?.After;
        // Полоса восстановления — по норме для конечной нагрузки; без нормы — 1 % U ном и 0,5 % f ном.
        double? tightFrequencyBand = norms.RecoveryHalfBand(false, toPct);
        double? tightVoltageBand = norms.RecoveryHalfBand(true, toPct);
        // The half-bands are percentages of the rated values. The defaults give 0.5 % of 50 Hz =
        // 0.25 Hz and 1 % of 400 V = 4 V.
        double frequencyBandHz = (tightFrequencyBand ?? 0.5) * context.Description.Passport.RatedFrequencyHz / 100;
        double voltageBand = (tightVoltageBand ?? 1) * context.Description.Passport.RatedVoltageV / 100;

        var graphics = context.Options.Graphics;
        // A chart needs a graphics renderer and at least two reduced samples.
        if (graphics != null && reduced.Count > 1)
        {
            var exceeded = new List<string>();
            // If Near rejects a limit for the plotted values, that limit is nulled so it is not
            // drawn, and it is listed in the note instead. The limits are not used after the
            // chart.
            if (limits.Voltage is { } voltageLimit && !Near(reduced.SelectMany(sample => new[] { sample.Uab, sample.Ubc, sample.Uca }), voltageLimit))
                { exceeded.Add("U " + ProtocolText.Number(voltageLimit, 1) + " В"); limits = (null, limits.Frequency); }
            if (limits.Frequency is { } frequencyLimit && !Near(reduced.Select(sample => sample.F), frequencyLimit))
                { exceeded.Add("f " + ProtocolText.Number(frequencyLimit, 2) + " Гц"); limits = (limits.Voltage, null); }
            // The recovery bands are centred on the new steady values (the mean line voltage and
            // the mean frequency). The marks come from the stats' exit and recovery times.
            byte[]? chart = graphics.Transition(new TransitionChartData
            {
                Title = heading, Samples = reduced, CommandS = window.CommandS,
                FromKw = window.FromKw, ToKw = window.ToKw,
                RatedU = context.Description.Passport.RatedVoltageV,
                RatedF = context.Description.Passport.RatedFrequencyHz,
                VoltageLimit = limits.Voltage, FrequencyLimit = limits.Frequency,
                VoltageBand = after == null ? null : (Mean(after.MeanU), voltageBand),
                FrequencyBand = after == null ? null : (after.MeanF, frequencyBandHz),
                VoltageMarks = stats == null ? null : BandMarks.Of(stats, window.CommandS, stats.VoltageExitS, stats.VoltageRecoveryS),
                FrequencyMarks = stats == null ? null : BandMarks.Of(stats, window.CommandS, stats.FrequencyExitS, stats.FrequencyRecoveryS),
            }, ChartWidthCm, TransitionChartHeightCm);
            // If the renderer returns null, neither the image nor its note is added.
            if (chart != null)
            {
                // The note is built step by step and names only the elements that were actually
                // drawn.
                string note = "Время — от команды на изменение нагрузки, с; оранжевая линия — заданная мощность.";
                if (limits.Voltage != null || limits.Frequency != null)
                    note += " Красный пунктир — граница нормы переходного отклонения.";
                if (after != null)
                    note += " Зелёная полоса — полоса восстановления (новое установившееся значение ± допустимое отклонение).";
                if (stats != null && (HasBandMarks(stats.VoltageRecoveryS) || HasBandMarks(stats.FrequencyRecoveryS)))
                    note += " Вертикальные отметки — выход из полосы восстановления и возврат в неё (время от момента перехода).";
                if (exceeded.Count > 0)
                    note += " Граница нормы далеко от значений, на графике не показана: "
                          + string.Join(", ", exceeded) + ".";
                blocks.Add(new ReportImage(chart, ChartWidthCm, TransitionChartHeightCm, note));
            }
        }

        // Three line-voltage rows and one frequency row. With stats or after missing, Phase gets
        // an empty array and frequency cells show a dash.
        var rowsList = new List<IReadOnlyList<ReportCell>>();
        var phaseLabels = new[] { "U AB, В", "U BC, В", "U CA, В" };
        for (int k = 0; k < 3; k++)
            rowsList.Add([new ReportCell(phaseLabels[k]),
                            new(Phase(stats?.InitialU ?? [], k)),
                            new(Phase(stats?.MinU ?? [], k)),
                            new(Phase(stats?.MaxU ?? [], k)),
                            new(Phase(after?.MeanU ?? [], k))]);
        rowsList.Add([new ReportCell("f, Гц"), new(stats == null ? "—" : ProtocolText.Fixed(stats.InitialF, 2)),
                        new(stats == null ? "—" : ProtocolText.Fixed(stats.MinF, 2)),
                        new(stats == null ? "—" : ProtocolText.Fixed(stats.MaxF, 2)),
                        new(after == null ? "—" : ProtocolText.Fixed(after.MeanF, 2))]);
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("Величина", 1.4),
            new ReportColumn("До перехода", 1.0, ReportAlign.Right),
            new ReportColumn("Наименьшее", 1.0, ReportAlign.Right),
            new ReportColumn("Наибольшее", 1.0, ReportAlign.Right),
            new ReportColumn("Установившееся после", 1.3, ReportAlign.Right),
        }, rowsList, false));

        string loadText = $"{ProtocolText.Number(window.FromKw, 1)} → {ProtocolText.Number(window.ToKw, 1)} кВт " +
                          $"({ProtocolText.Number(fromPct, 1)} → {ProtocolText.Number(toPct, 1)} % P ном)";
        // For a drop to zero or negative load, the IdleCaption text of the step is appended to the
        // load description when it is not empty.
        if (matched != null && window.ToKw <= 0)
        {
            string idle = IdleCaption(context, matched, string.Empty);
            if (idle != null && idle.Length > 0) loadText += idle;
        }
        var fields = new List<ReportField> { new("Нагрузка", loadText) };
        // The transition moment is signed and relative to the command with two decimals. Detected
        // tells whether it came from the power change or from the PLC confirmation or command.
        // Without stats, a single warning field replaces all of this.
        if (stats != null)
        {
            fields.Add(new ReportField("Время восстановления",
                $"U — {Recovery(stats.VoltageRecoveryS)}, f — {Recovery(stats.FrequencyRecoveryS)}"));
            fields.Add(new ReportField("Момент перехода",
                $"{TrialText.Signed(stats.StartS - window.CommandS, 2)} с от команды " +
                (stats.Detected ? "(по изменению P)" : "(по подтверждению ПЛК или команде)")));
            fields.Add(WindowSamples(context, window, stats));
        }
        else fields.Add(new ReportField("Оценка перехода", "не выполнялась (недостоверно — см. сводную таблицу)", Tone.Warning));
        blocks.Add(new ReportFields(fields));
    }

    /// <summary>
    /// Выписка одного перехода по огибающим: график, огибающие напряжения и частоты с их
    /// оценкой, отсчёты до и после перехода и момент перехода.
    /// </summary>
    private static void AddEnvelopeTransition(Context context, TrialFastWindow window, TransientStats? stats)
    {
        var blocks = context.Document.Blocks;
        var passport = context.Description.Passport;
        var norms = context.Description.Norms;
        var matched = context.Steps.LastOrDefault(item => item.StepIndex == window.StepIndex);
        // The heading follows the same rule as in AddTransition.
        string heading = matched == null ? Capitalize(window.Caption)
            : string.Equals(matched.Caption.Trim(), window.Caption.Trim(), StringComparison.CurrentCultureIgnoreCase)
                ? $"Шаг {window.StepIndex + 1}. {matched.Caption}"
                : $"Шаг {window.StepIndex + 1} «{matched.Caption}»: {window.Caption}";
        blocks.Add(new ReportHeading(heading, 2));

        // Envelope evaluation reduces the samples with ReductionLine, not with Line.
        var reduced = TrialMath.ReduceToGenerator(window.Samples, passport.ReductionLine);
        double ratedKw = passport.RatedPowerKw > 0 ? passport.RatedPowerKw : 1;
        var after = matched?.After;
        // This is the position of these stats among the step's transients. It is -1 when there is
        // no step, no stats or no match, and then every envelope field reads as not evaluated.
        int index = matched == null || stats == null ? -1 : matched.Transients.IndexOf(stats);
        // The index-th result of that indicator on the step belongs to this transition; null when
        // the step has fewer.
        IndicatorResult? Indicator(TrialIndicator indicator) => index < 0 ? null
            : matched!.Indicators.Where(item => item.Indicator == indicator).ElementAtOrDefault(index);

        var graphics = context.Options.Graphics;
        // This chart shows phase voltages against the rated phase voltage, with no limits, bands
        // or marks.
        if (graphics != null && reduced.Count > 1)
        {
            byte[]? chart = graphics.Transition(new TransitionChartData
            {
                Title = heading, Samples = reduced, PhaseVoltages = true,
                CommandS = window.CommandS, FromKw = window.FromKw, ToKw = window.ToKw,
                RatedU = passport.RatedPhaseVoltageV, RatedF = passport.RatedFrequencyHz,
            }, ChartWidthCm, TransitionChartHeightCm);
            if (chart != null)
                blocks.Add(new ReportImage(chart, ChartWidthCm, TransitionChartHeightCm,
                    "Время — от команды на изменение нагрузки, с; оранжевая линия — заданная мощность; " +
                    "напряжение — фазное на разъёме."));
        }

        // The transition start is the stats start, else the PLC confirmation, else the command. It
        // is time zero for the envelope points.
        double start = stats?.StartS ?? (window.ConfirmedS ?? window.CommandS);
        var fields = new List<ReportField>
        {
            new("Нагрузка",
                $"{ProtocolText.Number(window.FromKw, 1)} → {ProtocolText.Number(window.ToKw, 1)} кВт " +
                $"({ProtocolText.Number(window.FromKw / ratedKw * 100, 1)} → {ProtocolText.Number(window.ToKw / ratedKw * 100, 1)} % P ном)"),
        };
        // Voltage is handled before frequency; a quantity without an envelope in the norms gets no
        // chart and no field.
        foreach (var (quantity, indicator) in new[] { (EnvelopeQuantity.Voltage, TrialIndicator.VoltageEnvelope),
                                                      (EnvelopeQuantity.Frequency, TrialIndicator.FrequencyEnvelope) })
        {
            if (norms.Envelope(quantity, false) is not { } bounds) continue;
            var result = Indicator(indicator);
            if (graphics != null)
            {
                // Only samples at or after the start are kept, shifted so the start is zero. A
                // sample at 12.35 s with start 12.0 s becomes 0.35 s. For voltage, the value is
                // the largest PhaseVoltage of the three phases. Non-finite values are dropped.
                byte[]? chart = graphics.Envelope(new EnvelopeChartData
                {
                    Title = heading + ": " + Lower(bounds.Describe()), Envelope = bounds,
                    Points = reduced.Where(sample => sample.TimeS >= start)
                                    .Select(sample => (sample.TimeS - start, quantity == EnvelopeQuantity.Voltage ? Enumerable.Range(0, 3).Max(sample.PhaseVoltage) : sample.F))
                                    .Where(point => double.IsFinite(point.Item2)).ToList(),
                }, ChartWidthCm, 6.2);
                if (chart != null)
                    blocks.Add(new ReportImage(chart, ChartWidthCm, 6.2,
                        Capitalize(bounds.Describe()) + ". Время — от начала перехода, с; красным — огибающая, " +
                        "точки — " + (Counted(context) ? "новые показания измерителя" : "опросы измерителя") +
                        (quantity == EnvelopeQuantity.Voltage ? " (у каждого — фаза, дальше всех от середины полосы установившегося режима)." : ".")));
            }
            string label = quantity == EnvelopeQuantity.Voltage ? "Огибающая напряжения" : "Огибающая частоты";
            // A result with a danger verdict tone keeps Danger; any other verdict is shown with no
            // tone. A missing result gets a warning field.
            fields.Add(result == null ? new ReportField(label, "не оценивалась (недостоверно — см. сводную таблицу)", Tone.Warning)
                : new ReportField(label,
                    ProtocolText.Value(result) + ", " + ProtocolText.Verdict(result) +
                    (string.IsNullOrWhiteSpace(result.Note) ? string.Empty : ". " + result.Note),
                    ProtocolText.VerdictTone(result.Verdict) == Tone.Danger ? Tone.Danger : Tone.None));
        }

        // These are phase voltages, taken from the per-phase (Uph) arrays of the stats and the
        // after state.
        var rows = new List<IReadOnlyList<ReportCell>>();
        var labels = new[] { "U A, В", "U B, В", "U C, В" };
        for (int k = 0; k < 3; k++)
            rows.Add([new ReportCell(labels[k]), new(Phase(stats?.InitialUph ?? [], k)),
                      new(Phase(stats?.MinUph ?? [], k)), new(Phase(stats?.MaxUph ?? [], k)),
                      new(Phase(after?.MeanUph ?? [], k))]);
        rows.Add([new ReportCell("f, Гц"), new(stats == null ? "—" : ProtocolText.Fixed(stats.InitialF, 2)),
                  new(stats == null ? "—" : ProtocolText.Fixed(stats.MinF, 2)),
                  new(stats == null ? "—" : ProtocolText.Fixed(stats.MaxF, 2)),
                  new(after == null ? "—" : ProtocolText.Fixed(after.MeanF, 2))]);
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("Величина", 1.4),
            new ReportColumn("До перехода", 1.0, ReportAlign.Right), new ReportColumn("Наименьшее", 1.0, ReportAlign.Right),
            new ReportColumn("Наибольшее", 1.0, ReportAlign.Right), new ReportColumn("Установившееся после", 1.3, ReportAlign.Right),
        }, rows, false));

        // The fields list was begun before the envelope charts but is added only here, so the
        // charts come first, then the table, then all the fields.
        if (stats != null)
        {
            fields.Add(new ReportField("Момент перехода",
                $"{TrialText.Signed(stats.StartS - window.CommandS, 2)} с от команды " +
                (stats.Detected ? "(по изменению P)" : "(по подтверждению ПЛК или команде)")));
            fields.Add(WindowSamples(context, window, stats));
        }
        blocks.Add(new ReportFields(fields));
    }
}
