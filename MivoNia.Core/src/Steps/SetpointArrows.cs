namespace MivoNia.Core.Steps;

/// <summary>The user-facing quantity being changed by an arrow.</summary>
public enum SetpointField { First, Second }

/// <summary>
/// Finds the next fixed-step setting whose allocator answer is actually
/// different. The search evaluates the real state functions and reuses
/// every evaluation.
/// </summary>
public static class SetpointArrows
{
    /// <summary>
    /// Tiny absorbs division error. 0.3 / 0.1 is 2.9999999999999996, and with Tiny the floor is 3,
    /// so ▲ from 0.3 goes to 0.4 instead of staying at 0.3.
    /// </summary>
    private const double Tiny = 1e-9;
    private const int MaxCandidates = 1_000_000;

    /// <summary>
    /// Next setting in direction ▲/▼, or null when no setting up to the
    /// limit changes the allocator's answer.
    /// </summary>
    public static LoadSetpoint? Next(
        LoadSetpoint start,
        SetpointField field,
        int direction,
        double step,
        double minimum,
        double maximum,
        Func<LoadTarget, LoadTarget?> preview,
        Func<LoadTarget, bool>? allowed = null)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(preview);
        if (direction == 0)
            throw new ArgumentOutOfRangeException(nameof(direction), "Стрелка — ▲ или ▼.");

        direction = Math.Sign(direction);
        // A non-positive or non-finite step falls back to 1.
        if (step <= 0 || !double.IsFinite(step)) step = 1;
        if (maximum < minimum) maximum = minimum;

        var current = Of(start, field);
        // A non-finite field value restarts from minimum, and start is rewritten so the baseline
        // preview uses it.
        if (!double.IsFinite(current))
            start = With(start, field, current = minimum);

        // The lattice is relative to zero, not to the current value; a
        // stale value in a user field may sit below the permitted minimum.
        var first = direction > 0
            ? Math.Floor(current / step + Tiny) + 1
            : Math.Ceiling(current / step - Tiny) - 1;
        // count is the number of lattice points strictly before the limit; index count and above
        // stand for the limit itself. From 0.4 with step 0.1 and maximum 1.0, count is 6: 0.4 …
        // 0.9, then 1.0.
        var limit = direction > 0 ? maximum : minimum;
        var afterLimit = (limit - first * step) * direction / step;
        var count = afterLimit <= Tiny ? 0 : (int)Math.Min(
            MaxCandidates,
            Math.Floor(afterLimit - Tiny) + 1);

        // Clamping pulls lattice points below minimum back into range, and rounding to 9 digits
        // strips drift from first · step.
        LoadSetpoint At(int index) => With(start, field, Math.Round(Math.Clamp(
            index >= count ? limit : (first + direction * index) * step,
            minimum, maximum), 9));
        // Results are cached per index, so the doubling and the bisection never preview the same
        // point twice.
        Dictionary<int, LoadTarget?> selections = new();
        LoadTarget? Selected(int index)
            => selections.TryGetValue(index, out var value)
                ? value : selections[index] = preview(At(index).ToTarget());

        var last = preview(start.ToTarget());
        // If the current setting has no preview, the first lattice point is returned without
        // searching.
        if (last is not { } baseline) return At(0);
        var from = Quantity(baseline, start.Mode, field);
        // Quantities are in kW, so 0.0005 is half a watt or var, below the whole-unit resolution
        // of a target.
        var tolerance = IsPowerFactor(start.Mode, field) ? 1e-6 : 0.0005;
        bool Moves(int index)
            => Selected(index) is { } result
               && (Quantity(result, start.Mode, field) - from) * direction > tolerance;

        // The doubling probes 0, 1, 2, 4, … capped at count. If even the limit does not move, no
        // setting does.
        var low = -1; var high = 0;
        while (!Moves(high))
        {
            if (high >= count) return null;
            low = high;
            high = Math.Min(count, high == 0 ? 1 : high * 2);
        }
        // Bisection assumes Moves is monotonic along the lattice. low never moves and high always
        // does, so it ends at the first moving index.
        while (high - low > 1)
        {
            var middle = low + (high - low) / 2;
            if (Moves(middle)) high = middle; else low = middle;
        }

        // Moves(high) held, so its cached result is non-null.
        var reached = Selected(high)!.Value;
        // The exact quantity the allocation reaches, rounded, is preferred over the lattice point.
        // It is kept only if valid, allowed, and previewing to the same allocation.
        var candidate = With(start, field, Exact(Quantity(reached, start.Mode, field), start.Mode, field));
        if (candidate.Problem() is null
            && (allowed?.Invoke(candidate.ToTarget()) ?? true)
            && preview(candidate.ToTarget()) == reached)
            return candidate;

        // Out-of-range values or a tie-breaker (e.g. limits) keep the same
        // external allocation; the lattice point is the reachable setting.
        return At(high);
    }

    private static bool IsPowerFactor(SetpointMode mode, SetpointField field)
        => field == SetpointField.Second && SetpointModes.UsesPowerFactor(mode);
    private static double Of(LoadSetpoint setpoint, SetpointField field)
        => field == SetpointField.First ? setpoint.First : setpoint.Second;
    private static LoadSetpoint With(LoadSetpoint setpoint, SetpointField field, double value)
        => field == SetpointField.First ? setpoint with { First = value } : setpoint with { Second = value };

    private static double Quantity(LoadTarget target, SetpointMode mode, SetpointField field)
        => field == SetpointField.Second
            ? mode == SetpointMode.ActiveReactive
                ? Math.Abs(target.ReactiveVar) / 1000d
                // cos φ is P / S. Zero S at P = 0 is ambiguous; in all other
                // cases this is the natural positive power factor.
                : target.PowerFactor ?? 1
            : (mode == SetpointMode.ApparentPowerFactor ? target.ApparentVa : target.ActiveW) / 1000d;

    /// <summary>
    /// S in kVA keeps 1 decimal from 10 upward, else 2: 123.456 becomes 123.5 and 4.567 becomes
    /// 4.57. Other fields keep 3.
    /// </summary>
    private static double Exact(double value, SetpointMode mode, SetpointField field)
    {
        var digits = IsPowerFactor(mode, field)
            ? 3
            : field == SetpointField.First && mode == SetpointMode.ApparentPowerFactor
                ? Math.Abs(value) >= 10 ? 1 : 2
                : 3;
        return Math.Round(value, digits, MidpointRounding.AwayFromZero);
    }
}
