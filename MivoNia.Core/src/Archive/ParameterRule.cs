using MivoNia.Core.Model;

namespace MivoNia.Core.Archive;

/// <summary>
/// Deadband rule for device parameters.
/// </summary>
/// <param name="Exact">Every change is written.</param>
/// <param name="Step">Absolute hysteresis in value units.</param>
/// <param name="Percent">Relative hysteresis in percent.</param>
/// <param name="PerMinute">At most one record per minute.</param>
public sealed record ParameterRule(bool Exact, double Step, double Percent, bool PerMinute)
{
    /// <summary>
    /// Selects a parameter rule by its metadata.
    /// </summary>
    /// <param name="parameter">Model parameter.</param>
    public static ParameterRule Of(ParameterModel parameter)
    {
        // Read-only non-code parameters are limited to one record per minute.
        bool index = !parameter.IsCode && !parameter.Writable;
        bool whole = parameter.Type is ParameterType.I16 or ParameterType.U16 or ParameterType.I32 or ParameterType.U32 &&
            Math.Abs(parameter.Scale - Math.Round(parameter.Scale)) < 1e-12;
        if (parameter.IsCode || whole)
            return new ParameterRule(true, 0, 0, index);
        // The threshold is the larger of 1e-6 and 0.1 % of the written value, e.g. 0.2 at 200.
        if (parameter.Decimals is not { } decimals)
            return new ParameterRule(false, 1e-6, 0.1, index);
        return new ParameterRule(false, Math.Pow(10, -decimals) * 0.999, 0, index);
    }

    /// <summary>Checks whether the value differs from the last record.</summary>
    /// <param name="written">Last recorded value.</param>
    /// <param name="value">New value.</param>
    public bool Changed(double written, double value)
    {
        bool finite = double.IsFinite(value);
        // A change between finite and non-finite is always recorded; two non-finite values never
        // are.
        if (finite != double.IsFinite(written)) return true;
        if (!finite || value.Equals(written)) return false;
        return Exact || Math.Abs(value - written) >= Math.Max(Step, Math.Abs(written) * Percent / 100);
    }
}
