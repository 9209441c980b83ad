namespace MivoNia.Core.Archive;

/// <summary>Роды записи.</summary>
public enum ArchiveRecordKind : byte
{
    /// <summary>
    /// Values are explicit and grouped with gaps (1–5, 20–22, 30–31); a new kind needs a number not
    /// yet used.
    /// </summary>
    First = 1,
    Change = 2,
    Control = 3,
    FastBefore = 4,
    Fast = 5,
    Trend = 20,
    Minute = 21,
    Parameters = 22,
    Event = 30,
    KeyedEvent = 31,
}

/// <summary>Род записи журнала — для фильтра, иконки и сборки одной строки.</summary>
public enum ArchiveEventKind : byte
{
    /// <summary>
    /// Values are explicit and 12 is skipped; a new kind needs a number not yet used.
    /// </summary>
    StepsChanged = 1,
    AlarmRaised = 2,
    AlarmCleared = 3,
    ConnectionLost = 4,
    ConnectionRestored = 5,
    OperatorAction = 6,
    TriggerRaised = 7,
    TriggerCleared = 8,
    ApparatusChanged = 9,
    Note = 10,
    /// <summary>Состояние модуля на момент подключения: аварии, которые уже не сняты.</summary>
    Active = 11,
    /// <summary>Смена действующей уставки АВТО.</summary>
    AutoSetpoint = 13,
    Command = 14,
    /// <summary>Смена роли подключения.</summary>
    ConnectionRoleChanged = 15,
    /// <summary>Показания прибора не обновляются дольше порога.</summary>
    MeterStale = 16,
    MeterRefreshed = 17,
    /// <summary>Изменилась разметка записи, хранимая в файле.</summary>
    FieldsChanged = 18,
    /// <summary>Метка часов: счётчик времени ПЛК.</summary>
    ClockMark = 19,
    ClockCorrected = 20,
    /// <summary>Служебные отметки начала и конца записи: в журнал событий не попадают (ArchiveEventReader.IsService).</summary>
    ArchiveStarted = 21,
    ArchiveStopped = 22,
}

/// <summary>Результат разбора первой строки.</summary>
public enum ArchiveHeaderStatus
{
    Ok,
    /// <summary>Первая строка не дочитана.</summary>
    NeedMore,
    Invalid,
}

/// <summary>Что в заголовке поток — подробности, тренды или сводка.</summary>
public enum ArchiveStreamKind
{
    /// <summary>
    /// Starts at 1 and comes in device/group pairs.
    /// </summary>
    DeviceDetail = 1,
    GroupDetail = 2,
    DeviceTrend = 3,
    GroupTrend = 4,
    DeviceSummary = 5,
    GroupSummary = 6,
}

/// <summary>Вид параметра.</summary>
public enum ArchiveParameterKind
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts every one after it.
    /// </summary>
    Register,
    RawWord,
    Channel,
    OnlineFlags,
}

/// <summary>Правило мёртвой зоны.</summary>
public enum DeadbandRule
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts every one after it.
    /// </summary>
    Exact,
    Passive,
    Voltage,
    Current,
    Frequency,
    PowerFactor,
    Power,
    DcVoltage,
    Relative,
    Thd,
}

/// <summary>Отметка данных в потоке.</summary>
public static class FieldMarks
{
    /// <summary>Начало файла.</summary>
    public const string File = "file";
    /// <summary>Первая запись файла.</summary>
    public const string First = "first";
    /// <summary>Разрыв опроса.</summary>
    public const string Gap = "gap";
}

/// <summary>Имена полей записи журнала.</summary>
public static class ArchiveEventFields
{
    /// <summary>Серия модуля.</summary>
    public const string Module = "module";
    public const string Group = "group";
    /// <summary>Код аварии.</summary>
    public const string Code = "code";
    /// <summary>Авария была активна уже при подключении.</summary>
    public const string Continued = "continued";
    /// <summary>
    /// Form is "reference:n,n;reference:n", with switched-on and switched-off steps kept
    /// separately.
    /// </summary>
    public const string On = "on";
    public const string Off = "off";
    public const string Apparatus = "apparatus";
    public const string Kind = "kind";
    /// <summary>Вид индикации оборудования.</summary>
    public const string View = "view";
    public const string State = "state";
    public const string Input = "input";
    /// <summary>
    /// The setpoint number is 1-based.
    /// </summary>
    public const string Setpoint = "setpoint";
    /// <summary>
    /// The active setpoint value in "R" invariant form.
    /// </summary>
    public const string Value = "value";
    public const string Who = "who";
    public const string Target = "target";
    public const string Trigger = "trigger";
    /// <summary>Роль подключения.</summary>
    public const string Role = "role";
    /// <summary>Имя прибора.</summary>
    public const string Meter = "meter";
    public const string Source = "source";
    public const string Outcome = "outcome";
    public const string Address = "address";
    public const string Words = "words";
    /// <summary>Счётчик времени ПЛК из метки часов.</summary>
    public const string Counter = "counter";
    public const string Mark = "mark";
    public const string Offset = "offset";
    public const string Boot = "boot";
}
