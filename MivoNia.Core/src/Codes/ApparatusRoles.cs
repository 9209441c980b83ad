/*
 * Maps the apparatus position, status and command keys in configuration text to enum values and
 * back, and lists the keys each role accepts. Parsing trims the key and matches it exactly,
 * including case. A miss returns false and leaves a fallback value in the out parameter. ToKey
 * reverses the mapping, so ToKey on a successful parse gives back the trimmed key.
 */
namespace MivoNia.Core.Codes;

/// <summary>
/// Словари значений роли apparatus: разбор ключей конфигурации и обратное
/// преобразование значений в ключи.
/// </summary>
public static class ApparatusRoles
{
    /// <summary>Разбирает ключ роли position.</summary>
    public static bool TryParsePosition(string? key, out ApparatusPosition position)
    {
        // A null key makes key?.Trim() null, which falls to the discard arm. Example: "
        // switchingOn " trims to "switchingOn" and gives SwitchingOn, while "On" matches nothing
        // because the comparison is case-sensitive.
        position = key?.Trim() switch
        {
            "on" => ApparatusPosition.On,
            "off" => ApparatusPosition.Off,
            "switchingOn" => ApparatusPosition.SwitchingOn,
            "switchingOff" => ApparatusPosition.SwitchingOff,
            _ => ApparatusPosition.Unknown
        };
        // Success is judged against the Unknown fallback, so Unknown itself can never count as a
        // parsed value.
        return position != ApparatusPosition.Unknown;
    }

    /// <summary>Разбирает ключ роли status.</summary>
    public static bool TryParseStatus(string? key, out ApparatusStatus status)
    {
        status = key?.Trim() switch
        {
            "normal" => ApparatusStatus.Normal,
            "info" => ApparatusStatus.Info,
            "locked" => ApparatusStatus.Locked,
            "alarm" => ApparatusStatus.Alarm,
            _ => ApparatusStatus.None
        };
        // None is the fallback here, so it can never count as a parsed status.
        return status != ApparatusStatus.None;
    }

    /// <summary>Разбирает ключ роли command.</summary>
    public static bool TryParseCommand(string? key, out ApparatusCommand command)
    {
        // ApparatusCommand has no spare fallback value, so the result is returned explicitly in
        // each branch.
        switch (key?.Trim())
        {
            case "on":
                command = ApparatusCommand.On;
                return true;
            case "off":
                command = ApparatusCommand.Off;
                return true;
            default:
                // A bad key also leaves Off here, so only the return value tells a bad key apart
                // from "off".
                command = ApparatusCommand.Off;
                return false;
        }
    }

    /// <summary>Ключ, в котором конфигурация хранит положение.</summary>
    public static string ToKey(this ApparatusPosition position) => position switch
    {
        ApparatusPosition.On => "on",
        ApparatusPosition.Off => "off",
        ApparatusPosition.SwitchingOn => "switchingOn",
        ApparatusPosition.SwitchingOff => "switchingOff",
        _ => string.Empty
    };

    /// <summary>Ключ, в котором конфигурация хранит статус.</summary>
    public static string ToKey(this ApparatusStatus status) => status switch
    {
        ApparatusStatus.Normal => "normal",
        ApparatusStatus.Info => "info",
        ApparatusStatus.Locked => "locked",
        ApparatusStatus.Alarm => "alarm",
        _ => string.Empty
    };

    /// <summary>Ключ, в котором конфигурация хранит команду.</summary>
    public static string ToKey(this ApparatusCommand command)
        => command == ApparatusCommand.On ? "on" : "off";

    /// <summary>Алфавит роли apparatus.position.</summary>
    public static IReadOnlyList<string> Positions { get; } =
    ["on", "off", "switchingOn", "switchingOff"];

    /// <summary>Алфавит роли apparatus.status.</summary>
    public static IReadOnlyList<string> Statuses { get; } =
    ["normal", "info", "locked", "alarm"];

    /// <summary>Алфавит роли apparatus.command.</summary>
    public static IReadOnlyList<string> Commands { get; } =
    ["on", "off"];
}
