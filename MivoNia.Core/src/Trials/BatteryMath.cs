namespace MivoNia.Core.Trials;

/// <summary>
/// Расчёты разряда аккумуляторной батареи.
/// </summary>
public static class BatteryMath
{
    /// <summary>Секунды подряд, на которых напряжение обязано быть не выше нормы, чтобы разряд признали законченным.</summary>
    public const int EndConfirmSeconds = 3;
    /// <summary>Резкое падение напряжения, %.</summary>
    public const double SharpDropPercent = 10;
    /// <summary>Отклонение тока или мощности от выставленного значения, которое считают нарушением стабильности, %.</summary>
    public const double DeviationLimitPercent = 10;
    /// <summary>Длительность вне допуска, после которой разряд прерывают, с.</summary>
    public const double DeviationLimitS = 60;
    /// <summary>Во сколько раз продлевают заданную длительность разряда, чтобы он закончился по напряжению.</summary>
    public const double TimeLimitFactor = 1.5;
    /// <summary>Первые секунды после выхода на режим не учитываются при оценке отклонения, с.</summary>
    public const double SettleSkipS = 10;
    /// <summary>Граница между медленными и быстрыми разрядами, ч.</summary>
    public const double LongDischargeHours = 3;
    /// <summary>Поправка λ при медленном разряде, 1/°C.</summary>
    public const double LambdaLong = 0.006;
    /// <summary>Поправка λ при более быстром разряде, 1/°C.</summary>
    public const double LambdaShort = 0.010;
    /// <summary>Наибольший промежуток между секундами регистратора, засчитываемый при интегрировании, с.</summary>
    public const double MaxGapS = 5;
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Температура, к которой приводят ёмкость разряда по РД 34.50.502-91, табл. 7, °C.
    /// </summary>
    public const double RdReferenceC = 20;

    /// <summary>
    /// Поправка λ по ГОСТ Р МЭК 60896, 1/°C: зависит от вида батареи и длительности разряда; для прочих видов — ноль.
    /// </summary>
    public static double Lambda(BatteryKind kind, double modeHours) => kind switch
    {
        BatteryKind.LeadAcidVented => modeHours > LongDischargeHours + 1e-9 ? LambdaLong : LambdaShort,
        BatteryKind.LeadAcidVrla => modeHours >= LongDischargeHours - 1e-9 ? LambdaLong : LambdaShort,
        _ => 0
    };

    /// <summary>Правило выбора поправки, для журнала и отчёта.</summary>
    public static string? LambdaRule(BatteryKind kind) => kind switch
    {
        BatteryKind.LeadAcidVented => $"λ = {TrialText.Number(LambdaLong, 3)} 1/°C при разряде дольше {TrialText.Number(LongDischargeHours, 3)} ч, {TrialText.Number(LambdaShort, 2)} 1/°C — при более быстром (ГОСТ Р МЭК 60896-11-2015, 14.8)",
        BatteryKind.LeadAcidVrla => $"λ = {TrialText.Number(LambdaLong, 3)} 1/°C в режимах 10, 8 и 3 ч, {TrialText.Number(LambdaShort, 2)} 1/°C — "
            + "в режимах 1 и 0,25 ч (ГОСТ Р МЭК 60896-21-2013, 6.11.3)",
        _ => null
    };

    // РД 34.50.502-91, табл. 7, α, 1/°C: по строкам времени разряда 0,25; 0,5; 1; 3 и 10 ч, по столбцам — до плюс 20 °C и
    // при плюс 20 °C и выше.
    private static readonly (double Hours, double Below20C, double From20C)[] RdTable =
    [
        (0.25, 0.0228, 0.0166), (0.5, 0.0182, 0.0095), (1, 0.0125, 0.0078), (3, 0.0104, 0.0050), (10, 0.0060, 0.0026)
    ];

