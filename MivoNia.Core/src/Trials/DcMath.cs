namespace MivoNia.Core.Trials;

/// <summary>Статистики служебного отрезка режима «запуск двигателя» (ГОСТ Р 52907‑2021, табл. 4, п. 7.5).</summary>
public sealed record EngineStartStats
{
    /// <summary>Начало служебного отрезка.</summary>
    public double StartS { get; init; }
    /// <summary>Конец ступенчатого программного тока.</summary>
    public double ProfileEndS { get; init; }
    public double EndS { get; init; }
    /// <summary>Минимум <c>U</c>, В; пусто — ни одной достоверной точки.</summary>
    public double MinU { get; init; } = double.NaN;
    /// <summary>Момент минимума <c>U</c>, с; пусто вместе с минимумом.</summary>
    public double MinUAtS { get; init; } = double.NaN;
    /// <summary>Максимум <c>Idc</c>, А; пусто — ни одной достоверной точки.</summary>
    public double MaxCurrentA { get; init; } = double.NaN;
    public double StepS { get; init; }
}

/// <summary>
/// Нормативные пороги отклонений ГОСТ Р 52907‑2021 (таблица 15, п. 8.20, п. 10.10.8)
/// и вспомогательные статистики режимов: проверки относительны опорного напряжения, они не загоняются в полосы нормативной огибающей.
/// </summary>
public static class DcMath
{
    /// <summary>Подпись служебного отрезка режима запуска двигателя.</summary>
    public const string StartWindowCaption = "запуск двигателя";
    public const double LimitVoltageDropPercent = 5.0;

    private const double Epsilon = 1e-9;

    /// <summary>
    /// Наибольшее отклонение установившегося напряжения от задания, %; знак указывает сторону:
    /// при +2,5 % и −4,8 % от задания результат −4,8 %.
    /// Меньшая по модулю крайняя сторона не подменяет замера.
    /// </summary>
    public static double SetpointDeviation(SteadyStats stats, double setpointV)
    {
        // A missing extreme or a non-positive setpoint gives NaN.
        if (stats.MinUdc is not { } lo || stats.MaxUdc is not { } hi || setpointV <= 0)
            return double.NaN;
        var low = lo - setpointV;
        var high = hi - setpointV;
        // When both sides are equal in size, the upper side is reported.
        return (Math.Abs(high) >= Math.Abs(low) ? high : low) / setpointV * 100.0;
    }

    /// <summary>Уход напряжения за наблюдаемый отрезок: (Udc последний − Udc первый)/Uзадания ==100·(219,9 − 220,0)/220 ≈ −0,05 %.</summary>
    public static double Drift(SteadyStats stats, double setpointV)
    {
        if (stats.UdcFirstMinute is not { } first || stats.UdcLastMinute is not { } last || setpointV <= 0)
            return double.NaN;
        return (last - first) / setpointV * 100.0;
    }

    /// <summary>Стабильность напряжения при набросе/сбросе нагрузки (п. 8.23.1, 8.26): (Udc в отсутствие нагрузки − Udc при максимальной нагрузке)/Uзадания==100·(220,3 − 219,8)/220 ≈ 0,23 %.</summary>
    public static double LoadRegulation(SteadyStats noLoad, SteadyStats full, double setpointV)
    {
        if (noLoad.MeanUdc is not { } withoutLoad || full.MeanUdc is not { } withLoad || setpointV <= 0)
            return double.NaN;
        return (withoutLoad - withLoad) / setpointV * 100.0;
    }

    /// <summary>Ограничение выпрямленного тока (п. 8.23.2): средние ток и напряжение режима
    /// и признак того, что напряжение опустилось ниже 0,95 задания; пусто — средних нет.</summary>
    public static CurrentLimitCheck? CurrentLimit(SteadyStats stats, double targetA, double setpointV)
    {
        if (stats.MeanUdc is not { } udc || stats.MeanIdc is not { } idc)
            return null;
        // Epsilon keeps a voltage of exactly 0.95 of the setpoint from being flagged. Example:
        // with a 220 V setpoint the threshold is 209 V.
        return new CurrentLimitCheck(targetA, idc, udc, udc < setpointV * 0.95 - Epsilon);
    }

    /// <summary>Режим запуска двигателя (ГОСТ Р 52907‑2021, табл. 4, п. 7.5).</summary>
    public static EngineStartStats EngineStart(
        IReadOnlyList<TrialSample> samples, double startS,
        double profileEndS, double endS)
    {
        var window = Window(samples, startS, endS);
        double min = double.NaN, atS = double.NaN, maxCurrent = double.NaN;
        foreach (var sample in window)
        {
            // Non-finite readings are skipped. Because the comparison is strict, the earliest of
            // equal minima is kept. Its time is measured from startS.
            if (double.IsFinite(sample.Udc) && (double.IsNaN(min) || sample.Udc < min))
            {
                min = sample.Udc;
                atS = sample.TimeS - startS;
            }
            if (double.IsFinite(sample.Idc) && (double.IsNaN(maxCurrent) || sample.Idc > maxCurrent))
                maxCurrent = sample.Idc;
        }
        return new EngineStartStats
        {
            StartS = startS,
            ProfileEndS = profileEndS,
            EndS = endS,
            MinU = min,
            MinUAtS = atS,
            MaxCurrentA = maxCurrent,
            StepS = EnvelopeMath.Step(window),
        };
    }

