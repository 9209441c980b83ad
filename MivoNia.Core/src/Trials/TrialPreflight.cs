/*
 * Checks a trial program, a norm set, a source passport, a load group and a list of instruments
 * before a trial, and returns a list of issues (errors or warnings) plus a plan of load steps;
 * nothing passed in is modified. Check runs in two stages: consistency errors from the passport,
 * program, norms and group come first, and only when the result can still start are the steps
 * planned. Battery passports go through BatteryPlan, DC sources through DirectLoad, and other
 * sources through the main AC loop. Equipment warnings end both paths, but only gensets also get
 * AccuracyWarning. PowerFactorSpec turns a step's cos φ setting into a factor and load character
 * for that planning.
 */
using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

/// <summary>
/// Предполётная проверка программы. Ничего не меняет.
/// </summary>
public static class TrialPreflight
{
    /// <summary>
    /// Absolute slack added to floating-point comparisons of kW, kvar and accuracy classes, so a
    /// value equal to a limit up to rounding is not reported.
    /// </summary>
    private const double Tolerance = 1e-6;
    /// <summary>
    /// Allowed magnitude of an entered battery temperature: values outside −70…70 °C, or not
    /// finite, are reported as input errors.
    /// </summary>
    private const double BatteryTemperatureLimit = 70.0;

    /// <summary>
    /// Замечание о классе точности измерителя и трансформаторов: для ГТУ — не хуже 0,2,
    /// для остальных установок — не хуже 0,5. Класс, который не удалось разобрать, не проверяется.
    /// </summary>
    public static string? AccuracyWarning(GensetPassport passport,
        IReadOnlyList<TrialEquipment> equipment)
    {
        // The required class depends only on the drive: 0.2 for a gas turbine, 0.5 for any other
        // drive. A smaller class number is stricter, so only values above the limit are offenders.
        bool gasTurbine = passport.Drive == DriveKind.GasTurbine;
        double required = gasTurbine ? 0.2 : 0.5;
        var offenders = new List<string>();
        // This selects every kind whose enum value is not above VoltageTransformer: the meter and
        // both transformers. Reordering EquipmentKind changes which items are graded.
        foreach (TrialEquipment item in equipment.Where(item =>
                     item.Kind <= EquipmentKind.VoltageTransformer))
        {
            // Items without a usable name are still listed, under a fixed placeholder, so the
            // warning never holds an empty pair of quotes.
            string name = string.IsNullOrWhiteSpace(item.Name) ? "без наименования" : item.Name.Trim();
            // An empty class is always an offender, while a non-empty class that ParseClass cannot
            // turn into a number yields no double and is skipped. Example for a gas turbine: a
            // class parsed as 0.5 exceeds 0.2 plus Tolerance and is listed with its text as
            // entered.
            if (string.IsNullOrWhiteSpace(item.AccuracyClass)) offenders.Add(
                $"у «{name}» класс не указан");
            else if (InstrumentTemplates.ParseClass(item.AccuracyClass) is double value
                     && value > required + Tolerance)
                offenders.Add($"у «{name}» — {item.AccuracyClass.Trim()}");
        }
        // Null means nothing to report; Check relies on this to add a warning only when there is
        // one.
        if (offenders.Count == 0) return null;
        string wanted = gasTurbine
            ? "ГОСТ Р 52782 для ГТУ — измеритель, трансформаторы тока и напряжения класса 0,2"
            : "ГОСТ 31540 — не ниже 0,5";
        // All offenders are joined with "; " into one warning, so the caller adds a single issue
        // however many instruments fail.
        return $"Класс точности средств измерений ({wanted}): {string.Join("; ", offenders)}.";
    }

    /// <summary>
    /// Согласованность группы с установкой по роду тока и готовность группы к управлению —
    /// в порядке появления.
    /// </summary>
    public static IEnumerable<string> GroupProblems(GroupCapabilities group, TrialObjectKind kind)
    {
        // The first three checks are exclusive through else-if: a DC/AC mismatch hides the missing
        // step voltage message. The step voltage is only required when both the object and the
        // group are DC, because DirectLoad and BatteryPlan convert current to power with it.
        bool directCurrent = TrialObjectKinds.IsDirectCurrent(kind);
        if (directCurrent && !group.DirectCurrent)
            yield return $"{Capitalize(TrialObjectKinds.Caption(kind))} испытывается на группе постоянного тока (измерители — комплекты Щ01П), а эта группа — переменного тока.";
        else if (!directCurrent && group.DirectCurrent)
            yield return $"Группа постоянного тока: на ней испытываются только источники постоянного тока и аккумуляторные батареи, а в паспорте {TrialObjectKinds.Caption(kind)}.";
        else if (directCurrent && group.StepVoltageV is null)
            yield return group.StepVoltageProblem
                ?? "Не задано номинальное напряжение ступеней вводов группы — нагрузку по току не подобрать.";
        // The control-state checks run independently of the current-kind checks, so one group can
        // yield up to four messages. The method is a lazy iterator, and the order of yields is the
        // order of the messages.
        if (!group.RemoteControl) yield return "Группа не в дистанционном управлении.";
        if (group.AutoMode) yield return "В группе включён режим АВТО.";
        if (!string.IsNullOrEmpty(group.ControlBlocked)) yield return group.ControlBlocked;
    }

