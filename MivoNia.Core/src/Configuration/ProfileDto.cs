/*
 * Plain data classes describe a device-type profile. ProfileContentDto is the root: it holds named
 * enum dictionaries, named meter types and one DeviceTypeDto, which in turn holds lists of inputs,
 * meters, panel apparatus, alarms and parameters. Nearly every property is a nullable, settable
 * auto-property, so a value left unset stays null and can be told apart from zero, false or an
 * empty list. These classes enforce no required fields, ranges or uniqueness. Entries point at
 * each other by string names or ids, not by object references. The only logic is in the two
 * Dimension methods, which choose a register's unit from whichever count is set.
 */
using MivoNia.Core.Model;

namespace MivoNia.Core.Configuration;

#region Подпись

/// <summary>Подпись содержимого профиля (блок <c>signature</c> контейнера).</summary>
public sealed class SignatureDto
{
    /// <summary>Идентификатор ключа: по нему находят нужный ключ среди доверенных.</summary>
    public string? KeyId { get; set; }

    /// <summary>
    /// Kept as free text; nothing here limits it to a known set of names.
    /// </summary>
    public string? Algorithm { get; set; }

    /// <summary>Подпись, в Base64.</summary>
    public string? Value { get; set; }
}

#endregion

#region Профиль типа прибора

/// <summary>
/// Содержимое профиля типа прибора — словари, типовые измерители
/// и описание самого прибора.
/// </summary>
public sealed class ProfileContentDto
{
    /// <summary>Версия профиля.</summary>
    public string? Version { get; set; }

    /// <summary>Дата выпуска.</summary>
    public DateOnly? Issued { get; set; }

    /// <summary>Точные дата и время выпуска профиля.</summary>
    public DateTimeOffset? IssuedAt { get; set; }

    /// <summary>Словари энумераторов; ключ — имя словаря.</summary>
    public Dictionary<string, EnumTypeDto>? Types { get; set; }

    /// <summary>Конфигурации типовых измерителей; ключ — имя типа.</summary>
    public Dictionary<string, MeterTypeDto>? MeterTypes { get; set; }

    /// <summary>
    /// A profile content carries at most one device description; it stays null when none is given.
    /// </summary>
    public DeviceTypeDto? Device { get; set; }
}

/// <summary>Словарь значений для параметров типа <c>enum</c>.</summary>
public sealed class EnumTypeDto
{
    /// <summary>Имя словаря.</summary>
    public string? Name { get; set; }

    /// <summary>Роль словаря.</summary>
    public string? Role { get; set; }

    /// <summary>
    /// List order is kept as given, and nothing here rejects two values with the same Code.
    /// </summary>
    public List<EnumValueDto>? Values { get; set; }
}

/// <summary>Одно значение словаря энумератора.</summary>
public sealed class EnumValueDto
{
    /// <summary>
    /// Nullable, so a value without a code stays distinguishable from one whose code is 0.
    /// </summary>
    public int? Code { get; set; }

    /// <summary>Обозначение, отображаемое пользователю.</summary>
    public string? Text { get; set; }

    public string? Role { get; set; }

    public string? Position { get; set; }

    public string? Status { get; set; }

    /// <summary>Укороченное обозначение.</summary>
    public string? Short { get; set; }

    public string? Command { get; set; }
}

/// <summary>Конфигурация типового измерителя.</summary>
public sealed class MeterTypeDto
{
    /// <summary>Имя типа.</summary>
    public string? Name { get; set; }

    public int? Size { get; set; }

    public int? Wiring { get; set; }

    public int? PhaseOrder { get; set; }

    /// <summary>Блоки данных измерителя; ключи — имена блоков.</summary>
    public Dictionary<string, MeterBlockDto>? Blocks { get; set; }

    /// <summary>
    /// Kept apart from Blocks, and its type uses a single Scale factor instead of the per-name
    /// scale map of MeterBlockDto.
    /// </summary>
    public MeterThdDto? Thd { get; set; }

    public MeterRefreshDto? Refresh { get; set; }
}

/// <summary>
/// Same shape as MeterBlockDto except that Scale is one double rather than a dictionary.
/// </summary>
public sealed class MeterThdDto
{
    public int? Offset { get; set; }

    public string? Type { get; set; }

    public List<string>? Values { get; set; }

    public double? Scale { get; set; }
}

public sealed class MeterRefreshDto
{
    public int? Counter { get; set; }

    public int? PerSecond { get; set; }
}

/// <summary>Блок данных измерителя.</summary>
public sealed class MeterBlockDto
{
    public int? Offset { get; set; }

    public string? Type { get; set; }

    public List<string>? Values { get; set; }

    /// <summary>
    /// Keys are free strings; nothing here ties them to the entries of Values.
    /// </summary>
    public Dictionary<string, double>? Scale { get; set; }
}

/// <summary>Конфигурация того типа устройства, который описывает профиль.</summary>
public sealed class DeviceTypeDto
{
    public string? Name { get; set; }

    public string? Ide { get; set; }

    /// <summary>Порядок байтов.</summary>
    public string? ByteOrder { get; set; }

