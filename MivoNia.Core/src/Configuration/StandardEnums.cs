/*
 * Builds fixed enumeration types as EnumTypeDto objects from built-in code tables. Four of them
 * (step, controlMode, phaseOrder, meterWiring) carry a type role; SystemTypes lists them and
 * ForRole finds them. The remaining types have no type role and are reached only through their own
 * methods. Every call builds new DTOs and new value lists, so a caller can change what it gets
 * without affecting later calls. Step, ControlMode and PhaseOrder go through SystemType, which
 * copies a role for each value. The apparatus types go through ApparatusType, which copies
 * Position, Status, Short and Command from State rows.
 */
namespace MivoNia.Core.Configuration;

/// <summary>
/// Перечисления, в которых программе важны отдельные значения (состояния
/// аппаратов, ступени измерителей).
/// </summary>
public static class StandardEnums
{
    /// <summary>
    /// Each id serves as the key in SystemTypes and as the Role of the matching type; ForRole
    /// switches on the same strings.
    /// </summary>
    public const string StepId         = "step";
    public const string ControlModeId  = "controlMode";
    public const string PhaseOrderId   = "phaseOrder";
    public const string MeterWiringId  = "meterWiring";
    /// <summary>
    /// Neither ForRole nor SystemTypes in this class uses these four ids.
    /// </summary>
    public const string QmzId          = "qmz";
    public const string KcoId          = "kco";
    public const string FanId          = "fan";
    public const string TypeUId        = "typeU";

    /// <summary>
    /// Returns a new list of freshly built types on every call, in the order step, controlMode,
    /// phaseOrder, meterWiring.
    /// </summary>
    public static IReadOnlyList<(string Id, EnumTypeDto Type)> SystemTypes() =>
        [
            (StepId, Step()),
            (ControlModeId, ControlMode()),
            (PhaseOrderId, PhaseOrder()),
            (MeterWiringId, MeterWiring()),
        ];

    /// <summary>Стандартный тип для роли; null — роль без стандартного вида.</summary>
    public static EnumTypeDto? ForRole(string? role) => role switch
    {
        StepId => Step(),
        ControlModeId => ControlMode(),
        PhaseOrderId => PhaseOrder(),
        MeterWiringId => MeterWiring(),
        _ => null,
    };

    /// <summary>
    /// Each row becomes one EnumValueDto. Its Role is the value's own role, separate from the type
    /// role StepId.
    /// </summary>
    private static readonly (int Code, string Text, string Role)[] StepValues =
    [
        (0, "Не определена",   "undefined"),
        (1, "Отключена",       "off"),
        (2, "Включена",        "on"),
        (3, "Отсоединена",     "disconnected"),
        (4, "Скрыта",          "hidden"),
        (5, "Авария",          "alarm"),
        (6, "Перегрев",        "overheat"),
        (7, "Заблокирована",   "locked"),
    ];

    private static readonly (int Code, string Text, string Role)[] ControlModeValues =
    [
        (1, "Местное",             "local"),
        (2, "Дистанционное",       "remote"),
        (3, "Дистанционное, АВТО", "remoteAuto"),
    ];

    private static readonly (int Code, string Text, string Role)[] PhaseOrderValues =
    [
        (0,   "Ошибка определения", "error"),
        (1,   "ABC",                "abc"),
        (2,   "CBA",                "cba"),
        (999, "Измеритель отключён", "disconnected"),
        (1000, "Нет данных (WB)",   "none"),
    ];

    /// <summary>
    /// These rows have no role for each value, so MeterWiring builds its values directly instead of
    /// going through SystemType.
    /// </summary>
    private static readonly (int Code, string Text)[] MeterWiringValues =
    [
        (0,    "3OP2"),
        (1,    "4LN3"),
        (2,    "3DIR2"),
        (3,    "4LL3"),
        (4,    "3OP3"),
        (5,    "3LN3"),
        (6,    "3LL3"),
        (8,    "3BLN3"),
        (9,    "3BLL3"),
        (999,  "Отключён"),
        (1000, "Некорректна"),
    ];

    /// <summary>
    /// Each of these sets the type's Role to its id and gives every value its role from the table.
    /// </summary>
    public static EnumTypeDto Step() => SystemType("Состояние ступени", StepId, StepValues);
    public static EnumTypeDto ControlMode() => SystemType("Режим управления", ControlModeId, ControlModeValues);
    public static EnumTypeDto PhaseOrder() => SystemType("Чередование фаз", PhaseOrderId, PhaseOrderValues);
    /// <summary>
    /// Sets the type's Role, but leaves Role unset on every value.
    /// </summary>
    public static EnumTypeDto MeterWiring() => new()
    {
        Name = "Схема подключения измерителя",
        Role = MeterWiringId,
        Values = MeterWiringValues.Select(v => new EnumValueDto { Code = v.Code, Text = v.Text }).ToList(),
    };

