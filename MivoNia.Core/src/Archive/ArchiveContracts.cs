using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace MivoNia.Core.Archive;

/// <summary>
/// Заголовок архива.
/// </summary>
public sealed class ArchiveHeader
{
    /// <summary>Идентификатор формата.</summary>
    public const string FormatName = "mivonia-archive";
    /// <summary>Текущая версия JSON-части архива.</summary>
    public const int CurrentVersion = 3;
    /// <summary>Формат файла.</summary>
    public string Format { get; set; } = FormatName;
    /// <summary>Версия формата.</summary>
    public int FormatVersion { get; set; } = CurrentVersion;
    /// <summary>Вид записанного потока.</summary>
    public ArchiveStreamKind Kind { get; set; }
    /// <summary>Идентификатор записанного потока.</summary>
    public string StreamId { get; set; } = string.Empty;
    /// <summary>Имя записанного прибора или потока.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>Серийный номер прибора.</summary>
    public string? Serial { get; set; }
    /// <summary>Момент записи, в UTC.</summary>
    public DateTimeOffset Created { get; set; }
    /// <summary>Идентификатор часового пояса, в котором записан архив, например Europe/Moscow.</summary>
    public string? TimeZone { get; set; }
    /// <summary>Смещение относительно UTC на момент записи, в минутах; уже учтёт переход на летнее время.</summary>
    public int? UtcOffsetMinutes { get; set; }
    /// <summary>Программа, сформировавшая архив.</summary>
    public string? Application { get; set; }
    /// <summary>Рабочее место, с которого велась запись.</summary>
    public string? Workplace { get; set; }
    /// <summary>Роль соединения в момент записи.</summary>
    public string? ConnectionRole { get; set; }
    /// <summary>Модем, через который шёл обмен.</summary>
    public string? Modem { get; set; }
    /// <summary>Часы, передавшие метки времени.</summary>
    public string? Clock { get; set; }
    /// <summary>Номер загрузки источника.</summary>
    public int? Boot { get; set; }
    /// <summary>Сдвиг часов в секундах.</summary>
    public double? ClockShift { get; set; }
    /// <summary>Имя файла конфигурации устройства.</summary>
    public string? Configuration { get; set; }
    /// <summary>Место установки устройства.</summary>
    public string? Place { get; set; }
    /// <summary>Тип устройства по конфигурационному файлу.</summary>
    public string? DeviceType { get; set; }
    /// <summary>Снимок сведений об устройстве из профиля.</summary>
    public JsonElement? Profile { get; set; }
    /// <summary>Версия формата профиля устройства. Отсутствует у архивов до версии 3.</summary>
    public int? ProfileFormat { get; set; }
    /// <summary>Признак профиля устройства. Отсутствует у архивов до версии 3.</summary>
    public string? ProfileIde { get; set; }
    /// <summary>Отпечаток набора регистров, из которого восстановлены присутствующие в архиве данные. Отсутствует у архивов до версии 3.</summary>
    public string? ProfileFingerprint { get; set; }
    /// <summary>Число регистров, из которых собраны присутствующие в архиве данные.</summary>
    public int RegisterCount { get; set; }
    /// <summary>Порядок байтов в пакете.</summary>
    public string? ByteOrder { get; set; }
    /// <summary>Источник записываемых значений.</summary>
    public string? ValuesSource { get; set; }
    /// <summary>Серийные номера и коды счётчиков нижнего уровня.</summary>
    public List<string>? Meters { get; set; }
    /// <summary>Строки коробов и сумматоров, выбранные при фильтрации устройств нижнего уровня.</summary>
    public List<string>? Devices { get; set; }
    /// <summary>Серийные номера IEC-модулей, по запросу которых сняты счётчики нижнего уровня.</summary>
    public List<string>? ModuleSerials { get; set; }
    /// <summary>Описание кодируемых значений параметров.</summary>
    public List<ArchiveParameterInfo>? Parameters { get; set; }
    /// <summary>Блоки фрагмента.</summary>
    public List<ArchiveBlock> Blocks { get; set; } = [];
    /// <summary>Описания регистров.</summary>
    public List<ArchiveRegister> Registers { get; set; } = [];
    /// <summary>Описания каналов показаний.</summary>
    public List<ArchiveChannel> Channels { get; set; } = [];

