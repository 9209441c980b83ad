using System.Globalization;

namespace MivoNia.Simulation;

/// <summary>
/// Settings of a DC source feeding a controller input: a profile preset (<see cref="For"/>) for the time model
/// (<see cref="DcSourceModel"/>). The model covers droop under load, a dip on a load step with recovery, noise,
/// a current limit and the meter readout lag; <see cref="DcSourceSample.Limited"/> marks the current limit.
/// <see cref="DcSourceProfile.Battery"/> models a lead-acid battery instead: element EMF by state of charge,
/// internal resistance of the elements and ampere-hour discharge from <see cref="CapacityAh"/>; near the end of
/// the discharge the element EMF drops ("the knee"); <see cref="DcSourceModel.Recharge"/> recharges it.
/// </summary>
public sealed record DcSourceSettings
{
    /// <summary>
    /// Picks the time model: Battery runs the battery branch of Step and every other profile runs
    /// the supply branch. Nominal gets the preset's zero droop and zero dip.
    /// </summary>
    public DcSourceProfile Profile { get; init; }

    /// <summary>Setpoint, V.</summary>
    public double SetpointV { get; init; } = 28.5;

    /// <summary>Rated current, A.</summary>
    public double RatedCurrentA { get; init; } = 400;

    /// <summary>
    /// Above this current Step clamps the current and lowers the voltage to limit/G. The battery
    /// branch ignores it.
    /// </summary>
    public double CurrentLimitA { get; init; } = 1000;

    /// <summary>Droop at the rated current, % of the setpoint.</summary>
    public double RegulationPercent { get; init; }

    /// <summary>Source resistance above the rated current, Ohm.</summary>
    public double OverloadResistanceOhm { get; init; }

    /// <summary>Dip on a load step of the rated current, % of the setpoint.</summary>
    public double DipPercent { get; init; }

    /// <summary>Recovery time after a load step, s.</summary>
    public double RecoveryS { get; init; } = 0.2;

    /// <summary>
    /// Noise amplitude, % of the setpoint. Each sample adds uniform noise within ± this share.
    /// </summary>
    public double NoisePercent { get; init; } = 0.05;

    /// <summary>Meter readout lag, s.</summary>
    public double MeterLagS { get; init; } = 0.04;

    /// <summary>Number of elements of a battery.</summary>
    public int CellCount { get; init; } = 12;

    /// <summary>Battery capacity, Ah, for the ampere-hour discharge.</summary>
    public double CapacityAh { get; init; } = 13.2;

    /// <summary>Internal resistance of an element, Ohm.</summary>
    public double CellResistanceOhm { get; init; } = 0.0003;

    /// <summary>Initial state of charge of a battery, share of <see cref="CapacityAh"/>.</summary>
    public double InitialCharge { get; init; } = 1;

    /// <summary>Source settings for a profile.</summary>
    /// <param name="setpointV">setpoint, V.</param>
    /// <param name="ratedCurrentA">rated current, A.</param>
    public static DcSourceSettings For(DcSourceProfile profile, double setpointV = 28.5, double ratedCurrentA = 400) => profile switch
    {
        DcSourceProfile.Battery => new()
        {
            Profile = profile, SetpointV = 24, RatedCurrentA = ratedCurrentA,
            NoisePercent = 0.03,
        },
        DcSourceProfile.Regulated => new()
        {
            Profile = profile, SetpointV = setpointV, RatedCurrentA = ratedCurrentA,
            CurrentLimitA = ratedCurrentA * 2.5, RegulationPercent = 0.4,
            OverloadResistanceOhm = setpointV * 0.00007, DipPercent = 8, RecoveryS = 0.15, NoisePercent = 0.05,
        },
        DcSourceProfile.Weak => new()
        {
            Profile = profile, SetpointV = setpointV, RatedCurrentA = ratedCurrentA,
            CurrentLimitA = ratedCurrentA * 1.1, RegulationPercent = 4, OverloadResistanceOhm = setpointV * 0.0007,
            DipPercent = 25, RecoveryS = 1.5, NoisePercent = 0.4,
        },
        _ => new() { Profile = profile, SetpointV = setpointV, RatedCurrentA = ratedCurrentA },
    };

    /// <summary>Source name for the demo description.</summary>
    public static string Caption(DcSourceProfile profile) => profile switch
    {
        DcSourceProfile.Regulated => "Источник 28,5 В — проходит ГОСТ Р 54073",
        DcSourceProfile.Weak => "Слабый источник — не проходит",
        DcSourceProfile.Battery => "Аккумуляторная батарея (свинцово-кислотная)",
        _ => "Номинальное напряжение комплекта (без источника)",
    };

