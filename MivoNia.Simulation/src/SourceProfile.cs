namespace MivoNia.Simulation;

/// <summary>
/// Named source profiles for simulation tuning.
/// Persistence is intentionally deferred until the simulator model is proven.
/// </summary>
public enum SourceProfile
{
    /// <summary>
    /// Nominal, relatively fast grid/shore-power behavior.
    /// </summary>
    Grid,

    /// <summary>
    /// Moderate generator behavior.
    /// </summary>
    G3,

    /// <summary>
    /// Slower generator behavior, intended as a first approximation of G2.
    /// </summary>
    G2,

    /// <summary>
    /// Very slow generator behavior, intended as a first approximation of G1.
    /// </summary>
    G1,

    /// <summary>
    /// Unstable generator behavior for exercising dwell-protection logic.
    /// </summary>
    Failing,

    /// <summary>
    /// Aerodrome source model.
    /// </summary>
    Aerodrome
}
