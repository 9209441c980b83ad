namespace MivoNia.Core.Model;

/// <summary>
/// Роли, назначаемые параметрам ведомости и профиля, и условия записи
/// программой
/// </summary>
public static class ParameterRoles
{
    /// <summary>
    /// Наибольшее число уставок АВТО
    /// </summary>
    public const int MaxAutoSetpoints = 10;

    /// <summary>
    /// Распознать роль по ключу из профиля, учитывая пробелы вокруг него
    /// </summary>
    public static bool TryParse(string? key, out ParameterRole role)
    {
        // Null and whitespace become an empty key and give None. These keys must stay equal to the
        // Keys entries so that ToKey and TryParse round-trip. ToKey indexes Keys by role minus
        // one.
        role = (key ?? string.Empty).Trim() switch
        {
            "purgeTime" => ParameterRole.PurgeTime,
            "nominalCurrent" => ParameterRole.NominalCurrent,
            "setting" => ParameterRole.Setting,
            "autoOn" => ParameterRole.AutoOn,
            "autoSetpoint" => ParameterRole.AutoSetpoint,
            "autoActive" => ParameterRole.AutoActive,
            "autoHysteresis" => ParameterRole.AutoHysteresis,
            "sourceLoad" => ParameterRole.SourceLoad,
            "loadSetpoint" => ParameterRole.LoadSetpoint,
            _ => ParameterRole.None,
        };
        // Success means a role other than None was found. None has no key, so "none" or an empty
        // key fails here.
        return role != ParameterRole.None;
    }

    /// <summary>
    /// Ключ роли в профиле; у <see cref="ParameterRole.None"/> ключа нет
    /// </summary>
    public static string ToKey(this ParameterRole role) =>
        role == ParameterRole.None ? string.Empty : Keys[(int)role - 1];

    /// <summary>
    /// Ключи ролей в порядке <see cref="ParameterRole"/>, без отсутствия роли
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = [
        "purgeTime",
        "nominalCurrent",
        "setting",
        "autoOn",
        "autoSetpoint",
        "autoActive",
        "autoHysteresis",
        "sourceLoad",
        "loadSetpoint",
    ];

    /// <summary>
    /// Единицы измерения задания нагрузки
    /// </summary>
    public static IReadOnlyList<string> LoadSetpointUnits { get; } = ["Вт", "кВт"];

    /// <summary>
    /// Распознать условие записи по ключу из профиля, учитывая пробелы вокруг
    /// него
    /// </summary>
    public static bool TryParseWrite(string? key, out ParameterWrite write)
    {
        // The default is set first so that every path, including failure, leaves None.
        write = ParameterWrite.None;
        switch ((key ?? string.Empty).Trim())
        {
            // A missing, empty or whitespace-only key, null included, is accepted as read-only
            // rather than rejected.
            case "":
            case "none":
                return true;
            case "any":
                write = ParameterWrite.Any;
                return true;
            case "remote":
                write = ParameterWrite.Remote;
                return true;
            // An unknown key fails and leaves None, so a caller that ignores the result gets a
            // read-only parameter.
            default:
                return false;
        }
    }

    /// <summary>
    /// Ключ условия записи в профиле
    /// </summary>
    public static string ToKey(this ParameterWrite write) =>
        WriteKeys[(int)write];

    /// <summary>
    /// Ключи условий записи в порядке <see cref="ParameterWrite"/>
    /// </summary>
    public static IReadOnlyList<string> WriteKeys { get; } =
        ["none", "any", "remote"];

    /// <summary>
    /// Подпись условия записи в списке выбора
    /// </summary>
    public static string Caption(this ParameterWrite write) => write switch
    {
        ParameterWrite.Any => "в любом режиме",
        ParameterWrite.Remote => "при дистанционном управлении",
        _ => "только чтение",
    };

    /// <summary>
    /// Параметр входит в блок уставок аппарата
    /// </summary>
    public static bool IsApparatusSetting(this ParameterRole role) =>
        role is ParameterRole.PurgeTime or ParameterRole.NominalCurrent
            or ParameterRole.Setting;

    /// <summary>
    /// Параметр входит в обобщённый набор уставок автоматического режима
    /// </summary>
    public static bool IsAuto(this ParameterRole role) =>
        role is ParameterRole.AutoOn or ParameterRole.AutoSetpoint
            or ParameterRole.AutoActive or ParameterRole.AutoHysteresis
            or ParameterRole.SourceLoad;

    /// <summary>
    /// Параметр с этой ролью может быть служебным; включение АВТО, уставки
    /// АВТО, номер действующей уставки и задание нагрузки служебными не бывают
    /// </summary>
    public static bool AllowsService(this ParameterRole role) =>
        !(role is ParameterRole.AutoOn or ParameterRole.AutoSetpoint
            or ParameterRole.AutoActive or ParameterRole.LoadSetpoint);

    /// <summary>
    /// Подпись роли в текстах
    /// </summary>
    public static string Caption(this ParameterRole role) => role switch
    {
        ParameterRole.PurgeTime => "время продувки",
        ParameterRole.NominalCurrent => "уставка тока",
        ParameterRole.Setting => "уставка аппарата",
        ParameterRole.AutoOn => "режим АВТО",
        ParameterRole.AutoSetpoint => "уставка АВТО",
        ParameterRole.AutoActive => "номер действующей уставки АВТО",
        ParameterRole.AutoHysteresis => "гистерезис АВТО",
        ParameterRole.SourceLoad => "нагрузка на источнике",
        ParameterRole.LoadSetpoint => "задание нагрузки",
        _ => "без роли",
    };
}
