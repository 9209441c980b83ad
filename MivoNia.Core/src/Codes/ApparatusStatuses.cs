namespace MivoNia.Core.Codes;

/// <summary>Команда оборудованию.</summary>
public enum ApparatusCommand
{
    /// <summary>
    /// Explicit values: On is 0, Off is 1.
    /// </summary>
    On = 0,
    Off = 1,
}

/// <summary>
/// Роль состояния оборудования в перечне кодов и окраска состояния.
/// </summary>
public enum ApparatusStatus
{
    None = 0,
    Normal = 1,
    Info = 2,
    Locked = 3,
    Alarm = 4,
}

/// <summary>
/// Положение прибора.
/// </summary>
public enum ApparatusPosition
{
    /// <summary>
    /// Archive events use only Off and On, stored as integers 1 and 2; the other positions are
    /// skipped.
    /// </summary>
    Unknown,
    Off,
    On,
    SwitchingOn,
    SwitchingOff,
}
