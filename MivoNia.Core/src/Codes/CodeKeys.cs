namespace MivoNia.Core.Codes;

/// <summary>
/// Одна запись кодового справочника: машинный ключ, смысловое значение,
/// обязательность и подпись для интерфейса.
/// </summary>
/// <typeparam name="TState">Тип смыслового значения записи.</typeparam>
public sealed record CodeKey<TState>(string Key, TState State, bool Required, string Caption);

/// <summary>
/// Устойчивый контракт ключей для кодовых справочников, которые приходят
/// с вариантом описания. Коды варианта не имеют фиксированного смысла:
/// у разных вариантов порядковые коды небезопасно сравнивать напрямую,
/// поэтому ключ выбран нейтральными английскими словами.
/// </summary>
public static class CodeKeys
{
    /// <summary>Секция справочников варианта описания.</summary>
    public const string TypesSection = "types";

    /// <summary>Роль перечисления состояния ступени варианта описания.</summary>
    public const string StepRole = "step";

    /// <summary>Роль перечисления режима управления варианта описания.</summary>
    public const string ControlModeRole = "controlMode";

    /// <summary>Роль перечисления последовательности фаз варианта описания.</summary>
    public const string PhaseOrderRole = "phaseOrder";

    /// <summary>Роль перечисления схемы подключения измерителя варианта описания.</summary>
    public const string MeterWiringRole = "meterWiring";

    /// <summary>Требуемые роли перечислений варианта описания в порядке вывода ошибок.</summary>
    public static IReadOnlyList<string> EnumRoles { get; } =
    [
        StepRole,
        ControlModeRole,
        PhaseOrderRole,
        MeterWiringRole
    ];

    /// <summary>Возвращает подпись роли перечисления варианта описания.</summary>
    /// <param name="role">Роль перечисления из справочника описания.</param>
    /// <returns>Подпись роли для сообщений проверки.</returns>
    public static string EnumRoleCaption(string role) => role switch
    {
        StepRole => "Состояния ступеней",
        ControlModeRole => "Режим управления",
        PhaseOrderRole => "Чередование фаз",
        MeterWiringRole => "Схема подключения измерителя",
        _ => role
    };

    /// <summary>Возвращает значения, которые роль перечисления ожидает от варианта описания.</summary>
    /// <param name="enumRole">Роль перечисления варианта описания.</param>
    /// <returns>Ключ, обязательность и подпись для каждого значения роли.</returns>
    public static IReadOnlyList<(string Key, bool Required, string Caption)> ValueRoles(string enumRole) => enumRole switch
    {
        CodeKeys.StepRole => Step.Select(key => (key.Key, key.Required, key.Caption)).ToArray(),
        CodeKeys.ControlModeRole => Control.Select(key => (key.Key, key.Required, key.Caption)).ToArray(),
        CodeKeys.PhaseOrderRole => Phase.Select(key => (key.Key, key.Required, key.Caption)).ToArray(),
        _ => Array.Empty<(string Key, bool Required, string Caption)>()
    };

    /// <summary>
    /// Состояние ступени. Записи с <see cref="CodeKey{TState}.Required"/> = true
    /// обязательны, остальные опциональны.
    /// </summary>
    public static IReadOnlyList<CodeKey<StepState>> Step { get; } =
    [
        new("off", StepState.Off, Required: true, "Отключена"),
        new("on", StepState.On, Required: true, "Включена"),
        new("hidden", StepState.Hidden, Required: true, "Скрыта"),
        new("alarm", StepState.Alarm, Required: false, "Авария"),
        new("overheat", StepState.Overheat, Required: false, "Перегрев"),
        new("locked", StepState.Locked, Required: false, "Заблокирована"),
        new("disconnected", StepState.Disconnected, Required: false, "Отсоединена"),
        new("undefined", StepState.Undefined, Required: false, "Не определена")
    ];

    /// <summary>Режим управления ступенью.</summary>
    public static IReadOnlyList<CodeKey<ControlMode>> Control { get; } =
    [
        new("local", ControlMode.Local, Required: true, "Местное"),
        new("remote", ControlMode.Remote, Required: true, "Дистанционное"),
        new("remoteAuto", ControlMode.RemoteAuto, Required: true, "Дистанционное, АВТО")
    ];

    /// <summary>
    /// Последовательность фаз. <see cref="PhaseOrder.Disconnected"/> — отдельное значение
    /// варианта описания.
    /// </summary>
    public static IReadOnlyList<CodeKey<PhaseOrder>> Phase { get; } =
    [
        new("error", PhaseOrder.Error, Required: true, "Ошибка определения"),
        new("abc", PhaseOrder.Abc, Required: true, "ABC"),
        new("cba", PhaseOrder.Cba, Required: true, "CBA"),
        new("disconnected", PhaseOrder.Disconnected, Required: true, "Измеритель отключён"),
        new("none", PhaseOrder.None, Required: true, "Нет данных (WB)")
    ];
}
