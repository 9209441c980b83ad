namespace MivoNia.Simulation;

/// <summary>
/// Source sample: line voltages (Uab/Ubc/Uca), phase voltages (<see cref="Ua"/>/<see cref="Ub"/>/<see cref="Uc"/>),
/// frequency, per-phase voltage THD and the trip flag.
/// </summary>
public sealed record SourceSample(
    double Uab,
    double Ubc,
    double Uca,
    double Ua,
    double Ub,
    double Uc,
    double F,
    double ThdUa,
    double ThdUb,
    double ThdUc,
    bool Tripped)
{
    /// <summary>Average of the three line voltages.</summary>
    public double ULine => (Uab + Ubc + Uca) / 3.0;

    /// <summary>Average voltage THD of the three phases.</summary>
    public double ThdU => (ThdUa + ThdUb + ThdUc) / 3.0;
}