    /// <summary>
    /// Readable text of these settings. Numbers are formatted with the current culture.
    /// </summary>
    public string Describe() => Profile switch
    {
        DcSourceProfile.Nominal => "Напряжение — номинальное напряжение комплекта Щ01П с небольшим шумом, ток — по нагрузке.",
        DcSourceProfile.Battery =>
            $"{CellCount} эл. × 2 В, ёмкость модели {Format(CapacityAh)} А·ч, внутреннее сопротивление элемента {Format(CellResistanceOhm * 1000)} мОм; напряжение элемента — по степени заряда, в конце разряда — «колено».",
        _ =>
            $"Уставка {Format(SetpointV)} В, I ном {Format(RatedCurrentA)} А, ограничение {Format(CurrentLimitA)} А; наклон {Format(RegulationPercent)} %, " +
            $"провал на скачок I ном {Format(DipPercent)} %, восстановление ≈ {Format(RecoveryS)} с; показания Щ01П — с запаздыванием " +
            $"≈ {Format(MeterLagS * 1000)} мс.",
    };

    /// <summary>
    /// Up to two decimals, with the culture's separator: 13.2 shows as "13.2" or "13,2".
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}

/// <summary>A sample of the DC source: meter readings and true values.</summary>
public readonly record struct DcSourceSample(double MeterV, double MeterA, double TrueV, double TrueA, bool Limited);

/// <summary>The time model of a DC source.</summary>
public sealed class DcSourceModel
{
    public DcSourceModel(DcSourceSettings settings, Random random)
    {
        Settings = settings;
        this.random = random;
        Charge = settings.InitialCharge;
    }

    public DcSourceSettings Settings { get; }

    /// <summary>State of charge of the battery, share of the capacity (discharges down to <see cref="MinCharge"/>).</summary>
    public double Charge { get; private set; } = 1;

    /// <summary>Full recharge of the battery.</summary>
    public void Recharge() => Charge = 1;

    /// <summary>Open-circuit EMF of a lead-acid element by state of charge, V: 2.12 V when charged, falling
    /// linearly with the discharge and steeply near its end (the knee).</summary>
    public static double CellEmf(double charge)
    {
        // The clamp keeps 1/soc finite, so the EMF is never computed below MinCharge.
        var soc = Math.Clamp(charge, MinCharge, 1.0);

        // Worked numbers: soc 1 gives 2.12 V, soc 0.5 gives 2.048 V, and soc 0.01 gives about 0.81
        // V, where the 1/soc term dominates.
        return 2.12 - 0.12 * (1 - soc) - 0.012 * (1 / soc - 1);
    }

    /// <summary>
    /// Advances the model by dt seconds at load conductance conductanceS, S. Negative inputs count
    /// as zero.
    /// </summary>
    public DcSourceSample Step(double dt, double conductanceS)
    {
        if (Settings.Profile == DcSourceProfile.Battery) return BatteryStep(Math.Max(0, dt), Math.Max(0, conductanceS));

        time += Math.Max(0, dt);
        var v0 = Settings.SetpointV;
        // The floor keeps the division by the rated current finite when it is zero.
        var current = Math.Max(1e-6, Settings.RatedCurrentA);
        var g = Math.Max(0, conductanceS);
        // Current the load would draw at the setpoint. Its change between steps sizes the dip.
        var load = v0 * g;
        // A change of at least MinStep of the rated current starts a transient with depth
        // -Dip·ΔI/I. Regulated preset, 0 → 400 A at rated 400 A: depth -0.08, a 2.28 V dip at 28.5
        // V. A falling load gives an overshoot.
        if (double.IsFinite(lastCurrent) && Math.Abs(load - lastCurrent) / current >= MinStep)
            transients.Add((time, -Settings.DipPercent / 100 * (load - lastCurrent) / current));

        lastCurrent = load;

        // Recovery time constant: a third of the recovery delay after the rise; faded transients are dropped.
        var tau = Math.Max(MinCharge, (Settings.RecoveryS - RiseS) / 3);
        // RecoveryS 0.15 gives tau ≈ 0.048 s, and the transient is dropped after ≈ 0.39 s.
        // MinCharge, 0.01, floors tau when RecoveryS is near the rise time.
        var deviation = 0.0;
        // Walking backwards lets RemoveAt run without skipping an entry.
        for (var k = transients.Count - 1; k >= 0; k--)
        {
            var age = time - transients[k].Time;
            if (age > RiseS + 8 * tau) transients.RemoveAt(k);
            else deviation += transients[k].Depth * GeneratorModel.Shape(age, RiseS, tau);
        }

        var noise = (random.NextDouble() * 2 - 1) * Settings.NoisePercent / 100;
        // Transients and noise are shares of the setpoint. The voltage never goes below zero.
        var u = Math.Max(0, SteadyVoltage(g) + v0 * (deviation + noise));
        var amps = u * g;
        var limited = amps > Settings.CurrentLimitA;
        // At the limit the source turns constant-current: I = CurrentLimitA, U = I/G.
        if (limited)
        {
            amps = Settings.CurrentLimitA; // the current limit
            u = g > 0 ? amps / g : u;      // the voltage falls with the load
        }

        return Meter(dt, u, amps, limited);
    }

