namespace MivoNia.Core.Trials;

/// <summary>
/// Средство измерений или нагрузочный комплекс, участвующий в испытании: вид, тип, заводской
/// номер, класс точности, свидетельство о поверке (аттестат) и пределы погрешности.
/// </summary>
public sealed class TrialEquipment
{
    public EquipmentKind Kind { get; set; }

    /// <summary>Тип / наименование.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Измеритель конфигурации, к которому относится запись; <c>null</c> — записан вручную.</summary>
    public string? MeterId { get; set; }

    public string? SerialNumber { get; set; }

    public string? AccuracyClass { get; set; }

    /// <summary>Свидетельство о поверке или аттестат.</summary>
    public string? Certificate { get; set; }

    /// <summary>Последний день действия поверки (аттестата).</summary>
    public DateOnly? ValidUntil { get; set; }

    /// <summary>Пределы допускаемой основной погрешности.</summary>
    public List<InstrumentError> Errors { get; set; } = [];

    /// <summary>Откуда взяты пределы погрешности.</summary>
    public string? ErrorSource { get; set; }

    /// <summary>
    /// The validity date itself still counts as valid; with no date nothing expires.
    /// </summary>
    public bool Expired(DateOnly today) => ValidUntil is { } until && until < today;

    /// <summary>Срок истекает в ближайшие <paramref name="days"/> дней, но ещё не истёк.</summary>
    public bool ExpiresSoon(DateOnly today, int days) =>
        ValidUntil is { } until && until >= today && until <= today.AddDays(days);

    public TrialEquipment Clone()
    {
        var clone = (TrialEquipment)MemberwiseClone();
        clone.Errors = Errors.Select(error => error.Clone()).ToList();
        return clone;
    }
}
