/*
 * Computes generator-set trial statistics from time-ordered samples: when voltage and frequency
 * settle, summaries of a settled window, dips, overshoots and recovery after a load step, and the
 * planning of load-step sequences. SettledAt slides a window over the samples and accepts it
 * through HasGap and InBand. Steady and GostReadings summarize a chosen window. Transient builds
 * TransientStats with RecoveryIntoBand and ExitFromBand. The scans expect samples in ascending
 * TimeS, because several of them stop or return at the first matching time. Non-finite values are
 * dropped through Finite, so a quantity with no data comes out as NaN or null rather than zero.
 */
#pragma warning disable CS0618

namespace MivoNia.Core.Trials;

/// <summary>
/// Статистика опытов: окно установления 10 с, отклонения, коэффициент несимметрии, провалы, выбросы и восстановление.
/// </summary>
public static class TrialMath
{
    /// <summary>
    /// Default length, in seconds, of the window that must stay in band; SettledAt uses it when no
    /// windowS is passed.
    /// </summary>
    public const double SettleWindowS = 10.0;
    public const double DefaultVoltageBandPercent = 1.0;
    public const double DefaultFrequencyBandPercent = 0.5;
    /// <summary>
    /// Fraction of the power step that measured power must move away from the pre-step level before
    /// Transient treats the transient as started; for a 50 kW step that is 5 kW.
    /// </summary>
    public const double DetectionShare = 0.10;
    /// <summary>
    /// How far past the confirmed (or commanded) step time Transient keeps looking for that power
    /// shift before it falls back to that time.
    /// </summary>
    public const double DetectionLimitS = 2.0;
    /// <summary>
    /// Tolerance added to boundary comparisons, so that rounding in timestamps and readings does
    /// not flip an in/out or before/after decision.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>Максимальный разрыв между соседними секундными данными внутри окна установления.</summary>
    public const double SettleMaxGapS = 3.0;

    /// <summary>Разрыв между соседними отсчётами в окне переходного процесса.</summary>
    public const double TransientMaxGapS = 0.5;

    /// <summary>Окно относительного дрейфа, с.</summary>
    public const double DriftWindowS = 120.0;

    /// <summary>Окно считываний по ГОСТ 31540, 5.2: 5 мин нагрузки.</summary>
    public const double GostWindowS = 300.0;

    /// <summary>Чтение по ГОСТу задаётся одной минутой.</summary>
    public const double GostReadingS = 60.0;

    /// <summary>Стандартный ступенчатый сброс при остановке: не больше 25 % мощности.</summary>
    public const double DefaultStopDropPercent = 25.0;

    /// <summary>Время входа в установившийся режим.</summary>
    public static double? SettledAt(
        IReadOnlyList<TrialSample> seconds,
        double fromS,
        double ratedU,
        double ratedF,
        double voltageHalfBandPercent,
        double frequencyHalfBandPercent,
        double windowS = SettleWindowS)
    {
        // Half-bands in volts and hertz, for example 400 V at 1 % gives ±4 V; InBand measures them
        // around the window's own mean, not around the rated value.
        double uBand = ratedU * voltageHalfBandPercent / 100.0;
        double fBand = ratedF * frequencyHalfBandPercent / 100.0;
        int left = 0;
        // Samples before fromS are skipped; left then stays fixed, so no window is accepted until
        // windowS has elapsed since the first eligible sample.
        while (left < seconds.Count && seconds[left].TimeS < fromS - Epsilon) { left++; }
        // First sample within windowS of the current right end; it only moves forward, so the
        // whole scan is a single two-pointer pass.
        int admissibleLeft = left;
        for (int right = left; right < seconds.Count; right++)
        {
            double end = seconds[right].TimeS;
            // With end = 125 and windowS = 10, samples earlier than 115 drop out, so the window
            // covers 115…125.
            while (admissibleLeft < right && seconds[admissibleLeft].TimeS < end - windowS - Epsilon) { admissibleLeft++; }
            if (end - seconds[left].TimeS < windowS - Epsilon) { continue; }
            // The gap check starts one sample before the window (but never before left), so an
            // interval longer than SettleMaxGapS that ends at the window's first sample also
            // rejects it; for samples at 110 and 114 with the window starting at 114, the 4 s gap
            // counts.
            if (HasGap(seconds, Math.Max(left, admissibleLeft - 1), right)) { continue; }
            // Returns the time of the window's last sample, the moment the settled window is
            // complete, not its start; null if no window ever qualifies.
            if (InBand(seconds, admissibleLeft, right, uBand, fBand)) { return end; }
        }
        return null;
    }

    /// <summary>Наибольший разрыв между соседними секундными данными, начиная с момента.</summary>
    public static double LargestGapS(IReadOnlyList<TrialSample> samples, double fromS)
    {
        // Each interval belongs to its later sample, so the interval that straddles fromS is still
        // counted; fewer than two samples gives 0.
        double gap = 0;
        for (int index = 1; index < samples.Count; index++)
        {
            if (samples[index].TimeS >= fromS - Epsilon) { gap = Math.Max(gap, samples[index].TimeS - samples[index - 1].TimeS); }
        }
        return gap;
    }

    /// <summary>
    /// Checks every interval between consecutive samples from index from through to, and stops at
    /// the first one longer than SettleMaxGapS.
    /// </summary>
    private static bool HasGap(IReadOnlyList<TrialSample> seconds, int from, int to)
    {
        for (int index = from + 1; index <= to; index++)
        {
            if (seconds[index].TimeS - seconds[index - 1].TimeS > SettleMaxGapS + 1e-9) { return true; }
        }
        return false;
    }