    /// <summary>
    /// Builds the preflight result. Every caller-side problem found before planning is an error. If
    /// the result reports it cannot start after those checks, the plan stays empty. Otherwise each
    /// step of program.StepsFor(norms) becomes a PlannedStep with its start and target percent, kW,
    /// cos φ, load character and intermediate levels, and warnings about features the group lacks
    /// are appended after the loop.
    /// </summary>
    public static TrialPreflightResult Check(
        TrialProgram program,
        NormSet norms,
        GensetPassport passport,
        GroupCapabilities group,
        IReadOnlyList<TrialEquipment> equipment,
        DateOnly today,
        double? alpha = null,
        AmbientConditions? conditions = null,
        double? batteryTemperatureC = null)
    {
        // Error and Warning are local helpers that add to the same Issues list, marking errors
        // with true; the nested helpers receive them as delegates so every issue lands in one
        // ordered list.
        var result = new TrialPreflightResult();
        void Error(string text) => result.Issues.Add(new PreflightIssue(true, text));
        void Warning(string text) => result.Issues.Add(new PreflightIssue(false, text));

        // Problems are collected in a fixed order: passport, program, kind and drive match, norm
        // set, group. All of them are gathered before the early return, so the user sees every
        // blocking problem at once.
        foreach (string problem in passport.Problems()) Error(problem);
        foreach (string problem in program.Problems()) Error(problem);

        if (program.ObjectKind != passport.Kind)
            Error($"Программа — для {TrialObjectKinds.Plural(program.ObjectKind)}, а в паспорте {TrialObjectKinds.Caption(passport.Kind)}.");
        else if (passport.Kind == TrialObjectKind.Genset && !program.SuitsDrive(passport.Drive))
            Error("Программа не подходит для привода установки.");
        if (!program.AllowsNormSet(norms))
            Error($"Набор норм «{norms.Name}» не предусмотрен этой программой.");
        // For aerodrome sources, a phase voltage in the norm set must match the passport's within
        // 1 V. For example, norms for 220 V and a 230 V source differ by 10 V and give an error.
        if (norms.RatedPhaseVoltageV is double normsPhase
            && passport.IsAerodrome && Math.Abs(normsPhase - passport.RatedPhaseVoltageV) > 1.0)
            Error($"Набор норм «{norms.Name}» — для фазного напряжения" +
                  $" {TrialText.Number(normsPhase, 3)} В, а у источника {passport.VoltageCaption}.");
        // For DC sources the same norm value is read as the system voltage and is checked through
        // SuitsDcVoltage against the passport's rated voltage.
        if (norms.RatedPhaseVoltageV is double normsSystem
            && passport.IsDcSource && !norms.SuitsDcVoltage(passport.RatedVoltageV))
            Error($"Набор норм «{norms.Name}» — для системы {TrialText.Number(normsSystem, 3)} В, а у источника {TrialText.Number(passport.RatedVoltageV, 3)} В.");
        foreach (string problem in norms.Envelopes.SelectMany(envelope => envelope.Problems()))
            Error($"Набор норм «{norms.Name}»: {problem}");
        foreach (string problem in GroupProblems(group, passport.Kind)) Error(problem);
        // Planning needs a consistent program, passport and group, so it is skipped when the
        // errors so far block the start; the returned result then has issues but no plan.
        if (!result.CanStart) return result;

        IReadOnlyList<TrialStep> steps = program.StepsFor(norms);
        if (passport.IsBattery)
        {
            // Batteries return here, after their own plan and equipment warnings; the AC/DC loop
            // and the genset accuracy warning below never run for them.
            BatteryPlan(steps, passport, group, batteryTemperatureC, result, Error, Warning);
            EquipmentWarnings(equipment, today, Warning);
            return result;
        }

        // previous holds the percent of the last planned step and starts at 0, so the first
        // transition is measured from no load. The flags below collect which checks any step uses,
        // for the warnings after the loop.
        double previous = 0.0;
        bool capacitiveUsed = false, transientUsed = false, starterUsed = false, correctionUsed = false;
        bool idleSteadyUsed = false, steadyUsed = false;
        bool ratedFactorWarned = false;
        for (int index = 0; index < steps.Count; index++)
        {
            TrialStep step = steps[index];
            string label = $"Шаг {index + 1} «{step.Caption}»";

            // A step that cannot be computed is reported and skipped with continue; it adds no
            // plan entry and does not move previous, so the next step's transition is measured
            // from the last planned level.
            if (step.LevelUnit == LevelUnit.RatedCorrected && alpha is null)
            {
                Error($"{label}: уровень «номинал с поправкой» — нужен пересчёт мощности (способ в паспорте и условия окружающей среды).");
                continue;
            }
            if (step.LevelUnit == LevelUnit.CurrentLimitPercent
                && passport.CurrentLimitA is null)
            {
                Error($"{label}: уровень задан от тока ограничения — укажите ток ограничения в паспорте источника.");
                continue;
            }

            // Without alpha the level is computed with a coefficient of 1.0; RatedCorrected steps
            // never get here without alpha because of the check above.
            double kw = step.LevelKw(passport, alpha ?? 1.0);
            // Percent of rated power, for example 150 kW on a 200 kW source gives 75 %. A zero or
            // negative rated power gives 0 % instead of dividing by zero.
            double percent = passport.RatedPowerKw > 0 ? kw / passport.RatedPowerKw * 100.0 : 0;
            // Built-in programs may not exceed rated power unless the step has an Option. The
            // error does not skip the step, so the rest of its checks still run.
            if (program.BuiltIn && percent > 100.000001 && step.Option is null)
                Error($"{label}: в программах по ГОСТ уровень не выше номинальной мощности.");

            // DC sources are checked by current through DirectLoad with the group's step voltage.
            // AC sources compare kW with MaxActiveKw and allow 0.5 % over it: with 100 kW
            // available, up to 100.5 kW passes.
            double? stepVoltage = passport.IsDcSource ? group.StepVoltageV : null;
            if (stepVoltage.HasValue)
                DirectLoad(label, step, passport, group, percent, stepVoltage.Value, Error, Warning);
            else if (kw > group.MaxActiveKw * 1.005 + Tolerance)
                Error($"{label}: {TrialText.Number(kw, 1)} кВт — больше доступной мощности группы ({TrialText.Number(group.MaxActiveKw, 1)} кВт).");

            // A step's own cos φ setting overrides the program's; DC sources are then forced to
            // unity because they draw no reactive load.
            PowerFactorSpec factorSpec = step.PowerFactor ?? program.PowerFactor;
            (double factor, LoadKind character) = factorSpec.Resolve(passport);
            if (passport.IsDcSource) factor = 1.0;
            if (factor < 0.999999)
            {
                // The reactive capacity is chosen by the resolved character, so a capacitive step
                // is checked against the capacitive kvar and any other against the inductive kvar.
                double availableReactive = character == LoadKind.Capacitive
                    ? group.MaxCapacitiveKvar : group.MaxInductiveKvar;
                if (availableReactive <= 0 && program.BuiltIn && factorSpec.Mode == PowerFactorMode.Rated)
                {
                    // ГОСТ 31540-2012, 6.1.11 — испытания при номинальном cos φ; без индуктивной
                    // нагрузки в группе шаг идёт при cos φ ≈ 1, замечание выдаётся один раз.
                    factor = 1.0;
                    if (!ratedFactorWarned)
                        Warning($"Нагрузочный комплекс не даёт номинальный cos φ {TrialText.Number(passport.RatedPowerFactor, 2)} — в группе нет индуктивной нагрузки: испытание пройдёт при cos φ ≈ 1 (ГОСТ 31540, 6.1.11 — при номинальном cos φ, если иное не установлено в ТУ). Фактический cos φ будет указан в протоколе.");
                    ratedFactorWarned = true;
                }
                else
                {
                    // Reactive power for a given cos φ is P·tan φ. For example, 100 kW at 0.8
                    // gives 100·0.6/0.8 = 75 kvar, which is then compared with the group's kvar
                    // with the same 0.5 % margin as active power.
                    double reactive = kw * Math.Sqrt(Math.Max(0, 1.0 - factor * factor)) / factor;
                    if (availableReactive <= 0)
                        Error($"{label}: cos φ {factorSpec.Describe(passport)} — в группе нет {(character == LoadKind.Capacitive ? "ёмкостной" : "индуктивной")} нагрузки.");
                    else if (reactive > availableReactive * 1.005 + Tolerance)
                        Error($"{label}: нужно {TrialText.Number(reactive, 1)} квар — больше доступного в группе ({TrialText.Number(availableReactive, 1)} квар).");
                    // Only a Custom spec can resolve to capacitive, so built-in programs with such
                    // a step always get an error; the passport's capacitive limit is checked
                    // separately in kvar.
                    if (character == LoadKind.Capacitive)
                    {
                        capacitiveUsed = true;
                        if (program.BuiltIn)
                            Error($"{label}: ёмкостная нагрузка — только в своих программах.");
                        if (passport.CapacitiveLimitKvar is { } capLimit && reactive > capLimit + Tolerance)
                            Error($"{label}: {TrialText.Number(reactive, 1)} квар — больше допустимой ёмкостной нагрузки установки ({TrialText.Number(capLimit, 1)} квар).");
                    }
                }
            }
            // Unity steps are always planned as inductive, including steps whose rated cos φ was
            // replaced by 1.0 above, so the plan never carries a capacitive mark without reactive
            // load.
            if (factor >= 0.999999) character = LoadKind.Inductive;

            // Jump limits come from the passport: the effective upward step and the maximum
            // downward step, in percent of rated power.
            double limitUp = passport.EffectiveMaxStepUp;
            double limitDown = passport.MaxStepDownPercent;
            IReadOnlyList<double> collector;
            // A Jump step stays a single jump even when it breaks the limits; it only gets an
            // error. Auto jumps when allowed and otherwise splits like any other approach. A
            // transition with no change within Tolerance gets an empty collector.
            if (step.Approach == StepApproach.Jump)
            {
                if (!TrialMath.JumpAllowed(previous, percent, limitUp, limitDown))
                    Error($"{label}: скачок {TrialText.Number(Math.Abs(percent - previous), 1)} % больше допустимого изготовителем.");
                collector = Math.Abs(percent - previous) <= Tolerance ? [] : [percent];
            }
            else if (step.Approach == StepApproach.Auto && TrialMath.JumpAllowed(previous, percent, limitUp, limitDown))
                collector = Math.Abs(percent - previous) <= Tolerance ? [] : [percent];
            else
                collector = TrialMath.SplitTransition(previous, percent, limitUp, limitDown, passport.SortedSteps());

            // предварительная проверка точности подбора ступеней
            if (group.Achievable is { } achievableCheck && kw > 0 && !stepVoltage.HasValue)
            {
                // Applies only to AC steps with load and only when the group offers Achievable.
                // Reactive power is recomputed here from the final factor, so a rated step
                // downgraded to unity asks for 0 kvar. Example: reachable 94 kW for a 100 kW
                // target is 6 % off, above the 5 % limit, and gives a warning.
                double reactive = factor < 0.999999 ? kw * Math.Sqrt(1.0 - factor * factor) / factor : 0;
                if (achievableCheck(kw, reactive, character) is double reachable)
                {
                    double fromTarget = Math.Abs(reachable - kw) / kw * 100.0;
                    if (fromTarget > 5.000001)
                        Warning($"{label}: подобранная нагрузка {TrialText.Number(reachable, 1)} кВт отличается от заданной больше чем на 5 % ({TrialText.LoadToleranceClause(passport.Kind)}).");
                }
            }

            // The flags are OR-ed across all planned steps, so one step with a check is enough.
            // Idle steady means a steady step below 1 % of rated power.
            transientUsed |= step.Checks.HasFlag(StepChecks.Transient);
            starterUsed |= step.Checks.HasFlag(StepChecks.EngineStart);
            correctionUsed |= step.Checks.HasFlag(StepChecks.PowerCorrection) || step.LevelUnit == LevelUnit.RatedCorrected;
            idleSteadyUsed |= step.Checks.HasFlag(StepChecks.Steady) && percent < 1.0;
            steadyUsed |= step.Checks.HasFlag(StepChecks.Steady);

            // The plan entry stores previous before it is advanced, so each entry knows both ends
            // of its transition.
            result.Plan.Add(new PlannedStep(index, step, previous, percent, kw, factor, character, collector));
            previous = percent;
        }

        // A missing fast block hides the refresh-counter warning through else-if, since without
        // the block transitions are not assessed anyway.
        if (transientUsed && !group.HasFastBlock)
            Warning("У измерителя нет быстрого блока — переходы не оцениваются.");
        else if ((transientUsed || starterUsed) && !group.HasRefreshCounter)
            Warning("Измеритель не передаёт счётчик обновлений — «замёрзшие» показания не распознаются, переходы оцениваются по каждому опросу. Для точной оценки переходов нужна прошивка ПЛК со счётчиком — обратитесь к производителю.");
        // THD is needed when idle steady steps meet the idle THD indicator or any steady step
        // meets the load THD indicator, and the warning appears only when the group lacks THD.
        if ((idleSteadyUsed && norms.Has(TrialIndicator.VoltageThd))
            || (steadyUsed && norms.Has(TrialIndicator.VoltageThdLoad)))
            if (!group.HasThd)
                Warning("Измеритель не передаёт THD — коэффициент искажения синусоидальности оцениваться не будет. Для добавления функции обратитесь к производителю.");

        // Correction is needed by steps flagged PowerCorrection or levelled as RatedCorrected. No
        // method in the passport is only a warning, while a method without conditions is an error.
        if (correctionUsed)
        {
            PowerCorrectionSpec? correction = passport.PowerCorrection;
            if (correction is null || correction.Method == PowerCorrectionMethod.None)
                Warning("Пересчёт мощности к нормальным условиям не выполняется — способ в паспорте не задан.");
            else if (conditions is null)
                Error("Для пересчёта мощности введите условия окружающей среды.");
        }

        if (capacitiveUsed) Warning("Ёмкостная нагрузка — проверьте допустимый опережающий cos φ генератора.");
        if (passport.Line is null && passport.Kind == TrialObjectKind.Genset)
            Warning("Линия до нагрузки не задана — напряжение оценивается на нагрузке.");
        if (passport.IsAerodrome
            && norms.Envelopes.Any(envelope => !envelope.Abnormal)
            && transientUsed)
            Warning("Переходы оцениваются по огибающим ГОСТ Р 54073 с шагом данных измерителя (около 20 мс): начальный участок огибающей короче шага не различим — об этом будет строка в протоколе.");
        if (passport.IsDcSource && starterUsed)
        {
            // Applies only when no norm row has a level indicator and the rated voltage differs
            // from 27 V by more than about 12 %. For example, 24 V gives |24/27 − 1| ≈ 0.11 and no
            // warning, while 12 V gives about 0.56 and warns.
            if (!norms.Rows.Any(row => TrialIndicators.HasLevel(row.Indicator))
                && Math.Abs(passport.RatedVoltageV / 27.0 - 1.0) > 0.120001)
                Warning("Запуск двигателя: уровни ГОСТ Р 54073, п. 5.2.2.4 (10, 14 и 15 В) — для источников 27 В; у этого источника будет измерено только наименьшее напряжение (свои уровни — свой набор норм).");
        }

        EquipmentWarnings(equipment, today, Warning);
        // The accuracy check runs only for gensets, after the expiry and error-limit warnings for
        // the same equipment.
        if (passport.Kind == TrialObjectKind.Genset
            && AccuracyWarning(passport, equipment) is { } gostWarning) Warning(gostWarning);
        return result;
    }

