using System;
using System.Collections.Generic;
namespace MivoNia.Core.Trials;
/// <summary>
/// One steady point at rated load (5.13.2): the voltage, frequency and power factor the
/// step actually showed, checked against the nameplate bands.
/// </summary>
public sealed record RatedLoadCheck
{
    public int StepIndex { get; init; }
    public string StepCaption { get; init; } = string.Empty;
    public double VoltageV { get; init; }
    public double FrequencyHz { get; init; }
    public double PowerFactor { get; init; }
    /// <summary>5.13.2: relative (percent) bands — ±1 % voltage, ±0.5 % frequency.</summary>
    public const double VoltageTolerancePercent = 1;
    public const double FrequencyTolerancePercent = 0.5;
    /// <summary>Why the point cannot anchor the bands — voltage and/or frequency
    /// outside ±1 % / ±0.5 % of the nameplate — or null when it sits inside both.</summary>
    public string? Problem(GensetPassport passport)
    {
        var parts = new List<string>();
        // A nameplate value of zero or below gives a deviation of 0, so that quantity always
        // passes. Example: 404 V against 400 V is +1.0 %.
        var dV = passport.RatedVoltageV > 0 ? (VoltageV - passport.RatedVoltageV) / passport.RatedVoltageV * 100 : 0;
        var dF = passport.RatedFrequencyHz > 0 ? (FrequencyHz - passport.RatedFrequencyHz) / passport.RatedFrequencyHz * 100 : 0;
        // The 1e-9 margin keeps a deviation of exactly 1 % (or 0.5 %) inside despite rounding;
        // 404.1 V at 400 V (+1.025 %) fails.
        if (Math.Abs(dV) > VoltageTolerancePercent + 1e-9)
            parts.Add($"напряжение {TrialText.Number(VoltageV, 1)} В ({TrialText.Signed(dV, 1)} %)");
        if (Math.Abs(dF) > FrequencyTolerancePercent + 1e-9)
            parts.Add($"частота {TrialText.Number(FrequencyHz, 2)} Гц ({TrialText.Signed(dF, 1)} %)");
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }
}