    /// <summary>
    /// True when every sample in start…end is within the band of the window mean for each line
    /// voltage and for frequency, so the total spread can reach twice the band.
    /// </summary>
    private static bool InBand(IReadOnlyList<TrialSample> seconds, int start, int end, double voltageBand, double frequencyBand)
    {
        // If either end sample is DC, DirectInBand takes over; it needs every sample to be DC, so
        // a mixed window fails, and frequency is not tested there.
        if (seconds[start].IsDirect || seconds[end].IsDirect) { return DirectInBand(seconds, start, end, voltageBand); }
        // Средние по окну и проверка отклонения от них — без накопления списков на тысячах секундных кадров.
        Span<double> sum = stackalloc double[4];
        int count = end - start + 1;
        for (int index = start; index <= end; index++)
        {
            var sample = seconds[index];
            // A single non-finite reading rejects the window, so a window with missing data never
            // counts as settled; SettledAt then moves on to the next right end.
            if (!double.IsFinite(sample.Uab) || !double.IsFinite(sample.Ubc) || !double.IsFinite(sample.Uca) ||
                !double.IsFinite(sample.F)) { return false; }
            sum[0] += sample.Uab;
            sum[1] += sample.Ubc;
            sum[2] += sample.Uca;
            sum[3] += sample.F;
        }
        // Sums become means, in the order Uab, Ubc, Uca, F.
        for (int index = 0; index < 4; index++) { sum[index] /= count; }
        for (int index = start; index <= end; index++)
        {
            var sample = seconds[index];
            // With a mean Uab of 400 V and a band of 4 V, a sample at 404.5 V fails the window.
            if (Math.Abs(sample.Uab - sum[0]) > voltageBand + Epsilon ||
                Math.Abs(sample.Ubc - sum[1]) > voltageBand + Epsilon ||
                Math.Abs(sample.Uca - sum[2]) > voltageBand + Epsilon ||
                Math.Abs(sample.F - sum[3]) > frequencyBand + Epsilon) { return false; }
        }
        return true;
    }

    /// <summary>
    /// The same mean-centred test applied to Udc alone.
    /// </summary>
    private static bool DirectInBand(IReadOnlyList<TrialSample> seconds, int start, int end, double voltageBand)
    {
        double sum = 0;
        for (int index = start; index <= end; index++)
        {
            if (!seconds[index].IsDirect) { return false; }
            sum += seconds[index].Udc;
        }
        double mean = sum / (end - start + 1);
        for (int index = start; index <= end; index++)
        {
            if (Math.Abs(seconds[index].Udc - mean) > voltageBand + Epsilon) { return false; }
        }
        return true;
    }