    /// <summary>Сколько слов данных занимает фрагмент: сумма счётчиков всех блоков.</summary>
    [JsonIgnore]
    public int WordCount => Blocks.Sum(static block => block.Count);

    /// <summary>Архив этого формата и этой версии.</summary>
    [JsonIgnore]
    public bool IsCurrent => Format == FormatName && FormatVersion == CurrentVersion;

    /// <summary>Копия заголовка с моментом записи и часовым поясом того момента.</summary>
    public ArchiveHeader ForFile(DateTimeOffset created, TimeZoneInfo? zone = null)
    {
        var resolved = zone ?? TimeZoneInfo.Local;
        // MemberwiseClone is shallow, so the copy shares Blocks, Registers, Channels, the other
        // lists and Profile with this header; only the properties reassigned below are
        // independent.
        var copy = (ArchiveHeader)MemberwiseClone();
        // Created is stored in UTC; the local offset is kept separately in UtcOffsetMinutes.
        copy.Created = created.ToUniversalTime();
        // The Id comes from the platform's zone database, so a Windows zone name can differ from
        // an IANA one.
        copy.TimeZone = resolved.Id;
        // The offset is taken at the recorded instant, not at the current time, so daylight saving
        // in force then is included; a zone at UTC+3 gives 180. Offsets with seconds are rounded
        // to whole minutes.
        copy.UtcOffsetMinutes = (int)Math.Round(resolved.GetUtcOffset(created).TotalMinutes);
        return copy;
    }
}
/// <summary>
/// Описание регистра в архиве.
/// </summary>
public sealed record ArchiveRegister(
    string Key,
    string Title,
    int Address,
    string Type,
    double Scale,
    string Unit,
    string? Group = null,
    string? Kind = null,
    bool? Writable = null,
    bool? Command = null);
/// <summary>
/// Описание канала показаний.
/// </summary>
public sealed record ArchiveChannel(string Key, string Title, string Unit, double Scale = 1.0, IReadOnlyList<string>? ShortFields = null);
/// <summary>
/// Описание кодируемого значения параметра.
/// </summary>
/// <param name="Key">Ключ параметра.</param>
/// <param name="Title">Наименование.</param>
/// <param name="Group">Группа.</param>
/// <param name="Unit">Единица измерения.</param>
/// <param name="Decimals">Количество знаков после запятой.</param>
/// <param name="Codes">Допустимые целые значения и их расшифровка.</param>
public sealed record ArchiveParameterInfo(string Key, string Title, string Group, string Unit, int? Decimals = null, Dictionary<string, string>? Codes = null)
{
    /// <summary>
    /// Возвращает значение, преобразованное по сведениям параметра: по его точности, а для перечисляемого - по расшифровке.
    /// </summary>
    /// <param name="value">Значение регистра без разбора.</param>
    /// <param name="culture">Язык чисел.</param>
    public string Format(double value, CultureInfo? culture = null)
    {
        // The culture affects only how the number is displayed, never the code keys.
        var resolved = culture ?? TextFormat.Culture;
        // NaN and infinities are caught before the code lookup, so the long cast never receives
        // them.
        if (!double.IsFinite(value))
        {
            return "—";
        }
        // Codes take precedence over Decimals when both are set.
        if (Codes is not null)
        {
            // Math.Round rounds midpoints to even, so 2.5 looks up code 2 and 3.5 looks up code 4.
            var code = (long)Math.Round(value);
            // Keys are invariant-culture integer strings, such as "3" or "-1", whatever culture is
            // passed; an unlisted code is shown with its number instead of failing.
            return Codes.TryGetValue(code.ToString(CultureInfo.InvariantCulture), out var text)
                ? text
                : $"код {code} (не описан)";
        }
        if (Decimals is { } places)
        {
            return TextFormat.Fixed(value, places, resolved);
        }
        // Without Decimals, up to six fractional digits are kept and trailing zeros dropped:
        // 0.1234567 gives "0.123457". At a magnitude of 1,000,000 or more only one is kept:
        // 1234567.89 gives "1234567.9".
        return value.ToString(Math.Abs(value) >= 1_000_000 ? "0.#" : "0.######", resolved);
    }
}