    private static void EquipmentWarnings(IReadOnlyList<TrialEquipment> equipment, DateOnly today,
        Action<string> warning)
    {
        foreach (TrialEquipment instrument in equipment)
        {
            // The serial number is appended only when it is present, so messages identify
            // instruments by name alone otherwise.
            string name = string.IsNullOrWhiteSpace(instrument.SerialNumber)
                ? instrument.Name : instrument.Name + " № " + instrument.SerialNumber;
            // Load banks are named with the attestation word, all other instruments with the
            // verification word, in both expiry messages.
            string verification = instrument.Kind == EquipmentKind.LoadBank ? "аттестат" : "поверка";
            // Expired and expiring within 30 days are exclusive, so one instrument gets at most
            // one date warning. The date is printed as dd.MM.yyyy.
            if (instrument.Expired(today))
                warning($"{name}: {verification} истекла {instrument.ValidUntil:dd.MM.yyyy}.");
            else if (instrument.ExpiresSoon(today, 30))
                warning($"{name}: {verification} истекает {instrument.ValidUntil:dd.MM.yyyy}.");
            // Collects reduced-form error limits, except for voltage, whose Normalizing value is
            // missing or not positive, and reports each quantity symbol once per instrument.
            List<string> plainErrors = instrument.Errors
                .Where(error => error.Form == ErrorForm.Reduced && error.Quantity != MeasuredQuantity.Voltage
                                && error.Normalizing is not > 0.0)
                .Select(error => InstrumentError.Symbol(error.Quantity)).Distinct().ToList();
            if (plainErrors.Count > 0)
                warning($"{name}: у приведённой погрешности ({string.Join(", ", plainErrors)}) не задано нормирующее значение — погрешность результата по нему не определится.");
        }

        // The missing-limits warning appears only if some item is not a load bank and no item at
        // all, load banks included, has error limits; an empty list gives no warning.
        if (equipment.Any(item => item.Kind != EquipmentKind.LoadBank))
            if (!equipment.Any(item => item.Errors.Count > 0))
                warning("У средств измерений не заданы пределы погрешности — результаты в протоколе будут без «± Δ» (ГОСТ 31540-2012, 5.3). Пределы заполняются по документации прибора в списке средств измерений.");
    }