    private DcSourceSample BatteryStep(double dt, double g)
    {
        var cells = Math.Max(1, Settings.CellCount);
        var noise = (random.NextDouble() * 2 - 1) * Settings.NoisePercent / 100;
        // Battery EMF over 1 + G·n·r. Twelve charged cells give 25.44 V; at G = 10 S with 0.3 mOhm
        // each that is 25.44/1.036 ≈ 24.56 V. Noise scales the whole voltage.
        var u = Math.Max(0, cells * CellEmf(Charge)
            / (1 + g * cells * Math.Max(0, Settings.CellResistanceOhm)) * (1 + noise));
        // 245.6 A for 1 s from 13.2 Ah removes 245.6/47520 ≈ 0.0052 of the charge.
        var amps = u * g;

        // Ampere-hour account: the current discharges the battery down to the lowest state of charge.
        Charge = Math.Max(MinCharge, Charge - amps * dt / (Math.Max(1e-6, Settings.CapacityAh) * 3600));
        // The battery branch keeps no transients and never reports Limited.
        return Meter(dt, u, amps, false);
    }

    /// <summary>First-order lag of the meter readout; the first sample is taken as it is.</summary>
    private DcSourceSample Meter(double dt, double voltage, double amps, bool limited)
    {
        // Share of the gap closed per sample: dt 0.01 s with a 0.04 s lag closes 25 %. A dt at or
        // above the lag, or a lag ≤ 0, shows the true value.
        var blend = Settings.MeterLagS <= 0 ? 1 : Math.Min(1, dt / Settings.MeterLagS);
        // NaN means no reading yet.
        meterV = double.IsNaN(meterV) ? voltage : meterV + (voltage - meterV) * blend;
        meterA = double.IsNaN(meterA) ? amps : meterA + (amps - meterA) * blend;

        return new(meterV, meterA, voltage, amps, limited);
    }

    /// <summary>The steady-state voltage at the load conductance G, S: up to the rated current U = V0/(1 + V0·f·G/I),
    /// above it U = (V0(1 - f) + R·I)/(1 + R·G).</summary>
    public double SteadyVoltage(double g)
    {
        var v0 = Settings.SetpointV;
        var current = Math.Max(1e-6, Settings.RatedCurrentA);
        var droop = Settings.RegulationPercent / 100;
        var underLimit = v0 / (1 + (v0 * droop * g) / current);
        // At the rated current both branches give V0(1 − f), so the curve has no step at the
        // switch. For the Regulated preset that is 28.5·0.996 ≈ 28.39 V. At G = 0 the result is
        // V0.
        if (underLimit * g <= current) return underLimit;

        var r = Settings.OverloadResistanceOhm;

        return (v0 * (1 - droop) + r * current) / (1 + r * g);
    }

    // Rise time of the dip, s.
    private const double RiseS = 0.005;
    /// <summary>
    /// Smallest load change that counts as a step, as a share of the rated current: 0.4 A at 400 A.
    /// </summary>
    private const double MinStep = 0.001;

    /// <summary>Lowest state of charge of the battery, share of the capacity.</summary>
    private const double MinCharge = 0.01;

    private readonly Random random;
    private readonly List<(double Time, double Depth)> transients = [];
    private double time;
    /// <summary>
    /// Starts at 0, so the first Step under load counts as a step from no load.
    /// </summary>
    private double lastCurrent;
    private double meterV = double.NaN, meterA = double.NaN;
}