    public int? RegisterCount { get; set; }

    public IdentityDto? Identity { get; set; }

    public PortsDto? Ports { get; set; }

    public ControlDto? Control { get; set; }

    public List<InputDto>? Inputs { get; set; }

    /// <summary>
    /// Each entry names its meter type through MeterRefDto.Type instead of embedding the type's
    /// blocks.
    /// </summary>
    public List<MeterRefDto>? Meters { get; set; }

    public List<DcMeterDto>? DcMeters { get; set; }

    public List<ApparatusDto>? Apparatus { get; set; }

    public AlarmsDto? Alarms { get; set; }

    public List<ParameterGroupDto>? ParameterGroups { get; set; }

    /// <summary>
    /// Parameters are a flat list; grouping comes only from each entry's Group string.
    /// </summary>
    public List<ParameterDto>? Parameters { get; set; }
}

/// <summary>Группа параметров настройки прибора.</summary>
public sealed class ParameterGroupDto
{
    /// <summary>Идентификатор группы; на него ссылаются параметры полем <c>group</c>.</summary>
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Auto { get; set; }
}

/// <summary>Параметр, доступный обмену с прибором.</summary>
public sealed class ParameterDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>Тип регистра.</summary>
    public string? Type { get; set; }

    public string? Name { get; set; }

    public string? Unit { get; set; }

    /// <summary>
    /// Null means no factor was given; the type itself does not exclude 0 or negative factors.
    /// </summary>
    public double? Scale { get; set; }

    /// <summary>Число знаков после запятой при отображении.</summary>
    public int? Decimals { get; set; }

    /// <summary>
    /// Min and Max are independent nullable bounds, and nothing here checks that Min does not
    /// exceed Max.
    /// </summary>
    public double? Min { get; set; }

    public double? Max { get; set; }

    public string? Write { get; set; }

    /// <summary>
    /// Three states: true, false, or null when the flag was not set.
    /// </summary>
    public bool? Service { get; set; }

    /// <summary>
    /// Holds a group id as text; a value with no matching group is not detected by this class.
    /// </summary>
    public string? Group { get; set; }

    /// <summary>Словарь, используемый для значений типа <c>enum</c>.</summary>
    public string? Enum { get; set; }

    public string? Role { get; set; }

    public List<string>? Apparatus { get; set; }

    public int? Index { get; set; }
}

public sealed class IdentityDto
{
    public SerialRegisterDto? Serial { get; set; }

    public ClockCounterDto? Clock { get; set; }
}

public sealed class ClockCounterDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>Тип регистра.</summary>
    public string? Type { get; set; }

    public int? UnitMin { get; set; }
}

/// <summary>Регистр серийного номера устройства.</summary>
public sealed class SerialRegisterDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>Тип регистра.</summary>
    public string? Type { get; set; }

    public int? Digits { get; set; }
}

public sealed class PortsDto
{
    public PortDto? Control { get; set; }

    public PortDto? Shared { get; set; }
}

public sealed class PortDto
{
    public int? Port { get; set; }

    public int? Connections { get; set; }
}

public sealed class ControlDto
{
    public int? Mode { get; set; }

    public HeartbeatDto? Heartbeat { get; set; }

    public AlarmResetDto? AlarmReset { get; set; }
}

public sealed class HeartbeatDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>Значение регистра.</summary>
    public int? Value { get; set; }

    /// <summary>Период в секундах.</summary>
    public int? PeriodS { get; set; }
}

/// <summary>Регистр сброса сигнализации.</summary>
public sealed class AlarmResetDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>Значение регистра.</summary>
    public int? Value { get; set; }
}

public sealed class InputDto
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Supply { get; set; }

    public List<double>? RatedVoltages { get; set; }

    public MaskDto? Mask { get; set; }

    public HideMaskDto? HideMask { get; set; }

    public StepsDto? Steps { get; set; }

    public CoefficientsDto? Coefficients { get; set; }

    public List<SectionDto>? Sections { get; set; }
}

public sealed class HideMaskDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }
}

public sealed class StepsDto
{
    public int? States { get; set; }

    public string? StatesType { get; set; }

    public int? Counters { get; set; }

    /// <summary>
    /// Held as long, so per-step powers above the int range still fit.
    /// </summary>
    public List<long>? PowersW { get; set; }

    public List<int>? Elements { get; set; }

    public PowerToleranceDto? PowerTolerance { get; set; }

    public int? FirstNumber { get; set; }
}

public sealed class PowerToleranceDto
{
    public double? Minus { get; set; }

    public double? Plus { get; set; }
}

public sealed class MaskDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    public int? Dwords { get; set; }

    public int? Words { get; set; }

    /// <summary>
    /// The only non-nullable property in these classes, so when it is not set it reads as false
    /// with no way to tell it was missing. The Dimension method below gives Words priority: Words =
    /// 4 with Dwords = 2 yields (Word, 4), while Words unset with Dwords = 2 yields (Dword, 2).
    /// </summary>
    public bool CommandBit { get; set; }

    /// <summary>Единица и число элементов маски: слова, если они заданы, иначе двойные слова.</summary>
    public (MaskUnit Unit, int? Count) Dimension() => Words is not null
        ? (MaskUnit.Word, Words)
        : (MaskUnit.Dword, Dwords);
}

