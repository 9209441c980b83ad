using MivoNia.Core.Model;

namespace MivoNia.Core.Archive;

/// <summary>
/// Записи архива о самих действиях программы (подключение, переподключение,
/// запись, часы, показания приборов).
/// </summary>
public static class ModuleEventTexts
{
    public const string Stopped = "Запись завершена.";

    /// <summary>
    /// All keys are "&lt;kind&gt;:&lt;serial key&gt;"; the refresh key adds the meter id, so each
    /// meter is tracked on its own.
    /// </summary>
    public static string LinkKey(string serial) => "link:" + ArchiveIds.SerialKey(serial);

    public static string RoleKey(string serial) => "role:" + ArchiveIds.SerialKey(serial);

    /// <summary>Ключ записи о смене состояния прибора (обновляются показания или нет).</summary>
    public static string RefreshKey(string serial, string meterId) => "refresh:"
        + ArchiveIds.SerialKey(serial) + ":" + meterId;

    public static string ClockKey(string serial) => "clock:" + ArchiveIds.SerialKey(serial);

    /// <summary>Смена хранимой разметки записи.</summary>
    public static string FieldsKey(string serial) => "fields:" + ArchiveIds.SerialKey(serial);

    /// <summary>
    /// A null error means a deliberate close. Trailing periods are trimmed so the text ends with
    /// exactly one, e.g. "timeout.." → "timeout.".
    /// </summary>
    public static string LinkLost(string label, string? error) => error is { } detail
        ? $"{label}: связь потеряна — {detail.TrimEnd('.')}."
        : $"{label}: связь закрыта.";

    public static string LinkRestored(string label) =>
        $"{label}: связь установлена.";

    /// <summary>
    /// Роль программы в связи с модулем: управление или только наблюдение через
    /// общий порт.
    /// </summary>
    public static string Role(string label, string role) => role == "observer"
        ? $"{label}: подключение — наблюдение через общий порт (модулем управляет другая программа)."
        : $"{label}: подключение — управление (порт управления).";

    /// <summary>
    /// The counter is inserted exactly as given.
    /// </summary>
    public static string ClockMark(string label, string counter) =>
        label + ": метка часов — счётчик времени ПЛК " + counter + ".";

    /// <summary>
    /// The threshold is in seconds, as the text states.
    /// </summary>
    public static string MeterStale(string label, string meterName) =>
        $"{label} · {meterName}: показания не обновляются (нет новых данных от прибора дольше {MeterRefreshText.Threshold} с).";

    public static string MeterRefreshed(string label, string meterName, string seconds) =>
        $"{label} · {meterName}: показания снова обновляются (не обновлялись {seconds} с).";
}
