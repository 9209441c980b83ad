namespace MivoNia.Core.Trials;

/// <summary>Контекст расчёта отклонений: нормы и собранная статистика.</summary>
public sealed record DeltaContext(NormSet Norms)
{
    public TransientContext Transient { get; init; }
    public SteadyStats Steady { get; init; }
    public DischargeStats Discharge { get; init; }

    /// <summary>Время начала ступени, с; null — не задано.</summary>
    public double? StartStepS { get; init; }
}