    /// <summary>Коэффициент α, 1/°C, из табл. 7 РД 34.50.502-91, при любых часах и любой температуре.</summary>
    public static double RdCoefficient(double modeHours, double temperatureC)
    {
        // Exactly 20 °C takes the "from 20 °C" column; NaN compares false and takes the "below 20
        // °C" column.
        var warm = temperatureC >= RdReferenceC;
        double column(in (double Hours, double Below20C, double From20C) row) => warm ? row.From20C : row.Below20C;
        // The negated comparison also sends NaN hours to the 0.25 h row.
        if (!(modeHours > RdTable[0].Hours))
        {
            return column(RdTable[0]);
        }
        for (var i = 1; i < RdTable.Length; i++)
        {
            var row = RdTable[i];
            // Hours a hair above a row still resolve to that row, not the next interval.
            if (!(modeHours > row.Hours + Epsilon))
            {
                var previous = RdTable[i - 1];
                // Linear interpolation between neighbouring rows. For 2 h from 20 °C: 0.0078 +
                // (0.0050 − 0.0078) × (2 − 1) / (3 − 1) = 0.0064.
                return column(previous) + (column(row) - column(previous)) * (modeHours - previous.Hours) / (row.Hours - previous.Hours);
            }
        }
        // Anything longer than 10 h uses the 10 h row.
        return column(RdTable[^1]);
    }

    /// <summary>Совпадает ли длительность с одной из строк табл. 7; прочие часы идут в интерполяцию.</summary>
    public static bool IsRdTableHours(double modeHours) => RdTable.Any(row => Math.Abs(row.Hours - modeHours) < 1e-6);

    /// <summary>Режимы 10 и 3 ч — те, по которым ведётся контроль по табл. 7.</summary>
    public static bool IsRdControlHours(double modeHours) => Math.Abs(modeHours - 10) < 1e-6 || Math.Abs(modeHours - 3) < 1e-6;

