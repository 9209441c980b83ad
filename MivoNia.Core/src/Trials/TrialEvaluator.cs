/*
 * Turns measured statistics from generator-set, DC-source and battery trials into IndicatorResult
 * verdicts. It looks up norm rows in a NormSet and compares the rounded values against them.
 * Evaluate and EvaluateRange do the judging, and most other methods only pick a norm row by
 * indicator, direction, step size, level and drive, then build captions and notes around those two
 * calls. Steady, Transient, TransientLimits and Cross branch on NormSet.Method into separate paths
 * for GOST 54073 (envelopes and ranges), direct-current sources, and the GOST 31540 or ISO
 * formulas. AsReference, WithLoadDeviation, ApplySteadyWindow and ApplyShortWindow run on results
 * that already exist and turn judged verdicts into reference-only ones. The class is static and
 * keeps no state between calls.
 */
namespace MivoNia.Core.Trials;

/// <summary>Оценка показателей испытания по набору норм.</summary>
public static partial class TrialEvaluator
{
    /// <summary>Сообщение, когда измеритель не передаёт THD.</summary>
    public const string NoThdMessage =
        "Измеритель не передаёт THD — коэффициент искажения "
        + "синусоидальности оцениваться не будет. "
        + "Для добавления функции обратитесь к производителю";

    /// <summary>Сообщение, когда измеритель не передаёт счётчик обновлений.</summary>
    public const string NoRefreshMessage =
        "Измеритель не передаёт счётчик обновлений — «замёрзшие» показания "
        + "не распознаются, переходы оцениваются по каждому опросу. "
        + "Для точной оценки переходов нужна прошивка ПЛК со счётчиком — "
        + "обратитесь к производителю";

    /// <summary>Уровень нагрузки, %, ниже которого точка считается холостым ходом.</summary>
    public const double NoLoadPercent = 1.0;
    /// <summary>
    /// Half-width, in percentage points, for matching a steady point to a target level in Cross and
    /// DirectCross. The test is strict: 99.5 matches 100, but 99.0 does not.
    /// </summary>
    private const double LevelTolerance = 1.0;

    /// <summary>
    /// Rounds the value to the larger of the indicator's minimum decimals and the row's own
    /// decimals, so the verdict follows the number as displayed. For example, with one and two
    /// decimals, 4.996 is judged as 5.00.
    /// </summary>
    public static double Shown(TrialIndicator indicator, double value, NormRow row)
        => TextFormat.Round(
            value, Math.Max(TrialIndicators.MinDecimals(indicator), row.DecimalPlaces()));

    public const double DriftWindowS = 300.0;

    /// <summary>Наибольшее отклонение нагрузки, %, при котором результат ещё
    /// засчитывается.</summary>
    public const double LoadCreditCapPercent = 10.0;

    /// <summary>Окно усреднения установившегося режима — 5 мин (ГОСТ 31540, 6.1.10).</summary>
    public const double GostSteadyWindowS = 300.0;

    /// <summary>Допуск длины окна, с.</summary>
    public const double SteadyWindowToleranceS = 5.0;

    /// <summary>Пояснение к восстановлению, когда величина не выходила из полосы.</summary>
    public const string NeverLeftNote = "Из полосы не выходило.";

    /// <summary>Пояснение к восстановлению, когда после перехода не пришло
    /// ни одного значения.</summary>
    public const string NoDataNote = "Нет значений после перехода.";
    /// <summary>
    /// The verdict checks run in a fixed order: a null or non-finite value (NaN, infinity) gives
    /// NotMeasured with Value null, even when there is no norm. A measured value with no row gives
    /// NoNorm. Otherwise row.Allows decides on the rounded value from Shown. Callers often pass row
    /// with "!" while it may still be null; that null leads to the NoNorm branch here.
    /// </summary>
    public static IndicatorResult Evaluate(
        TrialIndicator indicator, string caption, double? value, NormRow row,
        string? note = null) => new()
    {
        Indicator = indicator,
        Caption = caption,
        Value = value is { } number && double.IsFinite(number) ? number : null,
        Norm = row?.Clone(),
        Verdict = value is not { } v || !double.IsFinite(v)
            ? TrialVerdict.NotMeasured
            : row is null ? TrialVerdict.NoNorm
            : row.Allows(Shown(indicator, v, row))
                ? TrialVerdict.Conforms : TrialVerdict.NotConforms,
        Note = note,
    };

    /// <summary>Оценка по диапазону: в норму должны укладываться и наименьшее,
    /// и наибольшее значения.</summary>
    public static IndicatorResult EvaluateRange(
        TrialIndicator indicator, string caption, double low, double high,
        NormRow row, string? note = null)
    {
        // Both ends must be finite. If either is NaN, both Value and ValueHigh stay null and the
        // verdict is NotMeasured.
        bool measured = double.IsFinite(low) && double.IsFinite(high);
        // Conforms only when both the rounded low and the rounded high pass row.Allows. For
        // example, with a permitted 49.5…50.5 range, low 49.8 and high 50.3 conform, but a high of
        // 50.6 fails the whole indicator.
        return new IndicatorResult
        {
            Indicator = indicator,
            Caption = caption,
            Value = measured ? low : null,
            ValueHigh = measured ? high : null,
            Norm = row?.Clone(),
            Verdict = !measured ? TrialVerdict.NotMeasured
                : row is null ? TrialVerdict.NoNorm
                : row.Allows(Shown(indicator, low, row))
                    && row.Allows(Shown(indicator, high, row))
                        ? TrialVerdict.Conforms : TrialVerdict.NotConforms,
            Note = note,
        };
    }

    /// <summary>Показатели установившегося режима в точке нагрузки.</summary>
    public static List<IndicatorResult> Steady(
        NormSet norms, double levelPercent, SteadyStats stats,
        bool thdAvailable, GensetPassport? passport = null)
    {
        // Results are appended in a fixed order (voltage, frequency, band, then the no-load-only
        // unbalance and THD), and callers receive them in that order.
        var results = new List<IndicatorResult>();
        // DC sources and GOST 54073 take their own branches and return early, so the checks below
        // apply only to the remaining methods.
        if (norms.Method == TransientMethod.DirectCurrent)
        {
            DirectSteady(norms, passport, levelPercent, stats,
                LevelCaption(levelPercent, direct: true), results);
            return results;
        }
        // The point caption is either the load level, such as "50.0 % P ном", or the no-load text,
        // via LevelCaption.
        string point = LevelCaption(levelPercent);
        if (norms.Method == TransientMethod.Gost54073)
        {
            Aerodrome(norms, levelPercent, stats, thdAvailable, point, results);
            return results;
        }
        // The window note appears only when GostWindows has a value. A count above one adds "worst
        // 5 min of N": count 3 gives the suffix with 3, and count 1 adds no suffix. When the value
        // is null, no note is attached.
        string? window = stats.GostWindows is int count
            ? "По показаниям раз в минуту за 5 мин (ГОСТ 31540, 6.1.10)"
              + (count > 1 ? $": худшие 5 мин из {count}" : "") + "."
            : null;
        // Shows is also true when the norm set has only LoadHeld rows or no rows at all. In that
        // case steady voltage and frequency are still listed, with a NoNorm verdict.
        if (Shows(norms, TrialIndicator.SteadyVoltage))
            results.Add(Evaluate(TrialIndicator.SteadyVoltage,
                $"{TrialIndicators.Caption(TrialIndicator.SteadyVoltage)} — {point}",
                stats.VoltageDeviation,
                norms.Find(TrialIndicator.SteadyVoltage, NormDirection.Any,
                    StepSizeClass.Other, levelPercent), window));
        if (Shows(norms, TrialIndicator.SteadyFrequency))
            results.Add(Evaluate(TrialIndicator.SteadyFrequency,
                $"{TrialIndicators.Caption(TrialIndicator.SteadyFrequency)} — {point}",
                stats.FrequencyDeviation,
                norms.Find(TrialIndicator.SteadyFrequency, NormDirection.Any,
                    StepSizeClass.Other, levelPercent), window));
        // Uses Has rather than Shows, so the frequency band appears only when the norm set names
        // it.
        if (norms.Has(TrialIndicator.FrequencyBand))
            results.Add(Evaluate(TrialIndicator.FrequencyBand,
                $"{TrialIndicators.Caption(TrialIndicator.FrequencyBand)} — {point}",
                stats.FrequencyBand,
                norms.Find(TrialIndicator.FrequencyBand, NormDirection.Any,
                    StepSizeClass.Other, levelPercent), null));
        // Несимметрия напряжений и искажения — только на холостом ходу.
        if (levelPercent < NoLoadPercent)
        {
            // Unbalance is added at no load whether or not a norm row exists. A missing row gives
            // NoNorm, and a non-finite value gives NotMeasured. The level argument is null here,
            // unlike the load-dependent lookups above.
            results.Add(Evaluate(TrialIndicator.VoltageUnbalance,
                TrialIndicators.Caption(TrialIndicator.VoltageUnbalance),
                stats.Unbalance,
                norms.Find(TrialIndicator.VoltageUnbalance, NormDirection.Any,
                    StepSizeClass.Other, null),
                "Рассчитано по действующим значениям линейных напряжений "
                + "(ГОСТ 30804.4.30-2013, 5.7.1, формула 2)."));
            // The THD row is fetched before the availability check so that the placeholder result
            // below can still show the norm.
            var thdRow = norms.Find(TrialIndicator.VoltageThd, NormDirection.Any,
                StepSizeClass.Other, null);
            double thdValue = stats.MaxThdU;
            // THD is evaluated only when the meter reports it and the maximum is finite. Otherwise
            // a NotMeasured placeholder carrying NoThdMessage is added, but only if a norm row
            // exists or Shows allows it; if not, THD is left out entirely.
            if (thdAvailable && double.IsFinite(thdValue))
                results.Add(Evaluate(TrialIndicator.VoltageThd,
                    TrialIndicators.Caption(TrialIndicator.VoltageThd), thdValue,
                    thdRow));
            else if (thdRow is not null ||
                Shows(norms, TrialIndicator.VoltageThd))
                results.Add(new IndicatorResult
                {
                    Indicator = TrialIndicator.VoltageThd,
                    Caption = TrialIndicators.Caption(TrialIndicator.VoltageThd),
                    Norm = thdRow?.Clone(),
                    Verdict = TrialVerdict.NotMeasured,
                    Note = NoThdMessage,
                });
        }
        return results;
    }

