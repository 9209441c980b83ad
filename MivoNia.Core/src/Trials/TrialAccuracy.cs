using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Trials;

/// <summary>
/// Apply the installed measuring instruments' error limits to an indicator result.
///
/// Every indicator is checked by complete measurement error — instrument and transducer —
/// or not checked at all.
/// </summary>
public sealed class TrialAccuracy
{
    /// <summary>
    /// Slack for floating-point rounding, so a value that sits exactly on a boundary counts as
    /// reaching it.
    /// </summary>
    private const double Tolerance = 1e-9;

    private readonly IReadOnlyList<TrialEquipment> _equipment;
    private readonly GensetPassport _passport;

    public TrialAccuracy(IReadOnlyList<TrialEquipment> equipment, GensetPassport passport)
    {
        _equipment = equipment;
        _passport = passport;
    }

    public bool HasErrors => _equipment.Any(item => item.Errors.Count > 0);

    /// <summary>
    /// Error contribution of every registered limit of the <paramref name="quantity"/> at the
    /// measured value.
    ///
    /// The rows of one instrument add linearly. Of several instruments the larger error stands,
    /// except for direct current, where they add. Transformers keep the larger error of each
    /// kind, and that is added on top. <c>null</c> when no instrument registers the quantity or
    /// one of its rows cannot be applied.
    /// </summary>
    public double? Of(MeasuredQuantity quantity, double measured, bool phase = false)
    {
        // Stays null until a non-transformer instrument contributes. Transformer errors alone
        // never yield a result, because they are only added on top of an instrument's error.
        double? kind = null;
        double current = 0;
        double voltage = 0;

        foreach (TrialEquipment item in _equipment)
        {
            double? contribution = null;
            foreach (InstrumentError row in item.Errors.Where(row =>
                row.Quantity == quantity && row.AppliesTo(_passport.RatedFrequencyHz)))
            {
                // A single row that cannot be applied, for example below its From threshold, makes
                // the whole quantity unjudged rather than understated.
                if (At(row, measured, phase) is not { } part) return null;
                contribution = (contribution ?? 0) + part;
            }
            // An instrument with no row for the quantity neither adds to the error nor blocks it.
            if (contribution is null) continue;

            switch (item.Kind)
            {
                case EquipmentKind.CurrentTransformer:
                    current = Math.Max(current, contribution.Value);
                    break;
                case EquipmentKind.VoltageTransformer:
                    voltage = Math.Max(voltage, contribution.Value);
                    break;
                default:
                    // Direct current errors of several instruments add up; for every other
                    // quantity only the larger one stands.
                    kind = quantity == MeasuredQuantity.DcCurrent
                        ? kind.GetValueOrDefault() + contribution.Value
                        : Math.Max(kind.GetValueOrDefault(), contribution.Value);
                    break;
            }
        }

        // For example, a meter at 0.5, a current transformer at 0.3 and a voltage transformer at
        // 0.2 give 1.0.
        return kind is { } error ? error + current + voltage : null;
    }

    /// <summary>
    /// Absolute error of <paramref name="row"/> at <paramref name="measured"/>, in the unit of the
    /// quantity; <c>null</c> when the row does not apply at that value.
    /// </summary>
    private double? At(InstrumentError row, double measured, bool phase)
    {
        // A negative or non-finite limit, or a non-finite reading, gives null, and through Of that
        // leaves the indicator unjudged.
        if (!double.IsFinite(row.Value) || row.Value < 0 || !double.IsFinite(measured)) return null;
        // From is a lower bound on the magnitude of the reading. For example, a row with From 0.5
        // at a reading of 0.4 gives null.
        if (row.From is { } from && Math.Abs(measured) < from - Tolerance) return null;

        // A relative limit is a percent of the reading: 0.2 % at 230 V is 0.46 V. A reduced limit
        // is a percent of the normalizing value.
        return row.Form switch
        {
            ErrorForm.Relative => row.Value / 100 * Math.Abs(measured),
            ErrorForm.Absolute => row.Value,
            _ => Normalizing(row, phase) is { } normalizing ? row.Value / 100 * normalizing : null,
        };
    }