    /// <summary>Средние и экстремумы по окну установления.</summary>
    public static SteadyStats Steady(IReadOnlyList<TrialSample> window, double ratedU, double ratedF)
    {
        // Per-phase mean, minimum and maximum of ULine over finite values; a phase with no finite
        // value gets NaN in all three.
        double[] meanU = new double[3];
        double[] minU = new double[3];
        double[] maxU = new double[3];
        for (int phase = 0; phase < 3; phase++)
        {
            var values = Finite(window, sample => sample.ULine(phase));
            meanU[phase] = Mean(values);
            minU[phase] = values.Count == 0 ? double.NaN : values.Min();
            maxU[phase] = values.Count == 0 ? double.NaN : values.Max();
        }
        // Фазные напряжения; пустая выборка даёт NaN, а не 0 В.
        var uphMean = new double[3];
        var uphMin = new double[3];
        var uphMax = new double[3];
        for (int phase = 0; phase < 3; phase++)
        {
            var values = Finite(window, sample => sample.PhaseVoltage(phase));
            uphMean[phase] = Mean(values);
            uphMin[phase] = values.Count == 0 ? double.NaN : values.Min();
            uphMax[phase] = values.Count == 0 ? double.NaN : values.Max();
        }
        // Finite phase-voltage means; PhaseUnbalanceV is their spread only when at least two
        // phases have data.
        var measured = uphMean.Where(double.IsFinite).ToArray();
        var fValues = Finite(window, sample => sample.F);
        double meanF = Mean(fValues);
        double minF = fValues.Count == 0 ? double.NaN : fValues.Min();
        double maxF = fValues.Count == 0 ? double.NaN : fValues.Max();
        double meanP = Mean(Finite(window, sample => sample.P));
        double meanQ = Mean(Finite(window, sample => sample.Q));
        // Apparent power from the mean P and Q; MeanPowerFactor divides by it only when it exceeds
        // Epsilon, and is NaN otherwise.
        double sApparent = Math.Sqrt(meanP * meanP + meanQ * meanQ);
        double voltageDeviation = double.NaN;
        for (int phase = 0; phase < 3; phase++)
        {
            if (!double.IsFinite(maxU[phase])) { continue; }
            // Half the spread in percent of rated: min 396, max 404, rated 400 gives 8 / 800 · 100
            // = 1 %. The largest over phases with data is kept, and it stays NaN if no phase has
            // data.
            double deviation = (maxU[phase] - minU[phase]) / (2.0 * ratedU) * 100.0;
            voltageDeviation = double.IsNaN(voltageDeviation) ? deviation : Math.Max(voltageDeviation, deviation);
        }
        var udcValues = Finite(window, sample => sample.Udc);
        var idcValues = Finite(window, sample => sample.Idc);
        double? udcFirst = null;
        double? udcLast = null;
        // DC first-minute and last-minute means are computed only when the span, counting the last
        // second inclusively (+1), reaches DriftWindowS; samples at 0…119 give 120 s.
        if (udcValues.Count > 0 && window[window.Count - 1].TimeS - window[0].TimeS + 1 >= DriftWindowS - 1e-9)
        {
            double first = window[0].TimeS;
            double last = window[window.Count - 1].TimeS;
            // The first minute is samples strictly before first + 60 s and the last minute is
            // samples strictly after last − 60 s; Nullable turns a NaN mean into null.
            udcFirst = Nullable(Mean(Finite(window.Where(sample => sample.TimeS < first + GostReadingS - Epsilon).ToList(), sample => sample.Udc)));
            udcLast = Nullable(Mean(Finite(window.Where(sample => sample.TimeS > last - GostReadingS + Epsilon).ToList(), sample => sample.Udc)));
        }
        // FrequencyDeviation is half the spread and FrequencyBand the full spread, both in percent
        // of rated, and both are NaN without frequency data; Count, StartS and EndS use the raw
        // window, including samples with non-finite readings.
        return new SteadyStats
        {
            Count = window.Count,
            StartS = window.Count == 0 ? double.NaN : window[0].TimeS,
            EndS = window.Count == 0 ? double.NaN : window[window.Count - 1].TimeS,
            MeanU = meanU,
            MinU = minU,
            MaxU = maxU,
            MeanF = meanF,
            MinF = minF,
            MaxF = maxF,
            MeanP = meanP,
            MeanQ = meanQ,
            MeanI = new[]
            {
                Mean(Finite(window, s => s.Ia)),
                Mean(Finite(window, s => s.Ib)),
                Mean(Finite(window, s => s.Ic)),
            },
            MeanPowerFactor = sApparent > Epsilon ? meanP / sApparent : double.NaN,
            MeanThdU = new[]
            {
                Mean(Finite(window, s => s.ThdUa)),
                Mean(Finite(window, s => s.ThdUb)),
                Mean(Finite(window, s => s.ThdUc)),
            },
            MeanThdI = new[]
            {
                Mean(Finite(window, s => s.ThdIa)),
                Mean(Finite(window, s => s.ThdIb)),
                Mean(Finite(window, s => s.ThdIc)),
            },
            VoltageDeviation = voltageDeviation,
            FrequencyDeviation = (maxF - minF) / (2.0 * ratedF) * 100.0,
            FrequencyBand = (maxF - minF) / ratedF * 100.0,
            Unbalance = Unbalance(meanU[0], meanU[1], meanU[2]),
            MeanUph = uphMean,
            MinUph = uphMin,
            MaxUph = uphMax,
            PhaseUnbalanceV = measured.Length >= 2 ? measured.Max() - measured.Min() : double.NaN,
            MeasuredPhases = window.Any(sample => sample.HasPhaseVoltages),
            MeanUdc = udcValues.Count == 0 ? null : udcValues.Average(),
            MinUdc = udcValues.Count == 0 ? null : udcValues.Min(),
            MaxUdc = udcValues.Count == 0 ? null : udcValues.Max(),
            MeanIdc = idcValues.Count == 0 ? null : idcValues.Average(),
            MinIdc = idcValues.Count == 0 ? null : idcValues.Min(),
            MaxIdc = idcValues.Count == 0 ? null : idcValues.Max(),
            UdcFirstMinute = udcFirst,
            UdcLastMinute = udcLast,
        };
    }

    /// <summary>Отсчёты по ГОСТ 31540, 5.2: считывания раз в минуту в окне 5 мин нагрузки.</summary>
    public static (double UPercent, double FPercent, int Count)? GostReadings(IReadOnlyList<TrialSample> window, double ratedU, double ratedF)
    {
        // Null for an empty window or a non-positive rating, which would otherwise be a divisor.
        if (window.Count == 0 || ratedU <= Epsilon || ratedF <= Epsilon) { return null; }
        double start = window[0].TimeS;
        double end = window[window.Count - 1].TimeS;
        double maxU = double.NaN;
        double maxF = double.NaN;
        int accepted = 0;
        // Five-minute blocks step from the first sample; a block is tried while its end, less 5 s
        // of slack, is no later than the last sample plus 1 s. A window of 0…296 tries t = 0 (295
        // ≤ 297) but not t = 300. Each block has six reading points, at t, t + 60, … t + 300.
        for (double t = start; t + GostWindowS - 5.0 <= end + 1.0 + Epsilon; t += GostWindowS)
        {
            var readings = new List<TrialSample>();
            // ГОСТ 31540, 5.2: считывания через одну минуту в окне 5 мин нагрузки.
            for (int reading = 0; reading * GostReadingS <= GostWindowS + 1e-9; reading++)
            {
                double point = t + reading * GostReadingS;
                // Takes the sample nearest each reading point within ±0.5 s; the nullable cast
                // makes FirstOrDefault yield null instead of a default sample when none is near.
                TrialSample? nearest = window
                    .Where(sample => Math.Abs(sample.TimeS - point) < 0.5 + 1e-9)
                    .OrderBy(sample => Math.Abs(sample.TimeS - point))
                    .Cast<TrialSample?>().FirstOrDefault();
                if (nearest is not null) { readings.Add(nearest.Value); }
            }
            // A block with fewer than two readings is neither evaluated nor counted in accepted.
            if (readings.Count < 2) { continue; }
            accepted++;
            for (int phase = 0; phase < 3; phase++)
            {
                // Half-spread of each phase over the readings, in percent of rated as in Steady;
                // maxU can stay NaN even when blocks were accepted, if no phase had two finite
                // readings.
                var values = readings.Select(sample => PhaseOf(sample, phase)).Where(double.IsFinite).ToList();
                if (values.Count < 2) { continue; }
                double u = (values.Max() - values.Min()) / (2.0 * ratedU) * 100.0;
                maxU = double.IsNaN(maxU) ? u : Math.Max(maxU, u);
            }
            var frequencies = readings.Select(sample => sample.F).Where(double.IsFinite).ToList();
            if (frequencies.Count >= 2)
            {
                double f = (frequencies.Max() - frequencies.Min()) / (2.0 * ratedF) * 100.0;
                maxF = double.IsNaN(maxF) ? f : Math.Max(maxF, f);
            }
        }
        // The result is the worst deviation over all accepted blocks, together with the number of
        // blocks used.
        return accepted == 0 ? null : (maxU, maxF, accepted);
    }

