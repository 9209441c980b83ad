namespace MivoNia.Simulation;

/// <summary>
/// Named DC bank profiles for DC-bus simulation (V3.0). Parallel to <see cref="SourceProfile"/>
/// for AC; a DC bank is only meaningful while an inverter is loading it.
/// </summary>
public enum DcSourceProfile
{
    /// <summary>A healthy battery bank.</summary>
    Nominal,
    /// <summary>A regulated bank, such as one fed by an alternator.</summary>
    Regulated,
    /// <summary>A weak bank or a loose connection.</summary>
    Weak,
    /// <summary>Battery behavior.</summary>
    Battery
}
