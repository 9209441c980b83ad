using MivoNia.Core.Model;

namespace MivoNia.Core.Health;

/// <summary>Status of a step by its fraction of the nominal power.</summary>
public static class HealthMath
{
    /// <summary>Below this fraction — the power is not applied (or almost not).</summary>
    public const double NoPowerBelow = 0.300;

    /// <summary>The drop in delivered power that counts against a step's history.</summary>
    public const double HistoryDrop = 0.05;

    /// <summary>The widest a meter's voltage may swing within one window, as a fraction of the nominal.</summary>
    public const double MaxVoltageSpread = 0.03;

    /// <summary>The strictest noise tolerated — of the nominal power of the step's load.</summary>
    public const double MaxNoise = 0.03;

    /// <summary>Fewest meter samples a step window will be judged from.</summary>
    public const int MinSamples = 2;

    /// <summary>How far a meter's voltage may drift from the nominal before its window is discarded.</summary>
    public const double VoltageTolerance = 0.15;

    /// <summary>
    /// The status for a measured ratio, judged against the default tolerance.
    /// </summary>
    public static StepHealthStatus Status(double ratio) => Status(ratio, StepTolerance.Default);

    public static StepHealthStatus Status(double ratio, StepTolerance tolerance)
    {
        // This is checked first, so a ratio below 0.3 reads as no power even if the tolerance's
        // low bound is under 0.3.
        if (ratio < NoPowerBelow)
            return StepHealthStatus.NoPower;
        // The 1e-9 lets a ratio that lands on a bound through rounding still count as normal.
        if (ratio < tolerance.Low - 1e-9)
            return StepHealthStatus.Reduced;
        if (ratio > tolerance.High + 1e-9)
            return StepHealthStatus.Above;
        return StepHealthStatus.Normal;
    }

    /// <summary>Whether a status calls for attention — reduced, none, or above nominal.</summary>
    public static bool IsBad(this StepHealthStatus status) =>
        status is StepHealthStatus.Reduced or StepHealthStatus.NoPower or StepHealthStatus.Above;

    /// <summary>How a status reads in text.</summary>
    public static string ToText(this StepHealthStatus status)
    {
        return status switch
        {
            StepHealthStatus.Normal => "норма",
            StepHealthStatus.Reduced => "снижена",
            StepHealthStatus.NoPower => "нет мощности",
            StepHealthStatus.Above => "выше номинала",
            _ => "нет измерений",
        };
    }

    /// <summary>The nominal frequency a reading sits close to — 50, 60 or 400 Hz — or none.</summary>
    public static double? NominalFrequency(double measured)
    {
        if (!double.IsFinite(measured) || measured <= 0)
            return null;
        double nearest = Frequencies.MinBy(nominal => Math.Abs(Math.Log(measured / nominal)));
        return Math.Abs(measured / nearest - 1) <= 0.10 ? nearest : null;
    }

    /// <summary>The frequencies a line is run at.</summary>
    public static IReadOnlyList<double> Frequencies { get; } = [50, 60, 400];

    /// <summary>
    /// Reduces power measured at <paramref name="voltage"/> to what it would be at the
    /// <paramref name="nominal"/> voltage.
    /// </summary>
    public static double Reduce(double power, double voltage, double nominal)
    {
        // Power through a fixed impedance goes as the square of the voltage. For example, 2 kW at
        // 210 V on a 230 V nominal gives 2 × (230/210)² ≈ 2.40 kW.
        double ratio = nominal / voltage;
        return power * ratio * ratio;
    }

    /// <summary>
    /// Reduces power measured away from the step's nominal frequency to what it would draw there, for
    /// <paramref name="kind"/> of load — leaving it unchanged for active loads, where frequency does not
    /// bear on it.
    /// </summary>
    public static double ReduceFrequency(double power, LoadKind kind, double frequency, double nominal)
    {
        // Inductive reactive power falls as frequency rises and capacitive reactive power rises
        // with it, so each is scaled back. For example, an inductive 10 kvar at 51 Hz on 50 Hz
        // nominal becomes 10.2.
        return kind switch
        {
            LoadKind.Inductive => power * frequency / nominal,
            LoadKind.Capacitive => power * nominal / frequency,
            _ => power,
        };
    }

