namespace MivoNia.Runtime.Devices;

/// <summary>Вид внеочередной записи устройства, как их различает пауза опроса.</summary>
public enum WriteKind
{
    /// <summary>Сквозной счётчик живости - в процессе записи реле не меняется.</summary>
    Heartbeat,

    /// <summary>Команда управления реле нагрузки.</summary>
    Control,

    /// <summary>Уставка нагрузки или интервалов.</summary>
    Parameter,

    /// <summary>Сброс или квитирование аварий.</summary>
    AlarmReset,
}
