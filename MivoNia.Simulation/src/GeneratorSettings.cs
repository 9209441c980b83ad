/*
 * Describes a simulated power source: its rated power, voltage and frequency, plus how it behaves
 * dynamically (droop, voltage slope, dips on load steps, recovery and rise times, noise, unbalance
 * and THD). For picks a preset of dynamic values with a switch on the profile. It then layers the
 * profile, the rated values and the optional trip step on top using a with-expression, so the
 * presets never set rated values themselves. Describe and Caption turn a settings object or a
 * profile into Russian display text, and Format renders every number they show.
 */
using System.Globalization;

namespace MivoNia.Simulation;

/// <summary>
/// Generator ("virtual factory") parameters. Kinds:
/// <list type="bullet">
///   <item><see cref="SourceProfile.Aerodrome"/> — аэродромный источник 115/200 В, 400 Гц.</item>
///   <item><see cref="SourceProfile.G3"/>/<see cref="SourceProfile.G2"/>/<see cref="SourceProfile.G1"/> — генераторы
///         трёх классов качества.</item>
///   <item><see cref="SourceProfile.Grid"/> — ровная сеть, без переходных процессов.</item>
///   <item><see cref="SourceProfile.Failing"/> — генератор, не проходящий нормы.</item>
/// </list>
/// </summary>
public sealed record GeneratorSettings
{
    /// <summary>
    /// Grid is the default profile. For always overwrites Profile, so the preset objects built in
    /// its switch keep Grid until the final with-expression.
    /// </summary>
    public SourceProfile Profile { get; init; } = SourceProfile.Grid;

    /// <summary>
    /// For replaces this with its ratedPowerKw argument, which also defaults to 500.
    /// </summary>
    public double RatedPowerKw { get; init; } = 500.0;

    /// <summary>Rated voltage (V).</summary>
    public double RatedVoltageV { get; init; } = 400.0;

    /// <summary>Nominal frequency (Hz).</summary>
    public double RatedFrequencyHz { get; init; } = 50.0;

    /// <summary>Statism (droop), % of fном at Pном.</summary>
    public double DroopPercent { get; init; }

    /// <summary>Voltage slope with load, %.</summary>
    public double VoltageRegulationPercent { get; init; }

    /// <summary>Frequency dip (overshoot) on a 100 % Pном step, % fном.</summary>
    public double FrequencyDipPercent { get; init; }

    /// <summary>Voltage dip (overshoot) on a 100 % Pном step, %.</summary>
    public double VoltageDipPercent { get; init; }

    /// <summary>Frequency recovery time after a load step (s).</summary>
    public double FrequencyRecoveryS { get; init; } = 3.0;

    /// <summary>Voltage recovery time after a load step (s).</summary>
    public double VoltageRecoveryS { get; init; } = 1.0;

    /// <summary>Frequency noise, ±%.</summary>
    public double FrequencyNoisePercent { get; init; }

    /// <summary>Voltage noise, ±%.</summary>
    public double VoltageNoisePercent { get; init; }

    /// <summary>
    /// Describe shows this value as phase unbalance.
    /// </summary>
    public double UnbalancePercent { get; init; }

    /// <summary>Voltage THD, %.</summary>
    public double ThdPercent { get; init; }

    /// <summary>
    /// No preset sets this. It is non-null only when the caller of For passes a value, and Describe
    /// never reports it.
    /// </summary>
    public double? TripStepPercent { get; init; }

    /// <summary>
    /// Only the Aerodrome preset overrides this, with 0.01 s. Every other profile keeps the 0.1 s
    /// default.
    /// </summary>
    public double VoltageRiseS { get; init; } = 0.1;

    /// <summary>
    /// Only the Aerodrome preset overrides this, with 0.05 s. Every other profile keeps 0.5 s.
    /// </summary>
    public double FrequencyRiseS { get; init; } = 0.5;

    /// <summary>
    /// For falls back to this when ratedVoltageV is null: 200 V for Aerodrome and 400 V for every
    /// other profile.
    /// </summary>
    public static double DefaultVoltage(SourceProfile profile) =>
        profile == SourceProfile.Aerodrome ? 200.0 : 400.0;

    /// <summary>
    /// For falls back to this when ratedFrequencyHz is null: 400 Hz for Aerodrome and 50 Hz for
    /// every other profile.
    /// </summary>
    public static double DefaultFrequency(SourceProfile profile) =>
        profile == SourceProfile.Aerodrome ? 400.0 : 50.0;