    /// <summary>
    /// What a step is rated to draw — an active step the active power set for it, the rest the magnitude
    /// of the reactive power set for it.
    /// </summary>
    public static double Expected(LoadInputModel input, int step) =>
        input.StepKinds[step] == LoadKind.Active ? input.StepActiveW[step] / 1000.0 : Math.Abs(input.StepReactiveVar[step]) / 1000.0;

    /// <summary>The sign linking a measured change to a switch.</summary>
    public static int Sign(LoadKind kind, bool switchedOn) => (switchedOn ? 1 : -1) * (kind == LoadKind.Capacitive ? -1 : 1);

    /// <summary>
    /// How many of a step's parallel <paramref name="elements"/> are faulty when it delivers
    /// <paramref name="ratio"/> of its nominal power — as a range (e.g. <c>3 из 10</c>, <c>3–5
    /// из 10</c>), since one reading cannot mark an element out individually. Null when there is nothing
    /// to word.
    /// </summary>
    /// <param name="baseline">
    /// The trusted reading the step is normally taken at. When it lies within the tolerance, the step is
    /// judged against a band of 3 % around it instead of the tolerance.
    /// </param>
    public static string? MissingElements(double ratio, int elements, StepTolerance tolerance, double? baseline = null)
    {
        if (elements <= 0 || !double.IsFinite(ratio) || ratio < 0)
            return null;
        double low, high;
        // A baseline outside the tolerance is ignored. For a baseline of 0.98, the band is
        // 0.9506–1.0094.
        if (baseline is { } trusted && trusted >= tolerance.Low && trusted <= tolerance.High)
        {
            low = trusted * 0.97;
            high = trusted * 1.03;
        }
        else
        {
            low = tolerance.Low;
            high = tolerance.High;
        }
        int slack = Math.Clamp((int)Math.Ceiling(elements * ratio / high - 1e-9), 0, elements);
        int alive = Math.Clamp((int)Math.Floor(elements * ratio / low + 1e-9), 0, elements);
        // A band too narrow to hold any whole count leaves the lower count above the upper one, so
        // both collapse to the nearest whole count.
        if (slack > alive)
            slack = alive = Math.Clamp((int)Math.Round(elements * ratio), 0, elements);
        int reported = elements - alive, stopped = elements - slack;
        int failed = reported;
        // When the step could be fully working, there is nothing to report.
        if (stopped <= 0)
            return null;
        // A possible failure is never reported as zero failed.
        failed = Math.Max(1, failed);
        return failed == stopped ? $"{failed} из {elements}" : $"{failed}–{stopped} из {elements}";
    }

