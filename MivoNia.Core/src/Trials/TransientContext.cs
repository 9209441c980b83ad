namespace MivoNia.Core.Trials;
/// <summary>
/// How a transient step loaded the set (5.11): the load jump, its statistics and the
/// checks made around it.
/// </summary>
public sealed record TransientContext
{
    /// <summary>
    /// The four required members must be set in every initializer or it will not compile; the rest
    /// default to Both, null and false.
    /// </summary>
    public required string Caption { get; init; }
    public required double FromPercent { get; init; }
    public required double ToPercent { get; init; }
    public required TransientStats Stats { get; init; }
    /// <summary>What the step carried: the power of its load jump (the step load, 5.11.1)
    /// and the per-unit frequency excursion behind the per-unit droop (5.11.2).</summary>
    public TransientQuantities Quantities { get; init; } = TransientQuantities.Both;
    /// <summary>Permanent droop, percent of nominal, read where the trial covers the rated
    /// load range (5.11.2); null when it did not.</summary>
    public double? MeasuredDroopPercent { get; init; }
    /// <summary>
    /// Set independently of MeasuredDroopPercent; nothing here ties the two together.
    /// </summary>
    public string? DroopSource { get; init; }
    /// <summary>The load jump ended the run by an automatic shutdown.</summary>
    public bool Tripped { get; init; }
    /// <summary>Where the recovered voltage (U1) and frequency (f1) sit inside the
    /// permanent bands, right past the transient (5.11.2).</summary>
    public EnvelopeCheck VoltageEnvelope { get; init; }
    public EnvelopeCheck FrequencyEnvelope { get; init; }
}
