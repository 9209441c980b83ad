using MivoNia.Modbus;

namespace MivoNia.Runtime.Devices;

/// <summary>Исход одной команды — одного телеграммного пакета записи.</summary>
public static class CommandOutcomes
{
    /// <summary>
    /// Как попытка записи окончилась для команды, отправленной одна.
    /// </summary>
    /// <param name="exception">Исключение записи.</param>
    /// <returns>Исход команды.</returns>
    public static CommandOutcome Of(Exception exception) => exception switch {
        ModbusException => CommandOutcome.Rejected,
        IOException or TimeoutException => CommandOutcome.Unknown,
        _ => CommandOutcome.NotSent,
    };

    /// <summary>
    /// Исход команды — строкой журнала.
    /// </summary>
    /// <param name="outcome">Исход команды.</param>
    /// <returns>Исход — строкой журнала.</returns>
    public static string Text(CommandOutcome outcome) => outcome switch {
        CommandOutcome.Done => "выполнено",
        CommandOutcome.Rejected => "отклонено ПЛК",
        CommandOutcome.Unknown => "исход неизвестен",
        _ => "не отправлено",
    };
}
