namespace MivoNia.Cloud.Client;

/// <summary>
/// Состояние UPLOAD ноутбука (m51): хранится между перезапусками трея,
/// чтобы не отправлять загруженное повторно.
/// </summary>
public sealed class UploadStateFile
{
    /// <summary>Версия формата.</summary>
    public int Version { get; set; } = 1;

    /// <summary>Ноутбук, к ключу которого относится состояние.</summary>
    public string? LaptopId { get; set; }

    /// <summary>
    /// Момент последней отправки в UTC; <c>null</c> — ещё не отправлялось.
    /// </summary>
    public DateTime? LastUploadUtc { get; set; }

    /// <summary>
    /// Состояние отправки по ключу файла (<c>UploadCandidate.Key</c>).
    /// </summary>
    public Dictionary<string, UploadEntry> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Отправленные health.json по ключу (m85).
    /// </summary>
    public Dictionary<string, HealthEntry> Health { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Незакрытые удержанные потоки (m46).
    /// </summary>
    public List<HeldStream> Held { get; set; } = [];
}

/// <summary>
/// Состояние отправки одного файла: сколько байт на сервере, завершён ли
/// файл (<see cref="Complete"/>), псевдоним при коллизии имени
/// (<see cref="Alias"/>), отказы и расписание повторов.
/// </summary>
public sealed class UploadEntry
{
    /// <summary>Байт на сервере.</summary>
    public long Uploaded { get; set; }

    /// <summary>Файл отправлен полностью.</summary>
    public bool Complete { get; set; }

    /// <summary>
    /// Псевдоним по коллизии имени: ключ занят другим содержимым.
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// Код отказа сервера (например <c>file_incomplete</c>/<c>archive_empty</c>).
    /// </summary>
    public string? Refused { get; set; }

    /// <summary>Метка модуля на момент отказа.</summary>
    public string? RefusedModule { get; set; }

    /// <summary>Момент отказа в UTC.</summary>
    public DateTime? RefusedUtc { get; set; }

    /// <summary>
    /// Необратимый отказ <c>HTTP 413</c> (m85): файл дальше не отправляется.
    /// </summary>
    public bool Rejected { get; set; }

    /// <summary>Момент отказа 413 в UTC.</summary>
    public DateTime? RejectedUtc { get; set; }

    /// <summary>
    /// Момент следующего повтора (<c>null</c> — повтор не назначен).
    /// </summary>
    public DateTime? RetryUtc { get; set; }

    /// <summary>Число сбоев подряд.</summary>
    public int Failures { get; set; }
}

/// <summary>
/// Отправленный health.json (m85): <see cref="Sha256"/> — хеш отправленного
/// содержимого; <see cref="SentUtc"/> — момент отправки.
/// </summary>
public sealed class HealthEntry
{
    /// <summary>SHA-256 отправленного содержимого.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Момент отправки в UTC.</summary>
    public DateTime SentUtc { get; set; }
}
