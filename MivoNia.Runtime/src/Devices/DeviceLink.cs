/*
 * Defines the shared vocabulary for device links: command outcomes, who issued a command,
 * connection roles and states, and identity problems. It also defines IDeviceLink, the contract
 * that runtime code such as alarm monitoring uses to read state, run commands and read registers.
 */
using System.Collections.Concurrent;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Modbus;

namespace MivoNia.Runtime.Devices;

/// <summary>Итог выполнения команды — единая квитанция, которую видят журнал, решение управления и оператор.</summary>
public enum CommandOutcome
{
    Done,
    NotSent,
    Rejected,
    Unknown
}

public enum CommandSource
{
    Operator,
    Group,
    Compensation,
    Trial,
    Heartbeat,
    Phone
}

public enum ConditionKind
{
    Value,
    RemoteMode
}

public enum ConnectionRole
{
    Control,
    Observer,
    Phone
}

/// <summary>
/// AlarmMonitor maps Disconnected to a warning issue and every other state without usable data to a
/// danger issue.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Waiting,
    Error
}

public enum IdentityProblem
{
    WrongProfile,
    NoSerial,
    WrongSerial
}

public interface IDeviceLink : IAsyncDisposable
{
    DeviceModel Device { get; }
    /// <summary>
    /// AlarmMonitor rebuilds its issue list from CanUseData, Connection and LastError on this
    /// state.
    /// </summary>
    DeviceRuntimeState State { get; }
    event Action<IDeviceLink, DeviceRuntimeState>? StateChanged;

    MivoNia.Core.Site.DeviceNetworkSettings Settings { get; }
    DeviceStatistics Statistics { get; }
    IReadOnlyList<MeterRefreshInfo> MeterRefresh { get; }
    DeviceFailure? LastFailure { get; }
    int FailedAttempts { get; }
    bool? ObserveWhenBusy { get; set; }

    /// <summary>Запускает устройство.</summary>
    void Start();
    void Connect();
    void Connect(ConnectionRole role);
    void Observe();
    void TakeControl();
    void Disconnect();
    void RetryNow();

    void UpdateSettings(MivoNia.Core.Site.DeviceNetworkSettings value);
    /// <summary>
    /// ResetAsync treats any thrown exception as a failed send, except OperationCanceledException,
    /// which it lets propagate.
    /// </summary>
    Task ExecuteAsync(DeviceCommand command, CancellationToken cancellationToken = default);
    event Action<IDeviceLink, CommandRecord>? CommandCompleted;
    Task<ushort[]> ReadAsync(int start, int count, CancellationToken cancellationToken = default);
    Task<ushort[]> ReadFullMapAsync(CancellationToken cancellationToken = default);

    string? LoadText();
    bool HasLoad { get; }
    int PhoneOwnConnections { get; set; }
    bool PhoneHeartbeat { get; set; }
}
