/*
 * Builds the per-step results section of a trial protocol by appending headings, tables, field
 * lists, paragraphs and charts to context.Document.Blocks. AddDetails takes the next numbered
 * section title and passes a local numbering function to the helpers, so each subsection gets the
 * next sub-number in the order it is actually added. Battery passports take their own path: one
 * discharge sheet per discharging step, then cell voltages and step marks, after which the method
 * returns. Other passports get a steady-state table in one of three layouts, then transients,
 * current limits, engine starts, table readings, power correction and finally step marks.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>
/// Составляет протокол испытания.
/// </summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Section order here is the order in the protocol, because every subsection heading draws its
    /// number from the shared counter at the moment it is added.
    /// </summary>
    private static void AddDetails(Context context)
    {
        var title = context.Next("Результаты по шагам");
        context.Document.Blocks.Add(new ReportHeading(title, 1));
        // The prefix is the title up to its first dot, e.g. "4. Результаты по шагам" gives "4".
        // The title must contain a dot; otherwise IndexOf returns -1 and Substring throws.
        var prefix = title.Substring(0, title.IndexOf('.'));
        var sub = 0;
        // The captured counter is incremented before formatting, so the first call gives "4.1
        // text" and the second "4.2 text". Sections that are skipped never call Sub, so the
        // numbering has no gaps.
        string Sub(string text) => prefix + "." + ++sub + " " + text;

        // Battery trials stop after their own subsections. Transients, power correction and the
        // other blocks below are never added for them, and step marks are still emitted exactly
        // once on either path.
        if (context.Description.Passport.IsBattery)
        {
            foreach (var step in context.Steps.Where(step => step.Discharge != null))
                AddDischarge(context, step, Sub);
            AddCellVoltages(context, Sub);
            AddStepMarks(context, Sub);
            return;
        }

        var isDcSource = context.Description.Passport.IsDcSource;
        // Skipped steps and steps with a current limit are left out here; current-limit steps get
        // their own section further down.
        var steady = context.Steps.Where(step =>
            step.Steady != null && !step.Skipped && step.CurrentLimit == null).ToList();
        // Precedence is DC source first, then aerodrome. The generic three-phase table is used
        // only when neither passport flag is set and there is at least one steady step.
        if (steady.Count > 0 & isDcSource)
            AddDirectSteady(context, steady, Sub);
        else if (steady.Count > 0 && context.Description.Passport.IsAerodrome)
            AddAerodromeSteady(context, steady, Sub);
        else if (steady.Count > 0)
        {
            context.Document.Blocks.Add(new ReportHeading(Sub("Установившиеся режимы (нагрузочная характеристика)"), 2));
            // Step numbers are shown 1-based, and a step finished early has its caption cell in
            // warning tone. Columns U AB, U BC and U CA take indexes 0, 1 and 2 of MeanU.
            context.Document.Blocks.Add(new ReportTable(
                [new("№", 0.45), new("Шаг", 2.4), new("P, кВт", 0.85, ReportAlign.Right),
                    new("Q, квар", 0.85, ReportAlign.Right), new("cos φ", 0.75, ReportAlign.Right),
                    new("U AB, В", 0.85, ReportAlign.Right), new("U BC, В", 0.85, ReportAlign.Right),
                    new("U CA, В", 0.85, ReportAlign.Right), new("I ср, А", 0.85, ReportAlign.Right),
                    new("f, Гц", 0.8, ReportAlign.Right), new("δU, %", 0.75, ReportAlign.Right),
                    new("δf, %", 0.75, ReportAlign.Right)],
                steady.Select(step => (IReadOnlyList<ReportCell>)
                [
                    new(step.StepIndex + 1),
                    new(IdleCaption(context, step, step.Caption), step.FinishedEarly ? Tone.Warning : Tone.None),
                    new(ProtocolText.Fixed(step.Steady!.MeanP, 1)),
                    new(ProtocolText.Fixed(step.Steady.MeanQ, 1)),
                    new(ProtocolText.Fixed(step.Steady.MeanPowerFactor, 3)),
                    new(Phase(step.Steady.MeanU, 0)),
                    new(Phase(step.Steady.MeanU, 1)),
                    new(Phase(step.Steady.MeanU, 2)),
                    new(ProtocolText.Fixed(Mean(step.Steady.MeanI), 1)),
                    new(ProtocolText.Fixed(step.Steady.MeanF, 2)),
                    new(ProtocolText.Fixed(step.Steady.VoltageDeviation, 2)),
                    new(ProtocolText.Fixed(step.Steady.FrequencyDeviation, 2))
                ]).ToList(),
                true));
            context.Document.Blocks.Add(new ReportParagraph(
                "Средние за окно оценки установившегося режима по посекундным значениям; δU и δf — половина размаха " +
                "к номиналу (ГОСТ 31540, 110).", Small: true));
        }

        // Windows captioned "запуск двигателя" are excluded here because engine starts are
        // reported separately, from step.Start.
        var transients = context.Content.FastWindows.Where(window => window.Caption != "запуск двигателя").ToList();
        if (transients.Count > 0)
        {
            context.Document.Blocks.Add(new ReportHeading(Sub("Переходы (наброс и сброс нагрузки)"), 2));
            // Each step index maps to a queue of its transient stats, taken from every result with
            // that index in step order. Each window of that step dequeues the next item, so the
            // n-th window pairs with the n-th transient. If a step has three windows but only two
            // stats, the third window gets null.
            var peaks = context.Steps.GroupBy(step => step.StepIndex)
                .ToDictionary(group => group.Key,
                    group => new Queue<TransientStats>(group.SelectMany(step => step.Transients)));
            foreach (var window in transients)
            {
                var transient = peaks.TryGetValue(window.StepIndex, out var items) && items.Count > 0
                    ? items.Dequeue() : null;
                AddTransition(context, window, transient);
            }
        }

        var limits = context.Steps.Where(step => step.CurrentLimit != null).ToList();
        if (limits.Count > 0)
            AddCurrentLimit(context, limits, Sub);

        var starts = context.Steps.Where(step => step.Start != null).ToList();
        if (starts.Count > 0)
            AddEngineStart(context, starts, Sub);

        // Rows are grouped by step index, in order of first appearance, and each group becomes one
        // block of readings.
        var tableGroups = context.Content.Table.GroupBy(row => row.StepIndex).ToList();
        if (tableGroups.Count > 0)
        {
            context.Document.Blocks.Add(new ReportHeading(Sub("Работа под нагрузкой (таблица показаний)"), 2));
            foreach (var group in tableGroups)
                AddTableReadings(context, group.Key, group.ToList());
        }

        // Outcome may be null, and the correction section is added only when a power correction
        // result exists.
        var correction = context.Outcome?.Power;
        if (correction != null)
        {
            context.Document.Blocks.Add(new ReportHeading(Sub("Пересчёт мощности к нормальным условиям"), 2));
            var passport = context.Description.Passport;
            // Any method other than the two listed, including a value with no case, is printed as
            // "не выполнялся".
            var fields = new List<ReportField>
            {
                new("Способ", correction.Method switch
                {
                    PowerCorrectionMethod.ManufacturerTable => "таблица поправок изготовителя",
                    PowerCorrectionMethod.Iso3046 => "формула ГОСТ Р 52517-2005 (ISO 3046-1), 13.3",
                    _ => "не выполнялся"
                })
            };
            if (correction.Conditions is { } conditions)
                fields.Add(new ReportField("Условия испытания (средние)", ProtocolText.Conditions(conditions)));
            if (passport.PowerCorrection?.Rating is { } rating)
                fields.Add(new ReportField("Условия номинала", ProtocolText.Conditions(rating)));
            fields.Add(new ReportField("Коэффициент α", ProtocolText.Number(correction.Alpha, 4)));
            // The warning appears only for the ISO method with a nonzero exponent S, when either
            // the measured or the rated coolant temperature is missing. With S equal to 0 the
            // coolant factor is 1 anyway, so no warning is shown.
            if (correction.Method == PowerCorrectionMethod.Iso3046
                && passport.PowerCorrection is { S: not 0 } spec
                && (correction.Conditions?.CoolantTemperatureC is null
                    || spec.Rating?.CoolantTemperatureC is null))
                fields.Add(new ReportField("Охлаждающая среда",
                    "температура не задана — множитель (T cr / T cx)^s принят равным 1", Tone.Warning));
            fields.Add(new ReportField("Номинал с поправкой на условия",
                ProtocolText.Number(correction.RatedCorrectedKw, 1) + " кВт"));
            fields.Add(new ReportField("Измеренная мощность", ProtocolText.Number(correction.MeasuredKw, 1) + " кВт"));
            fields.Add(new ReportField("Мощность, приведённая к нормальным условиям",
                ProtocolText.Number(correction.ReducedKw, 1) + " кВт (справочно)"));
            context.Document.Blocks.Add(new ReportFields(fields));
            // Each correction note becomes its own small paragraph, prefixed with a dash.
            foreach (var note in correction.Notes)
                context.Document.Blocks.Add(new ReportParagraph("— " + note, Small: true));
        }

        // Step marks always close the section, after every other subsection has taken its number.
        AddStepMarks(context, Sub);
    }

    /// <summary>Перечень шагов, в которых были пометки, повторы, пропуски или досрочное завершение.</summary>
    private static void AddStepMarks(Context context, Func<string, string> sub)
    {
        // A step is listed if it meets any of the four conditions. With nothing to list, no
        // heading is added and the counter is not advanced.
        var marked = context.Steps.Where(step => step.FinishedEarly || step.Repeats > 0 || step.Skipped
            || step.Notes.Count > 0).ToList();
        if (marked.Count == 0)
            return;
        context.Document.Blocks.Add(new ReportHeading(sub("Пометки по шагам"), 2));
        context.Document.Blocks.Add(new ReportTable(
            [new("Шаг", 2.2), new("Пометки", 6.0)],
            marked.Select(step =>
            {
                var notes = new List<string>();
                // The generated early-finish line is suppressed when an existing step note already
                // contains "досрочно" (case-insensitive, current culture). This keeps the same
                // fact from appearing twice.
                if (step.FinishedEarly && !step.Notes.Any(note =>
                    note.Contains("досрочно", StringComparison.CurrentCultureIgnoreCase)))
                    notes.Add("Шаг завершён оператором досрочно («Завершить шаг»).");
                if (step.Repeats > 0)
                    notes.Add($"Повторов эпизода: {step.Repeats}.");
                if (step.Skipped)
                    notes.Add("Эпизод пропущен (выбывание ступени).");
                // Operator notes come after the generated lines. The cell joins all lines with
                // line breaks.
                notes.AddRange(step.Notes);
                return (IReadOnlyList<ReportCell>)
                [
                    new(step.StepIndex + 1 + ". " + step.Caption),
                    new(string.Join("\n", notes), step.FinishedEarly ? Tone.Warning : Tone.None)
                ];
            }).ToList(), false));
    }

    /// <summary>Лист контрольного разряда: график, итоги и таблица показаний.</summary>
    private static void AddDischarge(Context context, TrialStepResult step, Func<string, string> sub)
    {
        var blocks = context.Document.Blocks;
        var passport = context.Description.Passport;
        // The caller passes only steps whose Discharge is set, so the null-forgiving access is
        // valid on that path.
        var stats = step.Discharge!;
        var heading = sub($"{(stats.Autonomy ? "Проверка автономии" : "Контрольный разряд")}: "
            + $"шаг {step.StepIndex + 1} «{step.Caption}»");
        blocks.Add(new ReportHeading(heading, 2));

        // График.
        var line = passport.ReductionLine;
        // The 1e-9 margins keep samples lying exactly on StartS or EndS from being dropped by
        // floating-point rounding. The kept samples are then reduced with the passport's reduction
        // line.
        var seconds = TrialMath.ReduceToGenerator(context.Content.Seconds
            .Where(sample => sample.TimeS >= stats.StartS - 1e-9 && sample.TimeS <= stats.EndS + 1e-9).ToList(), line);
        // In constant-power mode the target is in kW and the current target is passed as 0;
        // otherwise the reverse.
        var power = stats.Mode == DischargeMode.ConstantPower;
        // A chart needs configured graphics and at least two samples. A null picture from Trend
        // simply adds no image.
        if (context.Options.Graphics is { } graphics && seconds.Count > 1)
        {
            var picture = graphics.Trend(new TrendChartData
            {
                Title = heading,
                Samples = seconds,
                Direct = true,
                StartS = stats.StartS,
                TargetA = power ? 0 : stats.Target,
                TargetKw = power ? stats.Target : 0,
                EndVoltageV = passport.EndVoltageV,
                RatedU = passport.RatedVoltageV
            }, ChartWidthCm, TrendChartHeightCm);
            if (picture != null)
                blocks.Add(new ReportImage(picture, ChartWidthCm, TrendChartHeightCm,
                    "Время — от включения нагрузки; посекундные значения комплекта Щ01П; "
                    + "красная линия — конечное напряжение, оранжевая — задание."));
        }

        // The autonomy duration falls back to the measured one when the passport gives none, e.g.
        // 5400 s → 90.0 min. An autonomy check that ran its full time is shown in normal tone like a
        // reached end; any other end is a warning.
        var fields = new List<ReportField>
        {
            new("Задание", (power ? "мощность" : "ток") + " "
                + stats.TargetText + (stats.Autonomy
                    ? " в течение " + ProtocolText.Number(passport.AutonomyMinutes ?? stats.DurationS / 60.0, 1) + " мин"
                    : " до конечного напряжения " + ProtocolText.Number(stats.EndVoltageV, 2) + " В")),
            new("Начало и конец разряда", ProtocolText.Elapsed(stats.StartS) + " — "
                + ProtocolText.Elapsed(stats.EndS) + " от начала испытания; "
                + "длительность " + TrialText.Duration(stats.DurationS)),
            new("Окончание", ProtocolText.DischargeEnd(stats),
                stats.ReachedEnd || stats.End == DischargeEnd.Duration ? Tone.None : Tone.Warning),
            new("Напряжение", "без нагрузки " + ProtocolText.Fixed(stats.OpenCircuitV, 2)
                + " В; в начале разряда " + ProtocolText.Fixed(stats.InitialV, 2) + " В; "
                + "в конце " + ProtocolText.Fixed(stats.FinalV, 2) + " В; "
                + "наименьшее " + ProtocolText.Fixed(stats.MinV, 2) + " В"),
            new("Ток и мощность", "средний ток " + ProtocolText.Fixed(stats.MeanCurrentA, 1)
                + " А, средняя мощность " + ProtocolText.Fixed(stats.MeanPowerKw, 2) + " кВт"),
            new("Отклонение от задания", "среднее " + ProtocolText.FixedSigned(stats.MeanDeviationPercent, 1)
                + " %, наибольшее " + ProtocolText.FixedSigned(stats.MaxDeviationPercent, 1) + " % (без первых "
                + ProtocolText.Number(10.0, 0) + " с)"),
            new("Отдано", ProtocolText.Fixed(stats.CapacityAh, 2) + " А·ч, "
                + ProtocolText.Fixed(stats.EnergyKwh, 3) + " кВт·ч")
        };
        // Temperature correction is reported only for a control discharge, never for an autonomy
        // check.
        if (!stats.Autonomy)
        {
            var correction = BatteryMath.CorrectionText(stats, passport.BatteryKind);
            // If the corrected value is missing, the measured one is shown instead. The
            // manufacturer time is DischargeHours × 3600, e.g. 2 h gives 7200 s.
            if (stats.Corrected)
                fields.Add(power
                    ? new ReportField("Время, приведённое к " + ProtocolText.Number(stats.ReferenceC, 0) + " °C",
                        TrialText.Duration(stats.CorrectedS ?? stats.DurationS) + " (" + correction + "); "
                        + "по таблице изготовителя — "
                        + TrialText.Duration(passport.DischargeHours * 3600))
                    : new ReportField("Ёмкость, приведённая к " + ProtocolText.Number(stats.ReferenceC, 0) + " °C",
                        ProtocolText.Fixed(stats.CorrectedAh ?? stats.CapacityAh, 2) + " А·ч (" + correction + "); "
                        + "номинальная — " + ProtocolText.Number(passport.RatedCapacityAh, 2) + " А·ч"));
            else
                fields.Add(new ReportField("Приведение к температуре",
                    power ? correction + "; время по таблице изготовителя — "
                        + TrialText.Duration(passport.DischargeHours * 3600)
                    : correction + "; номинальная ёмкость — "
                        + ProtocolText.Number(passport.RatedCapacityAh, 2) + " А·ч"));
        }
        // Only capacity, autonomy-held and minimum-voltage indicators are listed. The field keeps
        // danger tone only when the verdict maps to danger; any other verdict is shown in normal
        // tone.
        foreach (var indicator in step.Indicators.Where(item =>
            item.Indicator is TrialIndicator.BatteryCapacity or TrialIndicator.AutonomyHeld or TrialIndicator.BatteryMinVoltage))
            fields.Add(new ReportField(indicator.Caption, ProtocolText.Value(indicator)
                + (indicator.Norm != null ? " при норме " + indicator.Norm.Describe() : string.Empty)
                + " — " + ProtocolText.Verdict(indicator),
                ProtocolText.VerdictTone(indicator.Verdict) == Tone.Danger ? Tone.Danger : Tone.None));
        blocks.Add(new ReportFields(fields));

        // When the step has no stored readings, the sheet ends after the summary fields.
        var rows = context.Content.Table.Where(row => row.StepIndex == step.StepIndex).ToList();
        if (rows.Count == 0)
            return;
        // Rows and reduced samples are matched by index. This relies on the reduction returning
        // one sample per input, in the same order.
        // A row stored without values gives an all-NaN sample, so its cells print as dashes.
        var reduced = TrialMath.ReduceToGenerator(rows.Select(row => row.Values ?? TrialSample.FromValues(row.TimeS, [])).ToList(), line);
        blocks.Add(new ReportParagraph("Таблица показаний", Bold: true));
        blocks.Add(new ReportTable(
            [new("Время", 1.0), new("От начала разряда", 1.2, ReportAlign.Right),
                new("U, В", 1.0, ReportAlign.Right), new("I, А", 1.0, ReportAlign.Right),
                new("P, кВт", 1.0, ReportAlign.Right), new("Отдано, А·ч", 1.1, ReportAlign.Right)],
            rows.Select((row, index) =>
            {
                var sample = reduced[index];
                // A row recorded after the discharge ended is clipped to EndS, e.g. row 4000 s
                // with EndS 3600 s gives 3600 s. Its capacity therefore equals the final value.
                var endS = Math.Min(row.TimeS, stats.EndS);
                // Capacity for each row is integrated from the per-second samples over the
                // discharge start to this row's time. It is not taken from the row itself.
                var capacity = BatteryMath.CapacityAh(seconds, stats.StartS, endS);
                // Elapsed time is clamped at zero for rows taken before the start. When P is not
                // finite, power is computed as U·I/1000, e.g. 220 V × 50 A gives 11.00 kW.
                return (IReadOnlyList<ReportCell>)
                [
                    new(ProtocolText.Time(row.Time)),
                    new(ProtocolText.Elapsed(Math.Max(0.0, row.TimeS - stats.StartS))),
                    new(ProtocolText.Fixed(sample.Udc, 2)),
                    new(ProtocolText.Fixed(sample.Idc, 1)),
                    new(ProtocolText.Fixed(double.IsFinite(sample.P) ? sample.P : sample.Udc * sample.Idc / 1000.0, 2)),
                    new(ProtocolText.Fixed(capacity, 2))
                ];
            }).ToList(),
            true));
    }
}
