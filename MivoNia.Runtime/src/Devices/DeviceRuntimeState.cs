using System;
using MivoNia.Core.Model;

namespace MivoNia.Runtime.Devices;

/// <summary>
/// Снимок состояния одного устройства для показа в клиенте. Неизменяемый: при изменении создаётся новый снимок.
/// </summary>
/// <remarks>
/// Если связи нет (<see cref="IsConnected"/> = false) или данные недостоверны (<see cref="DataValid"/> = false),
/// показания использовать нельзя (<see cref="CanUseData"/>).
/// </remarks>
public sealed record DeviceRuntimeState
{
    /// <summary>Состояние связи.</summary>
    public ConnectionState Connection { get; init; } = ConnectionState.Disconnected;

    /// <summary>Текст состояния для панели: «Связь установлена», «Ошибка подключения к COM» и т.п.</summary>
    public string StatusText { get; init; } = "Отключено";

    /// <summary>Последний успешно разобранный снимок показаний; <c>null</c>, пока ни одного успешного чтения не было.</summary>
    public DeviceData? Data { get; init; }

    /// <summary>
    /// Достоверны ли данные (устройство ответило, связь жива).
    /// </summary>
    public bool DataValid { get; init; }

    /// <summary>Текст последней ошибки опроса.</summary>
    public string? LastError { get; init; }

    /// <summary>Момент последнего успешного чтения регистров.</summary>
    public DateTimeOffset? LastPoll { get; init; }

    /// <summary>Длительность последнего успешного чтения регистров.</summary>
    public TimeSpan LastReadDuration { get; init; }

    /// <summary>Номер сессии связи. Меняется при переподключении.</summary>
    public long Session { get; init; }

    /// <summary>Порядковый номер опроса в сессии.</summary>
    public long Sequence { get; init; }

    /// <summary>Роль компьютера на канале: активный мастер, наблюдатель или неизвестно.</summary>
    public ConnectionRole Role { get; init; } = ConnectionRole.Control;

    /// <summary>Конечная точка связи для показа в панели (адрес TCP или порт COM); пуста, пока не сконфигурирована.</summary>
    public string? Endpoint { get; init; }

    /// <summary>Когда открылась связь; <c>null</c>, пока она закрыта.</summary>
    public DateTimeOffset? ConnectedSince { get; init; }

    /// <summary>Результат проверки ИД и серийного номера.</summary>
    public IdentityCheck? Identity { get; init; }

    /// <summary>Занято ли управление устройством выполняемой командой.</summary>
    public bool ControlBusy { get; init; }

    /// <summary>Соединение с устройством открыто прямо сейчас.</summary>
    public bool IsConnected => Connection == ConnectionState.Connected;

    /// <summary>Компьютер работает как наблюдатель: управлять устройством нельзя.</summary>
    public bool IsObserver => IsConnected && Role == ConnectionRole.Observer;

    /// <summary>Можно доверять показаниям и выводить их в живые сигналы.</summary>
    public bool CanUseData => IsConnected && DataValid && Data is not null;
}
