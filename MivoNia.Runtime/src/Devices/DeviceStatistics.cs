using System;

namespace MivoNia.Runtime.Devices;

/// <summary>Счётчики и показатели связи устройства — значения вкладки диагностики.</summary>
/// <remarks>
/// Слово «опрос» здесь — успешный опрос устройства (<see cref="Polls"/>).
/// </remarks>
public sealed record DeviceStatistics(
    long Polls,
    long FailedPolls,
    long ReadRequests,
    long WriteRequests,
    long Timeouts,
    long IoErrors,
    long DeviceExceptions,
    TimeSpan LastRoundTrip,
    TimeSpan ActualPollPeriod,
    int ReadBlocks)
{
    /// <summary>Успешных опросов устройства.</summary>
    public long Polls { get; init; } = Polls;

    /// <summary>Опросов, завершившихся ошибкой.</summary>
    public long FailedPolls { get; init; } = FailedPolls;

    /// <summary>Запросов чтения на шине.</summary>
    public long ReadRequests { get; init; } = ReadRequests;

    /// <summary>Запросов записи на шине.</summary>
    public long WriteRequests { get; init; } = WriteRequests;

    /// <summary>Таймаутов ожидания ответа.</summary>
    public long Timeouts { get; init; } = Timeouts;

    /// <summary>Ошибок ввода-вывода.</summary>
    public long IoErrors { get; init; } = IoErrors;

    /// <summary>Исключений, пришедших от устройства в кадре.</summary>
    public long DeviceExceptions { get; init; } = DeviceExceptions;

    /// <summary>Длительность последнего успешного чтения регистров.</summary>
    public TimeSpan LastRoundTrip { get; init; } = LastRoundTrip;

    /// <summary>Фактический период опроса — реальный интервал между успешными чтениями, в отличие от номинального из проекта.</summary>
    public TimeSpan ActualPollPeriod { get; init; } = ActualPollPeriod;

    /// <summary>Сколько блоков регистров входит в один опрос.</summary>
    public int ReadBlocks { get; init; } = ReadBlocks;
}
