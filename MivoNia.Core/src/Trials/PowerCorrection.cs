using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>One engine type for ISO 3046-1 with its constant A and exponents M, N, S.
/// Coolant correction only when S is non-zero.</summary>
public sealed record IsoEngineType(
    string Key,
    string Caption,
    double A,
    double M,
    double N,
    double S);

/// <summary>Result of recalculation to standard conditions.</summary>
public sealed record PowerCorrectionResult
{
    public PowerCorrectionMethod Method { get; init; }
    public double Alpha { get; init; }
    public AmbientConditions Conditions { get; init; } = null!;

    /// <summary>Rated power multiplied by α — power available under the test conditions.</summary>
    public double RatedCorrectedKw { get; init; }

    /// <summary>Power measured during the run.</summary>
    public double MeasuredKw { get; init; }

    /// <summary>Measured power reduced to standard conditions; NaN when α is not positive.</summary>
    [JsonIgnore]
    public double ReducedKw
    {
        // Example: 90 kW measured at α 0.9 gives 100 kW under standard conditions.
        get => Alpha > 0 ? MeasuredKw / Alpha : double.NaN;
    }

    public List<string> Notes { get; init; } = [];
}

/// <summary>Recalculation of output power under conditions different from the standard ones.</summary>
public static class PowerCorrection
{
    private const double Kelvin = 273.15;

    /// <summary>Saturation water vapour pressure, kPa: table from −10 °C to +50 °C, formula outside it.</summary>
    public static double SaturationPressureKPa(double temperatureC)
    {
        if (temperatureC >= -10 && temperatureC <= 50)
        {
            // Shifts the temperature to a table index. Example: 20.5 °C gives position 30.5, which
            // interpolates between 2.30 and 2.45 to 2.375 kPa.
            var position = temperatureC + 10;
            // The clamp keeps lower + 1 inside the array at exactly 50 °C. There the fraction
            // becomes 1 and the last entry is returned.
            var lower = Math.Min((int)Math.Floor(position), SaturationTable.Length - 2);
            var fraction = position - lower;
            return SaturationTable[lower] + (SaturationTable[lower + 1] - SaturationTable[lower]) * fraction;
        }

        // Outside the table, the water branch is used above 50 °C and the ice branch below −10 °C.
        return temperatureC >= 0
            ? 0.61121 * Math.Exp((18.678 - temperatureC / 234.5) * (temperatureC / (257.14 + temperatureC)))
            : 0.61115 * Math.Exp((23.036 - temperatureC / 333.7) * (temperatureC / (279.82 + temperatureC)));
    }

    /// <summary>Power adjustment factor α by ISO 3046-1: ratio of dry-air pressures and of
    /// temperatures raised to the engine type's exponents, with the coolant term when S is non-zero,
    /// then corrected for mechanical efficiency (0.8 when not given). Never above 1.</summary>
    public static double IsoAlpha(PowerCorrectionSpec spec, AmbientConditions test)
    {
        var rating = spec.Rating;
        // The engine type's A weights the vapour term. With A = 0 the total barometric pressure is
        // used unchanged.
        var humidityCorrection = spec.A;
        var dryTest = test.PressureKPa - humidityCorrection * test.HumidityPercent / 100 * SaturationPressureKPa(test.TemperatureC);
        var dryRating = rating.PressureKPa - humidityCorrection * rating.HumidityPercent / 100 * SaturationPressureKPa(rating.TemperatureC);

        // Example for diesel-tc (M 0.7, N 2) with a dry-pressure ratio of 0.95, 35 °C at test and
        // 25 °C at rating: 0.9647 × 0.9362 ≈ 0.903.
        var alpha = Math.Pow(dryTest / dryRating, spec.M)
                    * Math.Pow((rating.TemperatureC + Kelvin) / (test.TemperatureC + Kelvin), spec.N);

        // The coolant term is skipped without a note when either coolant temperature is missing.
        if (spec.S != 0 && test.CoolantTemperatureC is { } coolantTest && rating.CoolantTemperatureC is { } coolantRating)
        {
            alpha *= Math.Pow((coolantRating + Kelvin) / (coolantTest + Kelvin), spec.S);
        }

        // NaN and values outside (0, 1] also fall back to 0.8.
        var mechanicalEfficiency = spec.MechanicalEfficiency is > 0 and <= 1
            ? spec.MechanicalEfficiency
            : 0.8;
        // Continuing the example with efficiency 0.8: 0.903 − 0.7 × 0.097 × 0.25 ≈ 0.886.
        var combined = alpha - 0.7 * (1 - alpha) * (1 / mechanicalEfficiency - 1);
        // Conditions better than the rating never raise the available power above rated.
        return Math.Min(1, combined);
    }

