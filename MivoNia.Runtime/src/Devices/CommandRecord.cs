namespace MivoNia.Runtime.Devices;

/// <summary>
/// Один телеграммный пакет записи: что предлагали записать, когда, и чем кончилось.
/// </summary>
/// <param name="Command">Команда.</param>
/// <param name="Outcome">Исход.</param>
/// <param name="Reason">Пояснение исхода.</param>
/// <param name="Time">Время.</param>
public sealed record CommandRecord(DeviceCommand Command, CommandOutcome Outcome, string? Reason, DateTimeOffset Time);