    /// <summary>
    /// The value a reduced error is taken from: the declared normalizing value (its
    /// line-to-neutral share for a phase voltage), otherwise for voltage the rated line-to-line
    /// value, or the rated line-to-neutral value for a phase voltage.
    /// </summary>
    private double? Normalizing(InstrumentError row, bool phase)
    {
        // A declared value is taken as line-to-line. For a phase voltage, 400 becomes about 230.9.
        // A non-positive or non-finite value falls through to the passport.
        if (row.Normalizing is { } declared && double.IsFinite(declared) && declared > 0)
            return phase ? declared / Math.Sqrt(3) : declared;
        // Only voltage has a passport fallback. A reduced row of any other quantity with nothing
        // declared cannot be applied.
        if (row.Quantity != MeasuredQuantity.Voltage) return null;
        return phase ? _passport.RatedPhaseVoltageV : _passport.RatedVoltageV;
    }

    // ---- Limit fractions ------------------------------------------------

    /// <summary>
    /// Sets the measurement error and the near-limit flag of one result; without an error the
    /// indicator is produced, but not judged.
    /// </summary>
    public IndicatorResult Apply(IndicatorResult item, DeltaContext context)
    {
        double? delta = Delta(item, context);
        // A negative or non-finite error is treated as no error, so the indicator is never flagged
        // near its limit.
        return delta is double fraction && double.IsFinite(fraction) && fraction >= 0
            ? item with { Delta = fraction, NearLimit = NearLimit(item, fraction) }
            : item with { Delta = null, NearLimit = false };
    }

    /// <summary>
    /// Whether the indicator sits within its own deviation of the limit it is checked against.
    ///
    /// Both the value and, for a range, its upper end are checked against the limit.
    /// </summary>
    public static bool NearLimit(IndicatorResult item, double delta)
    {
        NormRow? row = item.Norm;
        bool Near(double number) => row.Margin(number) is { } margin && margin <= delta + Tolerance;

        // Only results judged Conforms or NotConforms are flagged. Near is called only after this check, so
        // row is never null there.
        if (row is null || item.Verdict is not (TrialVerdict.Conforms or TrialVerdict.NotConforms)
            || item.Value is not { } value) return false;
        return Near(value) || item.ValueHigh is { } high && Near(high);
    }

