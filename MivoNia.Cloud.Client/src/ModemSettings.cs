/*
 * Holds a modem's settings as an immutable record: properties are set only in an object
 * initializer or a with-expression, and any property left unset keeps the default written beside
 * it. Being a record, two instances are equal when all their property values match.
 */
namespace MivoNia.Cloud.Client;

/// <summary>
/// The effective settings of a modem.
/// </summary>
public sealed record ModemSettings
{
    public int PollMs { get; init; } = 20;
    /// <summary>
    /// Nullable with no initializer, so it stays null unless set; nothing in the record relates it
    /// to PollMs.
    /// </summary>
    public int? SlowPollMs { get; init; }
    public double VoltageThresholdV { get; init; } = 5.0;
    public double CurrentThresholdA { get; init; } = 3.0;
    public double CurrentThresholdPercent { get; init; } = 1.0;
    public double PowerThresholdKw { get; init; } = 1.0;
    public double FrequencyThresholdHz { get; init; } = 0.10;
    public double PowerFactorThreshold { get; init; } = 0.03;
    public double PowerFactorMinCurrentA { get; init; } = 10.0;
    public double DcVoltageThresholdPercent { get; init; } = 1.0;
    public double ThdThresholdPercent { get; init; } = 0.5;

    public int ControlIntervalS { get; init; } = 60;
    public double PreEventS { get; init; } = 2.0;
    public double PostEventS { get; init; } = 5.0;

    /// <summary>
    /// All seven trigger flags default to true, so an instance built without them has every trigger
    /// enabled.
    /// </summary>
    public bool TriggerOnStepsChanged { get; init; } = true;
    public bool TriggerOnAlarmRaised { get; init; } = true;
    public bool TriggerOnAlarmCleared { get; init; } = true;
    public bool TriggerOnConnectionLost { get; init; } = true;
    public bool TriggerOnConnectionRestored { get; init; } = true;
    public bool TriggerOnApparatusChanged { get; init; } = true;
    public bool TriggerOnMeterStale { get; init; } = true;

    public int FlushS { get; init; } = 60;
    public int UploadMinutes { get; init; } = 5;
    public int ChunkKb { get; init; } = 256;
    public int TrafficLimitMb { get; init; } = 500;
    public int NowMinutes { get; init; } = 5;
    public int NowWatchS { get; init; } = 3;
    public int WaitS { get; init; } = 180;
    public int ArchiveLimitMb { get; init; } = 30;
    /// <summary>
    /// The record checks no ranges or relations, such as this reserve of 15 against the limit of 30
    /// above.
    /// </summary>
    public int ArchiveReserveMb { get; init; } = 15;

    /// <summary>
    /// These strings start as string.Empty instead of null.
    /// </summary>
    public string Address { get; init; } = string.Empty;
    public string Module { get; init; } = string.Empty;
    public string WifiName { get; init; } = string.Empty;
    public string WifiPassword { get; init; } = string.Empty;
    public string AgentVersion { get; init; } = string.Empty;
    public string PageVersion { get; init; } = string.Empty;

    public string PinHash { get; init; } = string.Empty;
    public string PinSalt { get; init; } = string.Empty;
    /// <summary>
    /// Unlike PinHash and PinSalt, this is null when unset rather than given a default.
    /// </summary>
    public int? PinIterations { get; init; }
}
