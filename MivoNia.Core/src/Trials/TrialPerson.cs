namespace MivoNia.Core.Trials;

/// <summary>Лицо, подписывающее протокол: исполнитель испытаний или представитель заказчика.</summary>
public sealed class TrialPerson
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Должность.</summary>
    public string? Position { get; set; }

    public TrialPerson Clone() => (TrialPerson)MemberwiseClone();
}