    /// <summary>Manufacturer's table method: α = temperature percent / 100, multiplied by pressure
    /// percent / 100 when a pressure table is given; linear between the points.
    /// <c>null</c> — conditions outside the table.</summary>
    public static double? TableAlpha(PowerCorrectionSpec spec, AmbientConditions test)
    {
        if (Interpolate(spec.Temperature, test.TemperatureC) is not { } byTemperature)
        {
            return null;
        }

        // Percents become a fraction. Example: 95 % by temperature and 98 % by pressure give α
        // 0.931.
        var alpha = byTemperature / 100;
        // An empty pressure table means pressure is not taken into account.
        if (spec.Pressure.Count > 0)
        {
            if (Interpolate(spec.Pressure, test.PressureKPa) is not { } byPressure)
            {
                return null;
            }

            alpha *= byPressure / 100;
        }

        return alpha;
    }

    /// <summary>Result of recalculation for one run: either a result or a reason why it is impossible.</summary>
    public static PowerCorrectionResult? Compute(GensetPassport passport, AmbientConditions? start, AmbientConditions? end,
        double measuredKw, out string? problem)
    {
        problem = null;
        var spec = passport.PowerCorrection;
        if (spec == null || spec.Method == PowerCorrectionMethod.None)
        {
            problem = "Способ пересчёта мощности в паспорте не задан.";
            return null;
        }

        if (start == null && end == null)
        {
            problem = "Не введены условия окружающей среды.";
            return null;
        }

        // Whichever of start and end is present goes first. A second set of conditions is passed
        // only when both exist.
        var conditions = AmbientConditions.Average(start ?? end!, start == null ? null : end);
        if (!conditions.IsValid)
        {
            problem = "Условия окружающей среды введены неверно.";
            return null;
        }

        double alpha;
        if (spec.Method == PowerCorrectionMethod.Iso3046)
        {
            // Gas turbines are refused only for the ISO method. The table method still applies to
            // them.
            if (passport.Drive == DriveKind.GasTurbine)
            {
                problem = "Для ГТУ пересчёт — только по таблице изготовителя.";
                return null;
            }

            alpha = IsoAlpha(spec, conditions);
        }
        else
        {
            if (TableAlpha(spec, conditions) is not { } tableAlpha)
            {
                problem = "Условия испытания вне таблицы поправок изготовителя.";
                return null;
            }

            alpha = tableAlpha;
        }

        var result = new PowerCorrectionResult
        {
            Method = spec.Method,
            Alpha = alpha,
            Conditions = conditions,
            RatedCorrectedKw = passport.RatedPowerKw * alpha,
            MeasuredKw = measuredKw,
        };

        // Stability of conditions over the run: ±2 K, ±0.5 %.
        if (start != null && end != null)
        {
            if (Math.Abs(end.TemperatureC - start.TemperatureC) > 2)
            {
                result.Notes.Add("Температура за прогон изменилась больше чем на 2 К (ГОСТ Р 52782, табл. 9).");
            }

            // The change is taken relative to the start pressure.
            if (Math.Abs(end.PressureKPa - start.PressureKPa) / start.PressureKPa * 100 > 0.5)
            {
                result.Notes.Add("Давление за прогон изменилось больше чем на 0,5 % (ГОСТ Р 52782, табл. 9).");
            }
        }

        return result;
    }