    private static void BatteryPlan(IReadOnlyList<TrialStep> steps, GensetPassport passport,
        GroupCapabilities group, double? temperatureC, TrialPreflightResult result,
        Action<string> error, Action<string> warning)
    {
        // Without a step voltage the battery plan is left empty; GroupProblems has already
        // reported the reason as an error.
        if (group.StepVoltageV is not double stepVoltage) return;   // отказ уже выдан проверкой группы

        // The end voltage is used for the power capacity check and the nominal voltage for the
        // accuracy of the achievable load, so each step is checked at two voltages.
        double endVoltage = passport.EndVoltageV, nominalVoltage = passport.RatedVoltageV;
        bool checksUsed = false;
        for (int index = 0; index < steps.Count; index++)
        {
            TrialStep step = steps[index];
            string label = $"Шаг {index + 1} «{step.Caption}»";
            double level = step.Level;
            // ForStep returning null means the passport lacks an autonomy setting; the message
            // names power or current according to the discharge mode, and the step is skipped.
            if (BatteryLoad.ForStep(passport, step, level) is not { } target)
            {
                error($"{label}: задайте в паспорте батареи проверку автономии — {(passport.DischargeMode == DischargeMode.ConstantPower ? "мощность" : "ток")} и время.");
                continue;
            }

            // Non-positive targets are rejected here, which also keeps the percent deviation below
            // from dividing by zero.
            if (target.Value <= 0)
            {
                error($"{label}: задание разряда — {target.Text}: проверьте режим разряда в паспорте.");
                continue;
            }

            checksUsed |= step.Checks.HasFlag(StepChecks.Discharge);
            // The group kW needed at the end voltage must fit MaxActiveKw with the same 0.5 %
            // margin as AC steps.
            double setpointKw = BatteryLoad.GroupKw(target, endVoltage, stepVoltage);
            if (setpointKw > group.MaxActiveKw * 1.005 + Tolerance)
                error($"{label}: {target.Text} при конечном напряжении {TrialText.Number(endVoltage, 1)} В — нужно {TrialText.Number(setpointKw, 1)} кВт ступеней " +
                      $"(при {TrialText.Number(stepVoltage, 2)} В), больше доступной мощности группы ({TrialText.Number(group.MaxActiveKw, 1)} кВт).");
            double nominalKw = BatteryLoad.GroupKw(target, nominalVoltage, stepVoltage);
            if (group.Achievable is { } achievable && nominalKw > 0)
            {
                if (achievable(nominalKw, 0, LoadKind.Inductive) is { } reachable)
                {
                    // The reachable kW is converted back to the target's unit at the nominal
                    // voltage. For constant power it is scaled by (nominal/step)²: 10 kW at a 12 V
                    // step with 24 V nominal gives 10·576/144 = 40. For current it goes through
                    // BatteryLoad.CurrentA.
                    double average = target.ConstantPower
                        ? reachable * nominalVoltage * nominalVoltage / (stepVoltage * stepVoltage)
                        : BatteryLoad.CurrentA(reachable, nominalVoltage, stepVoltage);
                    if (Math.Abs(average - target.Value) / target.Value * 100.0 > 5.000001)
                        warning($"{label}: при номинальном напряжении {TrialText.Number(nominalVoltage, 1)} В подбирается {TrialText.Number(average, 1)} {target.Unit} " +
                                $"вместо {target.Text} — точность задаётся наименьшей ступенью группы.");
                }
            }

            // Battery steps are planned from zero, at unity factor, inductive, with no
            // intermediate levels; the kW is rated power times the mode percent.
            double percent = ModePercent(passport, target);
            result.Plan.Add(new PlannedStep(index, step, 0, percent, passport.RatedPowerKw * percent / 100.0,
                1.0, LoadKind.Inductive, []));
        }

        // Temperature and correction checks run only if some step is a discharge check. A missing
        // temperature and an out-of-range input are errors, while a value outside the kind's range
        // is only a warning.
        if (checksUsed)
        {
            if (temperatureC is null) error(MissingBatteryTemperature(passport));
            else if (!double.IsFinite(temperatureC.Value) || Math.Abs(temperatureC.Value) > BatteryTemperatureLimit)
                error($"Температура батареи — от −{TrialText.Number(BatteryTemperatureLimit, 3)} до {TrialText.Number(BatteryTemperatureLimit, 3)} °C.");
            else if (BatteryTemperatureOutside(passport, temperatureC.Value) is { } outside)
                warning(outside);
            if (passport.CorrectionMethod == BatteryCorrection.Rd34
                && !BatteryMath.IsRdControlHours(passport.DischargeHours))
                warning($"Приведение по РД 34.50.502-91: контрольный разряд — 10- или 3-часовым режимом (4.5.1), а в паспорте {TrialText.Number(passport.DischargeHours, 2)} ч — коэффициент {BatteryMath.CorrectionRule(passport)}.");
        }
    }

