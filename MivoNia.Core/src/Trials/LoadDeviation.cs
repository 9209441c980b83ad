using System;
namespace MivoNia.Core.Trials;
/// <summary>
/// The load a step actually carried against the planned one (5.13.1, 5.11.2): both values,
/// the deviation in percent and the tolerance it is held to.
/// </summary>
public sealed record LoadDeviation(double Planned, double Actual, double Percent,
    double TolerancePercent, bool Transient, string Unit = "кВт",
    string Clause = "ГОСТ 31540, 5.13")
{
    /// <summary>
    /// Compares magnitudes, so the sign of Planned and Actual plays no part.
    /// </summary>
    public bool Easier => Math.Abs(Actual) < Math.Abs(Planned);

    /// <summary>
    /// Loads are printed as magnitudes while Percent keeps its sign.
    /// </summary>
    public string Text => $"{(Transient ? "скачок нагрузки" : "нагрузка")} " +
                          $"{TrialText.Number(Math.Abs(Actual), 1)} {Unit} вместо " +
                          $"{TrialText.Number(Math.Abs(Planned), 1)} {Unit} " +
                          $"({TextFormat.Signed(Percent, 1)} %)";
}