/// <summary>
/// Repeats the step fields of StepsDto for one section and adds an id, a kind, a bit and a second
/// power list, PowersVar.
/// </summary>
public sealed class SectionDto
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Kind { get; set; }

    public int? Bit { get; set; }

    public int? States { get; set; }

    public string? StatesType { get; set; }

    public int? Counters { get; set; }

    public List<long>? PowersW { get; set; }

    /// <summary>
    /// Only sections carry this second power list; StepsDto has PowersW alone.
    /// </summary>
    public List<long>? PowersVar { get; set; }

    public List<int>? Elements { get; set; }

    /// <summary>
    /// Shares PowerToleranceDto with StepsDto, so a change to that type affects both.
    /// </summary>
    public PowerToleranceDto? PowerTolerance { get; set; }

    public int? FirstNumber { get; set; }
}

public sealed class CoefficientsDto
{
    public double? R { get; set; }

    public double? L { get; set; }

    public double? C { get; set; }

    public double? RInL { get; set; }

    public double? RInC { get; set; }
}

/// <summary>Типовой измеритель прибора; смысл его регистров задаёт <see cref="MeterTypeDto"/>.</summary>
public sealed class MeterRefDto
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Type { get; set; }

    public int? Addr { get; set; }

    /// <summary>
    /// A second address of its own, separate from Addr.
    /// </summary>
    public int? ThdAddr { get; set; }

    public List<string>? Place { get; set; }
}

/// <summary>Измеритель постоянного тока.</summary>
public sealed class DcMeterDto
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Input { get; set; }

    public int? Addr { get; set; }

    /// <summary>Номинальное напряжение измерителя, В.</summary>
    public double? NominalVoltage { get; set; }

    public DcLinkAlarmsDto? LinkAlarms { get; set; }
}

public sealed class DcLinkAlarmsDto
{
    public string? Voltmeter { get; set; }

    public List<string>? Ammeters { get; set; }
}

/// <summary>Устройство панели прибора.</summary>
public sealed class ApparatusDto
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    /// <summary>Вид устройства.</summary>
    public string? Kind { get; set; }

    public string? View { get; set; }

    public List<string>? Place { get; set; }

    public StateRegisterDto? State { get; set; }

    public List<ApparatusValueDto>? Values { get; set; }

    public List<string>? Alarms { get; set; }

    public List<InterlockDto>? Interlocks { get; set; }

    public CommandDto? Command { get; set; }

    public bool? BlockWhenLoaded { get; set; }

    public bool? ConfirmUnderLoad { get; set; }

    public string? Events { get; set; }
}

/// <summary>Регистр состояния устройства панели.</summary>
public sealed class StateRegisterDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>
    /// A dictionary name given as text, as in ParameterDto.Enum and ApparatusValueDto.Enum.
    /// </summary>
    public string? Enum { get; set; }
}

/// <summary>Значение, выводимое устройством панели.</summary>
public sealed class ApparatusValueDto
{
    public string? Name { get; set; }

    public string? Role { get; set; }

    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    public string? Type { get; set; }

    public double? Scale { get; set; }

    public string? Unit { get; set; }

    public string? Enum { get; set; }
}

/// <summary>Взаимная блокировка.</summary>
public sealed class InterlockDto
{
    public string? Bit { get; set; }

    public string? Forbids { get; set; }

    /// <summary>Сообщение блокирования.</summary>
    public string? Text { get; set; }

    public string? Role { get; set; }
}

/// <summary>Команда управления, отправляемая устройством панели.</summary>
public sealed class CommandDto
{
    /// <summary>Адрес регистра управления.</summary>
    public int? Addr { get; set; }

    /// <summary>
    /// On and Off are separate integer lists, and an empty list stays distinct from a null one.
    /// </summary>
    public List<int>? On { get; set; }

    public List<int>? Off { get; set; }
}

/// <summary>Предупредительные сигнализации прибора.</summary>
public sealed class AlarmsDto
{
    /// <summary>Адрес регистра.</summary>
    public int? Addr { get; set; }

    /// <summary>
    /// Dwords and Words follow the same precedence as in MaskDto, decided by Dimension below.
    /// </summary>
    public int? Dwords { get; set; }

    public int? Words { get; set; }

    /// <summary>
    /// Plain strings; nothing here resolves them against other entries.
    /// </summary>
    public List<string>? BlockControl { get; set; }

    /// <summary>Расшифровка битов регистра сигнализации.</summary>
    public Dictionary<string, string>? Texts { get; set; }

    /// <summary>
    /// Words wins whenever it is non-null, even at 0: Words = 0 with Dwords = 3 gives (Word, 0).
    /// When both are null the result is (Dword, null), so callers must handle a missing count.
    /// </summary>
    public (MaskUnit Unit, int? Count) Dimension() => Words is not null
        ? (MaskUnit.Word, Words)
        : (MaskUnit.Dword, Dwords);
}

#endregion