    /// <summary>
    /// The measurement error of the indicator, in the indicator's own unit; <c>null</c> when no
    /// instrument registers it.
    /// </summary>
    public double? Delta(IndicatorResult item, DeltaContext context)
    {
        // The error as a percent of basis, times factor. For example, 0.46 V at a basis of 400 V
        // gives 0.115 %. A basis at or below Tolerance gives null.
        static double? Percent(double? absolute, double basis, double factor = 1)
            => absolute is { } error && basis > Tolerance ? factor * error / basis * 100 : null;

        double? VoltageP12(double factor = 1)
            => Percent(Of(MeasuredQuantity.Voltage, _passport.RatedVoltageV), _passport.RatedVoltageV, factor);

        double? FrequencyP13(double factor = 1)
            => Percent(Of(MeasuredQuantity.Frequency, _passport.RatedFrequencyHz), _passport.RatedFrequencyHz, factor);

        double? DcSetpointP15(double factor = 1)
            => Percent(Of(MeasuredQuantity.DcVoltage, _passport.SetpointVoltageV), _passport.SetpointVoltageV, factor);

        // The error is taken at the larger magnitude of Value and ValueHigh. For readings of 228
        // and 232, it is taken at 232.
        double? ReadingError(MeasuredQuantity quantity, bool phase = false)
            => (item.ValueHigh ?? item.Value) is { } reading
                ? Of(quantity, Math.Max(Math.Abs(reading), Math.Abs(item.Value ?? reading)), phase)
                : null;

        // Indicators not listed here get null, so they are produced but never judged.
        return item.Indicator switch
        {
            TrialIndicator.SteadyVoltage
                or TrialIndicator.VoltageLoadChange
                or TrialIndicator.VoltageAllPoints
                => VoltageP12(),

            TrialIndicator.SteadyFrequency
                => FrequencyP13(),

            TrialIndicator.FrequencyBand
                or TrialIndicator.Droop
                or TrialIndicator.StabilityFrequency
                => FrequencyP13(factor: 2),

            TrialIndicator.VoltageUnbalance
                => context.Steady is { } steady ? UnbalanceDelta(steady.MeanU) : null,

            TrialIndicator.VoltageThd or TrialIndicator.VoltageThdLoad
                => item.Value is { } value ? Of(MeasuredQuantity.VoltageThd, value) : null,

            TrialIndicator.TransientVoltage
                => context.Norms.Method == TransientMethod.DirectCurrent
                    ? DcSetpointP15(factor: 2)
                    : VoltageP12(),

            TrialIndicator.TransientFrequency
                => FrequencyP13(context.Transient is { } transient
                    ? TransientFrequencyFactor(context.Norms.Method, transient)
                    : 1),

            // Error of the response time, in seconds: the largest gap between the samples
            TrialIndicator.VoltageRecovery or TrialIndicator.FrequencyRecovery
                => context.Transient?.Stats.MaxGapMs is { } gap && gap > 0 ? gap / 1000.0 : null,

            // The sampling step of the start record
            TrialIndicator.StartDip or TrialIndicator.StartRecovery
                => context.StartStepS is { } step && step > 0 ? step : null,

            TrialIndicator.LoadHeld
                => !_passport.IsDirectCurrent
                    ? PowerPercent(context.Steady?.MeanP)
                    : context.Steady?.MeanIdc is { } idc
                        ? Percent(Of(MeasuredQuantity.DcCurrent, idc), idc)
                        : null,

            TrialIndicator.StabilityPower
                => PowerPercent(null) is { } percent ? 2 * percent : null,

            TrialIndicator.StabilityPowerFactor
                => Of(MeasuredQuantity.PowerFactor, 1) is { } error ? 2 * error / 1 * 100 : null,

            TrialIndicator.PhaseVoltage
                => ReadingError(MeasuredQuantity.Voltage, phase: true),

            TrialIndicator.FrequencyValue
                => ReadingError(MeasuredQuantity.Frequency),

            // The indicator is the difference of two phase readings, so the instrument error
            // enters once per reading
            TrialIndicator.PhaseVoltageUnbalance
                => Of(MeasuredQuantity.Voltage, _passport.RatedPhaseVoltageV, phase: true) is { } error ? 2 * error : null,

            TrialIndicator.DcVoltage
                => ReadingError(MeasuredQuantity.DcVoltage),

            TrialIndicator.DcSetpointDeviation
                => DcSetpointP15(),

            TrialIndicator.DcLoadRegulation
            or TrialIndicator.DcVoltageDrift
                => DcSetpointP15(factor: 2),

            TrialIndicator.CurrentLimit
                => item.Value is { } limit && _passport.RatedCurrentA > Tolerance
                    ? Percent(Of(MeasuredQuantity.DcCurrent, limit / 100 * _passport.RatedCurrentA), _passport.RatedCurrentA)
                    : null,

            TrialIndicator.StartMinVoltage or TrialIndicator.BatteryMinVoltage
                => item.Value is { } value ? Of(MeasuredQuantity.DcVoltage, value) : null,

            TrialIndicator.BatteryCapacityAh
                => context.Discharge is { } stats ? CapacityAh(stats) : null,

            TrialIndicator.BatteryCapacity
                => context.Discharge is { Mode: DischargeMode.ConstantCurrent } stats
                    && item.Value is { } value
                    && CapacityAh(stats) is { } capacity
                    && stats.CapacityAh > Tolerance
                        ? value * capacity / stats.CapacityAh
                        : null,

            TrialIndicator.DischargeDeviation
                => context.Discharge is { } stats ? DischargeDeviation(stats) : null,

            _ => null,
        };
    }

