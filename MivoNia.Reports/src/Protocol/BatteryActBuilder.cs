/*
 * Turns a trial file into the report document for a battery control-discharge act. Build checks
 * that the file has a description with a battery passport, then picks one discharge step,
 * preferring a capacity discharge over an autonomy check. From that step it fills the title and
 * footer, a field box beside a highlight frame with an optional voltage chart, a bold conclusion,
 * optional appendix, note and issuer paragraphs, and the signature block. CanBuild and Build both
 * read steps through Steps, so they look for discharges in the same list. The step's indicator,
 * found by Verdict, sets the highlight value, caption, tone and the conclusion.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>Building the discharge act — <c>КОНТРОЛЬНЫЙ РАЗРЯД БАТАРЕИ АККУМУЛЯТОРНОЙ</c>.</summary>
public static class BatteryActBuilder
{
    /// <summary>
    /// Chart size in centimetres. The same pair goes to the chart renderer and to the highlight
    /// block, so the image and its frame agree in size.
    /// </summary>
    public const double ChartWidthCm  = 6.7;
    public const double ChartHeightCm = 3.6;


    /// <summary>
    /// Returns true only in the cases where Build would not throw. A missing description yields
    /// false through the comparison with true rather than a null dereference.
    /// </summary>
    public static bool CanBuild(TrialFileContent content) =>
        content.Description?.Passport.IsBattery == true
     && Steps(content).Any(step => step.Discharge is not null);


    /// <summary>
    /// Throws InvalidDataException when the description is missing. Throws
    /// InvalidOperationException when the passport is not a battery or when no step carries a
    /// discharge.
    /// </summary>
    public static ReportDocument Build(TrialFileContent content, ProtocolOptions options)
    {
        var description = content.Description
                       ?? throw new InvalidDataException("В файле испытания нет описания — акт составить нельзя.");
        var passport    = description.Passport;
        if (!passport.IsBattery)
            throw new InvalidOperationException("Акт контрольного разряда — только для аккумуляторной батареи.");

        // Steps uses the completion outcome's steps when that list is non-empty, and otherwise the
        // file's step results.
        var steps = Steps(content);

        //   Про ёмкость рассказывает сам разряд — ёмкостный, а не проверка автономии.
        var chosen = steps.FirstOrDefault(item => item.Discharge is { Autonomy: false })
                  ?? steps.FirstOrDefault(item => item.Discharge is not null)
                  ?? throw new InvalidOperationException("В испытании нет разряда — акт составить нельзя.");

        // The null-forgiving operator holds, because both selectors above only accept steps whose
        // Discharge is set.
        var stats      = chosen.Discharge!;
        // Protocol number for the appendix line, with the issuer's index applied through
        // ProtocolNumbers.WithIndex only when an issuer is given.
        var number     = options.Issuer is null ? description.ProtocolNumber
                                                : ProtocolNumbers.WithIndex(description.ProtocolNumber, options.Issuer.Index);
        // A blank protocol number is kept as it is, and the title then drops "№". Otherwise the
        // number is trimmed and gets the suffix "-А", so " 12 " becomes "12-А", and the issuer
        // index is applied on top when there is an issuer.
        var actNumber  = string.IsNullOrWhiteSpace(description.ProtocolNumber)
                            ? description.ProtocolNumber
                            : options.Issuer is null
                                ? description.ProtocolNumber.Trim() + "-А"
                                : ProtocolNumbers.WithIndex(description.ProtocolNumber.Trim() + "-А", options.Issuer.Index);
        // One wording, capacity discharge or autonomy check, feeds both the title and the document
        // subject.
        var noun       = stats.Autonomy ? "проверки автономии" : "контрольного разряда";
        var unit       = ProtocolText.Unit(passport);

        // The subtitle keeps only the non-blank parts among place, customer and start date, trims
        // them and joins them with " · ". The watermark appears only when Demo is exactly true; a
        // null Demo counts as not demo.
        var document   = new ReportDocument
        {
            Title = $"Акт{(string.IsNullOrWhiteSpace(actNumber) ? string.Empty : " № " + actNumber)}\n" +
                    $"{noun} аккумуляторной батареи",
            Subtitle = string.Join(" · ", new[] { description.Place, description.Customer, ProtocolText.Date(description.Started) }
                .Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim())),
            CenteredTitle = true,
            Brand = options.Graphics?.Brand(1.3),
            Organization = options.Organization.Trim(),
            Address      = options.Address.Trim(),
            Details      = options.Details.Trim(),
            ClientLogo   = options.Logo,
            Footer = ProtocolText.DemoPrefix(description) + "Акт № " + (string.IsNullOrWhiteSpace(actNumber) ? "—" : actNumber) + " · " + unit,
            Subject        = $"{unit}: акт {noun}",
            Author         = options.Organization.Trim(),
            Watermark      = description.Demo == true ? "ДЕМО" : null,
        };

        //   Кривая — после сведения к генератору.
        var samples   = TrialMath.ReduceToGenerator(
                            content.Seconds.Where(sample => sample.TimeS >= stats.StartS - 1e-9
                                                         && sample.TimeS <= stats.EndS   + 1e-9).ToList(),
                            passport.ReductionLine);
        // May be null when the step has no indicator for the chosen code. Every consumer below
        // handles that case.
        var verdict   = Verdict(chosen, stats);
        // With no Graphics configured the picture is null, and the highlight then gets no image
        // caption either.
        var picture   = options.Graphics?.Discharge(new DischargeChartData
        {
            Samples = samples, StartS = stats.StartS, EndVoltageV = passport.EndVoltageV,
        }, ChartWidthCm, ChartHeightCm);

        //   Рамка с показателем — рядом с полями, ёмкость в процентах крупнее.
        document.Blocks.Add(new ReportSideBySide(
            Fields(content, description, passport, stats),
            new ReportHighlight(
                HighlightValue(stats, verdict),
                HighlightCaption(passport, stats, verdict),
                ToneOf(verdict?.Verdict),
                picture,
                ChartWidthCm,
                ChartHeightCm,
                ImageCaption: picture is null ? null : "U(t); красный пунктир — конечное напряжение")));

        // Text and tone come as one pair, so the paragraph's colour always matches its wording.
        var (conclusion, conclusionTone) = Conclusion(content, stats, verdict);
        document.Blocks.Add(new ReportParagraph(conclusion, conclusionTone, Bold: true));

        // The appendix reference is added only when there is a protocol number to cite.
        if (!string.IsNullOrWhiteSpace(number))
            document.Blocks.Add(new ReportParagraph(
                $"Приложение: протокол испытаний № {number} (результаты, графики, таблица показаний).",
                Indent: true));

        //   Примечание, кем выпущен, файл испытания.
        if (!string.IsNullOrWhiteSpace(description.Notes))
            document.Blocks.Add(new ReportParagraph("Примечание: " + description.Notes.Trim(), Indent: true));

        // Produces, for example, "Акт выпущен: <issuer>, <date-time>; файл испытания «name»." The
        // date part needs options.Issued, and the file part needs a non-blank file name; without a
        // file name the sentence ends with a bare period.
        if (options.Issuer is { } issuer)
            document.Blocks.Add(new ReportParagraph(
                "Акт выпущен: " + issuer.Text + (options.Issued is { } v ? ", " + ProtocolText.DateTime(v) : string.Empty)
              + (string.IsNullOrWhiteSpace(options.FileName) ? "." : "; файл испытания «" + options.FileName + "»."),
                Indent: true));

        // Three signers in fixed order. The chairman's name and position are always left empty.
        // The commission member comes from the customer representative and the last line from the
        // tester, and either may be null.
        document.Blocks.Add(new ReportSignatures(new[]
        {
            new ReportSigner("Председатель комиссии", null, null),
            new ReportSigner("Член комиссии", description.CustomerRepresentative?.Name, description.CustomerRepresentative?.Position),
            new ReportSigner("Испытания провёл", description.Tester?.Name, description.Tester?.Position),
        }));
        // The caller receives the finished document; nothing in this class keeps state between
        // calls.
        return document;
    }


    //-- stages -------------------------------------------------------------------

    static IReadOnlyList<TrialStepResult> Steps(TrialFileContent content) =>
        content.Completion is { Outcome.Steps.Count: > 0 } completion ? completion.Outcome.Steps : content.StepResults;


    /// <summary>Показатель по коду, а не по порядку.</summary>
    static IndicatorResult? Verdict(TrialStepResult step, DischargeStats stats)
    {
        // The indicator code follows the discharge kind: autonomy-held for an autonomy check,
        // battery capacity otherwise.
        var code = stats.Autonomy ? TrialIndicator.AutonomyHeld : TrialIndicator.BatteryCapacity;
        // Takes the first indicator with that code, so the order of indicators in the step does
        // not matter. Returns null when no indicator has the code.
        return step.Indicators.FirstOrDefault(item => item.Indicator == code);
    }


    //-- fields (one box on the act) ----------------------------------------------

    static List<ReportField> Fields(TrialFileContent content, TrialDescription description,
        GensetPassport passport, DischargeStats stats)
    {
        // The mode line has three forms. An autonomy check shows the target and the minutes, taken
        // from the passport or else from the duration divided by 60. Anything but constant power
        // shows a current with the table hours. Constant power shows per-cell watts, with a
        // missing value printed as 0. The charger field turns into a warning unless disconnection
        // is recorded as exactly true.
        var fields = new List<ReportField>
        {
            new("Батарея", ProtocolText.Unit(passport)),
            new("Тип", ProtocolText.BatteryKind(passport.BatteryKind)),
            new("Элементов", $"{passport.CellCount} × {ProtocolText.Number(passport.CellVoltageV, 2)} В = {ProtocolText.Number(passport.RatedVoltageV, 2)} В"),
            new(TrialText.CapacityCaption(passport.DischargeHours), ProtocolText.Number(passport.RatedCapacityAh, 2) + " А·ч"),
            new("Режим", stats.Autonomy
                ? stats.TargetText + " в течение " + ProtocolText.Number(passport.AutonomyMinutes ?? stats.DurationS / 60, 1) + " мин"
                : stats.Mode != DischargeMode.ConstantPower
                    ? "ток " + stats.TargetText + " (" + ProtocolText.Number(passport.DischargeHours, 2) + " ч)"
                    : "мощность " + stats.TargetText + " (" + ProtocolText.Number(passport.PowerPerCellW ?? 0, 1) + " Вт на элемент, " + ProtocolText.Number(passport.DischargeHours, 2) + " ч по таблице)"),
            new("Конечное", ProtocolText.Number(passport.EndVoltageV, 2) + " В (" + ProtocolText.Number(passport.EndCellVoltageV, 2) + " В на элемент)"),
            new("Зарядное устройство", description.ChargerDisconnected == true ? "отключено" : "отключение не подтверждено",
                description.ChargerDisconnected == true ? Tone.None : Tone.Warning),
        };

        // Instruments of kind Other and instruments with blank names are left out. Each remaining
        // entry reads "Name № serial, кл. class, поверка до dd.MM.yyyy", and each optional part is
        // dropped when blank. An empty result prints "не указаны" with a warning tone.
        var equipment = description.Equipment
            .Where(item => item.Kind != EquipmentKind.Other && !string.IsNullOrWhiteSpace(item.Name))
            .Select(item =>
            {
                var number = string.IsNullOrWhiteSpace(item.SerialNumber) ? string.Empty : " № " + item.SerialNumber.Trim();
                var accuracy = string.IsNullOrWhiteSpace(item.AccuracyClass) ? string.Empty : ", кл. " + item.AccuracyClass.Trim();
                var valid = item.ValidUntil is { } value ? ", поверка до " + value.ToString("dd.MM.yyyy", TextFormat.Culture) : string.Empty;
                return item.Name.Trim() + number + accuracy + valid;
            }).ToList();
        fields.Add(new ReportField("Средства измерений",
            equipment.Count > 0 ? string.Join("; ", equipment) : "не указаны",
            equipment.Count > 0 ? Tone.None : Tone.Warning));

        //   Температура в начале и в конце; средняя за разряд — при приведении по РД;
        //   выход за диапазон типа батареи — предупреждение.
        var start      = content.Completion?.BatteryTemperatureEndC;
        // Temperature entered in the description, printed as the starting value.
        var block      = description.BatteryTemperatureC;
        // Intermediate readings. They enter only the reading count here; the average itself comes
        // from BatteryMath.
        var readings   = content.Completion?.BatteryTemperatureReadings;
        // The temperature field appears only when a start or an end value exists. Intermediate
        // readings alone do not produce it.
        if (block is not null || start is not null)
        {
            // Under the Rd34 method the average over the discharge is printed, and the
            // out-of-range note then names the average instead of the starting value.
            var correctionMethod = passport.CorrectionMethod == BatteryCorrection.Rd34;
            var kindRange        = BatteryKinds.TemperatureRange(passport);
            var average          = BatteryMath.CorrectionTemperature(passport, block, readings, start);
            // A missing average never raises the warning.
            var outside = average is { } value && !kindRange.Contains(value);
            // Counts every temperature value available. For example, a start value, three readings
            // and an end value give 5.
            var count   = (block is null ? 0 : 1) + (readings?.Count ?? 0) + (start is null ? 0 : 1);
            fields.Add(new ReportField("Температура",
                (block is { } b && start is { } s ? $"в начале {ProtocolText.Number(b, 1)} °C, в конце {ProtocolText.Number(s, 1)} °C"
                    : block is { } b1 ? "в начале " + ProtocolText.Number(b1, 1) + " °C"
                    : start is { } s1 ? "в конце " + ProtocolText.Number(s1, 1) + " °C" : "—")
                + (correctionMethod && average is { } related ? "; средняя за разряд " + ProtocolText.Number(related, 1) + " °C (замеров — " + count + ")" : string.Empty)
                + (outside ? " — " + (correctionMethod ? "средняя" : "в начале") + " вне " + kindRange.Text + " (" + kindRange.Source + ")" : string.Empty),
                outside ? Tone.Warning : Tone.None));
        }

        // Start and end clock times are the trial start plus the step's offsets in seconds. When
        // the end falls on another calendar day, the date is printed as well.
        var stamp = description.Started;
        var startAt = stamp.AddSeconds(stats.StartS);
        var endAt   = stamp.AddSeconds(stats.EndS);
        // Reaching the end voltage or running the full autonomy time counts as a normal finish. Any
        // other end is marked with a warning.
        fields.Add(new ReportField("Разряд",
            $"{ProtocolText.Time(startAt)} — {(endAt.Date == startAt.Date ? ProtocolText.Time(endAt) : ProtocolText.DateTime(endAt))}, " +
            $"{TrialText.Duration(stats.DurationS)}; {ProtocolText.DischargeEnd(stats)}",
            stats.ReachedEnd || stats.End == DischargeEnd.Duration ? Tone.None : Tone.Warning));
        // Delivered capacity and mean current use two and one decimal places.
        fields.Add(new ReportField("Отдано", ProtocolText.Fixed(stats.CapacityAh, 2) + " А·ч, средний ток " + ProtocolText.Fixed(stats.MeanCurrentA, 1) + " А"));
        // Only a capacity discharge reports temperature correction. An autonomy check reports its
        // lowest voltage instead.
        if (!stats.Autonomy)
        {
            // The reference temperature is printed with no decimals, for example "к 20 °C".
            var reference = "к " + ProtocolText.Number(stats.ReferenceC, 0) + " °C";
            if (stats.Corrected)
            {
                // Outside constant power, the corrected ampere-hours are shown, falling back to
                // the measured value when none is set. The coefficient appears as α with four
                // decimals under Rd34 and as λ with three otherwise. Constant power shows the
                // corrected time against the table time, the passport hours times 3600 seconds.
                fields.Add(stats.Mode != DischargeMode.ConstantPower
                    ? new ReportField("Приведено " + reference,
                        ProtocolText.Fixed(stats.CorrectedAh ?? stats.CapacityAh, 2) + " А·ч " +
                        (stats.CorrectionMethod == BatteryCorrection.Rd34
                            ? "(α = " + ProtocolText.Number(stats.Lambda, 4) + " 1/°C, РД 34.50.502-91)"
                            : "(λ = " + ProtocolText.Number(stats.Lambda, 3) + " 1/°C)"))
                    : new ReportField("Время, приведённое " + reference,
                        TrialText.Duration(stats.CorrectedS ?? stats.DurationS) + " " +
                        "(по таблице — " + TrialText.Duration(passport.DischargeHours * 3600) + ")"));
            }
            else
                fields.Add(new ReportField("Приведение", BatteryMath.CorrectionText(stats, passport.BatteryKind)));
        }
        else
            fields.Add(new ReportField("Наименьшее напряжение", ProtocolText.Fixed(stats.MinV, 2) + " В"));

        //   По элементам — наименьшее напряжение и разброс плотности в конце разряда.
        var afterVoltages = content.Completion?.CellVoltagesAfter;
        // Runs only when CellVoltages.Any accepts the list. That guarantees a non-null value
        // exists, so MinBy below has something to pick.
        if (afterVoltages is not null && CellVoltages.Any(afterVoltages))
        {
            // Cell numbers are 1-based list positions, and empty slots are skipped. Among equal
            // minimum voltages, MinBy keeps the first.
            var worst = afterVoltages.Select((value, index) => (value, index + 1))
                .Where(item => item.value is not null).MinBy(item => item.value!.Value);
            // The 1e-9 tolerance keeps a cell sitting exactly at the end voltage from being
            // flagged.
            var below = worst.value!.Value < passport.EndCellVoltageV - 1e-9;
            fields.Add(new ReportField("Элемент в конце",
                "наименьшее " + ProtocolText.Fixed(worst.value!.Value, CellVoltages.Decimals(afterVoltages)) +
                " В (№ " + worst.Item2 + ")" +
                (below ? " — ниже конечного " + ProtocolText.Fixed(passport.EndCellVoltageV, CellVoltages.Decimals(afterVoltages)) + " В" : string.Empty),
                below ? Tone.Warning : Tone.None));
        }
        // The density pairs reuse the cell-voltage helper, so their value is read from the Volts
        // member.
        var afterDensities = CellVoltages.Numbered(content.Completion?.ElectrolyteDensityAfter).ToList();
        if (afterDensities is { Count: >= 1 })
        {
            // Decimal places come from the raw density list, so printed values keep the precision
            // they were entered with.
            var digits = CellVoltages.Decimals(content.Completion!.ElectrolyteDensityAfter);
            // With one reading only the least value is printed. Otherwise the field shows the
            // range from least to most, each with its cell number.
            var least = afterDensities.MinBy(item => item.Volts);
            var most  = afterDensities.MaxBy(item => item.Volts);
            fields.Add(new ReportField("Плотность в конце",
                afterDensities.Count == 1
                    ? ProtocolText.Fixed(least.Volts, digits) + " г/см³ (№ " + least.Number + ")"
                    : ProtocolText.Fixed(least.Volts, digits) + " (№ " + least.Number + ") … " + ProtocolText.Fixed(most.Volts, digits) + " г/см³ (№ " + most.Number + ")"));
        }
        // The fields keep the order in which they were added, which is the order they appear in
        // the box.
        return fields;
    }


    /// <summary>Крупное в рамке: процент ёмкости, а для автономии — выдержала или нет.</summary>
    static string HighlightValue(DischargeStats stats, IndicatorResult? verdict)
    {
        // In autonomy mode, running the full time means the battery held out for the required
        // time. Reaching the end voltage, of the battery or of a cell, means it did not. Any other
        // end leaves the check open.
        if (stats.Autonomy)
            return stats.End switch
            {
                DischargeEnd.Duration                                 => "выдержала",
                DischargeEnd.EndVoltage or DischargeEnd.Cell          => "не выдержала",
                _                                                     => "не проверена",
            };

        // Without a reached end voltage the percentage gets a "≥ " prefix, so 87.34 prints as "≥
        // 87.3 %". Without a percentage, the indicator's value is printed, or "—" when there is no
        // indicator.
        return stats.CapacityPercent is { } percent
            ? (stats.ReachedEnd ? string.Empty : "≥ ") + ProtocolText.Fixed(percent, 1) + " %"
            : verdict is null ? "—" : ProtocolText.Value(verdict);
    }


    static string HighlightCaption(GensetPassport passport, DischargeStats stats, IndicatorResult? verdict)
    {
        // A norm with a limit is described, together with its reference. A missing indicator or
        // norm gives "норма не задана". A Required norm states no number and yields null, so the
        // caption falls back to the generic wording.
        var norm = verdict?.Norm is { Limit: not NormLimit.Required } row ? "норма " + row.Describe() +
                   (string.IsNullOrWhiteSpace(row.Reference) ? string.Empty : "\n" + row.Reference)
                 : verdict?.Norm is null ? "норма не задана" : null;
        // The autonomy caption states minutes and target only, and never the norm.
        if (stats.Autonomy) return "автономия " + ProtocolText.Number(passport.AutonomyMinutes ?? stats.DurationS / 60, 1) + " мин при " + stats.TargetText;
        if (norm is not null) return "ёмкость, " + norm;
        return "ёмкость, % номинальной";
    }


    /// <summary>
    /// A null verdict and any verdict not listed, such as NoNorm, fall to the neutral tone.
    /// </summary>
    static Tone ToneOf(TrialVerdict? verdict) => verdict switch
    {
        TrialVerdict.Conforms    => Tone.Success,
        TrialVerdict.NotConforms => Tone.Danger,
        TrialVerdict.Unreliable  => Tone.Warning,
        _                     => Tone.Neutral,
    };


    //-- conclusion ----------------------------------------------------------------

    /// <summary>Вывод по оценке разряда; незавершённый разряд — вывода нет, и это названо.</summary>
    static (string Text, Tone Tone) Conclusion(TrialFileContent content, DischargeStats stats, IndicatorResult? verdict)
    {
        // An unfinished trial gets the warning text whatever the indicator says.
        if (content.Completion is null)
            return ("Испытание не завершено — вывод о годности не сделан.", Tone.Warning);

        // The interruption reason is appended only in the fallback branches below.
        var cutOff = content.Completion.Outcome.InterruptReason is { } reason ? " Испытание прервано: " + reason + "." : string.Empty;

        // Autonomy wording mirrors the capacity switch below. Any verdict other than the three
        // listed, including null, means the check was not carried to the end.
        if (stats.Autonomy)
            return verdict?.Verdict switch
            {
                TrialVerdict.Conforms    => ("Батарея выдержала проверку автономии.", Tone.Success),
                TrialVerdict.NotConforms => ("Батарея не выдержала проверку автономии: напряжение достигло конечного через " +
                                          TrialText.Duration(stats.DurationS) + ".", Tone.Danger),
                TrialVerdict.NoNorm      => ("Нормы не заданы — вывод о годности не делается.", Tone.Info),
                _                     => ("Проверка автономии не доведена до конца — вывод не сделан." + cutOff, Tone.Warning),
            };
        // The detailed wording needs both a norm and a percentage, for example "ёмкость 92.0 %
        // номинальной при норме …", followed by the reference in parentheses. Otherwise the short
        // sentences are used.
        var verdictText = verdict is { Norm: { } norm } && stats.CapacityPercent is { } percent
            ? "ёмкость " + ProtocolText.Fixed(percent, 1) + " % номинальной при норме " + norm.Describe() +
              (string.IsNullOrWhiteSpace(norm.Reference) ? string.Empty : " (" + norm.Reference.Trim() + ")")
            : null;

        // Unreliable and null verdicts take the default branch: no fitness conclusion, plus any
        // interruption reason.
        return verdict?.Verdict switch
        {
            TrialVerdict.Conforms    => (verdictText is null ? "Батарея годна к эксплуатации." : "Батарея годна к эксплуатации: " + verdictText + ".", Tone.Success),
            TrialVerdict.NotConforms => (verdictText is null ? "Батарея не годна к эксплуатации: ёмкость ниже нормы." : "Батарея не годна к эксплуатации: " + verdictText + ".", Tone.Danger),
            TrialVerdict.NoNorm      => ("Нормы не заданы — вывод о годности не делается.", Tone.Info),
            _                     => ("Разряд не доведён до конечного напряжения — вывод о годности не сделан." + cutOff, Tone.Warning),
        };
    }
}