    /// <summary>Отклонение напряжения от минимальной до полной нагрузки, % номинального.</summary>
    public static double VoltageLoadChange(SteadyStats low, SteadyStats full, double ratedU)
    {
        // Largest half-difference of per-phase means between the two load points: 402 V and 398 V
        // at rated 400 gives 0.5 %. Phases with a NaN mean are skipped, and it is NaN if all are.
        double value = double.NaN;
        for (int phase = 0; phase < 3; phase++)
        {
            double step = Math.Abs(low.MeanU[phase] - full.MeanU[phase]) / (2.0 * ratedU) * 100.0;
            if (double.IsFinite(step)) { value = double.IsNaN(value) ? step : Math.Max(value, step); }
        }
        return value;
    }

    /// <summary>Разброс средних напряжений по всем точкам нагрузки, % номинального (полуразмах).</summary>
    public static double VoltageAllPoints(IEnumerable<SteadyStats> points, double ratedU)
    {
        // Materialized because the points are read once per phase; a phase with fewer than two
        // finite means is skipped.
        var list = points.ToList();
        double value = double.NaN;
        for (int phase = 0; phase < 3; phase++)
        {
            var means = list.Select(point => point.MeanU[phase]).Where(double.IsFinite).ToList();
            if (means.Count < 2) { continue; }
            double step = (means.Max() - means.Min()) / (2.0 * ratedU) * 100.0;
            value = double.IsNaN(value) ? step : Math.Max(value, step);
        }
        return value;
    }

    /// <summary>Статизм регулятора: (f_0 − f_п) / f_н · 100 %.</summary>
    public static double Droop(double noLoadF, double fullLoadF, double ratedF) =>
        (noLoadF - fullLoadF) / ratedF * 100.0;