    /// <summary>
    /// Текст замечания о незаданной температуре батареи — по способу приведения ёмкости.
    /// </summary>
    public static string MissingBatteryTemperature(GensetPassport passport)
    {
        // The message is chosen by the correction method first, then by whether the battery kind
        // corrects for temperature, and otherwise it names the kind's range and source.
        if (passport.CorrectionMethod == BatteryCorrection.Rd34)
            return "Введите температуру электролита в начале разряда — по РД 34.50.502-91 ёмкость приводится к 20 °C по средней температуре за разряд (замеры в начале, во время разряда и в конце).";
        if (BatteryKinds.CorrectsTemperature(passport.BatteryKind))
            return "Введите температуру электролита (или окружающей среды) в начале разряда — по ней ёмкость приводится к опорной температуре.";
        BatteryTemperatureRange range = BatteryKinds.TemperatureRange(passport.BatteryKind);
        return $"Введите температуру окружающей среды в начале разряда — стандарт задаёт разряд при {range.Text} ({range.Source}).";
    }

    public static string? BatteryTemperatureOutside(GensetPassport passport, double temperatureC)
    {
        // Returns null when the range contains the temperature, so Check adds a warning only for
        // values outside it; the message ending depends on whether the kind corrects for
        // temperature.
        BatteryTemperatureRange range = BatteryKinds.TemperatureRange(passport);
        if (range.Contains(temperatureC)) return null;
        return $"Температура батареи в начале разряда {TrialText.Number(temperatureC, 1)} °C — вне {range.Text} ({range.Source})" +
               (BatteryKinds.CorrectsTemperature(passport.BatteryKind)
                   ? ": ёмкость приводится к опорной температуре, но условие стандарта не выполнено."
                   : ": ёмкость к температуре не приводится, и сравнение с номинальной — не в условиях стандарта.");
    }

