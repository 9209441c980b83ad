using MivoNia.Core.Trials;

namespace MivoNia.Runtime.Trials;

internal static class TrialInterruptionRules
{
    /// <summary>
    /// A copy for one run: a threshold or delay that is not a positive finite number (a damaged
    /// or hand-edited file) takes the program editor's default, so no guard is switched off by it.
    /// </summary>
    public static TrialInterruption Normalized(this TrialInterruption interruption)
    {
        var defaults = new TrialInterruption();
        var copy = interruption.Clone();
        copy.VoltageLossPercent = Valid(copy.VoltageLossPercent, defaults.VoltageLossPercent);
        copy.VoltageLossS = Valid(copy.VoltageLossS, defaults.VoltageLossS);
        copy.VoltageLowPercent = Valid(copy.VoltageLowPercent, defaults.VoltageLowPercent);
        copy.VoltageHighPercent = Valid(copy.VoltageHighPercent, defaults.VoltageHighPercent);
        copy.FrequencyLowPercent = Valid(copy.FrequencyLowPercent, defaults.FrequencyLowPercent);
        copy.FrequencyHighPercent = Valid(copy.FrequencyHighPercent, defaults.FrequencyHighPercent);
        copy.DeviationS = Valid(copy.DeviationS, defaults.DeviationS);
        copy.LinkLossS = Valid(copy.LinkLossS, defaults.LinkLossS);
        if (!Enum.IsDefined(copy.Dropout))
            copy.Dropout = defaults.Dropout;
        return copy;

        static double Valid(double value, double fallback) => double.IsFinite(value) && value > 0 ? value : fallback;
    }
}