    /// <summary>
    /// Load acceptance always keeps factor 1. On rejection, Iso uses 2, and Gost31540 uses 3 only
    /// when a droop was measured.
    /// </summary>
    private static double TransientFrequencyFactor(TransientMethod method, TransientContext transient)
    {
        if (transient.ToPercent > transient.FromPercent)
            // Load acceptance
            return 1;

        return method switch
        {
            TransientMethod.Iso8528 => 2,
            TransientMethod.Gost31540 => transient.MeasuredDroopPercent is not null ? 3 : 1,
            _ => 1,
        };
    }

    /// <summary>
    /// Active power error in percent of the measured power, or of the rated power when no
    /// measured value is given.
    /// </summary>
    private double? PowerPercent(double? measuredKw)
    {
        // The measured power is used when it is finite and positive, otherwise the rated power.
        // StabilityPower always passes null and so is based on rated power.
        double basis = measuredKw is { } kw && double.IsFinite(kw) && kw > Tolerance ? kw : _passport.RatedPowerKw;
        return basis > Tolerance && Of(MeasuredQuantity.ActivePower, basis) is { } error
            ? error / basis * 100
            : null;
    }

    /// <summary>Error of the discharged capacity, in ampere-hours.</summary>
    private double? CapacityAh(DischargeStats stats)
    {
        // Duration in hours, for example 36000 s is 10 h. A 0.4 A current error over that time
        // gives 4 Ah. A non-positive duration gives null.
        double hours = (stats.EndS - stats.StartS) / 3600;
        return hours > 0 && double.IsFinite(stats.MeanCurrentA)
            && Of(MeasuredQuantity.DcCurrent, stats.MeanCurrentA) is { } error
                ? error * hours
                : null;
    }

    /// <summary>
    /// Relative error of the discharge, in percent: of the current alone at a constant current,
    /// of current and voltage together at a constant power.
    /// </summary>
    private double? DischargeDeviation(DischargeStats stats)
    {
        double current = stats.MeanCurrentA;
        if (!double.IsFinite(current) || current <= Tolerance
            || Of(MeasuredQuantity.DcCurrent, current) is not { } currentError) return null;

        // At a constant current only the current error counts.
        if (stats.Mode == DischargeMode.ConstantCurrent) return currentError / current * 100;

        // The mean voltage is derived from power and current: 12 kW at 50 A gives 240 V.
        double voltage = stats.MeanPowerKw * 1000 / current;
        if (!double.IsFinite(voltage) || voltage <= Tolerance
            || Of(MeasuredQuantity.DcVoltage, voltage) is not { } voltageError) return null;

        // Relative errors add, for example 0.2 % for voltage plus 0.5 % for current gives 0.7 %.
        return (voltageError / voltage + currentError / current) * 100;
    }

    /// <summary>
    /// Largest change of the voltage unbalance when every phase voltage is shifted by its own
    /// error, up or down, in every combination.
    /// </summary>
    private double? UnbalanceDelta(IReadOnlyList<double> meanU)
    {
        // Fewer than three phase means gives null. Only the first three are used.
        if (meanU.Count < 3) return null;

        double[] errors = new double[3];
        for (int phase = 0; phase < 3; phase++)
        {
            // If any phase has no error, the whole unbalance error is null.
            if (!double.IsFinite(meanU[phase])
                || Of(MeasuredQuantity.Voltage, meanU[phase]) is not { } error) return null;
            errors[phase] = error;
        }

        double nominal = TrialMath.Unbalance(meanU[0], meanU[1], meanU[2]);
        if (!double.IsFinite(nominal)) return null;

        double worst = 0;
        // Each of the three mask bits picks the sign for one phase, giving all eight combinations.
        // Non-finite results are skipped, so worst never drops below 0.
        for (int mask = 0; mask < 8; mask++)
        {
            double Shifted(int phase)
                => meanU[phase] + ((mask >> phase & 1) == 1 ? errors[phase] : -errors[phase]);

            double shifted = TrialMath.Unbalance(Shifted(0), Shifted(1), Shifted(2));
            if (double.IsFinite(shifted))
                worst = Math.Max(worst, Math.Abs(shifted - nominal));
        }
        return worst;
    }
}
