/*
 * Holds one timestamped trial measurement: line voltages, phase currents, P, Q and F, plus
 * optional THD, phase voltage and DC readings that default to NaN when not measured. Value and
 * FromValues share one fixed order of twenty values, so they must change together. Derived
 * quantities either skip non-finite readings or let NaN pass through, rather than throwing. The
 * JsonIgnore properties are computed and are not stored.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

public readonly record struct TrialSample(
    double TimeS,
    double Uab,
    double Ubc,
    double Uca,
    double Ia,
    double Ib,
    double Ic,
    double P,
    double Q,
    double F,
    double ThdUa = double.NaN,
    double ThdUb = double.NaN,
    double ThdUc = double.NaN,
    double ThdIa = double.NaN,
    double ThdIb = double.NaN,
    double ThdIc = double.NaN,
    double Ua = double.NaN,
    double Ub = double.NaN,
    double Uc = double.NaN,
    double Udc = double.NaN,
    double Idc = double.NaN)
{
    /// <summary>
    /// Number of positions in the order used by Value and FromValues, from index 0 to index 19.
    /// </summary>
    public const int ValueCount = 20;
    /// <summary>
    /// Covers indices 0 to 14 of Value, ending at ThdIc. The phase voltage and DC values come after
    /// it.
    /// </summary>
    public const int LegacyValueCount = 15;

    public double ULine(int phase) => phase switch
    {
        0 => Uab,
        1 => Ubc,
        2 => Uca,
        _ => throw new ArgumentOutOfRangeException(nameof(phase)),
    };

    public double UPhase(int phase) => phase switch
    {
        0 => Ua,
        1 => Ub,
        2 => Uc,
        _ => throw new ArgumentOutOfRangeException(nameof(phase)),
    };

    /// <summary>The measured phase voltage, falling back to U_line / sqrt(3) when absent.</summary>
    public double PhaseVoltage(int phase)
    {
        var direct = UPhase(phase);
        if (double.IsFinite(direct)) return direct;
        // Averages every finite line voltage, not only those touching this phase. With Uab = Ubc =
        // 400 and Uca NaN, each phase gives 400 / √3 ≈ 230.9.
        double sum = 0;
        int count = 0;
        Span<double> lines = [Uab, Ubc, Uca];
        foreach (var line in lines)
        {
            if (!double.IsFinite(line)) continue;
            sum += line;
            count++;
        }
        return count == 0 ? double.NaN : sum / count / Math.Sqrt(3);
    }

    [JsonIgnore]
    public bool HasPhaseVoltages => double.IsFinite(Ua) || double.IsFinite(Ub) || double.IsFinite(Uc);

    [JsonIgnore]
    public bool IsDirect => double.IsFinite(Udc);

    public double ThdU(int phase) => phase switch
    {
        0 => ThdUa,
        1 => ThdUb,
        2 => ThdUc,
        _ => throw new ArgumentOutOfRangeException(nameof(phase)),
    };

    [JsonIgnore]
    public double MeanCurrent
    {
        get
        {
            // Averages only the finite phase currents, and gives NaN when none is finite.
            double sum = 0;
            int count = 0;
            ReadOnlySpan<double> currents = [Ia, Ib, Ic];
            foreach (var current in currents)
            {
                if (!double.IsFinite(current)) continue;
                sum += current;
                count++;
            }
            return count == 0 ? double.NaN : sum / count;
        }
    }

    [JsonIgnore]
    public double S => Math.Sqrt(P * P + Q * Q);

    /// <summary>
    /// The threshold avoids dividing by a near-zero S, and the sign of P is kept. For example, P =
    /// 3 and Q = 4 give S = 5 and 0.6.
    /// </summary>
    [JsonIgnore]
    public double PowerFactor => S > 1e-9 ? P / S : double.NaN;

    public double Value(int index) => index switch
    {
        0 => Uab,
        1 => Ubc,
        2 => Uca,
        3 => Ia,
        4 => Ib,
        5 => Ic,
        6 => P,
        7 => Q,
        8 => F,
        9 => ThdUa,
        10 => ThdUb,
        11 => ThdUc,
        12 => ThdIa,
        13 => ThdIb,
        14 => ThdIc,
        15 => Ua,
        16 => Ub,
        17 => Uc,
        18 => Udc,
        19 => Idc,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    public static TrialSample FromValues(double timeS, ReadOnlySpan<double> values)
    {
        // Values past twenty are ignored, and missing trailing ones stay NaN. So a fifteen-value
        // span gives a sample with no phase voltage or DC data.
        Span<double> padded = stackalloc double[ValueCount];
        padded.Fill(double.NaN);
        values[..Math.Min(values.Length, ValueCount)].CopyTo(padded);
        return new TrialSample(
            timeS, padded[0], padded[1], padded[2], padded[3], padded[4], padded[5], padded[6], padded[7], padded[8],
            padded[9], padded[10], padded[11], padded[12], padded[13], padded[14], padded[15], padded[16], padded[17],
            padded[18], padded[19]);
    }

    /// <summary>
    /// Replaces only the line voltages. Any finite phase voltages are kept, and PhaseVoltage still
    /// prefers them over the new lines.
    /// </summary>
    public TrialSample WithVoltages(double uab, double ubc, double uca) => this with
    {
        Uab = uab,
        Ubc = ubc,
        Uca = uca,
    };
}