    /// <summary>
    /// Judge one step from the samples of a window before the applying and of a window after.
    /// <para>
    /// The noise is estimated from the data itself — the spread of the samples in each window combined
    /// from how many there are and how many distinct readings appear — and the result is refused if that
    /// noise is not under 3 % of the nominal power of the step's load, or if the applying shows a
    /// meaningful change in the other direction.
    /// </para>
    /// </summary>
    public static HealthEvaluation Evaluate(
        IReadOnlyList<HealthSample> before,
        IReadOnlyList<HealthSample> after,
        double expected,
        int sign,
        double nominalVoltage,
        LoadKind kind,
        DateTimeOffset time,
        bool switchedOn)
    {
        string? rejection = null;
        HealthMath.HealthData? data = null;
        // Written as a negation so that NaN is refused too.
        if (!(expected > 0))
            rejection = "номинальная мощность ступени не задана";
        else if (!(nominalVoltage > 0))
            rejection = "не задано номинальное напряжение ступеней";
        else if (before.Count < MinSamples || after.Count < MinSamples)
            rejection = "мало отсчётов измерителей в окнах";
        else
        {
            // Voltage is checked before spread, so a window off nominal is refused as off nominal
            // even if it is also unsteady.
            double voltageBefore = before.Average(sample => sample.Voltage);
            double voltageAfter = after.Average(sample => sample.Voltage);
            if (Math.Abs(voltageBefore / nominalVoltage - 1) > VoltageTolerance || Math.Abs(voltageAfter / nominalVoltage - 1) > VoltageTolerance)
                rejection = $"напряжение далеко от номинального {nominalVoltage.ToString("0.###", TextFormat.Culture)} В";
            else if (Spread(before) > MaxVoltageSpread * nominalVoltage || Spread(after) > MaxVoltageSpread * nominalVoltage)
                rejection = "напряжение в окне меняется больше 3 % номинального";
            else
            {
                double frequency = 0;
                double? nominalFrequency = null;
                // Only reactive loads read frequency. Active loads leave it at 0 in the result and
                // skip the frequency reduction.
                if (LoadKinds.IsReactive(kind))
                {
                    frequency = before.Concat(after).Average(sample => sample.Frequency);
                    nominalFrequency = NominalFrequency(frequency);
                    if (nominalFrequency is null)
                        rejection = "частота не похожа на стандартную (50, 60, 400 Гц)";
                }
                if (rejection is null)
                {
                    double NominalPower(HealthSample sample)
                    {
                        double power = Reduce(sample.Power, sample.Voltage, nominalVoltage);
                        return nominalFrequency is { } nominal ? ReduceFrequency(power, kind, sample.Frequency, nominal) : power;
                    }
                    double[] samplesBefore = before.Select(NominalPower).ToArray(), samplesAfter = after.Select(NominalPower).ToArray();
                    // This combines the standard errors of the two window means. Dividing by the
                    // number of runs of unequal consecutive samples, not by the count, keeps a
                    // meter that repeats one reading from making the noise look smaller.
                    double noise = Math.Sqrt(Variance(samplesBefore) / Distinct(before) + Variance(samplesAfter) / Distinct(after));
                    if (!double.IsFinite(noise))
                        rejection = "нечисловые показания измерителя";
                    else if (noise > MaxNoise * expected)
                        rejection = "шум мощности больше 3 % номинальной мощности ступени";
                    else
                    {
                        // The ratio is built from the reduced change. The raw change on the next
                        // line is only reported.
                        double reduced = (samplesAfter.Average() - samplesBefore.Average()) * sign;
                        double measured = (after.Average(sample => sample.Power) - before.Average(sample => sample.Power)) * sign;
                        double ratio0 = reduced / expected;
                        if (!double.IsFinite(ratio0))
                            rejection = "нечисловые показания измерителя";
                        else if (ratio0 < -Math.Max(0.1, 3 * noise / expected))
                            rejection = "мощность изменилась в другую сторону";
                        else
                            data = new HealthMath.HealthData(measured, reduced, expected, (voltageBefore + voltageAfter) / 2, nominalVoltage, frequency);
                    }
                }
            }
        }
        return data is null
            ? HealthEvaluation.Reject(rejection ?? "мало отсчётов измерителей в окнах")
            : new HealthEvaluation(new StepHealthMeasurement
            {
                Time = time,
                On = switchedOn,
                Measured = Math.Max(0, data.Value.Measured),
                Reduced = Math.Max(0, data.Value.Reduced),
                Expected = data.Value.Expected,
                Ratio = Math.Max(0, data.Value.Reduced / data.Value.Expected),
                Voltage = data.Value.Voltage,
                NominalVoltage = data.Value.NominalVoltage,
                Frequency = data.Value.Frequency,
            }, null);
    }