    /// <summary>Переходный процесс после изменения нагрузки: провалы, выбросы, время восстановления.</summary>
    public static TransientStats Transient(TransientInput input)
    {
        var samples = input.Samples;
        // Reference level is the one second before the command, from CommandS − 1 inclusive to
        // CommandS exclusive; if that is empty, the first sample stands in as the reference.
        var before = samples.Where(sample => sample.TimeS >= input.CommandS - 1.0 - Epsilon && sample.TimeS < input.CommandS).ToList();
        if (before.Count == 0 && samples.Count > 0) { before = new List<TrialSample> { samples[0] }; }
        var initialU = new[]
        {
            Mean(Finite(before, s => s.Uab)),
            Mean(Finite(before, s => s.Ubc)),
            Mean(Finite(before, s => s.Uca)),
        };
        double initialF = Mean(Finite(before, s => s.F));
        double initialP = Mean(Finite(before, s => s.P));
        double deltaKw = input.ToKw - input.FromKw;
        // The sign of the planned step decides Up, which the Iso and Gost deviation methods later
        // read.
        bool up = deltaKw > 0.0;
        // Начало переходного процесса — когда мощность сместилась на долю ступени в её сторону.
        double? detected = null;
        // The confirmed step time takes precedence; the command time is used when there is no
        // confirmation.
        double beginS = input.ConfirmedS ?? input.CommandS;
        // Detection runs only for steps of at least 1 % of rated power and when a pre-step power
        // exists; otherwise the start stays at beginS.
        if (Math.Abs(deltaKw) >= input.RatedKw * 0.0100 && double.IsFinite(initialP))
        {
            var direction = (double)Math.Sign(deltaKw);
            // From 20 kW to 70 kW the step is 50 kW, so the demand is 5 kW. The first sample at or
            // after the command with P ≥ initialP + 5 marks the start, searched up to beginS + 2
            // s.
            double demand = Math.Abs(deltaKw) * DetectionShare;
            // Поиск ведётся от команды и ограничен сроком после подтверждения ступени.
            foreach (var sample in samples)
            {
                if (sample.TimeS < input.CommandS - Epsilon) { continue; }
                if (sample.TimeS > beginS + DetectionLimitS + Epsilon) { break; }
                if (!double.IsFinite(sample.P)) { continue; }
                if ((sample.P - initialP) * direction >= demand - Epsilon)
                {
                    detected = sample.TimeS;
                    break;
                }
            }
        }
        // Detected time if found, otherwise the confirmed or commanded time.
        double start = detected ?? beginS;
        // Выборка переходного процесса — от обнаруженного начала; отсчёты до него относятся к предыдущему режиму.
        var transient = samples.Where(sample => sample.TimeS >= start - Epsilon).ToList();

        var minU = new double[3];
        var maxU = new double[3];
        // Starts at 0 so the per-phase Math.Max accumulates; it becomes null once any phase never
        // recovers, and the later Max then keeps it null.
        double? outOfBand = 0.0;
        double? outOfBandExit = null;
        double halfBand = input.RatedU * input.VoltageHalfBandPercent / 100.0;
        // Any DC sample switches the whole transient to DC handling; line-voltage minima and
        // maxima are then NaN.
        bool direct = samples.Any(sample => sample.IsDirect);
        double? minDc = null, maxDc = null, initialDc = null, bandLowV = null, bandHighV = null;
        if (direct)
        {
            // Источник постоянного тока — одно напряжение U_dc вместо трёх линейных.
            Array.Fill(minU, double.NaN);
            Array.Fill(maxU, double.NaN);
            initialDc = Nullable(Mean(Finite(before, sample => sample.Udc)));
            var dcValues = Finite(transient, sample => sample.Udc);
            minDc = dcValues.Count == 0 ? null : dcValues.Min();
            maxDc = dcValues.Count == 0 ? null : dcValues.Max();
            // Зона допуска — заданная или ±полуполоса от установившегося U_dc.
            var (lowV, highV) = input.VoltageBandV ?? (input.FinalUdc - halfBand, input.FinalUdc + halfBand);
            bandLowV = lowV;
            bandHighV = highV;
            outOfBand = RecoveryIntoBand(transient, start, sample => sample.Udc, lowV, highV);
            outOfBandExit = ExitFromBand(transient, start, sample => sample.Udc, lowV, highV);
        }
        else
        {
            // Восстановление по каждому линейному напряжению; итог — наибольшее время.
            bool anyRecovered = false;
            for (int phase = 0; phase < 3; phase++)
            {
                var values = Finite(transient, sample => sample.ULine(phase));
                minU[phase] = values.Count == 0 ? double.NaN : values.Min();
                maxU[phase] = values.Count == 0 ? double.NaN : values.Max();
                // RecoveryTime gives NaN for a phase with no finite values, and such phases are
                // skipped; null means the phase never settled back, which makes outOfBand null.
                double? entry = RecoveryTime(transient, start, sample => sample.ULine(phase), input.FinalU[phase], halfBand);
                if (entry is not null && double.IsNaN(entry.Value)) { continue; }
                anyRecovered = true;
                outOfBand = entry is not null && outOfBand is not null ? Math.Max(outOfBand.Value, entry.Value) : null;
                double? exit = ExitTime(transient, start, sample => sample.ULine(phase), input.FinalU[phase], halfBand);
                // Across phases the earliest exit is kept, while for recovery the latest entry is
                // kept.
                if (exit is not null) { outOfBandExit = outOfBandExit is null ? exit : Math.Min(outOfBandExit.Value, exit.Value); }
            }
            // No phase had data, so recovery is unknown (NaN) rather than the initial 0.
            if (!anyRecovered) { outOfBand = double.NaN; }
        }

        // Фазные напряжения.
        var initialUph = new double[3];
        var minUph = new double[3];
        var maxUph = new double[3];
        for (int phase = 0; phase < 3; phase++)
        {
            initialUph[phase] = Mean(Finite(before, sample => sample.PhaseVoltage(phase)));
            var values = Finite(transient, sample => sample.PhaseVoltage(phase));
            minUph[phase] = values.Count == 0 ? double.NaN : values.Min();
            maxUph[phase] = values.Count == 0 ? double.NaN : values.Max();
        }

        // Frequency half-band in hertz, measured around FinalF for both recovery and exit.
        double halfBandF = input.RatedF * input.FrequencyHalfBandPercent / 100.0;
        var fValues = Finite(transient, sample => sample.F);
        double maxGap = 0.0;
        // Largest sample interval over the whole input, including samples before the start, in
        // milliseconds.
        for (int index = 1; index < samples.Count; index++)
        {
            maxGap = Math.Max(maxGap, (samples[index].TimeS - samples[index - 1].TimeS) * 1000.0);
        }
        // EndS falls back to start when there are no samples; FrequencyRecoveryS is fixed at 0 for
        // DC.
        return new TransientStats
        {
            Up = up,
            Detected = detected is not null,
            StartS = start,
            EndS = samples.Count == 0 ? start : samples[samples.Count - 1].TimeS,
            InitialU = initialU,
            InitialF = initialF,
            MinU = minU,
            MaxU = maxU,
            MinF = fValues.Count == 0 ? double.NaN : fValues.Min(),
            MaxF = fValues.Count == 0 ? double.NaN : fValues.Max(),
            // Напряжение и частота восстанавливаются независимо; для постоянного тока частота не оценивается.
            VoltageRecoveryS = outOfBand,
            FrequencyRecoveryS = direct ? 0.0 : RecoveryTime(transient, start, sample => sample.F, input.FinalF, halfBandF),
            // Момент первого выхода из зоны.
            VoltageExitS = outOfBandExit,
            FrequencyExitS = ExitTime(transient, start, sample => sample.F, input.FinalF, halfBandF),
            MaxGapMs = maxGap,
            InitialUph = initialUph,
            MinUph = minUph,
            MaxUph = maxUph,
            InitialUdc = initialDc,
            MinUdc = minDc,
            MaxUdc = maxDc,
            BandLowV = bandLowV,
            BandHighV = bandHighV,
        };
    }