    private static double ModePercent(GensetPassport passport, DischargeTarget target)
    {
        double basis = target.ConstantPower
            ? BatteryLoad.ModePowerKw(passport) : BatteryLoad.ModeCurrentA(passport);
        // Percent of the passport's mode basis, power or current by the target, for example 50 A
        // against 100 A gives 50 %. A zero basis gives 0.
        return basis > 0 ? target.Value / basis * 100.0 : 0;
    }

    /// <summary>
    /// Empty text is returned as is, so text[0] is never read on an empty string.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Нагрузка постоянного тока: ток шага и ступени профиля запуска пересчитываются в мощность
    /// ступеней группы при напряжении уставки источника.
    /// </summary>
    private static void DirectLoad(string name, TrialStep step, GensetPassport passport,
        GroupCapabilities group, double levelPercent, double stepVoltage,
        Action<string> error, Action<string> warning)
    {
        // Currents are converted to group kW at the source's setpoint voltage. CheckCurrent
        // applies the same 0.5 % margin to the step current and to every start stage.
        double setpoint = passport.SetpointVoltageV;
        void CheckCurrent(double amps, string what)
        {
            double kw = DcLoad.SetpointKw(amps, setpoint, stepVoltage);
            if (kw > group.MaxActiveKw * 1.005 + Tolerance)
                error($"{what}: {Amps(amps)} А при {TrialText.Number(setpoint, 2)} В — нужно {TrialText.Number(kw, 1)} кВт ступеней " +
                      $"(при {TrialText.Number(stepVoltage, 2)} В), больше доступной мощности группы ({TrialText.Number(group.MaxActiveKw, 1)} кВт).");
        }

        // The step level in percent is turned into a current first, and capacity and accuracy are
        // then judged in amperes.
        double current = DcLoad.LevelCurrentA(passport, levelPercent);
        CheckCurrent(current, name);
        if (group.Achievable is { } achievable && current > 0)
        {
            double reactive = 0, kw = DcLoad.SetpointKw(current, setpoint, stepVoltage);
            if (achievable(kw, reactive, LoadKind.Inductive) is { } reachable)
            {
                double reachableCurrent = DcLoad.CurrentA(reachable, setpoint, stepVoltage);
                // The deviation is measured in amperes against the step current, which is known to
                // be positive here, with the same 5 % limit as AC steps.
                if (Math.Abs(reachableCurrent - current) / current * 100.0 > 5.000001)
                    warning($"{name}: подобранная нагрузка {Amps(reachableCurrent)} А отличается от заданной {Amps(current)} А больше чем на 5 % ({TrialText.LoadToleranceClause(passport.Kind)}).");
            }
        }

        // Only steps with the EngineStart check look at the start profile; an empty profile is an
        // error, and otherwise each stage is checked and reported by its 1-based number.
        if (!step.Checks.HasFlag(StepChecks.EngineStart)) return;
        if (passport.StartProfile.Count == 0)
        {
            error($"{name}: задайте в паспорте источника профиль тока запуска (ток и время ступеней).");
            return;
        }

        for (int i = 0; i < passport.StartProfile.Count; i++)
            CheckCurrent(passport.StartProfile[i].CurrentA, $"{name}, ступень запуска {i + 1}");
    }