    /// <summary>
    /// The change a step makes, from the samples of a window before the applying and of a window after,
    /// or why it cannot be found.
    /// <para>
    /// The noise is estimated from the data itself — the spread of the samples in each window combined
    /// from how many there are and how many distinct readings appear — and the result is refused if that
    /// noise is not under 3 % of the nominal power of the step's load.
    /// </para>
    /// </summary>
    public static (HealthDelta? Delta, string? Reason) Delta(
        IReadOnlyList<HealthSample> before,
        IReadOnlyList<HealthSample> after,
        double expected,
        double nominalVoltage,
        LoadKind kind)
    {
        string? rejection = null;
        HealthMath.IncrementData? data = null;
        if (!(expected > 0))
            rejection = "номинальная мощность ступеней не задана";
        else if (!(nominalVoltage > 0))
            rejection = "не задано номинальное напряжение ступеней";
        else if (before.Count < MinSamples || after.Count < MinSamples)
            rejection = "мало отсчётов измерителей в окнах";
        else
        {
            double voltageBefore = before.Average(sample => sample.Voltage);
            double voltageAfter = after.Average(sample => sample.Voltage);
            if (Math.Abs(voltageBefore / nominalVoltage - 1) > VoltageTolerance || Math.Abs(voltageAfter / nominalVoltage - 1) > VoltageTolerance)
                rejection = $"напряжение далеко от номинального {nominalVoltage.ToString("0.###", TextFormat.Culture)} В";
            else if (Spread(before) > MaxVoltageSpread * nominalVoltage || Spread(after) > MaxVoltageSpread * nominalVoltage)
                rejection = "напряжение в окне меняется больше 3 % номинального";
            else
            {
                double frequency = 0;
                double? nominalFrequency = null;
                if (LoadKinds.IsReactive(kind))
                {
                    frequency = before.Concat(after).Average(sample => sample.Frequency);
                    nominalFrequency = NominalFrequency(frequency);
                    if (nominalFrequency is null)
                        rejection = "частота не похожа на стандартную (50, 60, 400 Гц)";
                }
                if (rejection is null)
                {
                    double NominalPower(HealthSample sample)
                    {
                        double power = Reduce(sample.Power, sample.Voltage, nominalVoltage);
                        return nominalFrequency is { } nominal ? ReduceFrequency(power, kind, sample.Frequency, nominal) : power;
                    }
                    double[] samplesBefore = before.Select(NominalPower).ToArray(), samplesAfter = after.Select(NominalPower).ToArray();
                    double noise = Math.Sqrt(Variance(samplesBefore) / Distinct(before) + Variance(samplesAfter) / Distinct(after));
                    if (!double.IsFinite(noise))
                        rejection = "нечисловые показания измерителя";
                    else if (noise > MaxNoise * expected)
                        rejection = "шум мощности больше 3 % номинальной мощности ступеней";
                    else
                    {
                        // Unlike Evaluate, the sign depends only on the kind, not the switching
                        // direction, and no opposite-direction check is made, so a negative change
                        // is returned as it is.
                        int sign = kind == LoadKind.Capacitive ? -1 : 1;
                        double reduced = (samplesAfter.Average() - samplesBefore.Average()) * sign;
                        double measured = (after.Average(sample => sample.Power) - before.Average(sample => sample.Power)) * sign;
                        data = !double.IsFinite(reduced) || !double.IsFinite(measured)
                            ? null
                            : new HealthMath.IncrementData(measured, reduced, (voltageBefore + voltageAfter) / 2, frequency);
                    }
                }
            }
        }
        return (data is { } value
            ? new HealthDelta(value.Reduced, value.Measured, value.Voltage, value.Frequency)
            : null, data is null ? rejection ?? "нечисловые показания измерителя" : null);
    }

    /// <summary>
    /// Empty windows would throw here. Callers reach this only after the MinSamples check.
    /// </summary>
    private static double Spread(IReadOnlyList<HealthSample> samples) => samples.Max(sample => sample.Voltage) - samples.Min(sample => sample.Voltage);

    private static double Variance(IReadOnlyList<double> values)
    {
        // With fewer than two values, the sample variance (n−1 divisor) is undefined, so it is
        // taken as no spread.
        if (values.Count < 2)
            return 0;
        double mean = values.Average();
        return values.Sum(value => (value - mean) * (value - mean)) / (values.Count - 1);
    }

    private static int Distinct(IReadOnlyList<HealthSample> samples)
    {
        // Starts at one run, since every window has at least MinSamples samples by the time this
        // is called.
        int count = 1;
        for (int step = 1; step < samples.Count; step++)
            if (samples[step] != samples[step - 1])
                count++;
        return count;
    }

    private readonly record struct HealthData(double Measured, double Reduced, double Expected, double Voltage, double NominalVoltage, double Frequency);

    private readonly record struct IncrementData(double Measured, double Reduced, double Voltage, double Frequency);
}
