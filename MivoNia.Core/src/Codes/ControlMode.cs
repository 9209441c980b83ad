namespace MivoNia.Core.Codes;

/// <summary>
/// Режим управления оборудованием (Местное / Дистанционное / Дистанционное АВ).
/// </summary>
public enum ControlMode
{
    /// <summary>
    /// NoData is 0, so it is the default value.
    /// </summary>
    NoData,
    Local,
    Remote,
    RemoteAuto,
    UnknownCode,
}
