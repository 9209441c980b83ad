/*
 * Writes protocol sections into the shared document block list in `context.Document.Blocks`. The
 * sections cover cell voltages, steady DC modes with the U(I) chart, current limiting and engine
 * starts. Each Add method appends, in order, a level-2 heading passed through `sub`, a table or
 * field list, and small explanatory paragraphs. Charts are added only when
 * `context.Options.Graphics` is set and the renderer returns an image. Passport, norms and entered
 * readings come from `context.Description` and `context.Content`. `BatteryTemperatures` returns
 * the temperature line together with a range-warning flag for its caller to place.
 */
using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>Протокол испытаний: паспорт, процедура, результаты по шагам, заключение, приложения.</summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>Записывает в документ напряжения элементов до разряда и в конце, а также плотность электролита в конце, если они введены.</summary>
    private static void AddCellVoltages(Context context, Func<string, string> sub)
    {
        // Before-discharge voltages come from the description, and end-of-discharge voltages and
        // densities from the completion record. Any of the three lists may be null when nothing
        // was entered.
        List<double?>? readings = context.Description.CellVoltagesBefore;
        List<double?>? after = context.Content.Completion?.CellVoltagesAfter;
        List<double?>? density = context.Content.Completion?.ElectrolyteDensityAfter;
        // When `CellVoltages.Any` reports none of the three lists as having readings, no heading
        // or table is written at all.
        if (!CellVoltages.Any(readings) && !CellVoltages.Any(after) && !CellVoltages.Any(density))
        {
            return;
        }
        // Vented lead-acid batteries always get the density column, even with no densities
        // entered, so the blank column serves for handwritten entries as the closing note says.
        // Other kinds get it only when densities exist.
        bool showsDensity = context.Description.Passport.BatteryKind == BatteryKind.LeadAcidVented
            || CellVoltages.Any(density);
        List<ReportBlock> blocks = context.Document.Blocks;
        // The heading mentions density only when the density column is shown.
        blocks.Add(new ReportHeading(sub(showsDensity
            ? "Напряжения элементов и плотность электролита" : "Напряжения элементов"), 2));
        // The row count is the longest of the three lists. For example, 12 readings before and 10
        // after with no densities gives 12 rows. The shorter list prints dashes in its cells for
        // rows 11 and 12.
        int count = Math.Max(Math.Max(readings?.Count ?? 0, after?.Count ?? 0), density?.Count ?? 0);
        // Before and after share one precision so the change column lines up with both; density
        // gets its own precision.
        int decimals = CellVoltages.Decimals(readings, after);
        int densityDecimals = CellVoltages.Decimals(density);
        List<ReportColumn> columns =
        [
            new("№ элемента", 1.0, ReportAlign.Left), new("До разряда, В", 1.3, ReportAlign.Right),
            new("В конце разряда, В", 1.5, ReportAlign.Right), new("Изменение, В", 1.2, ReportAlign.Right),
        ];
        // The density column is appended last, so each row must add its density cell last and only
        // under the same flag.
        if (showsDensity)
        {
            columns.Add(new("Плотность в конце, г/см³", 1.8, ReportAlign.Right));
        }
        // Rows are numbered from 1. A cell is filled only when its list reaches that index.
        List<IReadOnlyList<ReportCell>> tableRows = Enumerable.Range(0, count)
            .Where(row => readings != null && row < readings.Count || after != null && row < after.Count
                || density != null && row < density.Count)
            .Select(row =>
            {
                // The before-discharge cell gets Danger tone when it is below the passport end
                // cell voltage by more than 1e-9. For example, an end voltage of 1.75 V flags
                // 1.749 but not 1.75. A null reading compares false and stays untoned.
                List<ReportCell> cells =
                [
                    new((row + 1).ToString(CultureInfo.InvariantCulture)),
                    new(row < (readings?.Count ?? 0) ? TextFormat.Number(readings![row], decimals) : "—",
                        row < (readings?.Count ?? 0) && readings![row] < context.Description.Passport.EndCellVoltageV - 1e-9
                            ? Tone.Danger : Tone.None),
                    new(row < (after?.Count ?? 0) ? TextFormat.Number(after![row], decimals) : "—"),
                    // A cell missing from either list has no change and prints a dash.
                    new(row < (readings?.Count ?? 0) && row < (after?.Count ?? 0)
                        ? TextFormat.Number(after![row] - readings![row], decimals) : "—"),
                ];
                // The density cell is added under the same flag as the column so each row has as
                // many cells as there are columns.
                if (showsDensity)
                {
                    cells.Add(new(row < (density?.Count ?? 0) ? TextFormat.Number(density![row], densityDecimals) : "—"));
                }
                return (IReadOnlyList<ReportCell>)cells;
            }).ToList();
        blocks.Add(new ReportTable(columns, tableRows, true));
        List<string> lines = [];
        // One summary line per list with readings: count, lowest and highest with their cell
        // numbers, the mean with one more decimal, and the spread.
        void Describe(string what, IReadOnlyList<double?>? values, int digits, string unit)
        {
            // Values are paired with their cell numbers, and an empty result produces no summary
            // line for that list.
            List<(int Number, double Volts)> list = CellVoltages.Numbered(values!).ToList();
            if (list.Count == 0)
            {
                return;
            }
            (int Number, double Volts) lowest = list.MinBy(item => item.Volts);
            (int Number, double Volts) highest = list.MaxBy(item => item.Volts);
            // The mean is printed with one more decimal than the readings. With two decimals, a
            // mean of 2.1350 shows as 2.135.
            double mean = list.Average(item => item.Volts);
            // The spread is highest minus lowest. For example, lowest 2.10 V in cell 3 and highest
            // 2.18 V in cell 7 give a spread of 0.08 V with the same decimals.
            lines.Add($"{what}: измерено {list.Count}; наименьшее {ProtocolText.Fixed(lowest.Volts, digits)} {unit} (№ {lowest.Number}), "
                + $"наибольшее {ProtocolText.Fixed(highest.Volts, digits)} {unit} (№ {highest.Number}), среднее {ProtocolText.Fixed(mean, digits + 1)} {unit}, "
                + $"разброс {ProtocolText.Fixed(highest.Volts - lowest.Volts, digits)} {unit}.");
        }
        // The summaries are gathered first and then written in order (before, after, density)
        // below the table.
        Describe("До разряда", readings, decimals, "В");
        Describe("В конце разряда", after, decimals, "В");
        Describe("Плотность электролита в конце разряда", density, densityDecimals, "г/см³");
        foreach (string line in lines)
        {
            blocks.Add(new ReportParagraph(line, Small: true));
        }
        // The closing note always follows the summaries. Its wording depends on whether the
        // density column is shown.
        blocks.Add(new ReportParagraph(showsDensity
            ? "Напряжения элементов и плотность электролита измерены оператором и введены вручную (пустая графа плотности — для записи от руки); комплекс измеряет напряжение всей батареи."
            : "Напряжения элементов измерены оператором и введены вручную; комплекс измеряет напряжение всей батареи.", Small: true));
    }

    /// <summary>Представляет температурную коррекцию батареи строкой протокола и флагом напоминания оператору (ОП, 5.2.7).</summary>
    private static (string Text, bool Warning) BatteryTemperatures(GensetPassport passport, double? start,
        IReadOnlyList<BatteryTemperatureReading>? readings, double? end)
    {
        // Parts are collected in the order start, intermediate readings, end, and are joined with
        // commas.
        List<string> parts = [];
        if (start != null)
        {
            parts.Add("в начале разряда " + ProtocolText.Number(start.Value, 1) + " °C");
        }
        if (readings is { Count: > 0 })
        {
            // Each intermediate reading shows its temperature to one decimal and its elapsed time
            // from the start of the trial.
            parts.Add("замеры " + string.Join(", ", readings.Select(reading =>
                ProtocolText.Number(reading.TemperatureC, 1) + " °C (" + ProtocolText.Elapsed(reading.TimeS) + ")"))
                + " от начала испытания");
        }
        if (end != null)
        {
            parts.Add("в конце " + ProtocolText.Number(end.Value, 1) + " °C");
        }
        // With no parts the text says the temperature was not entered, and neither missing-value
        // remark is added.
        string text = parts.Count == 0 ? "не вводилась" : string.Join(", ", parts);
        // Only one remark is added, and a missing start takes precedence. When readings exist but
        // neither start nor end does, only the missing-start remark appears.
        if (parts.Count > 0 && start == null)
        {
            text += " (в начале не введена)";
        }
        else if (parts.Count > 0 && end == null)
        {
            text += " (в конце не введена)";
        }
        // For the Rd34 method the correction temperature from `BatteryMath.CorrectionTemperature`
        // is described as the discharge average. Otherwise the text mentions start-temperature
        // correction only when a start value exists and `BatteryKinds.CorrectsTemperature` accepts
        // the battery kind.
        bool integral = passport.CorrectionMethod == BatteryCorrection.Rd34;
        double? correction = BatteryMath.CorrectionTemperature(passport, start, readings, end);
        if (integral && correction is { } temperature)
        {
            text += "; средняя за разряд " + ProtocolText.Number(temperature, 1)
                + " °C — по ней ёмкость приводится к 20 °C (РД 34.50.502-91, 4.5.8)";
        }
        else if (start != null && BatteryKinds.CorrectsTemperature(passport.BatteryKind))
        {
            text += "; ёмкость приводится по температуре в начале разряда";
        }
        BatteryTemperatureRange range = BatteryKinds.TemperatureRange(passport);
        // The warning is raised only when a correction temperature exists and lies outside the
        // passport's range. The appended text then labels it as the average for Rd34, or the start
        // value otherwise, and names the range and its source.
        bool warning = correction is { } checked_ && !range.Contains(checked_);
        return (!warning ? text
            : $"{text}; {(integral ? "средняя" : "в начале")} — вне {range.Text} ({range.Source})", warning);
    }

    /// <summary>Условия прерывания разряда русскими словами (ОП, 7.2).</summary>
    private static string BatteryInterruption(TrialInterruption interruption, GensetPassport passport)
        => $"U < {TrialText.Number(interruption.VoltageLossPercent, 3)} % U ном дольше "
            + $"{TrialText.Number(interruption.VoltageLossS, 3)} с (батарея отключилась); "
            + $"резкий провал ниже конечного больше чем на {TrialText.Number(10, 3)} %; "
            + $"U > {TrialText.Number(interruption.VoltageHighPercent, 3)} % "
            + $"U ном дольше {TrialText.Number(interruption.DeviationS, 3)} с; "
            + $"ток (мощность) отличается от заданного больше чем на "
            + $"{TrialText.Number(10, 3)} % дольше "
            + $"{TrialText.Number(1, 3)} мин; время разряда больше "
            + $"{TrialText.Number(1.5, 1)} времени режима "
            + $"({TrialText.Duration(1.5 * passport.DischargeHours * 3600)}); "
            + $"нет связи дольше {TrialText.Number(interruption.LinkLossS, 3)} с; блокирующая авария; "
            + "оператор";

    /// <summary>Запись об установившихся режимах и нагрузочной характеристике U(I).</summary>
    private static void AddDirectSteady(Context context, IReadOnlyList<TrialStepResult> steady,
        Func<string, string> sub)
    {
        List<ReportBlock> blocks = context.Document.Blocks;
        GensetPassport passport = context.Description.Passport;
        // The setpoint voltage feeds the deviation column, the note and the chart's setpoint line.
        double setpoint = passport.SetpointVoltageV;
        string heading = sub("Установившиеся режимы (нагрузочная характеристика U(I))");
        blocks.Add(new ReportHeading(heading, 2));
        // There is one row per step. `Steady` is dereferenced without a null check, so callers
        // must pass only steps with a steady result. Absent means reach the formatter as NaN, and
        // a non-finite deviation prints a dash.
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("№", 0.45, ReportAlign.Left), new ReportColumn("Шаг", 2.4, ReportAlign.Left),
            new ReportColumn("I задано, А", 0.95, ReportAlign.Right),
            new ReportColumn("I, А", 0.85, ReportAlign.Right), new ReportColumn("U, В", 0.85, ReportAlign.Right),
            new ReportColumn("U мин…макс, В", 1.45, ReportAlign.Right),
            new ReportColumn("P, кВт", 0.85, ReportAlign.Right), new ReportColumn("δU от уставки, %", 1.1, ReportAlign.Right),
        }, steady.Select(step => (IReadOnlyList<ReportCell>)new[]
        {
            new ReportCell(step.StepIndex + 1), new ReportCell(step.Caption),
            new ReportCell(step.TargetA is { } targetA ? ProtocolText.Fixed(targetA, 1) : "—"),
            new ReportCell(ProtocolText.Fixed(step.Steady!.MeanIdc ?? double.NaN, 1)),
            new ReportCell(ProtocolText.Fixed(step.Steady.MeanUdc ?? double.NaN, 2)),
            new ReportCell(ProtocolText.Fixed(step.Steady.MinUdc ?? double.NaN, 2) + "…"
                + ProtocolText.Fixed(step.Steady.MaxUdc ?? double.NaN, 2)),
            new ReportCell(ProtocolText.Fixed(step.Steady.MeanP, 3)),
            new ReportCell(DcMath.SetpointDeviation(step.Steady, setpoint) is var deviation && double.IsFinite(deviation)
                ? ProtocolText.FixedSigned(deviation, 2) : "—"),
        }).ToList(), true));
        blocks.Add(new ReportParagraph(
            "Средние за окно оценки установившегося режима по посекундным значениям комплекта Щ01П; заданный ток — при напряжении уставки "
            + ProtocolText.Number(setpoint, 2) + " В; δU от уставки — посекундное значение, "
            + "дальше всех ушедшее от уставки (точность стабилизации).", Small: true));
        // Without a graphics renderer the section ends after the table and note.
        if (context.Options.Graphics is not { } graphics)
        {
            return;
        }
        // The green band comes from a DC voltage norm of Range kind. When that norm has no upper
        // value, the band collapses to the single value, for example (27.0, 27.0).
        NormSet norms = context.Description.Norms;
        (double Low, double High)? band = norms.Find(TrialIndicator.DcVoltage, NormDirection.Any,
            StepSizeClass.Other) is { Limit: NormLimit.Range } current ? (current.Value, current.High ?? current.Value) : null;
        // One point per steady step that carried DC current and voltage, in order of current.
        List<(double CurrentA, double VoltageV)> cycles = steady.Where(step => step.Steady!.MeanIdc is not null && step.Steady.MeanUdc is not null)
            .Select(step => (step.Steady!.MeanIdc!.Value, step.Steady.MeanUdc!.Value))
            .OrderBy(point => point.Item1).ToList();
        // The chart gets one point per step with both means present, sorted by current, plus the
        // rated current and optional band. A null image adds nothing.
        byte[] image = graphics.Characteristic(new CharacteristicChartData
        {
            Title = heading, Points = cycles, SetpointV = setpoint,
            RatedCurrentA = passport.RatedCurrentA, Band = band,
        }, ChartWidthCm, 6.2)!;
        if (image != null)
        {
            // The caption mentions the green band only when a norm band was found, with both
            // limits to two decimals.
            blocks.Add(new ReportImage(image, ChartWidthCm, 6.2, "Напряжение по установившимся режимам в зависимости от тока; оранжевая линия — уставка источника"
                + (band is { } tolerance ? ", зелёная полоса — норма " + ProtocolText.Number(tolerance.Low, 2) + "…" + ProtocolText.Number(tolerance.High, 2) + " В." : ".")));
        }
    }

    /// <summary>Запись об ограничении тока.</summary>
    private static void AddCurrentLimit(Context context, IReadOnlyList<TrialStepResult> steps,
        Func<string, string> sub)
    {
        List<ReportBlock> blocks = context.Document.Blocks;
        GensetPassport passport = context.Description.Passport;
        // There is one row per step, labelled with its 1-based number and caption.
        blocks.Add(new ReportHeading(sub("Ограничение тока"), 2));
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("Шаг", 2.4, ReportAlign.Left), new ReportColumn("Задано, А", 0.95, ReportAlign.Right),
            new ReportColumn("I, А", 0.9, ReportAlign.Right), new ReportColumn("I, % I ном", 0.95, ReportAlign.Right),
            new ReportColumn("U, В", 0.85, ReportAlign.Right), new ReportColumn("U, % уставки", 1.0, ReportAlign.Right),
            new ReportColumn("Ограничение", 1.2, ReportAlign.Center),
        }, steps.Select(step =>
        {
            // `CurrentLimit` is dereferenced without a null check, so callers must pass only steps
            // that carry a current-limit result.
            CurrentLimitCheck? limit = step.CurrentLimit;
            return (IReadOnlyList<ReportCell>)new[]
            {
                new ReportCell($"{step.StepIndex + 1}. {step.Caption}"),
                new ReportCell(ProtocolText.Fixed(limit.TargetA, 1)),
                new ReportCell(ProtocolText.Fixed(limit.MeanA, 1)),
                new ReportCell(passport.RatedCurrentA is > 0 ? ProtocolText.Fixed(
                    limit.MeanA / passport.RatedCurrentA * 100, 1) : "—"),
                new ReportCell(ProtocolText.Fixed(limit.MeanV, 2)),
                new ReportCell(ProtocolText.Fixed(limit.MeanV / passport.SetpointVoltageV * 100, 1)),
                new ReportCell(limit.Limited ? "наступило" : "не наступило",
                    limit.Limited ? Tone.None : Tone.Warning, false),
            };
        }).ToList(), true));
        // The note states the fixed 5 % criterion and appends the passport limit current only when
        // one is set.
        blocks.Add(new ReportParagraph(
            "Нагрузка — сопротивлением: заданный ток — при напряжении уставки; ограничение тока наступило, если "
            + "среднее напряжение окна ниже уставки больше чем на " + ProtocolText.Number(5, 0)
            + " % (источник держит ток, напряжение падает). Первые 2 с после выхода на уровень в оценку не входят."
            + (passport.CurrentLimitA is { } limitA
                ? " Ток ограничения по паспорту — " + ProtocolText.Number(limitA, 1) + " А." : string.Empty),
            Small: true));
    }

    /// <summary>Запись о запуске двигателя.</summary>
    private static void AddEngineStart(Context context, IReadOnlyList<TrialStepResult> steps,
        Func<string, string> sub)
    {
        List<ReportBlock> blocks = context.Document.Blocks;
        GensetPassport passport = context.Description.Passport;
        NormSet norms = context.Description.Norms;
        // The heading cites the engine-start clause. Per-step headings follow at the same level.
        blocks.Add(new ReportHeading(sub("Запуск двигателя (ГОСТ Р 54073-2017, п. 5.2.2.4)"), 2));
        // Уровни напряжения: из норм запуска двигателя (уровни строк времени ниже уровня и восстановления)
        // либо, если норм нет, из ГОСТ при совпадении с номиналом.
        List<double> levels = norms.Rows.Where(row => TrialIndicators.HasLevel(row.Indicator) && row.Level is not null)
            .Select(row => row.Level!.Value).Distinct().ToList();
        // GOST levels are used only when no norm row carries a level and the rated voltage is
        // within 12 % of 27 V. For example, 28.5 V gives 0.056 and 24 V gives 0.111, so both
        // qualify, while 48 V does not.
        if (levels.Count == 0 && Math.Abs(passport.RatedVoltageV / 27 - 1) <= 0.120000001)
        {
            // As in TrialEvaluator.EngineStart, the first item of each entry is the voltage level.
            levels.AddRange(DcMath.GostStartDips.Select(dip => dip.Item1));
            // The recovery level is added after the dip levels and feeds only the chart.
            levels.Add(DcMath.GostStartRecovery.Item1);
        }
        foreach (TrialStepResult step in steps)
        {
            // `Start` is dereferenced without a check, so every step passed in must carry
            // engine-start statistics.
            EngineStartStats start = step.Start!;
            blocks.Add(new ReportHeading($"Шаг {step.StepIndex + 1}. {step.Caption}", 2));
            // The fast-sampled window is matched to the step by caption, and the first match is
            // used.
            TrialFastWindow? window = context.Content.FastWindows.FirstOrDefault(item => item.Caption == step.Caption);
            // A chart needs at least two samples to span a time range, and also a graphics
            // renderer.
            if (window?.Samples is { Count: > 1 } samples && context.Options.Graphics is { } graphics)
            {
                // The rated power falls back to 1 when not positive, which avoids dividing by
                // zero. For example, a window starting at 6 kW on a 12 kW set gives 50 %,
                // converted to a level current by `DcLoad.LevelCurrentA`.
                double ratedKw = passport.RatedPowerKw > 0 ? passport.RatedPowerKw : 1;
                // The commanded current line runs from the first to the last sample time. It
                // follows the passport start profile between the recorded start and profile end.
                List<(double TimeS, double CurrentA)> setpoint = DcMath.StartSetpoint(passport.StartProfile,
                    DcLoad.LevelCurrentA(passport, window.FromKw / ratedKw * 100), samples[0].TimeS,
                    start.StartS, start.ProfileEndS, samples[^1].TimeS);
                byte[] chart = graphics.EngineStart(new StartChartData
                {
                    Title = $"Шаг {step.StepIndex + 1}. {step.Caption}", Samples = window.Samples,
                    StartS = start.StartS, ProfileEndS = start.ProfileEndS, Levels = levels, Setpoint = setpoint,
                }, ChartWidthCm, TransitionChartHeightCm);
                // A null chart skips the image; the fields are still written.
                if (chart != null)
                {
                    blocks.Add(new ReportImage(chart, ChartWidthCm, TransitionChartHeightCm,
                        "Время — от начала запуска, с; каждый опрос комплекта Щ01П; оранжевая линия — заданный ток "
                        + "(при напряжении уставки), красный пунктир — уровни напряжения нормы, зелёная отметка — конец профиля тока."));
                }
            }
            // Profile stages print as current × duration, or a dash when the profile is empty. The
            // measured peak is appended.
            List<ReportField> fields =
            [
                new("Профиль тока", passport.StartProfile.Count == 0 ? "—" : string.Join("; ",
                    passport.StartProfile.Select(stage => ProtocolText.Number(stage.CurrentA, 1) + " А × " + ProtocolText.Number(stage.DurationS, 1) + " с")) + " — сопротивлением при напряжении уставки; фактически наибольший ток "
                    + ProtocolText.Number(start.MaxCurrentA, 0) + " А"),
                new("Длительность", "профиль " + ProtocolText.Number(start.ProfileEndS - start.StartS, 1)
                    + " с, запись " + ProtocolText.Number(start.EndS - start.StartS, 1) + " с, " + "шаг данных "
                    + ProtocolText.Number(start.StepS * 1000, 0) + " мс"),
            ];
            // Condition indicators are left out. Each remaining result shows its value, its norm
            // when present and its verdict. Only Danger verdicts keep their tone, so warnings
            // print plain.
            foreach (IndicatorResult result in step.Indicators.Where(result =>
                !TrialIndicators.IsCondition(result.Indicator)))
            {
                fields.Add(new(result.Caption, ProtocolText.Value(result)
                    + (result.Norm is { } norm ? " при норме " + norm.Describe() : string.Empty) + " — "
                    + ProtocolText.Verdict(result),
                    ProtocolText.VerdictTone(result.Verdict) == Tone.Danger ? Tone.Danger : Tone.None));
            }
            blocks.Add(new ReportFields(fields));
        }
        // The final note defines how time below level and recovery time are counted. It appears
        // once after all steps.
        blocks.Add(new ReportParagraph(
            "Время ниже уровня — суммарно за запуск; восстановление — от начала запуска до первого опроса не ниже "
            + "уровня после последнего опроса ниже него.", Small: true));
    }
}
