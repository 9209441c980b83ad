/*
 * Builds a test-report document from a loaded trial file. Build checks that the file has a trial
 * description, wraps the content, description and options in a Context, and fills in the document
 * header. It then calls the section builders in a fixed order, and each one appends blocks to the
 * shared context.Document.Blocks list. Every section reads the same Context, so the Document must
 * be assigned before any Add method runs. AddObject and AddConditions branch on the kind of object
 * under test: battery, DC source, aerodrome 400 Hz source, or engine-driven genset.
 */
namespace MivoNia.Reports.Protocol;

using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Trials;

/// <summary>
/// Протокол испытаний: собирается из файла испытания в документ отчёта.
/// </summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Chart sizes are public constants in centimetres. The charts use a common width and a height
    /// that depends on their kind.
    /// </summary>
    public const double ChartWidthCm = 17.5;

    public const double TransitionChartHeightCm = 9.6;

    public const double TrendChartHeightCm = 8.4;

    public const double EnvelopeChartHeightCm = 6.2;

    public const double CharacteristicChartHeightCm = 6.2;

    /// <summary>
    /// Fixed sentence for the protocol saying that steady-state modes are judged by the meter's own
    /// 1-second means.
    /// </summary>
    const string SteadyData = "Установившиеся режимы оцениваются по средним за 1 с, которые считает сам измеритель, — одно значение в секунду.";

    /// <summary>
    /// Строит протокол по содержимому файла испытания; без описания испытания
    /// протокол не составляется.
    /// </summary>
    public static ReportDocument Build(TrialFileContent content, ProtocolOptions options)
    {
        // A trial file without a description stops the build here with InvalidDataException.
        // Nothing is produced, not even a partial document.
        TrialDescription? description = content.Description
            ?? throw new InvalidDataException("В файле испытания нет описания — протокол составить нельзя.");
        // Context is created before the Document exists. The Document is attached on the next
        // statement, and every Add method below reads and appends to context.Document.
        Context context = new(content, description, options);

        // When an issuer is configured, its index is merged into the protocol number through
        // ProtocolNumbers.WithIndex. Otherwise the number from the description is used unchanged.
        // A blank result gives a title without "№" and a footer with a dash instead of a number.
        string number = options.Issuer != null ? ProtocolNumbers.WithIndex(description.ProtocolNumber, options.Issuer.Index) : description.ProtocolNumber;
        context.Document = new ReportDocument
        {
            Title = string.IsNullOrWhiteSpace(number) ? "Протокол испытаний" : $"Протокол испытаний № {number}",
            Subtitle = $"{ProtocolText.Date(description.Started)} · {description.Program.Name} · {ProtocolText.Norms(description.Norms)}",
            Brand = options.Graphics?.Brand(1.3),
            Organization = options.Organization.Trim(),
            Address = options.Address.Trim(),
            Details = options.Details.Trim(),
            ClientLogo = options.Logo,
            Footer = $"{ProtocolText.DemoPrefix(description)}Протокол № {(string.IsNullOrWhiteSpace(number) ? "—" : number)} · {ProtocolText.Unit(description.Passport)}"
                + (options.Issued is { } now && options.FirstIssued is { } first
                    ? $" · Повторный выпуск {ProtocolText.Date(now)} (первый — {ProtocolText.Date(first)})"
                    : string.Empty),
            Subject = $"{ProtocolText.Unit(description.Passport)}: {description.Program.Name}",
            Author = options.Organization.Trim(),
            Watermark = description.Demo == true ? "ДЕМО" : null,
        };

        // Each section appends its blocks in call order, so the order of these calls is the order
        // of the sections in the finished document.
        AddIntro(context);
        AddObject(context);
        AddConditions(context);
        AddEquipment(context);
        AddNorms(context);
        AddSummary(context);
        AddDetails(context);
        AddEvents(context);
        AddConclusion(context);

        // The methodology section is the only optional section. It comes after the conclusion and
        // before the data information and signatures.
        if (options.Methodology) AddMethodology(context);
        AddDataInfo(context);
        AddSignatures(context);
        return context.Document;
    }

    static void AddIntro(Context context)
    {
        TrialDescription description = context.Description;
        List<ReportField> fields =
        [
            new("Объект испытаний", ProtocolText.Unit(description.Passport)),
            new("Программа", description.Program.Name),
        ];
        if (!string.IsNullOrWhiteSpace(description.Program.Basis)) fields.Add(new("Основание", description.Program.Basis));
        // This field appears only when the program defines options. If none were enabled, it says
        // nothing was chosen and lists every option caption in lower case, so the reader can see
        // what was left out.
        if (description.Program.Options.Count > 0)
        {
            List<string> chosen = [.. description.Program.Options.Where(option => option.Enabled).Select(option => option.Caption)];
            fields.Add(new(
                "Выбрано при запуске",
                chosen.Count > 0
                    ? string.Join("; ", chosen)
                    : "ничего — без необязательного (" + string.Join("; ", description.Program.Options.Select(option => Lower(option.Caption))) + ")"));
        }
        // Or substitutes a placeholder for empty values, so these rows are always present even
        // when the description leaves them blank.
        fields.Add(new("Вид испытаний", Or(description.TestKind)));
        fields.Add(new("Цель испытаний", Or(description.TestPurpose)));
        fields.Add(new("Нормы", ProtocolText.Norms(description.Norms)));
        fields.Add(new("Заказчик", Or(description.Customer)));
        fields.Add(new("Место испытаний", Or(description.Place)));
        fields.Add(new("Дата и время", context.Period()));
        context.Document.Blocks.Add(new ReportFields(fields));
    }

    static void AddObject(Context context)
    {
        GensetPassport passport = context.Description.Passport;
        List<ReportBlock> blocks = context.Document.Blocks;
        // The heading text goes through context.Next before it becomes a ReportHeading, so every
        // section heading is built the same way.
        blocks.Add(new ReportHeading(context.Next("Объект испытаний")));

        List<ReportField> identity =
        [
            new("Наименование", passport.Name),
            new("Заводской номер", Or(passport.SerialNumber)),
            new("Изготовитель", Or(passport.Manufacturer)),
        ];

        // A battery gets its own set of identity rows and returns early. It gets no frequency, cos
        // φ or step-load rows, and no component table.
        if (passport.IsBattery)
        {
            identity.Add(new("Вид объекта", "аккумуляторная батарея"));
            identity.Add(new("Тип", ProtocolText.BatteryKind(passport.BatteryKind)));
            identity.Add(new("Число элементов", passport.CellCount.ToString(CultureInfo.InvariantCulture)));
            identity.Add(new("Номинальное напряжение", $"{ProtocolText.Number(passport.RatedVoltageV, 2)} В ({passport.CellCount} × {ProtocolText.Number(passport.CellVoltageV, 2)} В)"));
            identity.Add(new("Номинальная ёмкость", ProtocolText.Number(passport.RatedCapacityAh, 2) + " А·ч"));
            // The discharge mode decides the wording. Constant power shows the total kW from
            // BatteryLoad.ModePowerKw and the per-cell watts, and a null per-cell value prints as
            // 0. Any other mode is shown as constant current from BatteryLoad.ModeCurrentA,
            // described as nominal capacity divided by discharge hours.
            identity.Add(new("Режим разряда", passport.DischargeMode == DischargeMode.ConstantPower
                ? $"постоянной мощностью {ProtocolText.Number(BatteryLoad.ModePowerKw(passport), 3)} кВт ({ProtocolText.Number(passport.PowerPerCellW.GetValueOrDefault(), 1)} Вт "
                    + $"на элемент), время по таблице изготовителя {ProtocolText.Number(passport.DischargeHours, 2)} ч"
                : $"постоянным током {ProtocolText.Number(BatteryLoad.ModeCurrentA(passport), 2)} А (C ном / {ProtocolText.Number(passport.DischargeHours, 2)} ч)"));
            identity.Add(new("Конечное напряжение", ProtocolText.Number(passport.EndVoltageV, 2) + " В (" + ProtocolText.Number(passport.EndCellVoltageV, 2) + " В на элемент)"));
            BatteryTemperatureRange stated = BatteryKinds.TemperatureRange(passport);
            // There are three cases. Under the РД 34.50.502-91 correction the reference is
            // always 20 °C. When the kind corrects for temperature, the passport's reference
            // temperature is used. Otherwise no correction is applied and only the standard's
            // range is quoted.
            identity.Add(
                passport.CorrectionMethod == BatteryCorrection.Rd34
                    ? new("Опорная температура", "20 °C — к ней приводится ёмкость по РД 34.50.502-91 (4.5.8): по средней температуре электролита за разряд, коэффициент — табл. 7 (для " + stated.Text + ")")
            : BatteryKinds.CorrectsTemperature(passport.BatteryKind)
                    ? new("Опорная температура", $"{ProtocolText.Number(passport.ReferenceTemperatureC, 0)} °C — к ней приводится ёмкость; "
                        + $"в начале разряда по стандарту — {stated.Text} ({stated.Source})")
                    : new("Температура разряда", $"по стандарту — {stated.Text} ({stated.Source}); ёмкость к температуре не приводится"));
            // The autonomy row is added only when BatteryLoad.Autonomy returns a target. A null
            // AutonomyMinutes prints as 0 minutes.
            DischargeTarget? autonomy = BatteryLoad.Autonomy(passport);
            if (autonomy is not null) identity.Add(new("Проверка автономии", $"{autonomy.Value.Text} в течение {ProtocolText.Number(passport.AutonomyMinutes.GetValueOrDefault(), 1)} мин"));
            blocks.Add(new ReportFields(identity));
            return;
        }

        // The DC-source, aerodrome and genset branches are exclusive and are checked in that
        // order. Every branch then goes on to the shared step-load rows and the component table.
        if (passport.IsDcSource)
        {
            identity.Add(new("Вид объекта", "источник электропитания постоянного тока"));
            identity.Add(new("Исполнение", ProtocolText.DcKind(passport.DcKind)));
            identity.Add(new("Номинальное напряжение", ProtocolText.Number(passport.RatedVoltageV, 2) + " В постоянного тока"));
            identity.Add(new("Номинальный ток", ProtocolText.Number(passport.RatedCurrentA, 1) + " А"));
            identity.Add(new("Номинальная мощность", ProtocolText.Number(passport.RatedPowerKw, 2) + " кВт (U ном · I ном)"));
            if (passport.DcSetpointV is { } setpoint) identity.Add(new("Уставка напряжения", ProtocolText.Number(setpoint, 2) + " В"));
            if (passport.CurrentLimitA is { } limit) identity.Add(new("Ток ограничения (по паспорту)", ProtocolText.Number(limit, 1) + " А"));
            if (passport.StartProfile.Count > 0) identity.Add(new("Профиль тока запуска двигателя", string.Join("; ", passport.StartProfile.Select(stage => ProtocolText.Number(stage.CurrentA, 1) + " А × " + ProtocolText.Number(stage.DurationS, 1) + " с"))));
        }
        else if (passport.IsAerodrome)
        {
            identity.Add(new("Вид объекта", "аэродромный источник электропитания 400 Гц"));
            identity.Add(new("Исполнение", ProtocolText.AerodromeKind(passport.AerodromeKind)));
            // The apparent power is shown only for a positive rated cos φ, which avoids dividing
            // by zero. For example, 100 kW at cos φ 0.8 gives 125 kVA.
            if (passport.RatedPowerFactor > 0) identity.Add(new("Номинальная полная мощность", ProtocolText.Number(passport.RatedPowerKw / passport.RatedPowerFactor, 1) + " кВА"));
            identity.Add(new("Номинальная активная мощность", ProtocolText.Number(passport.RatedPowerKw, 1) + " кВт (S ном · cos φ ном)"));
            // This note is added only for cos φ strictly between 0 and 1, where P rated and S
            // rated differ. With 0.8, it says that 100 % P rated under active load is 80 % S
            // rated.
            if (passport.RatedPowerFactor is > 0 and < 1) identity.Add(new("Уровни нагрузки", "в % P ном; при активной нагрузке (cos φ 1) 100 % P ном — это " + ProtocolText.Number(passport.RatedPowerFactor * 100, 0) + " % S ном"));
            identity.Add(new("Номинальное напряжение", passport.VoltageCaption));
        }
        else
        {
            identity.Add(new("Привод", ProtocolText.Drive(passport)));
            identity.Add(new("Назначение мощности", ProtocolText.Duty(passport.Duty)));
            identity.Add(new("Номинальная мощность", ProtocolText.Number(passport.RatedPowerKw, 1) + " кВт"));
            identity.Add(new("Номинальное напряжение", ProtocolText.Number(passport.RatedVoltageV, 0) + " В"));
        }

        if (!passport.IsDcSource)
        {
            identity.Add(new("Номинальная частота", ProtocolText.Number(passport.RatedFrequencyHz, 0) + " Гц"));
            identity.Add(new("Номинальный cos φ", ProtocolText.Number(passport.RatedPowerFactor, 2)));
        }
        IReadOnlyList<double> steps = passport.SortedSteps();
        string unit = passport.IsDcSource ? "I ном" : "P ном";
        // If the passport lists the manufacturer's load steps, they are all shown in sorted order.
        // Only when there are no steps does the single MaxStepUpPercent value appear.
        identity.Add(new("Наибольший наброс", steps.Count > 0
            ? "ступенями изготовителя: " + string.Join("; ", steps.Select(level => TrialText.Number(level, 1))) + " % " + unit
            : ProtocolText.Number(passport.MaxStepUpPercent, 1) + " % " + unit));
        identity.Add(new("Наибольший сброс", ProtocolText.Number(passport.MaxStepDownPercent, 1) + " % " + unit));
        if (passport.CapacitiveLimitKvar is { } capacitive) identity.Add(new("Допустимая ёмкостная нагрузка", ProtocolText.Number(capacitive, 1) + " квар"));

        blocks.Add(new ReportFields(identity));

        List<(string Part, UnitInfo Info)> parts =
        [
            ("Двигатель", passport.Engine),
            ("Генератор", passport.Generator),
            ("Регулятор частоты вращения", passport.SpeedGovernor),
            ("Регулятор напряжения", passport.VoltageRegulator),
        ];
        // A component is listed only when its info is present and not empty. The table is skipped
        // entirely when no component is filled in.
        List<(string Part, UnitInfo Info)> filled = [.. parts.Where(part => part.Info is not null && !part.Info.IsEmpty)];
        if (filled.Count > 0)
        {
            blocks.Add(new ReportTable(
            [
                new("Составная часть", 1.6, ReportAlign.Left),
                new("Изготовитель", 1.6, ReportAlign.Left),
                new("Модель", 1.4, ReportAlign.Left),
                new("Заводской №", 1.2, ReportAlign.Left),
            ], [.. filled.Select(part => (IReadOnlyList<ReportCell>)[
                new(part.Part),
                new(Or(part.Info.Manufacturer)),
                new(Or(part.Info.Model)),
                new(Or(part.Info.SerialNumber)),
            ])]));
        }
    }

    static void AddConditions(Context context)
    {
        TrialDescription description = context.Description;
        List<ReportBlock> blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Условия испытаний")));
        List<ReportField> conditions =
        [
            new("Место испытаний", Or(description.Place)),
            new("Начало", ProtocolText.DateTime(description.Started)),
            new("Окончание", context.Finished is { } ended ? ProtocolText.DateTime(ended) : "испытание не завершено"),
            new("Длительность", ProtocolText.Clock(context.DurationS)),
            new("Нагрузочный комплекс", string.IsNullOrWhiteSpace(description.GroupName) ? Or(description.SiteName) : Or(description.SiteName) + ", группа «" + description.GroupName + "»"),
            new("Условия в начале прогона", description.ConditionsStart is { } start ? ProtocolText.Conditions(start) : "не вводились"),
        ];
        // Условия в конце прогона попадают в протокол, только если введены.
        if (context.Content.Completion?.ConditionsEnd is { } finish) conditions.Add(new("Условия в конце прогона", ProtocolText.Conditions(finish)));
        conditions.Add(new("Точка измерения", MeasurementPoint(description.Passport)));
        // Battery conditions return early. They skip the fan-supply, rated-load, cos φ and general
        // interruption rows, and use BatteryInterruption instead of Interruption.
        if (description.Passport.IsBattery)
        {
            // Only a confirmed true value counts as disconnected. A null or false flag is reported
            // as unconfirmed with the Danger tone.
            conditions.Add(new("Зарядное устройство", description.ChargerDisconnected == true ? "отключено от батареи (подтверждено перед разрядом)" : "отключение не подтверждено",
                description.ChargerDisconnected != true ? Tone.Danger : Tone.Neutral));
            TrialCompletion? finishData = context.Content.Completion;
            (string battery, bool drifted) = BatteryTemperatures(description.Passport, description.BatteryTemperatureC, finishData?.BatteryTemperatureReadings, finishData?.BatteryTemperatureEndC);
            conditions.Add(new("Температура батареи", battery, drifted ? Tone.Danger : Tone.Neutral));
            conditions.Add(new("Нагрузка", "сопротивлением ступеней" + (description.DcStepVoltageV is { } stepVoltage ? " (мощности ступеней — при " + ProtocolText.Number(stepVoltage, 2) + " В)" : string.Empty)
                + "; ток (мощность) разряда поддерживается подбором ступеней по измеренному напряжению, точность — наименьшей ступенью"));
            conditions.Add(new("Прерывание испытания", BatteryInterruption(description.Interruption, description.Passport)));
            blocks.Add(new ReportFields(conditions));
            return;
        }
        if (description.Passport.IsDcSource)
        {
            conditions.Add(new("Нагрузка", "сопротивлением ступеней" + (description.DcStepVoltageV is { } stepVoltage ? " (мощности ступеней — при " + ProtocolText.Number(stepVoltage, 2) + " В)" : string.Empty)
                + "; ток уровня задаётся при напряжении уставки источника " + ProtocolText.Number(description.Passport.SetpointVoltageV, 2) + " В"));
        }
        if (description.FanSupply is { } fan)
        {
            string supply = FanSupplies.Caption(fan);
            // When the fans are powered from the tested source, their draw is part of the measured
            // load. The row is marked Danger, and when IdleLoadKw finds a value the measured idle
            // power is added to the text.
            if (fan == FanSupply.TestedSource)
            {
                supply += " — мощность вентиляторов входит в измеренную нагрузку";
                if (IdleLoadKw(context) is { } idle) supply += "; на холостом ходу фактически " + ProtocolText.Number(idle, 1) + " кВт";
            }
            conditions.Add(new("Питание вентиляторов нагрузочного комплекса", supply, fan == FanSupply.TestedSource ? Tone.Danger : Tone.Neutral));
        }
        GensetPassport passport = description.Passport;
        // The rated-load check exists only when the trial has an outcome with a rated-load result.
        // Without one, neither the U/f row nor the cos φ row is written.
        RatedLoadCheck? ratedOutcome = context.Outcome?.RatedLoad;
        if (ratedOutcome is not null)
        {
            string? problem = ratedOutcome.Problem(passport);
            // Problem returns null when the voltage and frequency at rated load count as set to
            // nominal. Any other result makes the row Danger and quotes the tolerance text. The
            // step number is shown one-based.
            conditions.Add(new("U и f при номинальной нагрузке",
                $"{ProtocolText.Number(ratedOutcome.VoltageV, 1)} В, {ProtocolText.Number(ratedOutcome.FrequencyHz, 2)} Гц (шаг {ratedOutcome.StepIndex + 1} «{ratedOutcome.StepCaption}»)"
                    + (problem is null
                        ? " — установлены номинальными"
                        : $" — не установлены номинальными ({ProtocolText.Number(passport.RatedVoltageV, 0)} В ± {ProtocolText.Number(1, 0)} %, {ProtocolText.Number(passport.RatedFrequencyHz, 0)} Гц ± {ProtocolText.Number(0.5, 1)} %; ГОСТ 31540, 6.1.10–6.1.12)"),
                problem is null ? Tone.Neutral : Tone.Danger));
            // A NaN, infinite or non-positive measured cos φ skips the row. The comparison uses a
            // 0.05 margin: a rated 0.80 against a measured 0.86 differs by 0.06, so the row is
            // flagged Danger.
            if (double.IsFinite(ratedOutcome.PowerFactor) && ratedOutcome.PowerFactor > 0)
            {
                bool differs = Math.Abs(ratedOutcome.PowerFactor - passport.RatedPowerFactor) > 0.05;
                conditions.Add(new("Коэффициент мощности нагрузки",
                    "фактический " + ProtocolText.Fixed(ratedOutcome.PowerFactor, 2) + " при номинальной нагрузке; номинальный установки " + ProtocolText.Fixed(passport.RatedPowerFactor, 2)
                        + (differs ? " — испытание не при номинальном cos φ (ГОСТ 31540, 6.1.11: если иное не установлено в ТУ)" : ""),
                    differs ? Tone.Danger : Tone.Neutral));
            }
        }
        // The DC flag is passed in so that Interruption can word the row for the kind of source.
        conditions.Add(new("Прерывание испытания", Interruption(description.Interruption, passport.IsDcSource)));
        blocks.Add(new ReportFields(conditions));
    }

    /// <summary>
    /// Наибольшая измеренная мощность на ступенях с уставкой 0 кВт — то, что
    /// потребляет нагрузочный комплекс на холостом ходу.
    /// </summary>
    static double? IdleLoadKw(Context context)
    {
        // A step counts as idle when its setpoint is 0 kW or below and it has a finite
        // steady-state mean power. For example, two idle steps measured at 1.2 and 1.5 kW give 1.5
        // kW, and no qualifying step gives null.
        List<double> idle = [.. context.Steps
            .Where(step => step.TargetKw <= 0 && step.Steady?.MeanP is { } power && double.IsFinite(power))
            .Select(step => step.Steady!.MeanP)];
        return idle.Count > 0 ? idle.Max() : null;
    }

    /// <summary>
    /// Подпись ступени холостого хода: при питании вентиляторов от испытуемого
    /// объекта к ней дописывается фактически измеренная мощность.
    /// </summary>
    static string IdleCaption(Context context, TrialStepResult step, string caption)
    {
        // Холостой ход — только ступень с уставкой 0 кВт.
        if (context.Description.FanSupply != FanSupply.TestedSource
            || step.TargetKw > 0 || step.Steady?.MeanP is not { } power || !double.IsFinite(power)) return caption;
        // Captions are changed only when the fans run from the tested source and the step is a
        // finite-power idle step; every other step keeps its caption unchanged. An idle step
        // measured at 1.5 kW gets "— фактически 1,5 кВт" or a similar suffix, depending on
        // ProtocolText.Number.
        return caption + " — фактически " + ProtocolText.Number(power, 1) + " кВт";
    }
}