    /// <summary>
    /// Default parameters by profile.
    /// ratedVoltageV is 400 V if null (Аэродромный — 200 V).
    /// </summary>
    public static GeneratorSettings For(
        SourceProfile profile,
        double ratedPowerKw = 500.0,
        double? ratedVoltageV = null,
        double? ratedFrequencyHz = null,
        double? tripStepPercent = null)
    {
        // The discard arm covers Grid and any unlisted enum value. It sets only noise, unbalance
        // and THD, so droop, slope and dips stay 0 and the recovery times keep their 3 s and 1 s
        // defaults.
        var settings = profile switch
        {
            SourceProfile.Aerodrome => new GeneratorSettings
            {
                DroopPercent = 0.0,
                VoltageRegulationPercent = 0.6,
                FrequencyDipPercent = 0.8,
                VoltageDipPercent = 9.0,
                FrequencyRecoveryS = 0.3,
                VoltageRecoveryS = 0.06,
                FrequencyNoisePercent = 0.02,
                VoltageNoisePercent = 0.1,
                UnbalancePercent = 0.3,
                ThdPercent = 1.8,
                VoltageRiseS = 0.01,
                FrequencyRiseS = 0.05,
            },
            SourceProfile.G3 => new GeneratorSettings
            {
                DroopPercent = 2.5,
                VoltageRegulationPercent = 0.8,
                FrequencyDipPercent = 4.0,
                VoltageDipPercent = 10.0,
                FrequencyRecoveryS = 2.6,
                VoltageRecoveryS = 1.0,
                FrequencyNoisePercent = 0.08,
                VoltageNoisePercent = 0.15,
                UnbalancePercent = 0.3,
                ThdPercent = 2.0,
            },
            SourceProfile.G2 => new GeneratorSettings
            {
                DroopPercent = 4.0,
                VoltageRegulationPercent = 2.0,
                FrequencyDipPercent = 6.0,
                VoltageDipPercent = 15.0,
                FrequencyRecoveryS = 4.1,
                VoltageRecoveryS = 1.9,
                FrequencyNoisePercent = 0.25,
                VoltageNoisePercent = 0.3,
                UnbalancePercent = 0.5,
                ThdPercent = 4.0,
            },
            SourceProfile.G1 => new GeneratorSettings
            {
                DroopPercent = 6.0,
                VoltageRegulationPercent = 4.0,
                FrequencyDipPercent = 8.0,
                VoltageDipPercent = 20.0,
                FrequencyRecoveryS = 6.5,
                VoltageRecoveryS = 3.7,
                FrequencyNoisePercent = 0.5,
                VoltageNoisePercent = 0.6,
                UnbalancePercent = 0.7,
                ThdPercent = 8.0,
            },
            SourceProfile.Failing => new GeneratorSettings
            {
                DroopPercent = 10.0,
                VoltageRegulationPercent = 12.0,
                FrequencyDipPercent = 18.0,
                VoltageDipPercent = 35.0,
                FrequencyRecoveryS = 15.5,
                VoltageRecoveryS = 12.0,
                FrequencyNoisePercent = 1.6,
                VoltageNoisePercent = 3.0,
                UnbalancePercent = 2.0,
                ThdPercent = 18.0,
            },
            _ => new GeneratorSettings
            {
                FrequencyNoisePercent = 0.04,
                VoltageNoisePercent = 0.1,
                UnbalancePercent = 0.2,
                ThdPercent = 1.5,
            },
        };

        // The with-expression copies the preset and overrides only these five properties. For
        // example, For(Aerodrome) gives 200 V and 400 Hz, while For(G2, 250, 230) gives 250 kW,
        // 230 V and 50 Hz with the G2 dynamics.
        return settings with
        {
            Profile = profile,
            RatedPowerKw = ratedPowerKw,
            RatedVoltageV = ratedVoltageV ?? DefaultVoltage(profile),
            RatedFrequencyHz = ratedFrequencyHz ?? DefaultFrequency(profile),
            TripStepPercent = tripStepPercent,
        };
    }

    /// <summary>Human-readable characteristic of the settings (for the simulator interface).</summary>
    public string Describe()
    {
        // A Grid profile reports only THD, whatever values its dip, droop and noise fields hold.
        if (Profile == SourceProfile.Grid)
        {
            return "Напряжение и частота номинальные с небольшим шумом, без переходных процессов; " +
                   "THD U " + Format(ThdPercent) + " %.";
        }

        // Lists dips, recovery times, droop, slope, noise, unbalance and THD. Rated values, rise
        // times and TripStepPercent are not included.
        return
            $"На скачок 100 % Pном: провал (выброс) U {Format(VoltageDipPercent)} %, f {Format(FrequencyDipPercent)} %; восстановление " +
            $"U ≈ {Format(VoltageRecoveryS)} с, f ≈ {Format(FrequencyRecoveryS)} с. Статизм {Format(DroopPercent)} % (fном — при Pном), " +
            $"наклон U {Format(VoltageRegulationPercent)} %; шум U ±{Format(VoltageNoisePercent)} %, f ±{Format(FrequencyNoisePercent)} %; " +
            $"несимметрия {Format(UnbalancePercent)} %; THD U {Format(ThdPercent)} %.";
    }

    /// <summary>
    /// Gives a fixed label for each known profile. Any other enum value falls back to its enum
    /// name.
    /// </summary>
    public static string Caption(SourceProfile profile) => profile switch
    {
        SourceProfile.Grid => "Сеть — без переходных процессов",
        SourceProfile.G3 => "Генератор G3",
        SourceProfile.G2 => "Генератор G2",
        SourceProfile.G1 => "Генератор G1",
        SourceProfile.Failing => "Генератор — не проходит нормы",
        SourceProfile.Aerodrome => "Аэродромный источник 400 Гц (115/200 В)",
        _ => profile.ToString(),
    };

    /// <summary>
    /// The format "0.##" keeps at most two decimals and drops trailing zeros, so 10.0 becomes "10",
    /// 2.5 becomes "2.5" and 0.06 becomes "0.06". The decimal separator follows the current
    /// culture.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}