    /// <summary>Момент первого выхода за пределы зоны target ± halfBand.</summary>
    public static double? ExitTime(IReadOnlyList<TrialSample> samples, double startS, Func<TrialSample, double> value, double target, double halfBand) =>
        ExitFromBand(samples, startS, value, target - halfBand, target + halfBand);

    /// <summary>Момент первого выхода за пределы зоны [low; high].</summary>
    public static double? ExitFromBand(IReadOnlyList<TrialSample> samples, double startS, Func<TrialSample, double> value, double low, double high)
    {
        // Time of the first finite sample outside [low; high], relative to startS and clamped at
        // 0, so samples earlier than startS give 0; null if the value never leaves the band.
        foreach (var sample in samples)
        {
            double current = value(sample);
            if (!double.IsFinite(current)) { continue; }
            if (Outside(current, low, high)) { return Math.Max(0.0, sample.TimeS - startS); }
        }
        return null;
    }

    /// <summary>Время восстановления в зону target ± halfBand.</summary>
    public static double? RecoveryTime(IReadOnlyList<TrialSample> samples, double startS, Func<TrialSample, double> value, double target, double halfBand) =>
        RecoveryIntoBand(samples, startS, value, target - halfBand, target + halfBand);

    /// <summary>Значение за пределами зоны с допуском.</summary>
    private static bool Outside(double value, double low, double high) => value < low - Epsilon || value > high + Epsilon;

    /// <summary>
    /// Returns NaN when there is no finite value, 0 when no value was ever outside, and null when
    /// the last finite value is outside (not recovered by the end). Otherwise it returns the time
    /// of the first finite sample after the last outside one, relative to startS; with start 10,
    /// last outside at 11.2 and next finite at 11.4, that is 1.4 s.
    /// </summary>
    public static double? RecoveryIntoBand(IReadOnlyList<TrialSample> samples, double startS, Func<TrialSample, double> value, double low, double high)
    {
        int? latestOutside = null;
        int? latestInside = null;
        for (int index = 0; index < samples.Count; index++)
        {
            double current = value(samples[index]);
            if (!double.IsFinite(current)) { continue; }
            // Despite its name this tracks the latest finite sample, in or out of band; comparing
            // it with latestOutside detects a record that ends out of band.
            latestInside = index;
            if (Outside(current, low, high)) { latestOutside = index; }
        }

        if (latestInside is null) { return double.NaN; }
        if (latestOutside is null) { return 0.0; }
        if (latestOutside == latestInside) { return null; }
        for (int index = latestOutside.Value + 1; index < samples.Count; index++)
        {
            if (!double.IsFinite(value(samples[index]))) { continue; }
            return Math.Max(0.0, samples[index].TimeS - startS);
        }
        return null;
    }

    /// <summary>Отклонение напряжения: при набросе — по наинизшей точке, при сбросе — по наивысшей, % номинального.</summary>
    public static double IsoVoltageDeviation(TransientStats stats, double ratedU)
    {
        // Percent of rated: a lowest value of 340 V at rated 400 gives −15 %.
        return stats.Up ? (stats.LowestU - ratedU) / ratedU * 100.0 : (stats.HighestU - ratedU) / ratedU * 100.0;
    }

    /// <summary>Отклонение частоты: при набросе — минимум от номинала, при сбросе — максимум от начальной.</summary>
    public static double IsoFrequencyDeviation(TransientStats stats, double ratedF)
    {
        // On a load rise the minimum is measured from rated; on a drop the maximum is measured
        // from the initial frequency; both are divided by rated.
        return stats.Up ? (stats.MinF - ratedF) / ratedF * 100.0 : (stats.MaxF - stats.InitialF) / ratedF * 100.0;
    }

    /// <summary>Отклонение по ГОСТ 31540, 5.2: только отрицательное при набросе, только положительное при сбросе;
    /// отсчитывается от значения до наброса.</summary>
    public static double GostDeviation(double extreme, double reference, bool up, double? basis = null)
    {
        // Basis defaults to the reference. Only the deviation in the step's expected direction is
        // kept: on a rise, 380 against 400 gives −5 %, and 410 gives 0.
        double deviation = (extreme - reference) / (basis ?? reference) * 100.0;
        return up ? Math.Min(0.0, deviation) : Math.Max(0.0, deviation);
    }

    /// <summary>Коэффициент несимметрии напряжений по обратной последовательности,
    /// %: K_U2 = √((1−√(3−6β))/(1+√(3−6β)))·100,
    /// β = (U_ab⁴+U_bc⁴+U_ca⁴)/(U_ab²+U_bc²+U_ca²)².</summary>
    public static double Unbalance(double uab, double ubc, double uca)
    {
        // NaN for any non-finite input or an all-zero set.
        if (!double.IsFinite(uab) || !double.IsFinite(ubc) || !double.IsFinite(uca)) { return double.NaN; }
        double sumOfSquares = uab * uab + ubc * ubc + uca * uca;
        if (sumOfSquares <= Epsilon) { return double.NaN; }
        double beta = (Math.Pow(uab, 4) + Math.Pow(ubc, 4) + Math.Pow(uca, 4)) / (sumOfSquares * sumOfSquares);
        // Max(0, …) keeps rounding from producing a negative under either root. Equal voltages
        // give β = 3U⁴ / 9U⁴ = 1/3, so root = 1 and the result is 0 %.
        double root = Math.Sqrt(Math.Max(0.0, 3.0 - 6.0 * beta));
        return Math.Sqrt(Math.Max(0.0, (1.0 - root) / (1.0 + root))) * 100.0;
    }

