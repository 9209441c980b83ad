namespace MivoNia.Core.Trials;
#pragma warning disable CS1591

/// <summary>Реквизиты организации; заполняет оператор. Логотип хранится как картинка
/// в памяти и сохраняется в файл испытания.</summary>
public sealed class TrialRequisites
{
    public string Organization { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;

    /// <summary>
    /// Serialized as base64 inside the description JSON. MaxLogoBytes is not checked by this class.
    /// </summary>
    public byte[]? Logo { get; set; }

    /// <summary>Предельный размер логотипа.</summary>
    public const int MaxLogoBytes = 2 * 1024 * 1024;
}

/// <summary>Питание вентиляторов нагрузочного комплекса: от испытуемого источника
/// через нагружаемый ввод или от отдельной сети.</summary>
public static class FanSupplies
{
    public const string TestedSourceWarning =
        "Вентиляторы нагрузочного комплекса питаются от испытуемого источника: их мощность входит " +
        "в измеренную нагрузку — на холостом ходу установка нагружена вентиляторами, переходы " +
        "«→ 0 %» — не до нуля. В протоколе будет указана фактическая нагрузка таких режимов.";

    /// <summary>
    /// Any value other than TestedSource gets the separate-network caption.
    /// </summary>
    public static string Caption(FanSupply supply) =>
        supply == FanSupply.TestedSource
            ? "от испытуемого источника (через нагружаемый ввод)"
            : "от отдельной сети";
}

/// <summary>Сведения профиля подключенного модуля, записанные в испытание.</summary>
public sealed class TrialModule
{
    public string Name { get; set; } = string.Empty;

    public string Serial { get; set; } = string.Empty;

    public string ProfileIde { get; set; } = string.Empty;

    public string ProfileFingerprint { get; set; } = string.Empty;

    /// <summary>Версия профиля.</summary>
    public string? ProfileVersion { get; set; }

    public bool ControlPort { get; set; }
}

/// <summary>Окно быстрых отсчетов шага: заголовок пишется в JSON, отсчеты — двоично.</summary>
public sealed class TrialFastWindow
{
    public string Caption { get; set; } = string.Empty;

    public int StepIndex { get; set; }

    public double CommandS { get; set; }

    /// <summary>
    /// Samples live in the binary part of the FastWindow section; the reader fills them back in
    /// after deserializing the JSON header.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<TrialSample> Samples { get; set; } = new();

    public double? ConfirmedS { get; set; }

    public double FromKw { get; set; }

    public double ToKw { get; set; }
}

/// <summary>Строка таблицы испытания: шаг, время и срез параметров.</summary>
public sealed class TrialTableRow
{
    public int StepIndex { get; set; }

    public DateTimeOffset Time { get; set; }

    public double TimeS { get; set; }

    /// <summary>
    /// These values go into the row's JSON, not through the binary sample codec.
    /// </summary>
    public TrialSample? Values { get; set; }
}

/// <summary>Строка журнала испытания.</summary>
public sealed class TrialEvent
{
    public DateTimeOffset Time { get; set; }

    /// <summary>
    /// Recovery sets this from the last per-second sample's TimeS, so it is on the sample time
    /// scale, while Time is wall-clock.
    /// </summary>
    public double TimeS { get; set; }

    public string Kind { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;
}

#pragma warning restore CS1591