    private static string Amps(double value) => TrialText.Number(value, 1);
}

/// <summary>
/// Заданный cos φ шага, режим — «1», «номинал агрегата» (ГОСТ 31540) или произвольный вариант
/// со своим характером нагрузки.
/// </summary>
public sealed class PowerFactorSpec
{
    /// <summary>
    /// Rated takes cos φ from the passport and is always inductive, Custom uses Value and
    /// Character, and any other mode means unity.
    /// </summary>
    public PowerFactorMode Mode { get; set; }

    /// <summary>cos φ произвольного варианта.</summary>
    public double Value { get; set; } = 1.0;

    /// <summary>
    /// The load character is written to and read from JSON as its enum name rather than a number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<LoadKind>))]
    public LoadKind Character { get; set; } = LoadKind.Inductive;

    /// <summary>Ёмкостная нагрузка — только ручной вариант.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCapacitive => Mode == PowerFactorMode.Custom && Character == LoadKind.Capacitive && Value < 1.0;

    /// <summary>
    /// The only way a spec resolves to capacitive is a Custom mode with a capacitive Character,
    /// which is what Check relies on when it bans capacitive steps in built-in programs.
    /// </summary>
    public (double Factor, LoadKind Character) Resolve(GensetPassport passport)
    {
        switch (Mode)
        {
            case PowerFactorMode.Rated:
                return (passport.RatedPowerFactor, LoadKind.Inductive);
            case PowerFactorMode.Custom:
                return (Value, Character);
            default:
                return (1.0, LoadKind.Inductive);
        }
    }

    /// <summary>Текст для списка проверок: «1» или cos φ с отметкой характера нагрузки.</summary>
    public string Describe(GensetPassport passport)
    {
        (double factor, LoadKind character) = Resolve(passport);
        // Values within 1e-9 of unity print as "1"; others get three decimals and the character
        // mark.
        return factor >= 0.999999999 ? "1"
            : TrialText.Number(factor, 3) + " " + LoadKinds.ToMark(character);
    }

    /// <summary>
    /// Uses the same near-unity threshold as Describe, so a spec that describes itself as "1" never
    /// reports a reactive need.
    /// </summary>
    public bool NeedsReactive(GensetPassport passport) => Resolve(passport).Factor < 0.999999999;

    /// <summary>
    /// Mode, Value and Character are value types, so the memberwise copy can be changed without
    /// affecting the original.
    /// </summary>
    public PowerFactorSpec Clone() => (PowerFactorSpec)MemberwiseClone();
}