    /// <summary>Установившийся режим по ГОСТ 54073: фазное напряжение и частота
    /// диапазоном, несимметрия фазных напряжений и THD(U).</summary>
    private static void Aerodrome(
        NormSet norms, double levelPercent, SteadyStats stats,
        bool thdAvailable, string point, List<IndicatorResult> results)
    {
        // A null note means measured phase voltages were available. The text is reused for the
        // unbalance indicator when phases had to be derived.
        string? phaseNote = stats.MeasuredPhases
            ? null
            : "Измеритель не передаёт фазные напряжения — "
              + "рассчитаны по линейным (÷ √3), симметричная система.";
        // Phase voltage and frequency are judged as ranges, so the lowest and the highest window
        // values must both fit the norm.
        if (Shows(norms, TrialIndicator.PhaseVoltage))
            results.Add(EvaluateRange(TrialIndicator.PhaseVoltage,
                $"{TrialIndicators.Caption(TrialIndicator.PhaseVoltage)} — {point}",
                stats.LowestUph, stats.HighestUph,
                norms.Find(TrialIndicator.PhaseVoltage, NormDirection.Any,
                    StepSizeClass.Other, levelPercent), phaseNote));
        if (Shows(norms, TrialIndicator.FrequencyValue))
            results.Add(EvaluateRange(TrialIndicator.FrequencyValue,
                $"{TrialIndicators.Caption(TrialIndicator.FrequencyValue)} — {point}",
                stats.MinF, stats.MaxF,
                norms.Find(TrialIndicator.FrequencyValue, NormDirection.Any,
                    StepSizeClass.Other, levelPercent)));
        // Phase unbalance is computed from the window's phase means. When phases were measured,
        // the note describes that method; otherwise it repeats phaseNote.
        if (Shows(norms, TrialIndicator.PhaseVoltageUnbalance))
            results.Add(Evaluate(TrialIndicator.PhaseVoltageUnbalance,
                $"{TrialIndicators.Caption(TrialIndicator.PhaseVoltageUnbalance)} — {point}",
                stats.PhaseUnbalanceV,
                norms.Find(TrialIndicator.PhaseVoltageUnbalance, NormDirection.Any,
                    StepSizeClass.Other, levelPercent),
                stats.MeasuredPhases
                    ? "По средним фазным напряжениям окна: наибольшее минус наименьшее."
                    : phaseNote));
        // THD under load is skipped entirely when there is neither a row for this level nor a
        // Shows match. This method has no placeholder in that case.
        var thdLoadRow = norms.Find(TrialIndicator.VoltageThdLoad,
            NormDirection.Any, StepSizeClass.Other, levelPercent);
        if (thdLoadRow is null
            && !Shows(norms, TrialIndicator.VoltageThdLoad))
            return;
        string thdCaption =
            $"{TrialIndicators.Caption(TrialIndicator.VoltageThdLoad)} — {point}";
        double thdMax = stats.MaxThdU;
        // When THD is missing or non-finite, a NotMeasured result with NoThdMessage is added
        // instead, keeping any norm row for display.
        if (thdAvailable && double.IsFinite(thdMax))
            results.Add(Evaluate(TrialIndicator.VoltageThdLoad, thdCaption,
                thdMax, thdLoadRow));
        else
            results.Add(new IndicatorResult
            {
                Indicator = TrialIndicator.VoltageThdLoad,
                Caption = thdCaption,
                Norm = thdLoadRow?.Clone(),
                Verdict = TrialVerdict.NotMeasured,
                Note = NoThdMessage,
            });
    }

    /// <summary>Установившийся режим источника постоянного тока: диапазон
    /// напряжения, отклонение от уставки и дрейф за окно.</summary>
    private static void DirectSteady(
        NormSet norms, GensetPassport? passport, double levelPercent,
        SteadyStats stats, string point, List<IndicatorResult> results)
    {
        // The DC voltage range is always added. A missing minimum or maximum becomes NaN, which
        // EvaluateRange reports as NotMeasured.
        results.Add(EvaluateRange(TrialIndicator.DcVoltage,
            $"{TrialIndicators.Caption(TrialIndicator.DcVoltage)} — {point}",
            stats.MinUdc ?? double.NaN, stats.MaxUdc ?? double.NaN,
            norms.Find(TrialIndicator.DcVoltage, NormDirection.Any,
                StepSizeClass.Other, levelPercent)));
        // Without a passport there is no setpoint, so only the range indicator above is produced.
        if (passport is not { } current) return;
        double setpoint = current.SetpointVoltageV;
        // The setpoint deviation comes from DcMath.SetpointDeviation. The note states the setpoint
        // and that the window value farthest from it is used.
        results.Add(Evaluate(TrialIndicator.DcSetpointDeviation,
            $"{TrialIndicators.Caption(TrialIndicator.DcSetpointDeviation)} — {point}",
            DcMath.SetpointDeviation(stats, setpoint),
            norms.Find(TrialIndicator.DcSetpointDeviation, NormDirection.Any,
                StepSizeClass.Other, levelPercent),
            $"Уставка {Volts(setpoint)} В; посекундное значение окна, дальше "
                + "всех ушедшее от уставки."));
        // Drift needs a window of at least 295 s (300 minus the 5 s tolerance) and both
        // first-minute and last-minute means. A 296 s window qualifies; a 290 s window skips
        // drift. The two means are used only in the note, and the value itself comes from
        // DcMath.Drift.
        if (stats.WindowS >= GostSteadyWindowS - SteadyWindowToleranceS
            && stats.UdcFirstMinute is { } first && stats.UdcLastMinute is { } last)
            results.Add(Evaluate(TrialIndicator.DcVoltageDrift,
                $"{TrialIndicators.Caption(TrialIndicator.DcVoltageDrift)} — {point}",
                DcMath.Drift(stats, setpoint),
                norms.Find(TrialIndicator.DcVoltageDrift, NormDirection.Any,
                    StepSizeClass.Other, levelPercent),
                $"Среднее последней минуты {Volts(last)} В, первой — {Volts(first)} В "
                + $"(окно {TrialText.Duration(stats.WindowS)})."));
    }