    /// <summary>
    /// Приведение напряжения к зажимам генератора с учётом падения в линии.
    /// Для трёхфазной линии с активно-индуктивной нагрузкой фазное падение ΔU_ф = I·(r·P/S + x·Q/S),
    /// линейное — √3·ΔU_ф. Для постоянного тока падение — 2·r·I.
    /// </summary>
    public static TrialSample ReduceToGenerator(TrialSample sample, double resistanceOhm, double reactanceOhm)
    {
        // DC drop counts both conductors: r = 0.05 Ω at 100 A adds 10 V; a non-finite Idc returns
        // the sample unchanged.
        if (sample.IsDirect)
        {
            if (!double.IsFinite(sample.Idc)) { return sample; }
            double dropDc = 2.0 * resistanceOhm * sample.Idc;
            double generatorDc = sample.Udc + dropDc;
            // TrialSample is a value type, so this edits a copy and the input stays unchanged.
            // Power is recomputed from the corrected voltage, in kW.
            var reducedDc = sample with { Udc = generatorDc, P = generatorDc * sample.Idc / 1000.0 };
            return reducedDc;
        }
        // The AC correction needs a finite mean current and an apparent power above Epsilon;
        // otherwise the sample is returned unchanged.
        double current = sample.MeanCurrent;
        double apparent = sample.S;
        if (!double.IsFinite(current) || !double.IsFinite(apparent) || apparent <= Epsilon) { return sample; }
        // P/S and Q/S serve as cos φ and sin φ: I = 100 A, r = 0.1 Ω, x = 0.05 Ω, P/S = 0.8 and
        // Q/S = 0.6 give a phase drop of 11 V and a line drop of about 19.05 V.
        double phaseDrop = current * (resistanceOhm * sample.P / apparent + reactanceOhm * sample.Q / apparent);
        double lineDrop = Math.Sqrt(3.0) * phaseDrop;
        var generator = sample.WithVoltages(sample.Uab + lineDrop, sample.Ubc + lineDrop, sample.Uca + lineDrop)
            with { Ua = sample.Ua + phaseDrop, Ub = sample.Ub + phaseDrop, Uc = sample.Uc + phaseDrop };
        return generator;
    }

    /// <summary>Пакетное приведение отсчётов к зажимам генератора по параметрам линии.</summary>
    public static IReadOnlyList<TrialSample> ReduceToGenerator(IReadOnlyList<TrialSample> samples, CableLine? line)
    {
        // Without a valid line the same list instance is returned; otherwise a new list is built.
        if (line is null || !line.IsValid) { return samples; }
        double resistance = line.ResistanceOhm;
        double reactance = line.ReactanceOhm;
        return samples.Select(sample => ReduceToGenerator(sample, resistance, reactance)).ToList();
    }

    /// <summary>Стабильность: средние мощности, коэффициента мощности и частоты
    /// и наибольшие отклонения от них, % средней.</summary>
    public static StabilityStats Stability(IReadOnlyList<TrialSample> window)
    {
        // Deviations are percentages of each mean, and NaN where a mean is missing or near zero.
        var pValues = Finite(window, sample => sample.P);
        var cosValues = Finite(window, sample => sample.PowerFactor);
        var fValues = Finite(window, sample => sample.F);
        double meanP = Mean(pValues);
        double meanCos = Mean(cosValues);
        double meanF = Mean(fValues);
        return new StabilityStats(
            meanP, meanCos, meanF,
            MaxDeviation(pValues, meanP),
            MaxDeviation(cosValues, meanCos),
            MaxDeviation(fValues, meanF));
    }

    /// <summary>Количество кадров, выходящих за заданный предел от средней.</summary>
    public static int CountBeyond(IReadOnlyList<TrialSample> window, Func<TrialSample, double> value, double mean, double limitPercent)
    {
        // A missing or near-zero mean counts nothing; non-finite samples are never counted.
        if (!double.IsFinite(mean) || Math.Abs(mean) <= Epsilon) { return 0; }
        return window.Count(sample =>
        {
            double current = value(sample);
            return double.IsFinite(current) && Math.Abs(current - mean) / Math.Abs(mean) * 100.0 > limitPercent + Epsilon;
        });
    }

    /// <summary>Процент отклонения средней мощности от заданной.</summary>
    public static double LoadDeviationPercent(double meanKw, double targetKw) =>
        targetKw <= Epsilon ? double.NaN : (meanKw - targetKw) / targetKw * 100.0;