    /// <summary>Piecewise-linear table function; null — value outside the table.</summary>
    private static double? Interpolate(IReadOnlyList<DeratingPoint> points, double value)
    {
        // Non-finite points are dropped and the rest sorted, so the order of points in the
        // passport does not matter.
        var sorted = points.Where(point => double.IsFinite(point.Value) && double.IsFinite(point.Percent))
            .OrderBy(point => point.Value)
            .ToList();
        // The 1e-9 margin keeps values that sit on an end point from being rejected by rounding.
        if (sorted.Count == 0 || value < sorted[0].Value - 1e-9 || value > sorted[^1].Value + 1e-9)
        {
            return null;
        }

        if (sorted.Count == 1)
        {
            return sorted[0].Percent;
        }

        for (var pointNo = 1; pointNo < sorted.Count; pointNo++)
        {
            var previous = sorted[pointNo - 1];
            var next = sorted[pointNo];
            if (value <= next.Value + 1e-9)
            {
                // Two points with the same value give the later point's percent instead of
                // dividing by zero.
                return next.Value - previous.Value <= 1e-12
                    ? next.Percent
                    : previous.Percent + (next.Percent - previous.Percent)
                        * Math.Clamp((value - previous.Value) / (next.Value - previous.Value), 0, 1);
            }
        }

        return sorted[^1].Percent;
    }

    /// <summary>Engine types of ISO 3046-1 with their constants.</summary>
    public static IReadOnlyList<IsoEngineType> EngineTypes { get; } =
    [
        new("diesel-na-air", "Дизель без наддува, мощность ограничена соотношением воздух-топливо", 1.0, 1.00, 0.75, 0.0),
        new("diesel-na-thermal", "Дизель без наддува, мощность ограничена термической нагрузкой", 0.0, 1.00, 1.00, 0.0),
        new("diesel-tc", "Дизель с турбонаддувом без охлаждения наддувочного воздуха (мало- и среднеоборотный)", 0.0, 0.70, 2.00, 0.0),
        new("diesel-tc-cooled", "Дизель с турбонаддувом и охлаждением наддувочного воздуха (мало- и среднеоборотный)", 0.0, 0.70, 1.20, 1.0),
        new("dual-fuel-pilot", "Газодизель с пилотным впрыском (мало- и среднеоборотный)", 0.0, 0.57, 0.55, 1.75),
        new("dual-fuel-hp", "Двухтопливный с впрыском газа высокого давления", 0.0, 0.70, 1.20, 1.0),
        new("spark-na", "Искровое зажигание без наддува, высокооборотный", 1.0, 0.86, 0.55, 0.0),
        new("gas-tc-cooled", "Газовый с принудительным зажиганием, турбонаддув с охлаждением (мало- и среднеоборотный)", 0.0, 0.57, 0.55, 1.75),
    ];

    /// <summary>Saturation water vapour pressure, kPa, every 1 °C from −10 °C to +50 °C.</summary>
    private static readonly double[] SaturationTable =
    [
        0.30, 0.33, 0.35, 0.38, 0.41, 0.43, 0.46, 0.49, 0.53, 0.56, 0.60, 0.64,
        0.69, 0.74, 0.79, 0.85, 0.91, 0.98, 1.05, 1.12, 1.20, 1.28, 1.37, 1.47,
        1.57, 1.67, 1.79, 1.90, 2.03, 2.16, 2.30, 2.45, 2.60, 2.77, 2.94, 3.12,
        3.32, 3.52, 3.73, 3.96, 4.20, 4.45, 4.72, 5.00, 5.29, 5.60, 5.93, 6.27,
        6.63, 7.01, 7.40, 7.81, 8.24, 8.69, 9.15, 9.63, 10.13, 10.65, 11.18,
        11.73, 12.30,
    ];
}