    /// <summary>Переходные процессы источника постоянного тока: отклонение
    /// напряжения от уставки, восстановление и огибающая.</summary>
    private static List<IndicatorResult> DirectTransient(
        NormSet norms, GensetPassport passport, TransientContext context)
    {
        // Only voltage is judged for DC sources, so a transition without the voltage flag yields
        // an empty list.
        var results = new List<IndicatorResult>();
        if (!context.Quantities.HasFlag(TransientQuantities.Voltage))
            return results;
        TransientStats stats = context.Stats;
        // A rising load level means a load step-up, which selects Up norm rows. The level
        // difference, for example 0→100, is passed to NormRow.Classify to pick the step-size
        // class.
        bool up = context.ToPercent > context.FromPercent;
        var direction = up ? NormDirection.Up : NormDirection.Down;
        var size = NormRow.Classify(context.ToPercent - context.FromPercent);
        // When the load change was not detected, timing counts from the PLC confirmation. That
        // fact is added as a note to each result.
        string? detected = stats.Detected
            ? null : "Изменение нагрузки не обнаружено — отсчёт от подтверждения ПЛК.";
        double setpoint = passport.SetpointVoltageV;
        // A load increase makes the voltage sag, so the minimum is the extreme; on a load decrease
        // the maximum is used. Missing readings are passed on as NaN.
        double? from = stats.InitialUdc, extreme = up ? stats.MinUdc : stats.MaxUdc;
        double deviation = TrialMath.GostDeviation(extreme ?? double.NaN,
            from ?? double.NaN, up: up, setpoint);
        // The explanatory text is built only when both values are finite. That guarantees the "!"
        // dereferences below are non-null.
        string? direct = !double.IsFinite(from ?? double.NaN)
            || !double.IsFinite(extreme ?? double.NaN)
            ? null
            : $"До команды {Volts(from!.Value)} В, "
              + $"{(up ? "наименьшее" : "наибольшее")} после — "
              + $"{Volts(extreme!.Value)} В (к уставке {Volts(setpoint)} В).";
        results.Add(Evaluate(TrialIndicator.TransientVoltage,
            Caption(TrialIndicator.TransientVoltage, context.Caption), deviation,
            norms.Find(TrialIndicator.TransientVoltage, direction, size),
            Join(direct, detected)));
        IndicatorResult recovery = Recovery(TrialIndicator.VoltageRecovery, context,
            stats.VoltageRecoveryS,
            norms.Find(TrialIndicator.VoltageRecovery, direction, size));
        // When band bounds are known, the note says either that the voltage never left the band
        // (no exit time) or that it returned to it. It is appended to any note Recovery already
        // set.
        string? band = stats.BandLowV is { } low && stats.BandHighV is { } high
            ? stats.VoltageExitS is null
                ? $"Не выходило из полосы {Volts(low)}…{Volts(high)} В."
                : $"Возврат в полосу {Volts(low)}…{Volts(high)} В."
            : null;
        results.Add(recovery with { Note = Join(recovery.Note, band) });
        // An envelope result is added only when the norm set defines a voltage envelope.
        if (norms.Envelope(EnvelopeQuantity.Voltage) is { } envelope)
            results.Add(EnvelopeResult(TrialIndicator.VoltageEnvelope, context,
                envelope, context.VoltageEnvelope, norms, detected));
        return results;
    }