    /// <summary>Отклонение фактической ступени от заданной, % заданной; null — в пределах допуска.</summary>
    public static LoadDeviation? StepDeviation(
        IReadOnlyList<TrialSample> samples, double commandS, double planned, double tolerancePercent,
        Func<TrialSample, double> load, string unit = "кВт", string clause = "ГОСТ 31540, 5.13")
    {
        // Null on an empty record or a planned step of about zero, which is the divisor.
        if (samples.Count == 0 || Math.Abs(planned) <= 1e-6) { return null; }
        // Before is the second preceding the command; after is the last second of the record.
        var before = samples
            .Where(sample => sample.TimeS < commandS && sample.TimeS >= commandS - 1.0)
            .Select(load).Where(double.IsFinite).ToList();
        double last = samples[samples.Count - 1].TimeS;
        var after = samples.Where(sample => sample.TimeS >= last - 1.0).Select(load).Where(double.IsFinite).ToList();
        if (before.Count == 0 || after.Count == 0) { return null; }
        double delta = after.Average() - before.Average();
        // Dividing by |planned| keeps the sign meaningful for negative steps: planned 50 with
        // actual 45 gives −10 %, and planned −50 with actual −45 gives +10 %.
        double percent = (delta - planned) / Math.Abs(planned) * 100.0;
        return Math.Abs(percent) > tolerancePercent + Epsilon
            ? new LoadDeviation(planned, delta, percent, tolerancePercent, true, unit, clause)
            : null;
    }

    /// <summary>Допустим ли скачок нагрузки при заданных предельных шагах.</summary>
    public static bool JumpAllowed(double fromPercent, double toPercent, double maxUpPercent, double maxDownPercent)
    {
        // Equal levels count as an upward step of 0 and are always allowed.
        return toPercent >= fromPercent ? toPercent - fromPercent <= maxUpPercent + Epsilon : fromPercent - toPercent <= maxDownPercent + Epsilon;
    }

    /// <summary>Разбивка перехода на ступени с учётом уровней, заявленных производителем.</summary>
    public static IReadOnlyList<double> SplitTransition(
        double fromPercent,
        double toPercent,
        double maxUpPercent,
        double maxDownPercent,
        IReadOnlyList<double> manufacturerLevels)
    {
        // Returns the intermediate and final levels, excluding the starting level; the list is
        // empty when from and to coincide.
        var steps = new List<double>();
        if (Math.Abs(toPercent - fromPercent) <= Epsilon) { return steps; }

        var ordered = new List<double>();
        // Manufacturer levels strictly between the endpoints are inserted only on upward
        // transitions.
        if (toPercent > fromPercent)
        {
            ordered.AddRange(manufacturerLevels
                .Where(level => level > fromPercent + Epsilon && level < toPercent - Epsilon)
                .Order());
        }
        ordered.Add(toPercent);

        double current = fromPercent;
        foreach (double target in ordered)
        {
            double limit = target > current ? maxUpPercent : maxDownPercent;
            // A non-positive limit means no limit, so the move is done in one step.
            if (limit <= Epsilon) { limit = 100.0; }
            // Going from 0 to 70 with a limit of 25: 2.8 rounds up to 3 pieces, giving 23.33,
            // 46.67 and 70. The Epsilon keeps an exact 75 / 25 at 3 pieces rather than 4.
            int pieces = (int)Math.Ceiling(Math.Abs(target - current) / limit - Epsilon);
            for (int piece = 1; piece < pieces; piece++)
            {
                steps.Add(current + (target - current) * piece / pieces);
            }
            steps.Add(target);
            current = target;
        }
        return steps;
    }

    /// <summary>Предельный сброс ступени при остановке: из паспорта агрегата (не более 100 %)
    /// или стандартные 25 %, если в паспорте не задан.</summary>
    public static double StopDropPercent(GensetPassport passport, out bool fromPassport)
    {
        // A non-finite or non-positive passport value falls back to 25 % with fromPassport false;
        // a passport value is capped at 100.
        double documented = passport.MaxStepDownPercent;
        fromPassport = double.IsFinite(documented) && documented > 0.0;
        return fromPassport ? Math.Min(documented, 100.0) : DefaultStopDropPercent;
    }

    /// <summary>
    /// Descends to 0 with no intermediate manufacturer levels: from 100 with a 25 % limit gives 75,
    /// 50, 25, 0; a start at or below 0 gives nothing.
    /// </summary>
    public static IReadOnlyList<double> StopLevels(double fromPercent, double maxDropPercent) =>
        fromPercent <= Epsilon
            ? Array.Empty<double>()
            : SplitTransition(fromPercent, 0.0, 100.0, maxDropPercent, Array.Empty<double>());

    /// <summary>
    /// Keeps the input order and skips non-finite values.
    /// </summary>
    private static List<double> Finite(IReadOnlyList<TrialSample> samples, Func<TrialSample, double> value)
    {
        var result = new List<double>(samples.Count);
        foreach (var sample in samples)
        {
            double current = value(sample);
            if (double.IsFinite(current)) { result.Add(current); }
        }

        return result;
    }

    /// <summary>
    /// NaN for an empty list, so callers can tell missing data from a real zero.
    /// </summary>
    private static double Mean(List<double> values) => values.Count == 0 ? double.NaN : values.Average();

    private static double? Nullable(double value) => double.IsFinite(value) ? value : null;

    /// <summary>
    /// Largest absolute deviation in percent of |mean|; NaN when the mean cannot serve as a
    /// divisor.
    /// </summary>
    private static double MaxDeviation(List<double> values, double mean)
    {
        if (values.Count == 0 || !double.IsFinite(mean) || Math.Abs(mean) <= Epsilon) { return double.NaN; }
        return values.Max(value => Math.Abs(value - mean)) / Math.Abs(mean) * 100.0;
    }

    /// <summary>
    /// Any index other than 0 or 1 yields Uca.
    /// </summary>
    internal static double PhaseOf(TrialSample sample, int phase)
    {
        switch (phase)
        {
            case 0: return sample.Uab;
            case 1: return sample.Ubc;
            default: return sample.Uca;
        }
    }
}