    /// <summary>
    /// Температура, с которой надо вычислять поправку: введённая в самом начале, либо при РД 34.50.502-91 — среднее
    /// всех замеров за разряд. Возвращает null, если ни одной температуры нет нигде.
    /// </summary>
    public static double? CorrectionTemperature(GensetPassport passport, double? startC, IReadOnlyList<BatteryTemperatureReading>? readings, double? endC)
    {
        if (passport.CorrectionMethod != BatteryCorrection.Rd34)
        {
            // Outside RD 34.50.502-91 only the start temperature is used, and readings and end
            // temperature are ignored.
            return startC;
        }
        var values = new List<double>();
        if (startC is { } start && double.IsFinite(start))
        {
            values.Add(start);
        }
        if (readings is not null)
        {
            // Each reading counts once, the same weight as the start and end temperatures;
            // non-finite values are dropped.
            values.AddRange(readings.Select(reading => reading.TemperatureC).Where(double.IsFinite));
        }
        if (endC is { } end && double.IsFinite(end))
        {
            values.Add(end);
        }
        // With nothing finite to average there is no correction temperature.
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>Правило выбора поправки, для журнала и отчёта; по выбранной длительности H — табл. 7 или интерполяция между строками.</summary>
    public static string? CorrectionRule(GensetPassport passport)
    {
        if (passport.CorrectionMethod != BatteryCorrection.Rd34)
        {
            return LambdaRule(passport.BatteryKind);
        }
        var hours = passport.DischargeHours;
        var row = hours > RdTable[^1].Hours + Epsilon ? "дольше 10 ч — по строке 10 ч"
            : !(hours > RdTable[0].Hours - Epsilon) ? "короче 0,25 ч — по строке 0,25 ч"
            : IsRdTableHours(hours) ? TrialText.Number(hours, 2) + " ч" : TrialText.Number(hours, 2) + " ч — интерполяцией между строками";
        // Temperature 0 selects the below-20 column and RdReferenceC the from-20 column, so both
        // values are shown.
        return $"α = {TrialText.Number(RdCoefficient(hours, 0), 4)} 1/°C при средней температуре ниже "
            + $"20 °C и {TrialText.Number(RdCoefficient(hours, RdReferenceC), 4)} 1/°C — "
            + $"от 20 °C (РД 34.50.502-91, табл. 7, {row})";
    }

    /// <summary>
    /// Способ приведения за разряд с устройством формулы — для журнала. По ГОСТ Р МЭК 60896 — температура в начале
    /// разряда и λ; по РД 34.50.502-91 — средняя температура за разряд и α по табл. 7.
    /// </summary>
    public static string CorrectionText(DischargeStats stats, BatteryKind kind)
    {
        // Uncorrected results still say why: either no temperature was given, or the kind is not
        // corrected at all.
        if (!stats.Corrected)
        {
            return BatteryKinds.CorrectsTemperature(kind) ? "температура не введена — без приведения"
                : "к температуре не приводится (" + BatteryKinds.TemperatureRange(kind).Source + ")";
        }
        return stats.CorrectionMethod == BatteryCorrection.Rd34
            ? $"средняя температура за разряд {TrialText.Number(stats.TemperatureC!.Value, 1)} °C, α = {TrialText.Number(stats.Lambda, 4)} 1/°C "
                + $"(РД 34.50.502-91, табл. 7), приведено к {TrialText.Number(stats.ReferenceC, 3)} °C"
            : $"θ в начале разряда {TrialText.Number(stats.TemperatureC!.Value, 1)} °C, λ = {TrialText.Number(stats.Lambda, 3)} 1/°C, "
            + $"приведено к {TrialText.Number(stats.ReferenceC, 3)} °C";
    }

    /// <summary>Приводит величину, измеренную при температуре θ, к величине при опорной температуре.</summary>
    public static double Corrected(double value, double temperatureC, double referenceC, double lambda) =>
        value / (1 + lambda * (temperatureC - referenceC));

    /// <summary>Разрядная ёмкость, А·ч, интегрированием тока по секундам.</summary>
    public static double CapacityAh(IReadOnlyList<TrialSample> seconds, double fromS, double toS) =>
        Integrate(seconds, fromS, toS, sample => sample.Idc) / 3600;

    /// <summary>Разрядная энергия, кВт·ч, тем же интегрированием мощности.</summary>
    public static double EnergyKwh(IReadOnlyList<TrialSample> seconds, double fromS, double toS) =>
        Integrate(seconds, fromS, toS, sample => double.IsFinite(sample.P) ? sample.P : sample.Udc * sample.Idc / 1000) / 3600;

    /// <summary>
    /// Integrates value over time in unit-seconds; callers divide by 3600 for hours.
    /// </summary>
    private static double Integrate(IReadOnlyList<TrialSample> seconds, double fromS, double toS, Func<TrialSample, double> value)
    {
        double total = 0;
        var previousS = double.NaN;
        var previousValue = double.NaN;
        foreach (var sample in seconds)
        {
            if (sample.TimeS < fromS - Epsilon)
            {
                continue;
            }
            if (sample.TimeS > toS + Epsilon)
            {
                break;
            }
            var v = value(sample);
            if (!double.IsFinite(v))
            {
                continue;
            }
            if (double.IsNaN(previousS))
            {
                // The first counted sample has no predecessor, so it is held over the stretch back
                // to fromS, capped at MaxGapS. A sample before fromS contributes nothing.
                total += v * Math.Min(MaxGapS, Math.Max(0, sample.TimeS - fromS));
            }
            else
            {
                // Trapezoid rule with each step capped at MaxGapS, so a recorder gap or skipped
                // non-finite values add at most 5 s. Samples at 0 s (20 A) and 10 s (22 A) add 21
                // × 5 = 105 A·s, not 210. Samples must be in ascending time order because the loop
                // stops at the first one past toS.
                total += (previousValue + v) / 2 * Math.Min(MaxGapS, sample.TimeS - previousS);
            }
            previousS = sample.TimeS;
            previousValue = v;
        }
        return total;
    }

    /// <summary>Секунда, на которой напряжение три секунды подряд опустилось до нормы или ниже; null, если условие не выполнено.</summary>
    public static double? EndReachedAt(IReadOnlyList<TrialSample> seconds, double fromS, double endVoltageV)
    {
        var run = 0;
        var first = double.NaN;
        foreach (var sample in seconds)
        {
            if (sample.TimeS < fromS - Epsilon)
            {
                continue;
            }
            if (double.IsFinite(sample.Udc) && sample.Udc <= endVoltageV + Epsilon)
            {
                if (run == 0)
                {
                    first = sample.TimeS;
                }
                if (++run >= EndConfirmSeconds)
                {
                    // The result is the first second of the run, not the one that confirms it.
                    // Voltages at or below the end voltage at 100, 101 and 102 s return 100.
                    return first;
                }
            }
            else
            {
                // A non-finite voltage also breaks the run, so a dropout restarts the three-second
                // count.
                run = 0;
            }
        }
        return null;
    }

    /// <summary>
    /// Оставшееся до конца разряда время, с: линейный прогноз по уменьшению напряжения, методом наименьших
    /// квадратов за окно, а не по паре последних секунд. По двум точкам наклон скачет вплоть до отрицательного,
    /// хотя разряд наверняка будет ещё долго.
    /// </summary>
    public static double? RemainingS(IReadOnlyList<TrialSample> seconds, double nowS, double endVoltageV, double windowS = 600)
    {
        double n = 0, sx = 0, sxx = 0, sy = 0, sxy = 0;
        var count = 0;
        var first = double.NaN;
        var last = double.NaN;
        foreach (var sample in seconds)
        {
            if (sample.TimeS < nowS - windowS - Epsilon || !double.IsFinite(sample.Udc))
            {
                continue;
            }
            var x = sample.TimeS - nowS; // Центрировать вокруг текущих секунд: итоговая сумма не зависит от прошедшего времени разряда.
            n++;
            sx += x;
            sxx += x * x;
            sy += sample.Udc;
            sxy += x * sample.Udc;
            count++;
            if (double.IsNaN(first))
            {
                first = sample.TimeS;
            }
            last = sample.TimeS;
        }
        // At least 30 finite points spanning 60 s are needed before a fit is trusted; otherwise no
        // forecast is given.
        if (count < 30 || last - first < 60 - Epsilon)
        {
            return null;
        }
        // A zero determinant means all x are equal and no slope exists.
        var determinant = n * sxx - sx * sx;
        if (Math.Abs(determinant) < Epsilon)
        {
            return null;
        }
        var slope = (n * sxy - sx * sy) / determinant; // В/с, отрицательный, пока разряжаемся.
        // Because x is measured from nowS, the intercept is the fitted voltage at the current
        // second, not at the start of the window.
        var nowVoltage = (sy - slope * sx) / n;
        if (nowVoltage <= endVoltageV + Epsilon)
        {
            return 0;
        }
        // A flat or rising fit gives null rather than an endless time. Fitted 52.0 V, end 50.0 V
        // and slope −0.001 V/s give 2000 s.
        return slope < -1e-7 ? (nowVoltage - endVoltageV) / -slope : null;
    }

    /// <summary>Итоги разряда по прямым секундам между началом и концом: напряжения, средние ток и мощность, отклонение от задания, ёмкость и энергия.</summary>
    public static DischargeStats Stats(IReadOnlyList<TrialSample> seconds, DischargeTarget target, double startS, double endS, DischargeEnd end,
        double endVoltageV, double openCircuitV, bool autonomy)
    {
        // Only direct samples feed the voltages and means; capacity and energy below integrate the
        // whole list between the same bounds.
        var window = seconds.Where(sample => sample.TimeS >= startS - Epsilon && sample.TimeS <= endS + Epsilon && sample.IsDirect).ToList();
        var meanDeviation = double.NaN;
        var maxDeviation = double.NaN;
        // The first SettleSkipS seconds after start are kept for voltages and means but left out
        // of the deviation.
        var settled = window.Where(sample => sample.TimeS >= startS + SettleSkipS - Epsilon).ToList();
        // With no positive target, both deviations stay NaN to avoid dividing by zero.
        if (target.Value > 0)
        {
            // Deviation is signed, in percent of the target: 95 measured against 100 gives −5.
            var deviations = settled.Select(sample => (target.Measured(sample) - target.Value) / target.Value * 100).Where(double.IsFinite).ToList();
            if (deviations.Count > 0)
            {
                meanDeviation = deviations.Average();
                // MaxBy on the absolute value keeps the sign of the largest excursion, so −12
                // beats +8.
                maxDeviation = deviations.MaxBy(Math.Abs);
            }
        }
        double mean(Func<TrialSample, double> value)
        {
            var values = window.Select(value).Where(double.IsFinite).ToList();
            return values.Count == 0 ? double.NaN : values.Average();
        }
        return new DischargeStats
        {
            Autonomy = autonomy,
            Mode = target.ConstantPower ? DischargeMode.ConstantPower : DischargeMode.ConstantCurrent,
            Target = target.Value,
            StartS = startS,
            EndS = endS,
            End = end,
            EndVoltageV = endVoltageV,
            OpenCircuitV = openCircuitV,
            InitialV = window.Count > 0 ? window[0].Udc : double.NaN,
            FinalV = window.Count > 0 ? window[^1].Udc : double.NaN,
            MinV = window.Count > 0 ? window.Min(sample => sample.Udc) : double.NaN,
            MeanCurrentA = mean(sample => sample.Idc),
            MeanPowerKw = mean(sample => double.IsFinite(sample.P) ? sample.P : sample.Udc * sample.Idc / 1000),
            MeanDeviationPercent = meanDeviation,
            MaxDeviationPercent = maxDeviation,
            CapacityAh = CapacityAh(seconds, startS, endS),
            EnergyKwh = EnergyKwh(seconds, startS, endS)
        };
    }

    /// <summary>
    /// Дополняет итоги приведением к температуре и долей от паспортного значения: при стабилизированной мощности
    /// приводится длительность разряда, иначе — ёмкость.
    /// </summary>
    public static DischargeStats WithCapacity(DischargeStats stats, GensetPassport passport, double? temperatureC)
    {
        var method = passport.CorrectionMethod;
        var rd = method == BatteryCorrection.Rd34;
        var reference = rd ? RdReferenceC : passport.ReferenceTemperatureC;
        // Without a temperature, α is still taken at 20 °C only to fill Lambda; corrects stays
        // false, so nothing is changed.
        var lambda = rd ? RdCoefficient(passport.DischargeHours, temperatureC ?? RdReferenceC) : Lambda(passport.BatteryKind, passport.DischargeHours);
        // Kinds with zero λ are never corrected, but the percentage is still filled from the raw
        // value.
        var corrects = temperatureC.HasValue && lambda > 0;
        double correct(double value) => corrects ? Corrected(value, temperatureC!.Value, reference, lambda) : value;
        var withTemperature = stats with { TemperatureC = temperatureC, ReferenceC = reference, Lambda = lambda, CorrectionMethod = method };
        if (stats.Mode == DischargeMode.ConstantPower)
        {
            // At constant power the duration is corrected. For 3 h rated, 10 800 s expected: 10
            // 260 s at 25 °C with λ 0.006 gives 10 260 / 1.03 ≈ 9961 s, about 92.2 %.
            var correctedS = correct(stats.DurationS);
            var expectedS = passport.DischargeHours * 3600;
            return withTemperature with
            {
                CorrectedS = corrects ? correctedS : null,
                CorrectedAh = null,
                CapacityPercent = expectedS > 0 && double.IsFinite(correctedS) ? correctedS / expectedS * 100 : null
            };
        }
        // At constant current the capacity is corrected instead and compared with the rated
        // ampere-hours; 100 A·h at 25 °C with λ 0.006 becomes 100 / 1.03 ≈ 97.1 A·h.
        var correctedAh = correct(stats.CapacityAh);
        return withTemperature with
        {
            CorrectedAh = corrects ? correctedAh : null,
            CorrectedS = null,
            CapacityPercent = passport.RatedCapacityAh > 0 && double.IsFinite(correctedAh) ? correctedAh / passport.RatedCapacityAh * 100 : null
        };
    }

    /// <summary>Шаг табличной записи, мин: заданный в шаге, иначе 10 мин для разрядов от часа и 1 мин для более коротких.</summary>
    public static double TableIntervalMin(TrialStep step, double expectedS) =>
        step.TableIntervalMin > 0 ? step.TableIntervalMin : expectedS >= 3600 - Epsilon ? 10 : 1;
}
