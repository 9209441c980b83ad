/*
 * Appends the equipment, norms and summary sections of a trial protocol to the shared document's
 * block list, reading the trial description, step results and outcome from the context each method
 * receives. Each section starts with its own heading and then adds fields, tables or italic notes,
 * so the order of calls sets the order of the sections. The summary pairs every step indicator
 * with its step and each cross result with no step, and that pairing drives the row captions,
 * notes and column widths. Helpers at the end choose per-row notes and find rows whose value is a
 * worded state.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>Сборка протокола испытаний.</summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>Испытательное оборудование и средства измерений.</summary>
    static void AddEquipment(Context context)
    {
        TrialDescription description = context.Description;
        List<ReportBlock> blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Испытательное оборудование и средства измерений"), 1));
        // Expiry is judged against the local calendar day the trial started, not the day the
        // report is built.
        DateOnly day = DateOnly.FromDateTime(description.Started.LocalDateTime);
        // Only the first load-bank entry is used, and only when modules exist; its data is
        // repeated on every module row. With no modules, load-bank entries get no row at all,
        // because the second query skips that kind.
        TrialEquipment? bank = description.Modules.Count > 0
            ? description.Equipment.FirstOrDefault(item => item.Kind == EquipmentKind.LoadBank)
            : null;
        // Pattern matching with a null bank yields no date, so the text falls back to "—";
        // otherwise it is a dd.MM.yyyy date, marked as expired when the bank is past it on the
        // trial day.
        string bankUntil = bank?.ValidUntil is { } date ? date.ToString("dd.MM.yyyy", TextFormat.Culture)
                + (bank.Expired(day) ? " (истёк)" : string.Empty)
            : "—";
        // One row per module: the module supplies the name and serial, and the shared bank
        // supplies class, error limits, certificate and validity.
        List<IReadOnlyList<ReportCell>> rows = description.Modules
            .Select<TrialModule, IReadOnlyList<ReportCell>>(module => new[]
            {
                new ReportCell(ProtocolText.Equipment(EquipmentKind.LoadBank), Tone.Neutral), new ReportCell(module.Name, Tone.Neutral),
                new ReportCell(Or(module.Serial), Tone.Neutral), new ReportCell(Or(bank?.AccuracyClass), Tone.Neutral),
                new ReportCell(bank is null ? "—" : ProtocolText.Errors(bank, description.Passport), Tone.Neutral),
                new ReportCell(Or(bank?.Certificate), Tone.Neutral),
                new ReportCell(bank is null ? "—" : bankUntil, Tone.Neutral),
            })
            .ToList();
        // Every other instrument adds its own row after the module rows, with its own validity
        // date and expiry mark.
        rows.AddRange(description.Equipment.Where(item => item.Kind is not EquipmentKind.LoadBank).Select(item => new[]
        {
            new ReportCell(ProtocolText.Equipment(item.Kind), Tone.Neutral), new ReportCell(item.Name, Tone.Neutral),
            new ReportCell(Or(item.SerialNumber), Tone.Neutral), new ReportCell(Or(item.AccuracyClass), Tone.Neutral),
            new ReportCell(ProtocolText.Errors(item, description.Passport), Tone.Neutral), new ReportCell(Or(item.Certificate), Tone.Neutral),
            new ReportCell(item.ValidUntil is null ? "—" : item.ValidUntil.Value.ToString("dd.MM.yyyy", TextFormat.Culture)
                + (item.Expired(day) ? " (истекло)" : string.Empty), Tone.Neutral),
        }));
        // The heading is already added, so an empty equipment list still leaves the section in the
        // document, with a warning instead of a table.
        if (rows.Count == 0)
        {
            blocks.Add(new ReportParagraph("Не указаны.", Tone.Warning));
            return;
        }
        // Column widths are relative weights, so the error-limits column gets the largest share of
        // the width.
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("Вид", 1.3), new ReportColumn("Тип / наименование", 1.9), new ReportColumn("Заводской №", 1.1),
            new ReportColumn("Класс", 0.6), new ReportColumn("Пределы основной погрешности", 2.6),
            new ReportColumn("Свидетельство / аттестат", 1.4), new ReportColumn("Действует до", 1.1),
        }, rows));
        // Identical error texts are listed once; the bank and instruments without limits are left out.
        List<string> errors = description.Equipment.Where(item => item.Kind is not EquipmentKind.LoadBank && item.Errors.Count > 0)
            .Select(item => ProtocolText.Errors(item, description.Passport)).Distinct().ToList();
        if (errors.Count > 0)
        {
            blocks.Add(new ReportParagraph("Пределы погрешности: " + string.Join("; ", errors) + ".",
                Tone.Neutral, Italic: true));
        }
        // Unlike the list above, this check includes the load bank, so a bank with limits alone
        // selects the full Δ wording.
        bool hasError = description.Equipment.Any(item => item.Errors.Count > 0);
        // The Δ note appears only if some result is given with its measurement error ± Δ; a null
        // outcome contributes no cross results.
        bool hasUntraced = context.Steps.SelectMany(step => step.Indicators)
            .Concat(context.Outcome?.Cross ?? new()).Any(result => result.Delta is > 0);
        // When no result has a positive Δ, the section ends after the table and the error-limits
        // list.
        if (!hasUntraced) { return; }
        // The first wording is used when some instrument has error limits; the second says Δ is
        // given only for transition time.
        blocks.Add(new ReportParagraph(hasError
            ? "Результаты — в виде A ± Δ (ГОСТ 31540-2012, 5.3): Δ — сумма основных абсолютных погрешностей применяемых средств измерений, у разности двух измерений — обоих; у времени перехода — шаг данных окна. Вывод о соответствии — по измеренному значению."
            : "У средств измерений не заданы пределы погрешности: ± Δ указана только у времени перехода (шаг данных окна).",
            Tone.Neutral, Italic: true));
    }

    /// <summary>«Нормы»: проверяемый документ, метод оценки, огибающие и строки целиком — ровно то, по чему
    /// судилось.</summary>
    static void AddNorms(Context context)
    {
        NormSet norms = context.Description.Norms;
        List<ReportBlock> blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Нормы"), 1));
        // Without norms, the section holds only this sentence, and no fields or tables are added.
        if (!ProtocolText.HasNorms(norms))
        {
            blocks.Add(new ReportParagraph("Нормы не заданы: результаты приведены как измеренные, соответствие не оценивается."));
            return;
        }
        // Built-in battery norms take their requirement text from the battery criteria for this
        // battery kind; when no text exists for that kind, a fixed explanation is shown. All other
        // norm sets show their document, or the placeholder from Or.
        var reference = norms.BuiltIn && norms.Method == TransientMethod.Battery
            ? BatteryCriteria.Requirement(norms.Id, context.Description.Passport.BatteryKind)
                ?? "— (число программы: для этого типа батареи стандарты такого критерия не задают)"
            : Or(norms.Document);
        var fields = new List<ReportField>
        {
            new("Набор норм", ProtocolText.Norms(norms)), new("Документ", reference),
        };
        if (!string.IsNullOrWhiteSpace(norms.Class))
        {
            fields.Add(new ReportField("Класс, вариант", norms.Class));
        }
        fields.Add(new ReportField(norms.Method == TransientMethod.Battery ? "Оценка" : "Оценка переходов",
            ProtocolText.Method(norms, context.Description.Passport)));
        // Envelopes are listed on one line separated by semicolons, and abnormal ones are marked
        // as the limit at which the trial is stopped.
        if (norms.Envelopes.Count > 0)
        {
            fields.Add(new ReportField("Огибающие", string.Join("; ",
                norms.Envelopes.Select(envelope => envelope.Abnormal
                    ? Lower(envelope.Describe()) + " — граница прерывания испытания"
                    : Lower(envelope.Describe())))));
        }
        // A note is shown only for custom norm sets.
        if (!norms.BuiltIn && !string.IsNullOrWhiteSpace(norms.Note))
        {
            fields.Add(new ReportField("Пояснение", norms.Note));
        }
        // The "own numbers" field answers no for built-in sets, with a wording for battery and
        // non-battery methods, and yes for custom sets, whose tables follow.
        fields.Add(new ReportField("Свои числа", norms.BuiltIn
            ? norms.Method == TransientMethod.Battery ? "нет — значения готового набора" : "нет — значения стандарта"
            : "да — строки норм и точки огибающих перечислены ниже"));
        blocks.Add(new ReportFields(fields));
        // Built-in sets end here, because their values come from the set or the standard, and no
        // point or row tables are printed.
        if (norms.BuiltIn)
        {
            return;
        }
        // Each custom envelope gets its own table; only the first point's row names the time scale
        // in its first cell.
        foreach (NormEnvelope envelope in norms.Envelopes)
        {
            blocks.Add(new ReportTable(new[]
            {
                new ReportColumn(Capitalize(envelope.Describe()), 3.2),
                new ReportColumn("Время, с", 1.0, ReportAlign.Right),
                new ReportColumn("Верхняя, " + envelope.Unit, 1.0, ReportAlign.Right),
                new ReportColumn("Нижняя, " + envelope.Unit, 1.0, ReportAlign.Right),
            }, envelope.Points.Select((point, index) => new[]
            {
                new ReportCell(index == 0 ? envelope.LogTime
                    ? "шкала времени логарифмическая" : "шкала времени линейная" : string.Empty),
                new ReportCell(TrialText.Number(point.TimeS, 3)),
                new ReportCell(TrialText.Number(point.Upper, 2)), new ReportCell(TrialText.Number(point.Lower, 2)),
            }).ToList(), RepeatHeader: true));
        }
        // With no norm rows, only the envelope tables are printed.
        if (norms.Rows.Count == 0)
        {
            return;
        }
        blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("Показатель", 3.2), new ReportColumn("Направление", 1.0, ReportAlign.Left),
            new ReportColumn("Переход", 0.8, ReportAlign.Left), new ReportColumn("Нагрузка, %", 1.0, ReportAlign.Left),
            new ReportColumn("Привод", 0.8, ReportAlign.Left), new ReportColumn("Норма", 1.0, ReportAlign.Left),
            new ReportColumn("Ссылка", 2.0),
        }, norms.Rows.Select(row =>
        {
            ReportCell indicator = new(TrialIndicators.Caption(row.Indicator));
            ReportCell direction = new(row.Direction switch
            {
                NormDirection.Up => "наброс", NormDirection.Down => "сброс", _ => "любое",
            });
            ReportCell step = new(row.StepSize switch { NormStepSize.Full => "≈100 %", NormStepSize.Half => "≈50 %", _ => "любой" });
            // A missing bound is shown as the edge of the load range, for example from 25 and no
            // upper bound gives "25…100"; only when both bounds are missing is the range "any".
            ReportCell range = row.LoadFromPercent is null && row.LoadToPercent is null
                ? new("любая")
                : new((row.LoadFromPercent != null ? TrialText.Number((double)(row.LoadFromPercent ?? 0), 3) : "0") + "…"
                    + (row.LoadToPercent != null ? TrialText.Number((double)(row.LoadToPercent ?? 0), 3) : "100"));
            ReportCell drive = new(row.Drive switch
            {
                NormDrive.Diesel => "дизель", NormDrive.Gas => "газовый", NormDrive.Turbine => "ГТУ", _ => "любой",
            });
            return new[]
            {
                indicator, direction, step, range, drive, new(row.Describe()), new(Or(row.Reference)),
            };
        }).ToList(),
        RepeatHeader: true));
    }

    /// <summary>Сводная таблица результатов: показатели шагов программы и перехода.</summary>
    static void AddSummary(Context context)
    {
        context.Document.Blocks.Add(new ReportHeading(context.Next("Сводная таблица результатов"), 1));
        // Step indicators come first, in step order; cross results follow with a null step, which
        // later marks them as transition rows.
        List<(IndicatorResult Result, TrialStepResult Step)> rows = context.Steps
            .SelectMany(step => step.Indicators.Select(result => (result, step)))
            .Concat((context.Outcome?.Cross ?? new()).Select(result => (result, (TrialStepResult)null!)))
            .ToList();
        if (rows.Count == 0)
        {
            context.Document.Blocks.Add(new ReportParagraph("Показателей нет: шаги программы не оценивались.",
                Tone.Warning));
            return;
        }
        TransientMethod method = context.Description.Norms.Method;
        // The counter is raised inside the projection, and the single ToList runs it once per row
        // in order, giving 1, 2, 3 and so on.
        int number = 0;
        bool aerodromeOrDc = context.Description.Passport.IsAerodrome || context.Description.Passport.IsDcSource;
        bool switches = rows.Any(IsSwitchState);
        // Battery passports move 0.7 of width from the indicator column to the method column.
        double battery = context.Description.Passport.IsBattery ? 0.7 : 0;
        List<ReportCell[]> cells = rows.Select(row =>
        {
            ReportCell order = new((++number).ToString());
            // Step numbers are shown one-based, so StepIndex 0 reads as step 1.
            ReportCell indicator = new(row.Step is null
                ? row.Result.Caption + " — переход"
                : row.Result.Caption + " — шаг " + (row.Step.StepIndex + 1));
            ReportCell point = new(string.IsNullOrWhiteSpace(row.Result.Norm?.Reference)
                ? "—" : row.Result.Norm.Reference);
            ReportCell methodPoint = new(ProtocolText.MethodClause(row.Result.Indicator, method, context.Description.Passport,
                row.Step?.Discharge?.Autonomy ?? false));
            // The row's own norm is shown as the reference books word it; a row without a norm is
            // shown as not normed.
            ReportCell norm = row.Result.Norm is { } normRow
                ? new(normRow.Describe())
                : new("значение не нормируется");
            return new ReportCell[]
            {
                order, indicator, point, methodPoint, norm,
                new(ProtocolText.Value(row.Result) + (row.Result.NearLimit ? ProtocolText.NearLimitMark : string.Empty)),
                new(row.Result.Verdict), new(SummaryNote(row.Result, row.Step)),
            };
        }).ToList();
        // Widths depend on three flags. A non-aerodrome, non-DC battery case with worded states
        // gives indicator 4.2 − 0.5 − 0.7 = 3.0, method 1.7 + 0.7 = 2.4, result 1.6 + 0.7 = 2.3
        // and note 2.8 − 0.2 = 2.6.
        context.Document.Blocks.Add(new ReportTable(new[]
        {
            new ReportColumn("№", 0.5, ReportAlign.Left),
            new ReportColumn("Показатель", (aerodromeOrDc ? 3.7 : 4.2) - (switches ? 0.5 : 0) - battery),
            new ReportColumn("Пункт требований", aerodromeOrDc ? 2.0 : 2.3, ReportAlign.Center),
            new ReportColumn("Пункт метода", (aerodromeOrDc ? 1.5 : 1.7) + battery, ReportAlign.Center),
            new ReportColumn("Норма", aerodromeOrDc ? 1.8 : 1.5, ReportAlign.Center),
            new ReportColumn("Результат", (aerodromeOrDc ? 2.5 : 1.6) + (switches ? 0.7 : 0), ReportAlign.Center),
            new ReportColumn("Вывод", aerodromeOrDc ? 1.7 : 1.9, ReportAlign.Center),
            new ReportColumn("Примечание", 2.8 - (switches ? 0.2 : 0)),
        }, cells, RepeatHeader: true));
        // The footnote explains the mark at values that lie within their measurement error of the
        // limit, so it is added only when some row carries that mark.
        if (rows.Any(row => row.Result.NearLimit))
        {
            context.Document.Blocks.Add(new ReportParagraph(
                "¹ Значение в пределах погрешности измерений от границы нормы; вывод — по измеренному значению.",
                Tone.Neutral, Italic: true));
        }
    }

    /// <summary>
    /// Chooses the note column text: the result's own note first, and otherwise an early-finish
    /// remark, which applies only to step rows.
    /// </summary>
    static string SummaryNote(IndicatorResult result, TrialStepResult? step)
    {
        if (!string.IsNullOrWhiteSpace(result.Note))
        {
            return result.Note;
        }
        // Transition rows, which have no step, and steps that ran their full time get an empty
        // note.
        if (step is null || !step.FinishedEarly)
        {
            return string.Empty;
        }
        SteadyStats? window = step.Steady;
        // The evaluation window length is added only for steady-state indicators and only when the
        // step has steady statistics.
        return window is not null && IsSteady(result.Indicator)
            ? "Шаг завершён досрочно, окно оценки " + TrialText.Duration(window.WindowS) + "."
            : "Шаг завершён досрочно.";
    }

    /// <summary>Показатели установившегося режима.</summary>
    static bool IsSteady(TrialIndicator indicator) => indicator switch
    {
        TrialIndicator.SteadyVoltage or TrialIndicator.SteadyFrequency or TrialIndicator.FrequencyBand
            or TrialIndicator.VoltageUnbalance or TrialIndicator.PhaseVoltageUnbalance
            or TrialIndicator.VoltageThd or TrialIndicator.VoltageThdLoad
            or TrialIndicator.PhaseVoltage or TrialIndicator.FrequencyValue
            or TrialIndicator.DcVoltage or TrialIndicator.DcSetpointDeviation or TrialIndicator.DcVoltageDrift => true,
        _ => false,
    };

    /// <summary>Строка, значение которой — состояние словами («да», «в пределах»), а не число.</summary>
    static bool IsSwitchState((IndicatorResult Result, TrialStepResult Step) row) =>
        row.Result.Indicator is TrialIndicator.NoTrip or TrialIndicator.AutonomyHeld
            || TrialIndicators.IsEnvelope(row.Result.Indicator);
}