    /// <summary>
    /// A row sets only the fields it names; State's defaults leave the rest null. For example, code
    /// 2 gets Position "on", Status "alarm" and Command "off" with Short null, while code 0 carries
    /// only its text.
    /// </summary>
    public static EnumTypeDto Qmz() => ApparatusType("Состояние автомата (ENUM_QMZ)",
    [
        new(0, "Состояние не определено"),
        new(1, "Авария при отключённом аппарате — ПЛК удерживает отключение", Position: "off", Status: "alarm"),
        new(2, "Авария при включённом аппарате — ПЛК требует отключения", Position: "on", Status: "alarm", Command: "off"),
        new(3, "Отключён, действует общая блокировка", Position: "off", Status: "locked"),
        new(4, "Включён при общей блокировке — ПЛК требует отключения", Position: "on", Status: "locked", Command: "off"),
        new(5, "Ожидание отключения", Position: "switchingOff", Status: "normal"),
        new(6, "Отключён", Position: "off", Status: "normal", Command: "on"),
        new(7, "Ожидание включения", Position: "switchingOn", Status: "normal"),
        new(8, "Включён", Position: "on", Status: "normal", Command: "off"),
    ]);

    /// <summary>
    /// Some rows here give Status without Position, such as code 4 with only "alarm". Short is set
    /// only on codes 1, 3, 6 and 7.
    /// </summary>
    public static EnumTypeDto Kco() => ApparatusType("Состояние ячейки КСО (ENUM_KCO)",
    [
        new(0,  "Не определено"),
        new(1,  "Нет связи с «Лютиком»", Status: "alarm", Short: "Нет связи с «Лютиком»"),
        new(2,  "Инициализация", Status: "info"),
        new(3,  "Ошибка настроек «Лютика»", Status: "alarm", Short: "Ошибка настроек «Лютика»"),
        new(4,  "Авария", Status: "alarm"),
        new(5,  "Блокировка", Status: "locked"),
        new(6,  "Отключена, управление недоступно", Position: "off", Status: "locked", Short: "Управление недоступно"),
        new(7,  "Включена, управление недоступно", Position: "on", Status: "locked", Short: "Управление недоступно"),
        new(8,  "Ожидание отключения", Position: "switchingOff", Status: "normal"),
        new(9,  "Отключена", Position: "off", Status: "normal", Command: "on"),
        new(10, "Проверка реле принудительного отключения", Position: "switchingOn", Status: "normal"),
        new(11, "Ожидание включения", Position: "switchingOn", Status: "normal"),
        new(12, "Включена", Position: "on", Status: "normal", Command: "off"),
    ]);

    /// <summary>
    /// Codes 6 and 7 give Status with no Position or Command.
    /// </summary>
    public static EnumTypeDto Fan() => ApparatusType("Состояние вентилятора",
    [
        new(0, "Не определён"),
        new(1, "Остановлен", Position: "off", Status: "normal", Command: "on"),
        new(2, "Ожидание открытия", Position: "switchingOn", Status: "normal"),
        new(3, "Работает", Position: "on", Status: "normal", Command: "off"),
        new(4, "Продувка", Position: "on", Status: "info", Command: "off"),
        new(5, "Отключён защитой", Position: "off", Status: "alarm"),
        new(6, "Авария", Status: "alarm"),
        new(7, "Заблокирован", Status: "locked"),
    ]);

    /// <summary>
    /// Built directly, with no type role; its values have only Code and Text.
    /// </summary>
    public static EnumTypeDto TypeU() => new()
    {
        Name = "Номинальное напряжение (ENUM_TYPE_U)",
        Values =
        [
            new EnumValueDto { Code = 0, Text = "Не определено" },
            new EnumValueDto { Code = 1, Text = "0,4 кВ" },
            new EnumValueDto { Code = 2, Text = "6,3 кВ" },
            new EnumValueDto { Code = 3, Text = "10,5 кВ" },
        ],
    };

    /// <summary>
    /// The role argument becomes the type's Role. ToList makes a new value list on each call.
    /// </summary>
    private static EnumTypeDto SystemType(string name, string role,
        (int Code, string Text, string Role)[] values) => new()
    {
        Name = name,
        Role = role,
        Values = values.Select(v => new EnumValueDto { Code = v.Code, Text = v.Text, Role = v.Role }).ToList(),
    };

    /// <summary>
    /// Leaves the type's Role unset, so ForRole never returns these types.
    /// </summary>
    private static EnumTypeDto ApparatusType(string name, IReadOnlyList<State> values) => new()
    {
        Name = name,
        Values = values.Select(v => new EnumValueDto
        {
            Code = v.Code, Text = v.Text, Position = v.Position, Status = v.Status,
            Short = v.Short, Command = v.Command,
        }).ToList(),
    };

    /// <summary>
    /// The optional parameters default to null, so a table row names only the fields it sets.
    /// </summary>
    private sealed record State(int Code, string Text, string? Position = null,
        string? Status = null, string? Short = null, string? Command = null);
}
