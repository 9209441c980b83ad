namespace MivoNia.Core.Health;

/// <summary>
/// Журнал истории ступеней устройства: записи по привязке
/// (<see cref="Steps"/>), упорный остаток (<see cref="Retired"/>)
/// и <see cref="Serial"/> устройства.
/// </summary>
public sealed class HealthDocument
{
    public const string FormatName = "mivonia-health";
    public const int CurrentFormatVersion = 1;
    /**<summary>Имя файла журнала истории.</summary>*/
    public const string FileName = "health.json";
    /**<summary>Максимум отложенных записей.</summary>*/
    public const int MaxRetired = 200;

    /// <summary>
    /// New documents get the current format name and version. Since these are settable, they hold
    /// whatever a loaded document sets.
    /// </summary>
    public string Format { get; set; } = FormatName;
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string Serial { get; set; } = string.Empty;
    /**<summary>Записи ступеней текущей привязки.</summary>*/
    public List<StepHealthRecord> Steps { get; set; } = new();
    /**<summary>Отложенные записи, не входящие в состояния ступеней.</summary>*/
    public List<StepHealthRecord> Retired { get; set; } = new();

    /// <summary>
    /// Returns the first matching record or null, found by a linear scan of Steps only, never
    /// Retired.
    /// </summary>
    public StepHealthRecord? Find(string input, string section, int step)
        => Steps.FirstOrDefault(record => record.Is(input, section, step));
}