    /// <summary>
    /// Время, в течение которого напряжение было ниже <paramref name="level"/> в отрезке
    /// <c>[startS; endS]</c>, с: сумма интервалов до следующей прямой точки, каждый не длиннее
    /// трёх шагов записи; у последней точки — один шаг. Пусто — прямых точек нет.
    /// </summary>
    public static double BelowS(
        IReadOnlyList<TrialSample> samples, double startS, double endS, double level)
    {
        // Only direct samples count; others are dropped before the step is estimated.
        var window = Window(samples, startS, endS).Where(sample => sample.IsDirect).ToList();
        if (window.Count == 0)
            return double.NaN;
        var step = EnvelopeMath.Step(window);
        var total = 0.0;
        for (var i = 0; i < window.Count; i++)
        {
            // A reading within Epsilon of the level does not count as below it.
            if (window[i].Udc >= level - Epsilon)
                continue;
            var dt = i + 1 < window.Count ? window[i + 1].TimeS - window[i].TimeS : step;
            // The cap stops a recording gap from counting as a long dip. Example: with a 1 ms
            // step, a 10 ms gap adds 3 ms.
            total += Math.Min(dt, step * 3.0);
        }
        return total;
    }

    /// <summary>
    /// Время восстановления от начала отрезка до первой прямой точки после последнего провала
    /// ниже <paramref name="level"/>, с. Без провалов — 0; пусто — прямых точек нет
    /// или провал не закончился к концу отрезка.
    /// </summary>
    public static double? RecoveredS(
        IReadOnlyList<TrialSample> samples, double startS, double endS, double level)
    {
        var window = Window(samples, startS, endS).Where(sample => sample.IsDirect).ToList();
        var lastBelow = -1;
        for (var i = 0; i < window.Count; i++)
        {
            if (window[i].Udc < level - Epsilon)
                lastBelow = i;
        }
        if (lastBelow < 0)
            return window.Count == 0 ? null : 0;
        // A dip still in progress at the last sample leaves recovery unknown.
        if (lastBelow == window.Count - 1)
            return null;
        // Recovery is measured from the start of the window, not from the dip.
        return Math.Max(0, window[lastBelow + 1].TimeS - startS);
    }

    /// <summary>Ступенчатая уставка режима запуска двигателя (табл. D.5): до запуска — базовый ток,
    /// с начала служебного отрезка — ступени программы, после конца ступенчатого программного тока — снова базовый ток.</summary>
    public static List<(double TimeS, double Value)> StartSetpoint(
        IReadOnlyList<StartStage> profile, double baseA,
        double fromS, double startS, double profileEndS, double endS)
    {
        // Min keeps the first point from lying after startS when fromS is later.
        var points = new List<(double, double)> { (Math.Min(fromS, startS), baseA), (startS, baseA) };
        var at = startS;
        // Stages stop once profileEndS is reached. The last stage always runs to profileEndS
        // whatever its duration. Example: stages of 0.5 s and 1 s, start 10 s, end 12 s give
        // 10–10.5 and 10.5–12.
        for (var i = 0; i < profile.Count && at < profileEndS - Epsilon; i++)
        {
            var until = i == profile.Count - 1 ? profileEndS : Math.Min(at + profile[i].DurationS, profileEndS);
            // Each stage repeats the previous end time, which draws a vertical step.
            points.Add((at, profile[i].CurrentA));
            points.Add((until, profile[i].CurrentA));
            at = until;
        }
        points.Add((at, baseA));
        // Max keeps the times non-decreasing when endS lies before the profile end.
        points.Add((Math.Max(at, endS), baseA));
        return points;
    }

    private static List<TrialSample> Window(IReadOnlyList<TrialSample> samples, double startS, double endS) =>
        samples.Where(sample => sample.TimeS >= startS - Epsilon && sample.TimeS <= endS + Epsilon).ToList();

    /// <summary>
    /// Допустимые провалы напряжения при запуске двигателя: глубина провала, %, и наибольшая длительность, мс.
    /// </summary>
    public static IReadOnlyList<(double DropPercent, double MaxDurationMs)> GostStartDips { get; } =
        new (double, double)[] { (10.0, 1.0), (14.0, 5.0) };

    /// <summary>Наибольшие длительности переходного процесса и восстановления, мс.</summary>
    public static (double ProcessMs, double RecoveryMs) GostStartRecovery { get; } = (15.0, 40.0);
}