    /// <summary>Токоограничение: установившийся ток в % номинального. Если
    /// ограничение не наступило, показатель не измерен; если при этом нагрузка
    /// уже выше нормы — не соответствует.</summary>
    public static IndicatorResult CurrentLimit(
        NormSet norms, GensetPassport passport, CurrentLimitCheck check)
    {
        // A single row with no level is used, and it may be null.
        NormRow? row = norms.Find(TrialIndicator.CurrentLimit,
            NormDirection.Any, StepSizeClass.Other, null);
        string caption = TrialIndicators.Caption(TrialIndicator.CurrentLimit);
        double rated = passport.RatedCurrentA;
        // The load target as a percentage of rated current. For example, 120 A against 100 A rated
        // gives 120 %. A non-positive rating gives NaN, which leaves the verdict NotMeasured.
        double percent = rated > 0 ? check.TargetA / rated * 100.0 : double.NaN;
        string passportNote = passport.CurrentLimitA is { } limit
            ? $"; по паспорту — {Amps(limit)} А" : string.Empty;
        string point =
            $"нагрузка {Amps(check.TargetA)} А ({TrialText.Number(percent, 1)} % "
            + $"I ном) при уставке {Volts(passport.SetpointVoltageV)} В";
        // When limiting engaged, the indicator is the mean current in percent of rated, judged by
        // the row. The note also shows the voltage as a percentage of the setpoint.
        if (check.Limited)
            return Evaluate(TrialIndicator.CurrentLimit, caption,
                rated > 0 ? check.MeanA / rated * 100.0 : double.NaN, row,
                $"Ток {Amps(check.MeanA)} А при напряжении "
                + $"{Volts(check.MeanV)} В ({TrialText.Number(
                    check.MeanV / passport.SetpointVoltageV * 100.0, 1)} % "
                + $"уставки); {point}{passportNote}.");
        string notMet = $"Ограничение не наступило: ток {Amps(check.MeanA)} А "
            + $"при напряжении {Volts(check.MeanV)} В; {point}{passportNote}.";
        // The bar is the highest permitted percentage: the upper bound for Range (Value if High is
        // null), the absolute Value for AtMost and Within, and infinity for any other limit or a
        // null row.
        double bar = row?.Limit switch
        {
            NormLimit.Range => row.High ?? row.Value,
            NormLimit.AtMost or NormLimit.Within => Math.Abs(row.Value),
            _ => double.PositiveInfinity,
        };
        // Limiting that did not engage is only NotMeasured, unless the load already exceeded the
        // bar. For example, a 110 % bar and a 120 % target give NotConforms, because the current
        // was allowed past the permitted limit. The 1e-9 margin keeps an exact 110.0 from counting
        // as beyond.
        bool beyond = row is not null && double.IsFinite(percent)
            && percent > bar + 1e-9;
        return new IndicatorResult
        {
            Indicator = TrialIndicator.CurrentLimit,
            Caption = caption,
            Norm = row?.Clone(),
            Verdict = beyond ? TrialVerdict.NotConforms
                : TrialVerdict.NotMeasured,
            Note = beyond
                ? $"{notMet} Ток ограничения выше {TrialText.Number(bar, 1)} % I ном."
                : notMet,
        };
    }

    /// <summary>Пуск двигателя: наименьшее напряжение, время ниже порогов и
    /// время восстановления до порогов. Если набор норм порогов не задаёт, а
    /// номинальное напряжение около 27 В, берутся пороги ГОСТ без норм.</summary>
    public static List<IndicatorResult> EngineStart(
        NormSet norms, GensetPassport passport, IReadOnlyList<TrialSample> samples,
        EngineStartStats stats)
    {
        // The minimum start voltage always comes first. The time of the minimum is noted only when
        // it is finite.
        var results = new List<IndicatorResult>
        {
            Evaluate(TrialIndicator.StartMinVoltage,
                TrialIndicators.Caption(TrialIndicator.StartMinVoltage), stats.MinU,
                norms.Find(TrialIndicator.StartMinVoltage, NormDirection.Any,
                    StepSizeClass.Other, null),
                double.IsFinite(stats.MinUAtS)
                    ? "Через " + TrialText.Number(stats.MinUAtS, 2) + " с от начала запуска."
                    : null),
        };
        // Only rows that carry a voltage Level become thresholds. Each pair keeps its row so
        // Evaluate can judge against it.
        List<(double Level, NormRow? Row)> dips = norms.Rows.Where(IsStartDip)
            .Select(row => (row.Level!.Value, (NormRow?)row)).ToList();
        List<(double Level, NormRow? Row)> recoveries = norms.Rows.Where(IsStartRecovery)
            .Select(row => (row.Level!.Value, (NormRow?)row)).ToList();
        // Fallback thresholds are used only when the norm set has neither dip nor recovery rows
        // and the rated voltage is within NormSet.DcSystemTolerance of 27 V by ratio. Their rows
        // are null, so the verdicts are NoNorm and the values are informational.
        if (dips.Count == 0 && recoveries.Count == 0
            && Math.Abs(passport.RatedVoltageV / 27.0 - 1.0) <= NormSet.DcSystemTolerance + 1e-9)
        {
            dips = DcMath.GostStartDips
                .Select(item => (item.Item1, (NormRow?)null)).ToList();
            recoveries = new List<(double Level, NormRow? Row)>
            {
                (DcMath.GostStartRecovery.Item1, null),
            };
        }
        string span = $"запуск {TrialText.Number(stats.ProfileEndS - stats.StartS, 1)} с, "
            + $"запись {TrialText.Number(stats.EndS - stats.StartS, 1)} с";
        // One result per threshold: the total time below the level over the recorded start. A null
        // row produces NoNorm inside Evaluate.
        foreach ((double level, NormRow? row) in dips)
            results.Add(Evaluate(TrialIndicator.StartDip,
                TrialIndicators.Caption(TrialIndicator.StartDip, level),
                DcMath.BelowS(samples, stats.StartS, stats.EndS, level), row!,
                "Суммарно за запуск (" + span + ")."));
        foreach ((double level, NormRow? row) in recoveries)
        {
            string caption = TrialIndicators.Caption(TrialIndicator.StartRecovery, level);
            // RecoveredS returns null when the voltage never reached the level within the record.
            // That gives NotConforms if a norm exists and NoNorm if it does not.
            results.Add(DcMath.RecoveredS(samples, stats.StartS, stats.EndS, level)
                is { } seconds
                ? Evaluate(TrialIndicator.StartRecovery, caption, seconds, row!,
                    "От начала запуска (" + span + ").")
                : new IndicatorResult
                {
                    Indicator = TrialIndicator.StartRecovery,
                    Caption = caption,
                    Norm = row?.Clone(),
                    Verdict = row is null ? TrialVerdict.NoNorm : TrialVerdict.NotConforms,
                    Note = $"Не восстановилось до {Volts(level)} В за "
                        + $"{TrialText.Number(stats.EndS - stats.StartS, 1)} с записи.",
                });
        }
        return results;
    }

    /// <summary>
    /// Dip rows without a Level are ignored, because the level is the threshold being measured.
    /// </summary>
    private static bool IsStartDip(NormRow row) => row.Indicator == TrialIndicator.StartDip && row.Level is not null;

    private static bool IsStartRecovery(NormRow row) => row.Indicator == TrialIndicator.StartRecovery && row.Level is not null;

    /// <summary>Переходные процессы при набросе и сбросе нагрузки.</summary>
    public static List<IndicatorResult> Transient(
        NormSet norms, GensetPassport passport, TransientContext context)
    {
        // GOST 54073 and DC sources use their own transient paths and return early. Drive-specific
        // row lookup applies only to the paths below.
        if (norms.Method == TransientMethod.Gost54073)
            return EnvelopeTransient(norms, context);
        if (norms.Method == TransientMethod.DirectCurrent)
            return DirectTransient(norms, passport, context);
        var results = new List<IndicatorResult>();
        TransientStats stats = context.Stats;
        bool up = context.ToPercent > context.FromPercent;
        var direction = up ? NormDirection.Up : NormDirection.Down;
        var size = NormRow.Classify(context.ToPercent - context.FromPercent);
        NormDrive drive = passport.NormDrive;
        string? detected = stats.Detected
            ? null : "Изменение нагрузки не обнаружено — отсчёт от подтверждения ПЛК.";
        double ratedU = passport.RatedVoltageV;
        double ratedF = passport.RatedFrequencyHz;
        if (context.Quantities.HasFlag(TransientQuantities.Voltage))
        {
            double deviation;
            // In GOST 31540 on a load step-up, the reference is rated U. On a load drop, rated U
            // is raised by the all-points steady allowance plus the recovery half-band. For
            // example, 400 V with 2 % and 1 % gives 412 V. A missing all-points row counts as 0.
            if (norms.Method == TransientMethod.Gost31540)
            {
                double steady = Math.Abs(norms.Find(TrialIndicator.VoltageAllPoints,
                    NormDirection.Any, StepSizeClass.Other, null)?.Value ?? 0.0);
                double halfBand = norms.RecoveryHalfBand(true, context.ToPercent)
                    .GetValueOrDefault();
                double reference = up ? ratedU : ratedU * (1.0 + (steady + halfBand) / 100.0);
                // The lowest voltage is judged after a step-up and the highest after a drop.
                deviation = TrialMath.GostDeviation(up ? stats.LowestU : stats.HighestU,
                    reference, up, null);
            }
            else
                deviation = TrialMath.IsoVoltageDeviation(stats, ratedU);
            results.Add(Evaluate(TrialIndicator.TransientVoltage,
                Caption(TrialIndicator.TransientVoltage, context.Caption), deviation,
                norms.Find(TrialIndicator.TransientVoltage, direction, size, null, drive),
                detected));
            // Recovery is added next to the deviation whenever the voltage flag is set, even if no
            // recovery norm exists.
            results.Add(Recovery(TrialIndicator.VoltageRecovery, context,
                stats.VoltageRecoveryS,
                norms.Find(TrialIndicator.VoltageRecovery, direction, size, null, drive)));
        }
        if (context.Quantities.HasFlag(TransientQuantities.Frequency))
        {
            double deviation;
            string? note = detected;
            if (norms.Method == TransientMethod.Gost31540)
            {
                double reference = ratedF;
                // After a load drop in GOST 31540, the frequency settles above rated because of
                // droop. The reference comes from LoadOffReference, and the note explains where
                // the droop figure came from.
                if (!up)
                {
                    var loadOff = LoadOffReference(norms, ratedF, context.ToPercent,
                        context.MeasuredDroopPercent, context.DroopSource);
                    reference = loadOff.Reference;
                    note = Join(detected, $"f′ {Hz(loadOff.Reference)} Гц — {loadOff.Source}.");
                }
                deviation = TrialMath.GostDeviation(up ? stats.MinF : stats.MaxF,
                    reference, up, ratedF);
            }
            else
                deviation = TrialMath.IsoFrequencyDeviation(stats, ratedF);
            results.Add(Evaluate(TrialIndicator.TransientFrequency,
                Caption(TrialIndicator.TransientFrequency, context.Caption), deviation,
                norms.Find(TrialIndicator.TransientFrequency, direction, size, null, drive),
                note));
            results.Add(Recovery(TrialIndicator.FrequencyRecovery, context,
                stats.FrequencyRecoveryS,
                norms.Find(TrialIndicator.FrequencyRecovery, direction, size, null, drive)));
        }
        // No-trip is checked only on a load drop and only when the norm set names it. The value is
        // 1 when the set did not trip and 0 when it did, so the row compares against 1.
        if (!up && norms.Has(TrialIndicator.NoTrip))
            results.Add(Evaluate(TrialIndicator.NoTrip,
                Caption(TrialIndicator.NoTrip, context.Caption),
                context.Tripped ? 0.0 : 1.0,
                norms.Find(TrialIndicator.NoTrip, direction, size, null, drive)));
        return results;
    }

    /// <summary>Переходные процессы по огибающим напряжения и частоты.</summary>
    private static List<IndicatorResult> EnvelopeTransient(
        NormSet norms, TransientContext context)
    {
        var results = new List<IndicatorResult>();
        string? detected = context.Stats.Detected
            ? null : "Изменение нагрузки не обнаружено — отсчёт от подтверждения ПЛК.";
        // Each envelope result needs both the quantity flag for this transition and an envelope
        // defined in the norm set. Otherwise nothing is added for that quantity.
        if (context.Quantities.HasFlag(TransientQuantities.Voltage)
            && norms.Envelope(EnvelopeQuantity.Voltage) is { } voltage)
            results.Add(EnvelopeResult(TrialIndicator.VoltageEnvelope, context,
                voltage, context.VoltageEnvelope, norms, detected));
        if (context.Quantities.HasFlag(TransientQuantities.Frequency)
            && norms.Envelope(EnvelopeQuantity.Frequency) is { } frequency)
            results.Add(EnvelopeResult(TrialIndicator.FrequencyEnvelope, context,
                frequency, context.FrequencyEnvelope, norms, detected));
        return results;
    }

    private static IndicatorResult EnvelopeResult(
        TrialIndicator indicator, TransientContext context, NormEnvelope envelope,
        EnvelopeCheck? check, NormSet norms, string? detected)
    {
        // Without a norm row, a Required row with value 1 is built so the result still shows a
        // norm. It matches the 1 (inside) or 0 (outside) value set below.
        NormRow row = norms.Find(indicator, NormDirection.Any, StepSizeClass.Other, null)
            ?? new NormRow
            {
                Indicator = indicator,
                Limit = NormLimit.Required,
                Value = 1.0,
                Reference = envelope.Reference,
            };
        string caption = Caption(indicator, context.Caption);
        // A missing or unevaluated check gives NotMeasured and carries only the detection note.
        if (check is null || !check.Evaluated)
            return new IndicatorResult
            {
                Indicator = indicator,
                Caption = caption,
                Norm = row.Clone(),
                Verdict = TrialVerdict.NotMeasured,
                Note = detected,
            };
        var notes = new List<string>();
        bool direct = norms.Method == TransientMethod.DirectCurrent;
        if (check.Worst is { } worst)
        {
            string unit = envelope.Unit;
            // DC envelopes use two decimals and AC envelopes one. Phase letters appear only for AC
            // voltage: channel 0, 1 and 2 become A, B and C.
            int decimals = direct ? 2 : 1;
            string phase = envelope.Quantity == EnvelopeQuantity.Voltage && !direct
                ? $"фаза {(char)('A' + worst.Channel)}: " : string.Empty;
            // The worst point is described either as the closest approach, when inside, or as the
            // breach, with its level, its duration and the permitted boundary.
            notes.Add($"{(check.Inside ? "Ближе всего к границе" : "Выход за огибающую")} — "
                + $"{phase}{(worst.Above ? "выше" : "ниже")} "
                + $"{TextFormat.Fixed(worst.Level, decimals, null)} {unit} — "
                + $"{TrialText.Number(worst.DurationS, 2)} с, "
                + $"допустимо {(worst.Above ? "не выше" : "не ниже")} "
                + $"{TextFormat.Fixed(worst.Limit, decimals, null)} {unit}.");
        }
        else
            notes.Add("Значения не выходили за полосу установившегося режима огибающей.");
        // A U(t) curve note is added only when the curve leaves the envelope.
        if (check.Curve is { Inside: false } curve)
            notes.Add($"Кривая U(t) выходит за огибающую через {TrialText.Number(curve.TimeS, 2)} с: "
                + $"{TextFormat.Fixed(curve.Value, 2, null)} {envelope.Unit} "
                + $"при границе {(curve.Above ? "не выше" : "не ниже")} "
                + $"{TextFormat.Fixed(curve.Limit, 2, null)} {envelope.Unit} (А.2.2).");
        // The data step is shown in milliseconds, for example 0.02 s as "20 мс", as a reminder
        // that envelope segments shorter than one step cannot be resolved.
        notes.Add("Шаг данных " + TrialText.Number(check.StepS * 1000.0, 0)
            + " мс: участок огибающей короче шага не различим (приложение А).");
        if (detected is not null)
            notes.Add(detected);
        return new IndicatorResult
        {
            Indicator = indicator,
            Caption = caption,
            Value = check.Inside ? 1.0 : 0.0,
            Norm = row.Clone(),
            Verdict = check.Inside ? TrialVerdict.Conforms : TrialVerdict.NotConforms,
            Note = string.Join(" ", notes),
        };
    }

    /// <summary>Опорная частота после сброса нагрузки: номинальная, увеличенная
    /// на статизм (измеренный, иначе допустимый по набору норм) и полуширину
    /// полосы восстановления.</summary>
    public static (double Reference, double Droop, string Source) LoadOffReference(
        NormSet norms, double ratedF, double toPercent, double? measuredDroopPercent,
        string? measuredSource)
    {
        // Droop is taken from the first available source: a finite measured value, then the row's
        // High (or its Value), then zero. The source text names which one was used.
        NormRow? row = norms.Find(TrialIndicator.Droop, NormDirection.Any,
            StepSizeClass.Other, null);
        double droop;
        string source;
        if (measuredDroopPercent is { } measured && double.IsFinite(measured))
        {
            droop = measured;
            source = "по статизму " + TrialText.Number(measured, 1) + " %, измеренному "
                + (measuredSource ?? "в этом испытании");
        }
        else if (row is not null)
        {
            droop = row.High ?? row.Value;
            source = "по допустимому статизму набора норм " + TrialText.Number(droop, 1)
                + " % (статизм в испытании не измерен)";
        }
        else
        {
            droop = 0.0;
            source = "без статизма (статизм не измерен, в наборе норм его нет)";
        }
        double halfBand = norms.RecoveryHalfBand(false, toPercent).GetValueOrDefault();
        // A negative droop is raised to zero in the reference, but the unclamped droop is
        // returned. For example, 50 Hz with 4 % droop and a 0.5 % half-band gives 50 × 1.045 =
        // 52.25 Hz.
        return (ratedF * (1.0 + (Math.Max(0.0, droop) + halfBand) / 100.0), droop, source);
    }

    /// <summary>Предельные значения напряжения и частоты при переходе — для
    /// отображения границ.</summary>
    public static (double? Voltage, double? Frequency) TransientLimits(
        NormSet norms, GensetPassport passport, double fromPercent, double toPercent,
        double? initialF = null, double? measuredDroopPercent = null,
        double? initialU = null)
    {
        // GOST 54073 is judged by envelopes, so no single limit values are produced.
        if (norms.Method == TransientMethod.Gost54073)
            return (null, null);
        bool up = toPercent > fromPercent;
        var direction = up ? NormDirection.Up : NormDirection.Down;
        var size = NormRow.Classify(toPercent - fromPercent);
        if (norms.Method == TransientMethod.DirectCurrent)
        {
            NormRow? row = norms.Find(TrialIndicator.TransientVoltage, direction, size);
            if (row is null)
                return (null, null);
            double setpoint = passport.SetpointVoltageV;
            // The DC limit is measured from the pre-step voltage (or the setpoint) plus a
            // percentage of the setpoint. For example, with a 27 V setpoint, an initial 27.2 V and
            // Within 5 on a step-up, the limit is 27.2 − 1.35 = 25.85 V.
            return ((initialU ?? setpoint) + setpoint * LimitPercent(row, up) / 100.0, null);
        }
        NormDrive drive = passport.NormDrive;
        double ratedU = passport.RatedVoltageV;
        double ratedF = passport.RatedFrequencyHz;
        double? voltage = null, frequency = null;
        NormRow? voltageRow = norms.Find(TrialIndicator.TransientVoltage,
            direction, size, null, drive);
        if (voltageRow is not null)
        {
            // The voltage limit uses the same reference as Transient, so the displayed boundary
            // matches the boundary that was judged.
            double reference = ratedU;
            if (norms.Method == TransientMethod.Gost31540 && !up)
            {
                double steady = Math.Abs(norms.Find(TrialIndicator.VoltageAllPoints,
                    NormDirection.Any, StepSizeClass.Other, null)?.Value ?? 0.0);
                double halfBand = norms.RecoveryHalfBand(true, toPercent).GetValueOrDefault();
                reference = ratedU * (1.0 + (steady + halfBand) / 100.0);
            }
            voltage = reference * (1.0 + LimitPercent(voltageRow, up) / 100.0);
        }
        NormRow? frequencyRow = norms.Find(TrialIndicator.TransientFrequency,
            direction, size, null, drive);
        if (frequencyRow is not null)
        {
            double limit = LimitPercent(frequencyRow, up);
            if (norms.Method == TransientMethod.Gost31540)
            {
                // The GOST 31540 load-off frequency reference reuses LoadOffReference. Its source
                // text is not needed here, so null is passed for it.
                double reference = up ? ratedF
                    : LoadOffReference(norms, ratedF, toPercent, measuredDroopPercent, null)
                        .Reference;
                frequency = reference + ratedF * limit / 100.0;
            }
            else
                frequency = (up ? ratedF : initialF ?? ratedF) + ratedF * limit / 100.0;
        }
        return (voltage, frequency);

        // A Within row stores a magnitude, so its sign is set by direction: negative for a step-up
        // (dip) and positive for a drop (overshoot). Other limit kinds use Value as stored.
        static double LimitPercent(NormRow row, bool up)
            => row.Limit != NormLimit.Within ? row.Value
                : up ? -Math.Abs(row.Value) : Math.Abs(row.Value);
    }

    /// <summary>Показатели, которые считаются по нескольким точкам нагрузки:
    /// статизм, изменение напряжения и отклонение напряжения по всем точкам.</summary>
    public static List<IndicatorResult> Cross(
        NormSet norms, GensetPassport passport, IReadOnlyList<SteadyPoint> points,
        DroopMeasurement? droop = null)
    {
        var results = new List<IndicatorResult>();
        if (norms.Method == TransientMethod.Gost54073)
            return results;
        if (norms.Method == TransientMethod.DirectCurrent)
            return DirectCross(norms, passport, points);
        // Points are sorted by time so LastOrDefault picks the latest repetition of a level. If
        // 100 % was run twice, the later run is used.
        var ordered = points.OrderBy(point => point.TimeS).ToList();
        SteadyPoint? full = ordered.LastOrDefault(
            point => Math.Abs(point.LevelPercent - 100.0) < LevelTolerance);
        double ratedF = passport.RatedFrequencyHz;
        if (Shows(norms, TrialIndicator.Droop) && droop is not null)
        {
            IndicatorResult result = Evaluate(TrialIndicator.Droop,
                TrialIndicators.Caption(TrialIndicator.Droop),
                TrialMath.Droop(droop.NoLoadF, droop.FullLoadF, ratedF),
                norms.Find(TrialIndicator.Droop, NormDirection.Any,
                    StepSizeClass.Other, null),
                $"Частота при 100 % перед сбросом (шаг {droop.FullStepIndex + 1} "
                + $"«{droop.FullStepCaption}») — {Hz(droop.FullLoadF)} Гц, "
                + $"на холостом ходу после сброса — {Hz(droop.NoLoadF)} Гц (ГОСТ 31540, 112).");
            // The full-load frequency before the drop must be within 0.5 % of rated. For example,
            // at 50 Hz rated, 50.3 Hz gives 0.6 % and fails this check.
            double offset = ratedF > 0 ? (droop.FullLoadF - ratedF) / ratedF * 100.0 : 0.0;
            if (Math.Abs(offset) > 0.5 + 1e-9)
            {
                string reason = $"частота при номинальной нагрузке перед сбросом "
                    + $"{Hz(droop.FullLoadF)} Гц не была установлена равной номинальной "
                    + $"({Hz(ratedF)} Гц ± {TrialText.Number(0.5, 1)} %, ГОСТ 31540, 6.1.12).";
                // Only a real verdict (Conforms or NotConforms) becomes Unreliable. Other verdicts
                // keep their verdict and get the capitalised reason as the note.
                result = result.Verdict is TrialVerdict.Conforms or TrialVerdict.NotConforms
                    ? result with
                    {
                        Verdict = TrialVerdict.Unreliable,
                        Note = "Недостоверно: " + reason,
                    }
                    : result with
                    {
                        Note = char.ToUpper(reason[0], TextFormat.Culture) + reason[1..],
                    };
            }
            else if (droop.LoadOff)
                result = AsReference(result, CrossLoadOffNote(passport.Kind));
            results.Add(result);
        }
        if (Shows(norms, TrialIndicator.VoltageLoadChange) && full is not null)
        {
            // The low point is the level equal to LoadCreditCapPercent (10 %), matched within
            // LevelTolerance. Both points are needed for the load-change value.
            SteadyPoint? low = ordered.LastOrDefault(
                point => Math.Abs(point.LevelPercent - LoadCreditCapPercent) < LevelTolerance);
            if (low is not null)
            {
                IndicatorResult result = Evaluate(TrialIndicator.VoltageLoadChange,
                    TrialIndicators.Caption(TrialIndicator.VoltageLoadChange),
                    TrialMath.VoltageLoadChange(low.Stats, full.Stats, passport.RatedVoltageV),
                    norms.Find(TrialIndicator.VoltageLoadChange, NormDirection.Any,
                        StepSizeClass.Other, null));
                // If either point ran with a load deviation beyond tolerance, the result becomes
                // reference-only.
                results.Add(low.LoadOff || full.LoadOff
                    ? AsReference(result, CrossLoadOffNote(passport.Kind)) : result);
            }
        }
        if (norms.Has(TrialIndicator.VoltageAllPoints))
        {
            // Levels from 0 to 101 % are grouped by their rounded value, keeping the latest point
            // in each group. For example, 49.6 and 50.2 both fall into 50, and only the later one
            // counts.
            var levels = ordered
                .Where(point => point.LevelPercent >= 0.0 && point.LevelPercent <= 101.0)
                .GroupBy(point => Math.Round(point.LevelPercent))
                .Select(group => group.Last())
                .ToList();
            // At least two distinct levels are needed to compute a spread across points.
            if (levels.Count >= 2)
            {
                IndicatorResult result = Evaluate(TrialIndicator.VoltageAllPoints,
                    TrialIndicators.Caption(TrialIndicator.VoltageAllPoints),
                    TrialMath.VoltageAllPoints(
                        levels.Select(point => point.Stats).ToList(), passport.RatedVoltageV),
                    norms.Find(TrialIndicator.VoltageAllPoints, NormDirection.Any,
                        StepSizeClass.Other, null));
                results.Add(levels.Any(point => point.LoadOff)
                    ? AsReference(result, CrossLoadOffNote(passport.Kind)) : result);
            }
        }
        return results;
    }

    /// <summary>Изменение напряжения источника постоянного тока от холостого
    /// хода до номинального тока.</summary>
    private static List<IndicatorResult> DirectCross(
        NormSet norms, GensetPassport passport, IReadOnlyList<SteadyPoint> points)
    {
        // Only points with DC statistics count. Unlike Cross, the first matching idle and
        // full-load points are used.
        var ordered = points.Where(point => point.Stats.Direct)
            .OrderBy(point => point.TimeS).ToList();
        SteadyPoint? idle = ordered.FirstOrDefault(
            point => point.LevelPercent < NoLoadPercent);
        SteadyPoint? full = ordered.FirstOrDefault(
            point => Math.Abs(point.LevelPercent - 100.0) < LevelTolerance);
        // When either the idle or the full-load point is missing, the indicator is left out rather
        // than reported as NotMeasured.
        if (idle is null || full is null)
            return new List<IndicatorResult>();
        string current = full.Stats.MeanIdc is { } amps
            ? " при " + Amps(amps) + " А" : string.Empty;
        IndicatorResult result = Evaluate(TrialIndicator.DcLoadRegulation,
            TrialIndicators.Caption(TrialIndicator.DcLoadRegulation),
            DcMath.LoadRegulation(idle.Stats, full.Stats, passport.SetpointVoltageV),
            norms.Find(TrialIndicator.DcLoadRegulation, NormDirection.Any,
                StepSizeClass.Other, null),
            $"Холостой ход {Volts(idle.Stats.MeanUdc ?? double.NaN)} В, "
            + $"номинальный ток {Volts(full.Stats.MeanUdc ?? double.NaN)} В{current}; "
            + "просадка — со знаком «+».");
        return new List<IndicatorResult>
        {
            idle.LoadOff || full.LoadOff
                ? AsReference(result, CrossLoadOffNote(passport.Kind)) : result,
        };
    }

    public static string CrossLoadOffNote(TrialObjectKind kind = TrialObjectKind.Genset)
        => "Справочно: в режиме, по которому считается показатель, нагрузка отличалась "
            + "от заданной больше допуска (" + TrialText.LoadToleranceClause(kind) + ").";

    /// <summary>Учёт отклонения нагрузки от заданной: при большом отклонении
    /// результат справочный, при меньшем соответствие засчитывается, а
    /// несоответствие не доказано.</summary>
    public static IndicatorResult WithLoadDeviation(
        IndicatorResult indicator, LoadDeviation deviation)
    {
        // Condition indicators are never adjusted for load deviation.
        if (TrialIndicators.IsCondition(indicator.Indicator))
            return indicator;
        // A deviation above 10 % makes the result reference-only. LoadReference is set only if
        // there was a real verdict to demote, because AsReference leaves other verdicts as they
        // are.
        if (Math.Abs(deviation.Percent) > LoadCreditCapPercent + 1e-9)
            return AsReference(indicator,
                $"Справочно: {deviation.Text} — отклонение больше "
                + $"{TrialText.Number(LoadCreditCapPercent, 3)} % ({deviation.Clause}).")
                with
                {
                    LoadReference = indicator.Verdict
                        is TrialVerdict.Conforms or TrialVerdict.NotConforms,
                };
        // Within the 10 % cap, a pass is credited with a note. A failure stays NotConforms only
        // when the transient was easier than specified; otherwise the failure is not proven and
        // becomes reference-only. Any other verdict is returned unchanged.
        return indicator.Verdict switch
        {
            TrialVerdict.Conforms => indicator with
            {
                Credited = true,
                Note = Join(indicator.Note,
                    $"Засчитано: {deviation.Text} — нагрузка не попала в допуск "
                    + $"±{TrialText.Number(deviation.TolerancePercent, 1)} % "
                    + $"({deviation.Clause}) не по вине объекта."),
            },
            TrialVerdict.NotConforms => deviation.Transient && deviation.Easier
                ? indicator with
                {
                    Note = Join(indicator.Note,
                        "Не соответствует и при облегчённом испытании: "
                        + deviation.Text + "."),
                }
                : AsReference(indicator,
                    $"Справочно: {deviation.Text} — несоответствие при нагрузке вне "
                    + $"допуска не доказано ({deviation.Clause}).")
                    with { LoadReference = true },
            _ => indicator,
        };
    }

    /// <summary>Переводит оценённый показатель в справочный.</summary>
    public static IndicatorResult AsReference(IndicatorResult indicator, string note)
    {
        // Only judged verdicts are demoted, so NotMeasured or Unreliable results pass through
        // untouched.
        if (indicator.Verdict is not (TrialVerdict.Conforms or TrialVerdict.NotConforms))
            return indicator;
        // Demotion means the NoNorm verdict. For envelope indicators the existing note is kept
        // after the new one, because it describes the worst point.
        return indicator with
        {
            Verdict = TrialVerdict.NoNorm,
            Note = TrialIndicators.IsEnvelope(indicator.Indicator)
                && !string.IsNullOrWhiteSpace(indicator.Note)
                    ? note + " " + indicator.Note : note,
        };
    }

    /// <summary>Показатели установившегося режима по окну короче 5 мин —
    /// справочные (ГОСТ 31540, 6.1.10).</summary>
    public static List<IndicatorResult> ApplySteadyWindow(
        NormSet norms, IReadOnlyList<IndicatorResult> indicators, SteadyStats steady)
    {
        // Applies only to GOST 31540. steady.Count is compared with 295, meaning 300 minus the
        // tolerance, and is formatted as a duration in the note.
        if (norms.Method != TransientMethod.Gost31540
            || steady.Count >= GostSteadyWindowS - SteadyWindowToleranceS)
            return indicators.ToList();
        string note = "Справочно: окно оценки " + TrialText.Duration(steady.Count)
            + " — меньше 5 мин (ГОСТ 31540, 6.1.10).";
        // Only steady voltage and frequency are demoted. Other indicators in the list are returned
        // as they are.
        return indicators.Select(indicator =>
            indicator.Indicator is TrialIndicator.SteadyVoltage
                or TrialIndicator.SteadyFrequency
                ? AsReference(indicator, note) : indicator).ToList();
    }

    /// <summary>Все показатели, кроме условий, по окну короче заданного —
    /// справочные.</summary>
    public static List<IndicatorResult> ApplyShortWindow(
        IReadOnlyList<IndicatorResult> indicators, double windowS, double minS)
    {
        // A window equal to the minimum, within 1e-6, counts as long enough.
        if (windowS >= minS - 1e-6)
            return indicators.ToList();
        string note = $"Справочно: окно оценки {TrialText.Duration(windowS)} — "
            + $"меньше {TrialText.Duration(minS)}.";
        return indicators.Select(indicator =>
            TrialIndicators.IsCondition(indicator.Indicator)
                ? indicator : AsReference(indicator, note)).ToList();
    }

    /// <summary>Удержание заданной нагрузки; выход за норму — «вне допуска»,
    /// а не несоответствие.</summary>
    public static IndicatorResult LoadHeld(NormSet norms, double meanKw,
        double targetKw, string caption)
    {
        // A non-positive target produces null instead of a result, so callers must check for it.
        if (targetKw <= 0) return null!;
        var result = Evaluate(TrialIndicator.LoadHeld,
            $"{TrialIndicators.Caption(TrialIndicator.LoadHeld)} — {caption}",
            TrialMath.LoadDeviationPercent(meanKw, targetKw),
            norms.Find(TrialIndicator.LoadHeld, NormDirection.Any,
                StepSizeClass.Other, null));
        // Missing the load-holding norm is reported as OutOfTolerance, a separate verdict from a
        // failure of the object itself.
        return result.Verdict == TrialVerdict.NotConforms
            ? result with { Verdict = TrialVerdict.OutOfTolerance }
            : result;
    }

    /// <summary>Стабильность — колебания мощности, коэффициента мощности и частоты.</summary>
    public static List<IndicatorResult> Stability(
        NormSet norms, StabilityStats stats) => new()
    {
        Evaluate(TrialIndicator.StabilityPower,
            TrialIndicators.Caption(TrialIndicator.StabilityPower),
            stats.MaxPowerDeviation,
            norms.Find(TrialIndicator.StabilityPower, NormDirection.Any,
                StepSizeClass.Other, null)),
        Evaluate(TrialIndicator.StabilityPowerFactor,
            TrialIndicators.Caption(TrialIndicator.StabilityPowerFactor),
            stats.MaxPowerFactorDeviation,
            norms.Find(TrialIndicator.StabilityPowerFactor, NormDirection.Any,
                StepSizeClass.Other, null)),
        Evaluate(TrialIndicator.StabilityFrequency,
            TrialIndicators.Caption(TrialIndicator.StabilityFrequency),
            stats.MaxFrequencyDeviation,
            norms.Find(TrialIndicator.StabilityFrequency, NormDirection.Any,
                StepSizeClass.Other, null)),
    };

    /// <summary>Показатели разряда АКБ: время автономной работы или ёмкость и
    /// время разряда, ёмкость в А·ч и точность поддержания тока или мощности.</summary>
    public static List<IndicatorResult> Discharge(
        NormSet norms, GensetPassport passport, DischargeStats stats)
    {
        var list = new List<IndicatorResult>();
        // The choice between constant power and constant current affects only the caption of the
        // deviation indicator at the end.
        bool constantPower = stats.Mode == DischargeMode.ConstantPower;
        string duration = TrialText.Duration(stats.DurationS);
        string? early = stats.End switch
        {
            DischargeEnd.Operator => "разряд завершён оператором досрочно",
            DischargeEnd.Interrupted => "испытание прервано",
            _ => null,
        };
        string? endText = EndText(stats);
        if (stats.Autonomy)
        {
            // The required autonomy comes from the passport. When the passport has none, the
            // actual duration is used, so the caption repeats the elapsed minutes.
            double required = passport.AutonomyMinutes ?? stats.DurationS / 60.0;
            var held = norms.Find(TrialIndicator.AutonomyHeld,
                NormDirection.Any, StepSizeClass.Other, null);
            string heldCaption =
                $"{TrialIndicators.Caption(TrialIndicator.AutonomyHeld)} — "
                + $"{stats.TargetText}, {TrialText.Number(required, 1)} мин";
            // Reaching the end voltage means the autonomy was not held, value 0. Lasting the full
            // duration means it was held, value 1. An operator stop or interruption leaves the
            // result Unreliable.
            if (stats.ReachedEnd)
                list.Add(Evaluate(TrialIndicator.AutonomyHeld, heldCaption, 0.0,
                    held, stats.End == DischargeEnd.Cell
                        ? $"{endText} через {duration} из "
                          + $"{TrialText.Number(required, 1)} мин."
                        : $"Напряжение достигло конечного "
                          + $"{Volts(stats.EndVoltageV)} В через "
                          + $"{duration} из {TrialText.Number(required, 1)} мин."
                          + (endText is null ? string.Empty : $" {endText}.")));
            else if (stats.End == DischargeEnd.Duration)
                list.Add(Evaluate(TrialIndicator.AutonomyHeld, heldCaption, 1.0,
                    held, $"За {TrialText.Number(required, 1)} мин напряжение не "
                    + $"опускалось до конечного {Volts(stats.EndVoltageV)} В: "
                    + $"наименьшее — {Volts(stats.MinV)} В."));
            else
                list.Add(new IndicatorResult
                {
                    Indicator = TrialIndicator.AutonomyHeld, Caption = heldCaption,
                    Norm = held?.Clone(), Verdict = TrialVerdict.Unreliable,
                    Note = $"Недостоверно: {early} через {duration} из "
                        + $"{TrialText.Number(required, 1)} мин (напряжение до "
                        + "конечного не опускалось).",
                });
            list.Add(Evaluate(TrialIndicator.BatteryMinVoltage,
                TrialIndicators.Caption(TrialIndicator.BatteryMinVoltage),
                stats.MinV,
                norms.Find(TrialIndicator.BatteryMinVoltage,
                    NormDirection.Any, StepSizeClass.Other, null),
                $"Конечное напряжение — {Volts(stats.EndVoltageV)} В."));
        }
        else
        {
            var capacityRow = BatteryCriteria.CapacityRow(norms, passport.BatteryKind);
            string capacityCondition = CapacityNote(passport, stats);
            double? capacityValue = stats.CapacityPercent;
            string capacityCaption = CapacityCaption(stats);
            // When the end voltage was reached, or no capacity was computed, the capacity is
            // judged as is. A null value gives NotMeasured.
            if (stats.ReachedEnd || capacityValue is not { } capacity)
                list.Add(Evaluate(TrialIndicator.BatteryCapacity, capacityCaption,
                    capacityValue, capacityRow,
                    endText is null ? capacityCondition
                        : $"{endText}. {capacityCondition}"));
            else
            {
                // An early stop makes the capacity a lower bound. If that bound already satisfies
                // the row, it Conforms; with no row it is NoNorm; otherwise it is Unreliable,
                // because the true capacity could still pass.
                bool fulfilled = capacityRow is not null
                    && capacityRow.Allows(capacity);
                list.Add(new IndicatorResult
                {
                    Indicator = TrialIndicator.BatteryCapacity,
                    Caption = capacityCaption,
                    Value = capacityValue,
                    Norm = capacityRow?.Clone(),
                    Verdict = fulfilled ? TrialVerdict.Conforms
                        : capacityRow is null ? TrialVerdict.NoNorm
                        : TrialVerdict.Unreliable,
                    Note = $"{Capitalize(early ?? "разряд прекращён")} до конечного напряжения: фактическая "
                        + $"ёмкость не меньше указанной"
                        + (fulfilled ? " — норма уже выполнена. "
                            : capacityRow is null ? ". " : " — недостоверно. ")
                        + capacityCondition,
                });
            }
            // Discharge time is reported in minutes. The note depends on why the discharge ended:
            // a cell limit, an early stop (any non-default End), or reaching the end voltage.
            list.Add(Evaluate(TrialIndicator.DischargeTime,
                $"{TrialIndicators.Caption(TrialIndicator.DischargeTime)} до конечного напряжения",
                stats.DurationS / 60.0,
                norms.Find(TrialIndicator.DischargeTime,
                    NormDirection.Any, StepSizeClass.Other, null),
                stats.End == DischargeEnd.Cell
                    ? $"{endText} — {duration}."
                    : stats.End != default
                        ? $"{Capitalize(early ?? "разряд прекращён")} через "
                          + $"{duration}, напряжение — {Volts(stats.FinalV)} В."
                        : $"До {Volts(stats.EndVoltageV)} В — {duration}."
                          + (endText is null ? string.Empty : $" {endText}.")));
        }
        // The amp-hour capacity and the set-point deviation are added in both autonomy and
        // capacity modes.
        list.Add(Evaluate(TrialIndicator.BatteryCapacityAh,
            TrialIndicators.Caption(TrialIndicator.BatteryCapacityAh),
            stats.CapacityAh,
            norms.Find(TrialIndicator.BatteryCapacityAh,
                NormDirection.Any, StepSizeClass.Other, null),
            $"Интеграл измеренного тока за {duration}; "
            + $"средний ток {Amps(stats.MeanCurrentA)} А, "
            + $"энергия {TrialText.Number(stats.EnergyKwh, 2)} кВт·ч."));
        list.Add(Evaluate(TrialIndicator.DischargeDeviation,
            constantPower ? "Отклонение мощности разряда от заданной"
                : "Отклонение тока разряда от заданного",
            stats.MeanDeviationPercent,
            norms.Find(TrialIndicator.DischargeDeviation,
                NormDirection.Any, StepSizeClass.Other, null),
            $"Задано {stats.TargetText}; среднее отклонение за разряд без первых "
            + $"{TrialText.Number(LoadCreditCapPercent, 3)} с, наибольшее — "
            + $"{TrialText.Signed(stats.MaxDeviationPercent, 1)} %. "
            + "Нагрузка — сопротивлениями ступеней, подбирается по измеренному "
            + "напряжению; точность — наименьшей ступенью."));
        return list;
    }

    /// <summary>Чем окончен разряд — короткой фразой; null, если пояснения нет.</summary>
    public static string? EndText(DischargeStats stats)
    {
        // Only a cell-triggered end has its own wording. Other ends use EndNote, or give null when
        // it is absent.
        if (stats.End != DischargeEnd.Cell)
        {
            string? note = stats.EndNote;
            return note is null ? null : "Разряд окончен: " + note;
        }
        // Cell number and cell voltage are each appended only when known.
        return "Разряд окончен по элементу" + (stats.EndCell is { } cell
                ? $" № {cell}" : string.Empty) + (stats.EndCellV is { } volts
                ? $": {Volts(volts)} В" : string.Empty);
    }

    /// <summary>Показатель ёмкости с приведением к опорной температуре называется иначе.</summary>
    public static string CapacityCaption(DischargeStats stats)
        => stats.Corrected
            ? $"Ёмкость, приведённая к {TrialText.Number(stats.ReferenceC, 3)} °C, % номинальной"
            : TrialIndicators.Caption(TrialIndicator.BatteryCapacity);

    /// <summary>Пояснение к ёмкости: факт, условия и сравнение с номинальными
    /// данными изготовителя.</summary>
    private static string CapacityNote(
        GensetPassport passport, DischargeStats stats)
    {
        // The correction text comes first, followed by the corrected time or amp-hours when a
        // temperature correction was applied.
        string condition = BatteryMath.CorrectionText(stats, passport.BatteryKind);
        if (stats.Mode == DischargeMode.ConstantPower)
        {
            string conditionText = $"Разряд постоянной мощностью {stats.TargetText}: "
                + $"время до конечного напряжения {TrialText.Duration(stats.DurationS)}; "
                + $"{condition}" + (stats.Corrected
                    ? $": {TrialText.Duration(stats.CorrectedS ?? stats.DurationS)}"
                    : string.Empty);
            // Constant-power mode compares time to end voltage with the manufacturer table hours,
            // converted to seconds.
            return conditionText
                + $" — против {TrialText.Duration(passport.DischargeHours * 3600)} "
                + "по таблице изготовителя.";
        }
        string dischargeText = $"Отдано {TrialText.Number(stats.CapacityAh, 2)} А·ч за "
            + $"{TrialText.Duration(stats.DurationS)} при токе {stats.TargetText}; {condition}"
            + (stats.Corrected
                ? $": {TrialText.Number(stats.CorrectedAh ?? stats.CapacityAh, 2)} А·ч"
                : string.Empty);
        // Constant-current mode compares delivered amp-hours with rated capacity at the passport
        // discharge hours.
        return dischargeText
            + $" — против номинальных {TrialText.Number(passport.RatedCapacityAh, 2)} А·ч "
            + $"({TrialText.Number(passport.DischargeHours, 2)} ч).";
    }

    /// <summary>
    /// An empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    public static string LevelCaption(double levelPercent, bool direct = false)
        => levelPercent >= NoLoadPercent
            ? TrialText.Number(levelPercent, 1) + " % " + (direct ? "I" : "P") + " ном"
            : "холостой ход";

    /// <summary>Подпись уровня с учётом вида объекта: у АКБ — доля режима разряда.</summary>
    public static string LevelCaption(GensetPassport passport, double levelPercent)
        => passport.IsBattery ? TrialText.Number(levelPercent, 1) + " % режима разряда"
            : LevelCaption(levelPercent, direct: passport.IsDcSource);

    /// <summary>
    /// Voltages and frequencies are shown with two decimals, and currents with one through
    /// TrialText.Number.
    /// </summary>
    private static string Volts(double value)
        => TextFormat.Fixed(value, 2, null);

    private static string Hz(double value)
        => TextFormat.Fixed(value, 2, null);

    private static string Amps(double value) => TrialText.Number(value, 1);

    /// <summary>
    /// Joins two optional notes with a space and returns null only when both are null.
    /// </summary>
    private static string? Join(string? first, string? second) => first is null ? second
        : second is null ? first : first + " " + second;

    private static IndicatorResult Recovery(
        TrialIndicator indicator, TransientContext context, double? value, NormRow? row)
    {
        // A recovery time of 0 means the value never left the band. A NaN recovery time means no
        // data after the transition, and Evaluate turns NaN into NotMeasured.
        if (value is 0) return Evaluate(indicator,
            Caption(indicator, context.Caption), value, row!, NeverLeftNote);
        if (value is not null && double.IsNaN(value.Value))
            return Evaluate(indicator, Caption(indicator, context.Caption), value, row!, NoDataNote);
        if (value is not null) return Evaluate(indicator,
            Caption(indicator, context.Caption), value, row!);
        // A null recovery time means no recovery within the record. The elapsed record time, never
        // below zero, is reported, with NotConforms if a norm exists and NoNorm if it does not.
        double elapsed = Math.Max(0, context.Stats.EndS - context.Stats.StartS);
        return new IndicatorResult
        {
            Indicator = indicator,
            Caption = Caption(indicator, context.Caption),
            Norm = row?.Clone(),
            Verdict = row is null ? TrialVerdict.NoNorm : TrialVerdict.NotConforms,
            Note = "Не восстановилось за " + TrialText.Number(elapsed, 1) + " с.",
        };
    }

    private static string Caption(TrialIndicator indicator, string transition)
        => TrialIndicators.Caption(indicator) + " — " + transition;

    /// <summary>
    /// Also true for an empty norm set, because All holds for no rows. Indicators then appear
    /// without norms instead of disappearing.
    /// </summary>
    private static bool Shows(NormSet norms, TrialIndicator indicator)
        => norms.Has(indicator) || norms.Rows.All(
            row => row.Indicator == TrialIndicator.LoadHeld);
}
