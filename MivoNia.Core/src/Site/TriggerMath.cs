/*
 * Evaluates archive triggers against meter readings and supplies their captions, units and display
 * text. Each trigger quantity maps to one meter quantity or to three phase quantities. The trigger
 * overload of Evaluate reads those values and hands them to the span overload, which aggregates
 * the phases by the chosen mode and tests the condition. IsWorse ranks two values of one trigger
 * by how far they violate its bound.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;

namespace MivoNia.Core.Site;

/// <summary>Quantities, captions and evaluation of archive triggers.</summary>
public static class TriggerMath
{
    public static readonly TriggerQuantity[] All = Enum.GetValues<TriggerQuantity>();

    public static bool IsThreePhase(TriggerQuantity quantity)
        => quantity is TriggerQuantity.ULine or TriggerQuantity.UPhase or TriggerQuantity.I;

    /// <summary>
    /// Any quantity not listed maps to the power-factor reading.
    /// </summary>
    public static Quantity[] Quantities(TriggerQuantity quantity) => quantity switch
    {
        TriggerQuantity.P => new[] { Quantity.P },
        TriggerQuantity.Q => new[] { Quantity.Q },
        TriggerQuantity.S => new[] { Quantity.S },
        TriggerQuantity.ULine => new[] { Quantity.Uab, Quantity.Ubc, Quantity.Uca },
        TriggerQuantity.UPhase => new[] { Quantity.Ua, Quantity.Ub, Quantity.Uc },
        TriggerQuantity.I => new[] { Quantity.Ia, Quantity.Ib, Quantity.Ic },
        TriggerQuantity.F => new[] { Quantity.F },
        TriggerQuantity.UDc => new[] { Quantity.Udc },
        TriggerQuantity.IDc => new[] { Quantity.Idc },
        _ => new[] { Quantity.PF },
    };

    /// <summary>Trend key used for «среднее фаз».</summary>
    public static string AverageTrendKey(TriggerQuantity quantity) => quantity switch
    {
        TriggerQuantity.ULine => "uLine",
        TriggerQuantity.UPhase => "uPhase",
        TriggerQuantity.I => "i",
        _ => Quantities(quantity)[0].ToKey(),
    };

    public static string Caption(TriggerQuantity quantity) => quantity switch
    {
        TriggerQuantity.P => "P",
        TriggerQuantity.Q => "Q",
        TriggerQuantity.S => "S",
        TriggerQuantity.ULine => "Uл",
        TriggerQuantity.UPhase => "Uф",
        TriggerQuantity.I => "I",
        TriggerQuantity.F => "f",
        TriggerQuantity.UDc => "U пост.",
        TriggerQuantity.IDc => "I пост.",
        _ => "cos φ",
    };

    /// <summary>
    /// The unit comes from the first mapped quantity, so all three phase quantities share one unit.
    /// </summary>
    public static string Unit(TriggerQuantity quantity) => Quantities(quantity)[0].ToUnit();

    public static string PhasesText(TriggerPhases phases) => phases switch
    {
        TriggerPhases.All => "все фазы",
        TriggerPhases.Average => "среднее фаз",
        _ => "любая фаза",
    };

    public static string ConditionText(TriggerCondition condition) => condition switch
    {
        TriggerCondition.Below => "меньше",
        TriggerCondition.Above => "больше",
        _ => "вне диапазона",
    };

    /// <summary>A bound or an exceedance, formatted for display.</summary>
    public static string Format(double value)
        => value.ToString(Math.Abs(value) >= 100 ? "0.#" : Math.Abs(value) >= 1 ? "0.##" : "0.###", TextFormat.Culture);

    /// <summary>
    /// The value of a trigger against the measured phase values. Any: the violator with the
    /// largest exceedance leads, All: every phase violates (outside — just the worst one leads),
    /// Average: one average is watched; undefined while no phase is measured.
    /// </summary>
    public static bool? Evaluate(ArchiveTrigger trigger, PowerValues values, out double value, out double[] phaseValues)
    {
        var quantity = Quantities(trigger.Quantity);
        phaseValues = new double[quantity.Length];
        for (var index = 0; index < quantity.Length; index++)
        {
            // A missing reading becomes NaN, which the core evaluation skips instead of counting.
            phaseValues[index] = values[quantity[index]] ?? double.NaN;
        }

        // Passing the same array as lows and highs makes each phase a band of a single value.
        return Evaluate(trigger.Condition, trigger.Phases, trigger.Threshold, trigger.High,
            phaseValues, phaseValues, out value);
    }

    /// <summary>
    /// Whether a candidate value violates the bound more than the current one.
    /// </summary>
    public static bool IsWorse(TriggerCondition condition, double threshold, double high, double candidate, double current)
    {
        // Gives the distance outside the band [threshold, high], and 0 inside it. With 380…420, a
        // value of 370 gives 10 and 435 gives 15, so 435 is worse.
        double Distance(double value)
        {
            if (value < threshold)
            {
                return threshold - value;
            }

            return value > high ? value - high : 0;
        }

        // A non-finite candidate never wins, and any finite candidate beats a non-finite current
        // value.
        if (!double.IsFinite(candidate))
        {
            return false;
        }

        if (!double.IsFinite(current))
        {
            return true;
        }

        // Below prefers the smaller value, Above the larger, and every other condition the larger
        // distance outside the band.
        return condition switch
        {
            TriggerCondition.Below => candidate < current,
            TriggerCondition.Above => candidate > current,
            _ => Distance(candidate) > Distance(current),
        };
    }

    /// <summary>
    /// Core evaluation over the phase ranges: the band [low, high] per phase (a single value
    /// uses the same range twice).
    /// </summary>
    public static bool? Evaluate(
        TriggerCondition condition, TriggerPhases phases, double threshold, double high,
        ReadOnlySpan<double> lows, ReadOnlySpan<double> highs, out double value)
    {
        // value stays NaN when null is returned because no phase has a finite reading.
        value = double.NaN;
        var low = double.PositiveInfinity;
        var maximum = double.NegativeInfinity;
        var sum = 0.0;
        var topLow = double.PositiveInfinity;
        var topHigh = double.NegativeInfinity;
        var sumHigh = 0.0;
        var count = 0;
        var allOutside = true;

        for (var index = 0; index < lows.Length; index++)
        {
            var phaseLow = lows[index];
            var phaseHigh = highs[index];
            // A phase is counted only when both its low and its high are finite.
            if (!double.IsFinite(phaseLow) || !double.IsFinite(phaseHigh))
            {
                continue;
            }

            count++;
            low = Math.Min(low, phaseLow);
            maximum = Math.Max(maximum, phaseLow);
            sum += phaseLow;
            topLow = Math.Min(topLow, phaseHigh);
            topHigh = Math.Max(topHigh, phaseHigh);
            sumHigh += phaseHigh;
            // allOutside stays true only if every counted phase has its low below threshold or its
            // high above high.
            if (!(phaseLow < threshold) && !(phaseHigh > high))
            {
                allOutside = false;
            }
        }

        if (count == 0)
        {
            return null;
        }

        // Averaging replaces every extreme with the mean over the counted phases; single-value
        // quantities skip this step.
        if (phases == TriggerPhases.Average && lows.Length > 1)
        {
            low = maximum = sum / count;
            topLow = topHigh = sumHigh / count;
        }

        switch (condition)
        {
            case TriggerCondition.Below:
                // All takes the highest low, because every phase is below the threshold exactly
                // when that one is. With lows 370, 385 and 390 and a threshold of 380, Any gives
                // 370 and fires, All gives 390 and does not, and Average gives about 381.7 and
                // does not.
                value = phases == TriggerPhases.All ? maximum : low;
                return value < threshold;
            case TriggerCondition.Above:
                // In the same way, All takes the lowest high and the other modes take the highest.
                value = phases == TriggerPhases.All ? topLow : topHigh;
                return value > threshold;
            default:
                // The reported value is the side that lies farther outside. With band 380…420, low
                // 370 and top 425, the fall is 10 and the rise is 5, so value is 370.
                var fallDistance = threshold - low;
                var riseDistance = topHigh - high;
                value = fallDistance >= riseDistance ? low : topHigh;
                // For All over several phases the result is allOutside, so different phases may
                // leave the band on different sides; otherwise a crossing on either side is
                // enough.
                return phases == TriggerPhases.All && lows.Length > 1
                    ? allOutside
                    : low < threshold || topHigh > high;
        }
    }
}
