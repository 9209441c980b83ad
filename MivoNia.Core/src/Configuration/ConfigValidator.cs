/*
 * Checks a profile's content and records every problem in a ValidationReport, continuing past each
 * finding so one run lists them all. Validate stops early on null content or on any null value
 * found by NullValues. Otherwise it checks enum types, meter types and the device map, where
 * ValidateDevice runs identity, port, control, input, meter, DC meter, apparatus,
 * command-collision, alarm and parameter checks and, only with a valid registerCount, the computed
 * register layout. The checks share the types and meterTypes dictionaries and per-call
 * dictionaries that remember the first owner of each alarm bit, earthing bit or place. Validate
 * then reports system enums that used meter types need, and unused meter types and enums.
 * CheckSerialRule is a separate check that only warns.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Configuration;

/// <summary>
/// Проверка содержимого профиля: обязательные поля и адреса, диапазоны, перечисления, типы
/// измерителей, вводы, аппараты, параметры, аварии и непересечение областей карты регистров.
/// Ошибки и предупреждения собираются в отчёт полностью.
/// </summary>
public static partial class ConfigValidator
{
    /// <summary>
    /// Highest 16-bit register address. It is also reused as the largest WORD value: enum codes,
    /// command words, heartbeat and alarm-reset values, and port numbers are all checked against
    /// it.
    /// </summary>
    public const int MaxAddress = 65535;

    /// <summary>
    /// Size of the full 0…65535 address space. registerCount must lie in 1…MaxRegisterCount, and
    /// only then does ValidateDevice run the register layout check.
    /// </summary>
    public const int MaxRegisterCount = 65536;

    /// <summary>Максимум регистров измерителя, читаемых одним запросом Modbus.</summary>
    public const int MaxMeterSize = 125;

    /// <summary>
    /// More inputs than this in one device map give a single error on device.inputs; each input is
    /// still validated.
    /// </summary>
    public const int MaxInputsPerType = 64;

    /// <summary>
    /// Upper bound in seconds for the heartbeat period (86,400 s is one day); the lower bound is 1.
    /// </summary>
    public const int MaxHeartbeatPeriodS = 86_400;

    /// <summary>
    /// Upper bound for the apparatus list; exceeding it gives an error, but every apparatus is
    /// still checked.
    /// </summary>
    public const int MaxApparatus = 256;

    /// <summary>
    /// Limit on values per apparatus, reused as the upper limit on ammeters in one DC meter's link
    /// alarms.
    /// </summary>
    public const int MaxApparatusValues = 16;

    /// <summary>
    /// Upper bound for the parameter list; exceeding it gives an error but each parameter is still
    /// checked.
    /// </summary>
    public const int MaxParameters = 2000;

    /// <summary>
    /// Upper bound in volts for an input's rated step voltages; values must also be finite and
    /// greater than zero.
    /// </summary>
    public const double MaxRatedVoltage = 20_000;

    /// <summary>
    /// Upper bound on the element count of one step; 0 means the count is not given.
    /// </summary>
    public const int MaxStepElements = 1000;

    /// <summary>
    /// Upper bound in percent for each of the minus and plus power tolerances of a section's steps.
    /// </summary>
    public const double MaxPowerTolerance = 50;

    /// <summary>
    /// Upper bound for a section's first step number; the lower bound is 0.
    /// </summary>
    public const int MaxFirstStepNumber = 99_999;

    /// <summary>Проверяет id: только латинские буквы, цифры, «.», «_», «-»; длина 1–64.</summary>
    public static bool IsValidId(string id) => id != null && IdRegex().IsMatch(id);

    /// <summary>Правила id одной строкой для текста ошибки.</summary>
    public static string IdRules => "допускаются латинские буквы, цифры, «.», «_», «-»; длина 1–64";

    /// <summary>Путь перечисления по id (например, types.modbusOrder).</summary>
    public static string EnumPath(string id) => ConfigPath.Join("types", id);

    /// <summary>
    /// Entry point. Checks run in a fixed order because later ones read what earlier ones accept:
    /// enum types and meter types come first, then the device map, then the cross-section checks
    /// that need both. Every finding goes into the report; nothing is thrown except for a null
    /// report.
    /// </summary>
    public static void Validate(ProfileContentDto content, ValidationReport report)
    {
        // Only a missing report is a caller error. A missing content is itself reported as a
        // finding below.
        ArgumentNullException.ThrowIfNull(report);

        // With no content there is nothing to walk, so one error on "content" is the whole result.
        if (content == null)
        {
            report.Error("content", "Отсутствует содержимое профиля.");
            return;
        }

        // Each null element gets its own error with its path. The checks that follow read members
        // such as type.Name or value.Code without null guards on the items themselves, so they run
        // only after no null was found.
        var nullPaths = NullValues.Find(content);
        foreach (string path in nullPaths)
        {
            report.Error(path, "Пустое значение (null): заполните описание или удалите элемент.");
        }

        // Any null value ends validation here, so a profile with nulls shows only the null errors
        // until they are removed.
        if (nullPaths.Count > 0)
        {
            return;
        }

        // Missing sections become empty dictionaries, so the checks still run. An absent types
        // section then reports the missing required step and controlMode enums instead of skipping
        // them.
        var types = content.Types ?? new Dictionary<string, EnumTypeDto>();
        var meterTypes = content.MeterTypes ?? new Dictionary<string, MeterTypeDto>();

        // ValidateTypes also reports the required enum roles, so those errors appear even when the
        // device section is missing.
        ValidateTypes(types, report);

        // Meter type keys that differ only in letter case are reported once per group before each
        // type is checked on its own.
        CheckKeysUnique(meterTypes.Keys, "meterTypes", "Типы измерителей", report);

        foreach (var (id, type) in meterTypes)
        {
            ValidateMeterType(id, type, report);
        }

        // Without a device map the checks that depend on it are skipped, including the unused-type
        // and unused-enum warnings.
        var device = content.Device;
        if (device == null)
        {
            report.Error("device", "Не задана карта проекта ПЛК (device).");
            return;
        }

        ValidateDevice(device, types, meterTypes, report);

        // Set of every role written on an enum, trimmed but not checked against the known roles.
        // An enum whose role was rejected by ValidateTypes still counts here.
        var enumRoles = types.Values
            .Select(type => type.Role?.Trim())
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // Meter type ids referenced by the device's meters, trimmed and compared exactly. Meters
        // without a type drop out through OfType.
        var usedMeters = (device.Meters ?? new List<MeterRefDto>())
            .Select(meter => meter.Type?.Trim())
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        // Only meter types actually referenced by a meter are considered. A defined but unused
        // type with a phase-order register therefore does not demand the phaseOrder enum.
        var usedTypes = meterTypes
            .Where(pair => usedMeters.Contains(pair.Key))
            .Select(pair => pair.Value)
            .ToArray();

        // A missing phaseOrder enum is an error, while a missing meterWiring enum below is only a
        // warning because the wiring can still be shown as its number.
        if (usedTypes.Any(type => type.PhaseOrder != null) && !enumRoles.Contains("phaseOrder"))
        {
            report.Error("types",
                $"Не задано перечисление «{CodeKeys.EnumRoleCaption("phaseOrder")}» (роль {"phaseOrder"}): у типа измерителя есть регистр чередования фаз.");
        }

        if (usedTypes.Any(type => type.Wiring != null) && !enumRoles.Contains("meterWiring"))
        {
            report.Warning("types",
                $"Не задано перечисление «{CodeKeys.EnumRoleCaption("meterWiring")}» (роль {"meterWiring"}) — схема будет показываться числовым кодом.");
        }

        // Each meter type no meter refers to gets its own warning on its path; the comparison uses
        // the trimmed type names collected above.
        foreach (var id in meterTypes.Keys.Where(id => !usedMeters.Contains(id)))
        {
            report.Warning(ConfigPath.Join("meterTypes", id), "Тип измерителя «" + id + "» не используется.");
        }

        // Enums with a role are system enums and count as used. Others must be named by an
        // apparatus state, an apparatus value or a parameter. Meter types do not mark enums as
        // used.
        var usedEnums = UsedEnums(device);
        foreach (var (id, type) in types)
        {
            if (!string.IsNullOrWhiteSpace(type.Role) || usedEnums.Contains(id))
            {
                continue;
            }

            report.Warning(EnumPath(id), $"Перечисление «{EnumCaption(id, type)}» не используется.");
        }
    }

    /// <summary>
    /// Идентификаторы перечислений, указанные в карте: состояния и значения аппаратов,
    /// перечисления параметров.
    /// </summary>
    private static HashSet<string> UsedEnums(DeviceTypeDto device)
    {
        // Ordinal set of trimmed enum ids. For example, an apparatus state enum written as " brk "
        // is recorded as "brk", matching the trimmed id used by the checks.
        var used = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in device.Apparatus ?? new List<ApparatusDto>())
        {
            // Apparatus without a state section or with no enum on it add nothing; the missing
            // enum is reported by ValidateApparatus instead.
            var stateEnum = item.State?.Enum;
            if (stateEnum != null)
            {
                used.Add(stateEnum.Trim());
            }

            foreach (var value in item.Values ?? new List<ApparatusValueDto>())
            {
                var valueEnum = value.Enum;
                if (valueEnum != null)
                {
                    used.Add(valueEnum.Trim());
                }
            }
        }

        foreach (var parameter in device.Parameters ?? new List<ParameterDto>())
        {
            var parameterEnum = parameter.Enum;
            if (parameterEnum != null)
            {
                used.Add(parameterEnum.Trim());
            }
        }

        return used;
    }

    private static void CheckKeysUnique(IEnumerable<string> keys, string path, string caption, ValidationReport report)
    {
        // Сравнение без учёта регистра: ключи, различающиеся только регистром, — ошибка набора.
        foreach (var group in keys.GroupBy(key => key, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            // One error per group lists all spellings that collide. For example, keys "Main" and
            // "main" give one error naming both.
            report.Error(path, caption + ": идентификаторы «" + string.Join("», «", group) + "» различаются только регистром букв.");
        }
    }

    private static string EnumCaption(string id, EnumTypeDto type)
    {
        // A blank name falls back to the id, so messages always have a caption even when the name
        // error is also reported.
        return string.IsNullOrWhiteSpace(type.Name) ? id : type.Name.Trim();
    }

    /// <summary>
    /// Checks each enum and then the roles across all enums. The roles dictionary built here serves
    /// three purposes: detecting a role used twice, deciding which value roles apply, and reporting
    /// required roles that no enum carries.
    /// </summary>
    private static void ValidateTypes(Dictionary<string, EnumTypeDto> types, ValidationReport report)
    {
        CheckKeysUnique(types.Keys, "types", "Перечисления", report);

        // Names are trimmed and compared ignoring case by the current culture. The first enum
        // keeps the name, and each later one with the same name gets an error.
        var typeNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Maps each accepted role to the caption of the first enum that took it, so a second
        // claimant's error can name the first.
        var roles = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (id, type) in types)
        {
            var path = EnumPath(id);
            var caption = EnumCaption(id, type);

            // An invalid id is reported, but the enum is still checked, so its value errors appear
            // in the same run.
            if (!IsValidId(id))
            {
                report.Error(path, $"Перечисление: недопустимый идентификатор «{id}» ({IdRules}).");
            }

            // A missing name is reported instead of a duplicate check, because a blank name cannot
            // collide.
            if (string.IsNullOrWhiteSpace(type.Name))
            {
                report.Error(path, $"Перечисление «{id}»: не задано наименование.");
            }
            else if (!typeNames.Add(type.Name.Trim()))
            {
                report.Error(path, $"Перечисление: наименование «{type.Name.Trim()}» повторяется.");
            }

            // Whitespace-only roles count as no role, so the enum is treated as an ordinary enum.
            var role = string.IsNullOrWhiteSpace(type.Role) ? null : type.Role.Trim();

            // An unknown role is reported, and role is cleared below. The enum is then checked as
            // non-system, so its value roles draw the "only system enums" error as well.
            if (role != null && !CodeKeys.EnumRoles.Contains(role))
            {
                report.Error(
                    ConfigPath.Join(path, "role"),
                    $"Перечисление «{caption}»: неизвестная роль «{role}». Допустимы: {string.Join(", ", CodeKeys.EnumRoles)}.");
                role = null;
            }
            else if (role != null && !roles.TryAdd(role, caption))
            {
                report.Error(
                    ConfigPath.Join(path, "role"),
                    $"Перечисление «{caption}»: роль «{role}» ({CodeKeys.EnumRoleCaption(role)}) " +
                    $"уже у перечисления «{roles[role]}» — системное перечисление одно на профиль.");
            }

            // An enum with no values is an error, but the per-value and duplicate checks below
            // simply find nothing to report.
            var values = type.Values ?? new List<EnumValueDto>();
            if (values.Count == 0)
            {
                report.Error(path, $"Перечисление «{caption}»: не задано ни одного значения.");
            }

            for (var index = 0; index < values.Count; index++)
            {
                var value = values[index];
                var valuePath = ValuePath(path, index);

                // A code must be present and fit in a WORD. For example, 70000 or -1 is reported,
                // and a missing code is shown as "(не задан)".
                if (value.Code is not int code || code < 0 || code > MaxAddress)
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: код {value.Code?.ToString(CultureInfo.InvariantCulture) ?? "(не задан)"} — ожидается 0…65535.");
                }

                if (string.IsNullOrWhiteSpace(value.Text))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: у кода {value.Code} не задан текст.");
                }
            }

            // Missing codes are left out, and each repeated code gives one error with its count.
            // For example, codes 1, 1, 2 give one error for code 1 appearing twice.
            foreach (var group in values.Where(value => value.Code != null).GroupBy(value => value.Code).Where(group => group.Count() > 1))
            {
                report.Error(path, $"Перечисление «{caption}»: код {group.Key} указан {group.Count()} раза.");
            }

            // Texts are trimmed and compared ignoring case. A repeat is only a warning because the
            // codes stay distinct, though a list would show them alike.
            foreach (var group in values.Where(value => !string.IsNullOrWhiteSpace(value.Text))
                .GroupBy(value => value.Text.Trim(), StringComparer.CurrentCultureIgnoreCase)
                .Where(group => group.Count() > 1))
            {
                report.Warning(path,
                    $"Перечисление «{caption}»: текст «{group.Key}» у нескольких кодов — в списке их не различить.");
            }

            // Runs after the per-value checks with the role as accepted above (null when absent or
            // unknown).
            ValidateValueRoles(path, caption, role, values, report);
        }

        // Only roles accepted into the dictionary count. An enum whose role was unknown therefore
        // does not satisfy step or controlMode.
        foreach (var requiredRole in new[] { "step", "controlMode" }.Where(role => !roles.ContainsKey(role)))
        {
            report.Error("types",
                $"Не задано перечисление «{CodeKeys.EnumRoleCaption(requiredRole)}» (роль {requiredRole}).");
        }
    }

    private static string ValuePath(string enumPath, int index)
    {
        // The value's item path is built with no id and its index, so paths are addressed by
        // position.
        return ConfigPath.Join(enumPath, "values", ConfigPath.Item(null, index));
    }

    /// <summary>
    /// Роли значений перечислений: только у системных перечислений, без повторов и со всеми
    /// обязательными ролями; положение, смысл и команда — только у состояний аппаратов.
    /// </summary>
    private static void ValidateValueRoles(string path, string caption, string role, IReadOnlyList<EnumValueDto> values, ValidationReport report)
    {
        // An enum is system exactly when the caller passed a non-null, accepted role.
        var isSystem = role != null;
        // Value roles allowed for this enum's role, with a flag saying whether exactly one value
        // must carry each. Ordinary enums get an empty list.
        IReadOnlyList<(string Key, bool Single, string Caption)> required = role != null
            ? CodeKeys.ValueRoles(role)
            : Array.Empty<(string Key, bool Single, string Caption)>();
        // Value roles seen so far, compared exactly, so a second value with the same role is
        // reported.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var index = 0; index < values.Count; index++)
        {
            var value = values[index];
            var valuePath = ValuePath(path, index);
            var code = value.Code?.ToString(CultureInfo.InvariantCulture) ?? "(не задан)";

            // The ?? chain is non-null when any of the four fields is set, so a system enum value
            // with only a short text is also rejected.
            if (isSystem && (value.Position ?? value.Status ?? value.Short ?? value.Command) != null)
            {
                report.Error(valuePath,
                    $"Перечисление «{caption}»: у кода {code} заданы положение, смысл или команда — они бывают только " +
                    "у состояний аппаратов, не у системного перечисления.");
            }

            // The role is trimmed before comparison. The branches are exclusive, so each value
            // gets at most one role error: not allowed here, no roles for this system enum,
            // unknown, or repeated.
            if (value.Role is string valueRole)
            {
                var key = valueRole.Trim();

                if (!isSystem)
                {
                    report.Error(valuePath,
                        $"Перечисление «{caption}»: у кода {code} задана роль «{key}» — роли значений бывают только у системных " +
                        $"перечислений ({string.Join(", ", CodeKeys.EnumRoles)}).");
                }
                else if (required.Count == 0)
                {
                    // A system role whose list of value roles is empty takes no value roles at
                    // all.
                    report.Error(valuePath,
                        $"Перечисление «{caption}»: у схем подключения ролей нет — имя схемы задаёт текст.");
                }
                else if (required.All(item => item.Key != key))
                {
                    report.Error(valuePath,
                        $"Перечисление «{caption}»: неизвестная роль значения «{key}». " +
                        $"Допустимы: {string.Join(", ", required.Select(item => item.Key))}.");
                }
                else if (!seen.Add(key))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: роль «{key}» у нескольких кодов.");
                }
            }

            // Position, status, command and short text are only checked on ordinary enums. For
            // system enums they were already rejected wholesale above.
            if (!isSystem)
            {
                if (value.Position != null && !ApparatusRoles.TryParsePosition(value.Position, out _))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: у кода {code} неизвестное положение «{value.Position}». " +
                        $"Допустимы: {string.Join(", ", ApparatusRoles.Positions)}.");
                }

                if (value.Status != null && !ApparatusRoles.TryParseStatus(value.Status, out _))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: у кода {code} неизвестный смысл «{value.Status}». " +
                        $"Допустимы: {string.Join(", ", ApparatusRoles.Statuses)}.");
                }

                if (value.Command != null && !ApparatusRoles.TryParseCommand(value.Command, out _))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: у кода {code} неизвестная команда «{value.Command}». " +
                        $"Допустимы: {string.Join(", ", ApparatusRoles.Commands)}.");
                }

                // A short text that is present but blank is an error; leaving it out is allowed
                // and means the status is shown instead.
                if (value.Short != null && string.IsNullOrWhiteSpace(value.Short))
                {
                    report.Error(valuePath, $"Перечисление «{caption}»: у кода {code} пустой короткий текст — удалите его, чтобы показывать смысл.");
                }
            }
        }

        // Ordinary enums have no required value roles.
        if (role == null)
        {
            return;
        }

        // Only required entries marked Single must appear. A required key missing from seen gives
        // one error on the enum path naming its caption.
        foreach (var missing in required.Where(key => key.Single && !seen.Contains(key.Key)))
        {
            report.Error(path, $"Перечисление «{caption}» ({CodeKeys.EnumRoleCaption(role)}): нет значения с ролью «{missing.Key}» ({missing.Caption}).");
        }
    }

    private static void ValidateMeterType(string id, MeterTypeDto type, ValidationReport report)
    {
        // All errors of this meter type use this path or sub-paths of it.
        var path = ConfigPath.Join("meterTypes", id);

        if (!IsValidId(id))
        {
            report.Error(path, $"Недопустимый идентификатор типа измерителя «{id}»: {IdRules}.");
        }

        if (string.IsNullOrWhiteSpace(type.Name))
        {
            report.Error(path, "Не задано наименование типа измерителя.");
        }

        // A size outside 1…MaxMeterSize ends the check, because every later placement is bounded
        // by size. For example, size 0 or 126 gives this one error only.
        if (type.Size is not int size || size < 1 || size > MaxMeterSize)
        {
            report.Error(path,
                $"Размер области измерителя (size) должен быть в диапазоне 1…{MaxMeterSize} WORD: структура измерителя " +
                "читается одним запросом Modbus, чтобы все измерения были из одного момента.");
            return;
        }

        // Карта структуры измерителя: поля не пересекаются и не выходят за размер области.
        var used = new Dictionary<int, string>();
        // Marks offset…offset+width-1 as used by one field. At the first offset outside 0…size-1
        // or already taken, it reports once and stops, leaving earlier words marked. For example,
        // with size 10, Occupy(9, 2, …) marks 9, then reports offset 10. On overlap the later
        // field names the earlier one, so call order decides which side carries the error.
        void Occupy(int offset, int width, string what, string itemPath)
        {
            for (var i = offset; i < offset + width; i++)
            {
                if (i < 0 || i >= size)
                {
                    report.Error(itemPath, $"{what}: смещение {i} выходит за область измерителя 0…{size - 1}.");
                    return;
                }

                if (used.TryGetValue(i, out var other))
                {
                    report.Error(itemPath, $"{what} пересекается с «{other}» по смещению {i}.");
                    return;
                }

                used[i] = what;
            }
        }

        // Wiring and phase-order registers are claimed first, so a block that covers them is the
        // one reported as overlapping.
        if (type.Wiring is int wiring)
        {
            Occupy(wiring, 1, "Схема подключения", ConfigPath.Join(path, "wiring"));
        }

        if (type.PhaseOrder is int phaseOrder)
        {
            Occupy(phaseOrder, 1, "Чередование фаз", ConfigPath.Join(path, "phaseOrder"));
        }

        // A missing blocks section is treated as empty, which then reports the required sec1
        // block.
        var blocks = type.Blocks ?? new Dictionary<string, MeterBlockDto>();

        // sec1 must be present. fast is optional.
        if (!blocks.ContainsKey("sec1"))
        {
            report.Error(ConfigPath.Join(path, "blocks"),
                "Не задан обязательный блок «sec1» (значения, усреднённые за 1 с).");
        }

        foreach (var (blockName, block) in blocks)
        {
            var blockPath = ConfigPath.Join(path, "blocks", blockName);

            // An unknown block is reported and skipped entirely, so its values neither occupy
            // offsets nor get checked.
            if (blockName != "sec1" && blockName != "fast")
            {
                report.Error(blockPath, $"Неизвестный блок «{blockName}». Допустимы: sec1, fast.");
                continue;
            }

            // Without an offset the block's values cannot be placed, so the rest of the block is
            // skipped.
            if (block.Offset is not int start)
            {
                report.Error(blockPath, "Не задано смещение блока (offset).");
                continue;
            }

            // The value type fixes the width of every value in the block. An unknown type skips
            // the block because no offsets can be computed.
            if (!RegisterTypes.TryParseNumeric(block.Type, out var valueType))
            {
                report.Error(blockPath, $"Недопустимый тип значений «{block.Type}». Допустимы: " +
                    $"{string.Join(", ", RegisterTypes.NumericNames)}.");
                continue;
            }

            // An empty list is reported, and the sec1 warning about "p" below will also fire.
            var values = block.Values ?? new List<string>();
            if (values.Count == 0)
            {
                report.Error(blockPath, "Список величин блока пуст.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);

            // The position i counts every slot, including skipped and rejected ones, so each entry
            // keeps its offset start + i × width. A null or rejected value leaves a gap rather
            // than shifting later values.
            for (var i = 0; i < values.Count; i++)
            {
                var quantityId = values[i];
                // Null entries are passed over silently here; they are found by the earlier null
                // scan.
                if (quantityId == null)
                {
                    continue;
                }

                // THD quantities are parsed but belong in the thd section, so they get their own
                // message and are not placed here.
                if (StateTexts.TryParseQuantity(quantityId, out var parsedQuantity) && StateTexts.IsThd(parsedQuantity))
                {
                    report.Error(blockPath,
                        $"Величина «{quantityId}» — коэффициент искажения: она описывается в разделе «thd» типа измерителя " +
                        "(блок THD — смещением внутри структуры или со своим начальным регистром у измерителя), а не в блоке " +
                        blockName + ".");
                    continue;
                }

                // Direct-current quantities are rejected like unknown ones, because the allowed
                // list is the alternating-current set.
                if (!StateTexts.TryParseQuantity(quantityId, out var quantity) || StateTexts.IsDirectCurrent(quantity))
                {
                    report.Error(blockPath, $"Неизвестная величина «{quantityId}». Допустимы: " +
                        string.Join(", ", MeterQuantities.Alternating.Select(q => StateTexts.ToKey(q))) + ".");
                    continue;
                }

                // A repeat is reported, but the value still occupies its own slot, which is a
                // different offset, so no overlap error follows.
                if (!seen.Add(quantityId))
                {
                    report.Error(blockPath, $"Величина «{quantityId}» указана в блоке дважды.");
                }

                // Offset is start + i × width. For example, a block at offset 4 with a type two
                // words wide puts its fourth value (i = 3) at offsets 10 and 11.
                Occupy(start + i * RegisterTypes.Width(valueType), RegisterTypes.Width(valueType), blockName + "." + StateTexts.ToKey(quantity), blockPath);
            }

            // Scale keys must name quantities accepted into seen, so a factor for a rejected or
            // THD quantity is reported as absent from the block.
            foreach (var (key, factor) in block.Scale ?? new Dictionary<string, double>())
            {
                if (!seen.Contains(key))
                {
                    report.Error(blockPath, $"Множитель задан для величины «{key}», которой нет в блоке.");
                }

                // Factors are multipliers, so NaN, infinities and zero are rejected.
                if (!double.IsFinite(factor) || factor == 0)
                {
                    report.Error(blockPath, $"Множитель величины «{key}» должен быть конечным и ненулевым.");
                }
            }

            // The warning depends only on whether "p" was accepted into sec1.
            if (blockName == "sec1" && !seen.Contains("p"))
            {
                report.Warning(blockPath, "В блоке sec1 нет активной мощности «p» — фактическая нагрузка групп не будет отображаться.");
            }
        }

        // The THD layout is checked first. The THD area only takes offsets in this structure when
        // it has an offset; without one it lives at the meter's own thdAddr.
        if (type.Thd is MeterThdDto thd)
        {
            var thdPath = ConfigPath.Join(path, "thd");
            ValidateThdLayout(thdPath, thd, report);

            // Width is max(1, count × type width), with the count including null entries. For
            // example, three THD values of a one-word type occupy three offsets from the THD
            // offset.
            if (thd.Offset is int thdStart && RegisterTypes.TryParseNumeric(thd.Type, out var thdValueType))
            {
                Occupy(thdStart, Math.Max(1, (thd.Values?.Count ?? 0) * RegisterTypes.Width(thdValueType)), "Блок THD", thdPath);
            }
        }

        // The refresh counter is required whenever the refresh section exists. The per-second
        // register is optional and, if set, takes one offset.
        if (type.Refresh is MeterRefreshDto refresh)
        {
            var refreshPath = ConfigPath.Join(path, "refresh");

            if (refresh.Counter is int counter)
            {
                Occupy(counter, 1, "Счётчик обновлений", refreshPath);
            }
            else
            {
                report.Error(refreshPath, "Не задано смещение счётчика обновлений (counter): без него блок refresh не нужен.");
            }

            if (refresh.PerSecond is int perSecond)
            {
                Occupy(perSecond, 1, "Обновлений за секунду", refreshPath);
            }
        }
    }

    private static void ValidateThdLayout(string path, MeterThdDto thd, ValidationReport report)
    {
        // Without a known type no widths can be computed, so the other THD checks are skipped.
        if (!RegisterTypes.TryParseNumeric(thd.Type, out var valueType))
        {
            report.Error(path, $"Блок THD: недопустимый тип значений «{thd.Type}». Допустимы: " +
                $"{string.Join(", ", RegisterTypes.NumericNames)}.");
            return;
        }

        var values = thd.Values ?? new List<string>();
        var allowed = string.Join(", ", MeterQuantities.Thd.Select(quantity => StateTexts.ToKey(quantity)));
        // All() is true for an empty list too, so both an empty list and a list of only nulls give
        // the "empty" error.
        if (values.All(value => value == null))
        {
            report.Error(path, "Блок THD: список величин пуст. Допустимы: " + allowed + ".");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var id in values)
        {
            if (id == null)
            {
                continue;
            }

            if (!StateTexts.TryParseQuantity(id, out var quantity) || !StateTexts.IsThd(quantity))
            {
                report.Error(path, $"Блок THD: неизвестная величина «{id}». Допустимы: {allowed}.");
            }
            else if (!seen.Add(id))
            {
                report.Error(path, $"Блок THD: величина «{id}» указана дважды.");
            }
        }

        // The total is count × width, with nulls counted. For example, 70 values of a two-word
        // type make 140 words and exceed MaxMeterSize.
        if (values.Count * RegisterTypes.Width(valueType) > MaxMeterSize)
        {
            report.Error(path, $"Блок THD: {values.Count * RegisterTypes.Width(valueType)} WORD — блок читается одним запросом Modbus, не больше {MaxMeterSize} WORD.");
        }

        // The THD scale is a single optional factor for the whole block.
        if (thd.Scale is double factor && (!double.IsFinite(factor) || factor == 0))
        {
            report.Error(path, "Блок THD: множитель должен быть конечным и ненулевым.");
        }
    }

    private static void ValidateDevice(
        DeviceTypeDto type,
        IReadOnlyDictionary<string, EnumTypeDto> types,
        IReadOnlyDictionary<string, MeterTypeDto> meterTypes,
        ValidationReport report)
    {
        // Device-level checks run first; the list sections follow, then the cross checks, then the
        // layout.
        if (string.IsNullOrWhiteSpace(type.Name))
        {
            report.Error("device", "Не задано наименование модели (name).");
        }

        // The byte order only has to parse; its value is not used further here.
        if (!ByteOrderText.TryParse(type.ByteOrder, out _))
        {
            report.Error(ConfigPath.Join("device", "byteOrder"),
                $"Недопустимый порядок байтов «{type.ByteOrder}». Допустимы: {string.Join(", ", ByteOrderText.All)}.");
        }

        // A missing count becomes 0 and is reported. The same value decides below whether the
        // layout check runs.
        var registerCount = type.RegisterCount.GetValueOrDefault();
        if (registerCount < 1 || registerCount > MaxRegisterCount)
        {
            report.Error(ConfigPath.Join("device", "registerCount"),
                $"Размер карты регистров (registerCount) должен быть в диапазоне 1…{MaxRegisterCount} WORD.");
        }

        // Identity, ports and control are independent of the lists and each reports under its own
        // sub-path.
        ValidateIdentity("device", type, report);
        ValidatePorts("device", type.Ports, report);
        ValidateControl("device", type.Control, report);

        // Missing lists become empty, so the list checks below report nothing for absent sections.
        var inputs = type.Inputs ?? new List<InputDto>();
        var meters = type.Meters ?? new List<MeterRefDto>();
        var dcMeters = type.DcMeters ?? new List<DcMeterDto>();

        // A device needs at least one of the three lists; any single non-empty list is enough.
        if (inputs.Count == 0 && meters.Count == 0 && dcMeters.Count == 0)
        {
            report.Error("device",
                "Тип устройства должен содержать хотя бы один ввод нагрузки или измеритель.");
        }

        if (inputs.Count > MaxInputsPerType)
        {
            report.Error(ConfigPath.Join("device", "inputs"), $"Слишком много вводов: {inputs.Count} (не более {MaxInputsPerType}).");
        }

        // Ids and names of inputs are checked for validity and repeats before each input is
        // validated.
        CheckItems("device", "inputs", "Ввод",
            inputs.Select(input => (input.Id, input.Name)).ToList(), report);

        // Наибольший код перечисления состояний ступеней; без перечисления — 0.
        var steps = types.Values.FirstOrDefault(item => item.Role?.Trim() == "step");
        // Largest code of the step enum. Missing codes count as 0, and no enum or no values give
        // 0. For example, codes 0, 1, 300 give 300, which later fails for byte-wide step states.
        // If two enums claim the step role, the first found by enumeration is used.
        var maxStepCode = steps?.Values?.Select(value => value.Code.GetValueOrDefault()).DefaultIfEmpty(0).Max() ?? 0;

        // Each input is checked with the step code limit, so byte-wide state registers can be
        // rejected.
        for (var index = 0; index < inputs.Count; index++)
        {
            ValidateInput("device", inputs[index], index, maxStepCode, report);
        }

        // Meter ids and names get the same checks as inputs. DC meters are checked against these
        // names later.
        CheckItems("device", "meters", "Измеритель",
            meters.Select(meter => (meter.Id, meter.Name)).ToList(), report);

        // Места измерителей задаются у всех или ни у одного (тогда по порядку вводов).
        var placed = meters.Any(meter => meter.Place is { Count: > 0 });

        // placed is true when any meter gives a place, and then every meter must give one.
        for (var index = 0; index < meters.Count; index++)
        {
            var meter = meters[index];
            var meterPath = ConfigPath.Join("device", "meters", ConfigPath.Item(meter.Id, index));
            var caption = string.IsNullOrWhiteSpace(meter.Name) ? ConfigPath.Item(meter.Id, index) : meter.Name.Trim();

            // The type is looked up as written. A missing type and an unknown type give different
            // messages.
            if (string.IsNullOrWhiteSpace(meter.Type))
            {
                report.Error(meterPath, "Не задан тип измерителя.");
            }
            else if (!meterTypes.ContainsKey(meter.Type))
            {
                report.Error(meterPath, "Тип измерителя «" + meter.Type + "» не найден.");
            }

            // Only the start address is range-checked here; the full extent of the meter structure
            // is checked by the layout.
            CheckAddress(report, meterPath, meter.Addr, "начальный адрес измерителя", 1);

            if (placed)
            {
                CheckMeterPlaces(ConfigPath.Join(meterPath, "place"), "Измеритель «" + caption + "»",
                    meter.Place ?? new List<string>(), inputs, report);
            }

            // thdAddr is only meaningful when the meter's type has a THD block without its own
            // offset. Both mismatches are reported, and the address is still checked.
            if (meter.ThdAddr != null)
            {
                var thdPath = ConfigPath.Join(meterPath, "thdAddr");
                MeterTypeDto? meterType = null;
                if (meter.Type != null)
                {
                    meterTypes.TryGetValue(meter.Type, out meterType);
                }

                // Only known types are checked. An unknown meter type already has its own error
                // above.
                if (meterType != null && meterType.Thd == null)
                {
                    report.Error(thdPath, $"Измеритель «{caption}»: задан начальный регистр THD, а в типе измерителя «{meter.Type}» " +
                        "не описан блок THD (раздел thd).");
                }

                // A type whose THD block has an offset places THD inside the structure, so a
                // separate THD address on the meter is an error.
                if (meterType?.Thd?.Offset is int offset)
                {
                    report.Error(thdPath, $"Измеритель «{caption}»: в типе измерителя «{meter.Type}» блок THD задан смещением {offset} внутри " +
                        "структуры — регистр THD считается сам (адрес измерителя + смещение), у измерителя его не задают.");
                }

                // Width follows the THD block: max(1, count × type width), or 1 when the type is
                // unknown. For example, three one-word THD values need three registers, so thdAddr
                // must not exceed 65533.
                var thd = meterType?.Thd;
                var thdWidth = thd != null && RegisterTypes.TryParseNumeric(thd.Type, out var thdType)
                    ? Math.Max(1, (thd.Values?.Count ?? 0) * RegisterTypes.Width(thdType))
                    : 1;
                CheckAddress(report, thdPath, meter.ThdAddr, "блок THD измерителя «" + caption + "»", thdWidth);
            }
        }

        // Without places, meters follow input order and no input can be left unmeasured, so the
        // warning is only for placed meters.
        if (placed)
        {
            CheckUnmeasuredInputs("device", meters, inputs, report);
        }

        // The DC meters need the device alarms to check their link bits. Apparatus checks run
        // before the command collisions so their own errors come first.
        ValidateDcMeters("device", dcMeters, meters, inputs, type.Alarms, report);
        ValidateApparatus("device", type, types, report);
        CheckCommandCollisions("device", type, report);
        ValidateAlarms("device", type.Alarms, report);
        ValidateParameters("device", type, types, report);

        // The layout is compared against registerCount, so it only runs with a count in range.
        if (registerCount >= 1 && registerCount <= MaxRegisterCount)
        {
            ValidateLayout(type, meterTypes, registerCount, report);
        }
    }

    /// <summary>
    /// Предупреждает, если заводской номер лежит не в регистрах 2–3 (u32).
    /// </summary>
    public static void CheckSerialRule(ProfileContentDto content, ValidationReport report)
    {
        // Any missing link from content to serial ends the check quietly, because a missing serial
        // is already an error in ValidateIdentity.
        var serial = content?.Device?.Identity?.Serial;
        if (serial == null)
        {
            return;
        }

        // Any type other than "u16", including none or an invalid one, counts as two registers
        // wide.
        var width = serial.Type?.Trim() == "u16" ? 1 : 2;
        // Only a two-register serial starting at address 2 passes silently. For example, a u16 at
        // 2 or a u32 at 4 both warn.
        if (serial.Addr == 2 && width == 2)
        {
            return;
        }

        // Warning only: the profile stays valid, but the message explains the limit on finding it
        // without signing in.
        report.Warning(ConfigPath.Join("device", "identity", "serial"),
            "Заводской номер не в регистрах 2–3 (u32) — " +
            "без входа профиль этого модуля выдаётся только по номеру с шильдика.");
    }

    /// <summary>
    /// Идентификация модуля: идентификатор проекта ПЛК, регистр заводского номера и
    /// необязательный счётчик времени ПЛК.
    /// </summary>
    private static void ValidateIdentity(string typePath, DeviceTypeDto type, ValidationReport report)
    {
        // All identity errors use paths under typePath, with ide directly on the device.
        var idePath = ConfigPath.Join(typePath, "ide");

        // A blank ide and an unparseable one are separate messages. The parsed value is not kept.
        if (string.IsNullOrWhiteSpace(type.Ide))
        {
            report.Error(idePath, "Не задан идентификатор проекта ПЛК (ide) — DWORD в регистрах 0–1, например «0xC7110150».");
        }
        else if (!ModuleIdentity.TryParseIde(type.Ide, out _))
        {
            report.Error(idePath, "Недопустимый идентификатор проекта «" + type.Ide + "»: ожидается «0x» и 1–8 шестнадцатеричных цифр, не ноль.");
        }

        var serialPath = ConfigPath.Join(typePath, "identity", "serial");
        var serial = type.Identity?.Serial;
        // Without a serial register the clock is not checked either, so the missing serial is the
        // only identity error.
        if (serial == null)
        {
            report.Error(serialPath, "Не задан регистр заводского номера (identity.serial): без него модуль не подключится.");
            return;
        }

        // The width defaults to two registers. An invalid type is reported and keeps the default,
        // so the address is still checked. Only u16 narrows it to one.
        var serialWidth = 2;
        if (serial.Type != null && serial.Type.Trim() is not ("u32" or "u16"))
        {
            report.Error(ConfigPath.Join(serialPath, "type"),
                "Тип регистра заводского номера «" + serial.Type + "»: допустимы u32 (UDINT) и u16.");
        }
        else if (serial.Type?.Trim() == "u16")
        {
            serialWidth = 1;
        }

        CheckAddress(report, serialPath, serial.Addr, "регистр заводского номера", serialWidth);

        // Digits, when given, must be 0…10.
        if (serial.Digits is int digits && (digits < 0 || digits > 10))
        {
            report.Error(ConfigPath.Join(serialPath, "digits"), "Знаков заводского номера: 0…10.");
        }

        // The clock counter is optional; its type and width rules mirror those of the serial
        // register.
        var clock = type.Identity?.Clock;
        if (clock == null)
        {
            return;
        }

        var clockPath = ConfigPath.Join(typePath, "identity", "clock");
        var clockWidth = 2;
        if (clock.Type != null && clock.Type.Trim() is not ("u32" or "u16"))
        {
            report.Error(ConfigPath.Join(clockPath, "type"),
                "Тип счётчика времени ПЛК «" + clock.Type + "»: допустимы u32 (UDINT) и u16.");
        }
        else if (clock.Type?.Trim() == "u16")
        {
            clockWidth = 1;
        }

        CheckAddress(report, clockPath, clock.Addr, "счётчик времени ПЛК", clockWidth);

        // The unit must be one of ClockCounterModel.Units; the message names 1 or 10 minutes.
        if (clock.UnitMin is int unit && !ClockCounterModel.Units.Contains(unit))
        {
            report.Error(ConfigPath.Join(clockPath, "unitMin"), $"Единица счётчика времени ПЛК — 1 или 10 минут, задано {unit}.");
        }
    }

    /// <summary>
    /// Порты доработанной прошивки: порт управления и общий порт, каждый с регистром числа
    /// подключений и номером порта 1…65535; номера не совпадают.
    /// </summary>
    private static void ValidatePorts(string typePath, PortsDto? ports, ValidationReport report)
    {
        // The ports section is optional, but once present both ports must be described.
        if (ports == null)
        {
            return;
        }

        var path = ConfigPath.Join(typePath, "ports");

        // Checks one port: present, with a valid connections register and a number in 1…65535.
        // Returns the number, or null after reporting, so the comparison below only sees valid
        // numbers.
        int? Port(PortDto? port, string key, string caption)
        {
            var portPath = ConfigPath.Join(path, key);

            if (port == null)
            {
                report.Error(portPath,
                    "Не задан " + caption + ": у доработанной прошивки описываются оба порта — управления и общий.");
                return null;
            }

            // The connections register is one register wide.
            CheckAddress(report, ConfigPath.Join(portPath, "connections"), port.Connections,
                "регистр числа подключений (" + caption + ")", 1);

            // The number is returned only when it is in range.
            if (port.Port is int number && number >= 1 && number <= MaxAddress)
            {
                return port.Port;
            }

            report.Error(ConfigPath.Join(portPath, "port"),
                $"{char.ToUpperInvariant(caption[0])}{caption[1..]}: номер порта 1…65535.");
            return null;
        }

        // Both ports are checked before comparing, so each reports its own problems first.
        var control = Port(ports.Control, "control", "порт управления");
        var shared = Port(ports.Shared, "shared", "общий порт");

        // Nulls never compare equal to a valid number here, so a clash is only reported when both
        // numbers are valid; the error goes on shared.port.
        if (control != null && control == shared)
        {
            report.Error(ConfigPath.Join(path, "shared", "port"),
                $"Порт управления и общий порт совпадают ({control}).");
        }
    }

    private static void ValidateControl(string typePath, ControlDto? control, ValidationReport report)
    {
        // All control errors use this path or sub-paths of it.
        var controlPath = ConfigPath.Join(typePath, "control");

        // The control section is required because it holds the mode register.
        if (control == null)
        {
            report.Error(controlPath, "Не задан раздел управления (control) с адресом регистра режима.");
            return;
        }

        CheckAddress(report, ConfigPath.Join(controlPath, "mode"), control.Mode, "регистр режима управления", 1);

        if (control.Heartbeat is HeartbeatDto heartbeat)
        {
            var heartbeatPath = ConfigPath.Join(controlPath, "heartbeat");

            CheckAddress(report, heartbeatPath, heartbeat.Addr, "регистр heartbeat", 1);

            // A heartbeat value must be non-zero, unlike the alarm reset value, which may be 0.
            if (heartbeat.Value is not (int value and >= 1 and <= MaxAddress))
            {
                report.Error(heartbeatPath, "Значение heartbeat должно быть целым числом 1…65535.");
            }

            // The period must be a whole number of seconds in 1…MaxHeartbeatPeriodS.
            if (heartbeat.PeriodS is not (int period and >= 1 and <= MaxHeartbeatPeriodS))
            {
                report.Error(heartbeatPath, $"Период heartbeat должен быть в диапазоне 1…{MaxHeartbeatPeriodS} с.");
            }
        }

        if (control.AlarmReset is AlarmResetDto reset)
        {
            var resetPath = ConfigPath.Join(controlPath, "alarmReset");

            CheckAddress(report, resetPath, reset.Addr, "регистр сброса аварий", 1);

            // Any WORD value, 0 included, is accepted for the reset command.
            if (reset.Value is not (int value and >= 0 and <= MaxAddress))
            {
                report.Error(resetPath, "Значение команды сброса аварий должно быть в диапазоне 0…65535.");
            }
        }

        // Heartbeat и сброс аварий в одном регистре с одним значением ПЛК не различит.
        if (control.Heartbeat is { Addr: { } heartbeatAddr, Value: { } heartbeatValue }
            && control.AlarmReset is { Addr: { } resetAddr, Value: { } resetValue }
            && heartbeatAddr == resetAddr && heartbeatValue == resetValue)
        {
            // Only this pair is compared here. CheckCommandCollisions compares apparatus commands
            // against heartbeat and reset, not heartbeat against reset.
            report.Error(ConfigPath.Join(controlPath, "alarmReset"),
                "Heartbeat и сброс аварий используют один регистр и одинаковое значение — ПЛК не сможет их различить.");
        }
    }

    /// <summary>
    /// Номинальные напряжения ступеней ввода: одно или два значения (звезда и треугольник),
    /// каждое в диапазоне, без повторов.
    /// </summary>
    private static void ValidateRatedVoltages(string path, string caption, IReadOnlyList<double> voltages, ValidationReport report)
    {
        // All voltage errors go on the ratedVoltages path of the input.
        var itemPath = ConfigPath.Join(path, "ratedVoltages");

        // Null and empty lists are treated alike; with no voltage nothing else can be checked.
        if (voltages == null || voltages.Count == 0)
        {
            report.Error(itemPath, "Ввод «" + caption + "»: не задано номинальное напряжение ступеней (ratedVoltages) — " +
                "номиналы ступеней заданы при нём; у модуля со звездой/треугольником — два значения, например 400 и 690 В.");
            return;
        }

        // Too many values is reported, but each value is still range-checked.
        if (voltages.Count > 2)
        {
            report.Error(itemPath, "Ввод «" + caption + "»: номинальных напряжений ступеней не больше двух (звезда и треугольник).");
        }

        foreach (var voltage in voltages)
        {
            // Each value must be finite, greater than zero and at most MaxRatedVoltage. For
            // example, 0 or 25000 are reported.
            if (!double.IsFinite(voltage) || voltage <= 0 || voltage > MaxRatedVoltage)
            {
                report.Error(itemPath, $"Ввод «{caption}»: номинальное напряжение ступеней {FormatNumber(voltage)} В вне диапазона " +
                    $"1…{FormatNumber(MaxRatedVoltage)} В.");
            }
        }

        // Repeats are found by exact double equality. For example, 400 and 400 give one error.
        if (voltages.Distinct().Count() < voltages.Count)
        {
            report.Error(itemPath, "Ввод «" + caption + "»: номинальные напряжения ступеней повторяются.");
        }
    }

    /// <summary>
    /// Число элементов ступеней, допуск мощности и номер первой ступени секции.
    /// </summary>
    private static void ValidateElements(InputSections.Section section, string owner, ValidationReport report)
    {
        // An empty element list means not given, so only a non-empty list must match the step
        // count.
        if (section.Elements.Count > 0)
        {
            // For example, 5 step powers with 4 element counts is reported, and each of the 4
            // counts is still range-checked.
            if (section.Elements.Count != section.Powers.Count)
            {
                report.Error(section.ElementsPath,
                    $"{owner}: число элементов задано для {section.Elements.Count} ступеней, а ступеней {section.Powers.Count} — по одному значению на ступень (0 — не задано).");
            }

            for (var index = 0; index < section.Elements.Count; index++)
            {
                // Each count must be 0…MaxStepElements, with 0 meaning not given.
                if (section.Elements[index] is < 0 or > MaxStepElements)
                {
                    report.Error(ConfigPath.Join(section.ElementsPath, index),
                        $"{owner}: число элементов ступени {index + 1} ({section.Elements[index]}) — целое 0…{MaxStepElements} (0 — не задано).");
                }
            }
        }

        // Tolerances are optional, and each side is checked only when it has a value.
        if (section.Tolerance is PowerToleranceDto tolerance)
        {
            void Check(double? value, string name, string what)
            {
                // A side must be finite and within 0…MaxPowerTolerance percent.
                if (value is double percent && (!double.IsFinite(percent) || percent < 0 || percent > MaxPowerTolerance))
                {
                    report.Error(ConfigPath.Join(section.TolerancePath, name),
                        $"{owner}: допуск мощности ступеней {what} ({FormatNumber(percent)} %) — 0…{FormatNumber(MaxPowerTolerance)} %.");
                }
            }

            Check(tolerance.Minus, "minus", "в меньшую сторону");
            Check(tolerance.Plus, "plus", "в большую сторону");
        }

        // The first step number, when given, must be 0…MaxFirstStepNumber.
        if (section.FirstNumber is int firstNumber && (firstNumber is < 0 or > MaxFirstStepNumber))
        {
            report.Error(section.FirstNumberPath, $"{owner}: номер первой ступени {firstNumber} — целое 0…{MaxFirstStepNumber}.");
        }
    }

    private static void ValidateInput(string typePath, InputDto input, int index, int maxStepCode, ValidationReport report)
    {
        // Paths use the input id when present, otherwise its index.
        var path = ConfigPath.Join(typePath, "inputs", ConfigPath.Item(input.Id, index));

        // The caption keeps the name as written, without trimming, and falls back to the item
        // path.
        var caption = string.IsNullOrWhiteSpace(input.Name) ? ConfigPath.Item(input.Id, index) : input.Name;
        // A missing supply is allowed here; other checks read a missing supply as "AC3".
        if (input.Supply != null && !SupplyKinds.TryParse(input.Supply, out _))
        {
            report.Error(path, $"Ввод «{caption}»: недопустимый род тока «{input.Supply}». " +
                $"Допустимы: {string.Join(", ", SupplyKinds.Names)}.");
        }

        // A null list is accepted by ValidateRatedVoltages and reported as missing there.
        ValidateRatedVoltages(path, caption, input.RatedVoltages!, report);

        // Steps may be given either as a steps section or as sections, not both. Giving both is
        // reported, but checking continues with the sections.
        var sectioned = InputSections.HasSections(input);
        if (input.Steps != null && sectioned)
        {
            report.Error(path,
                "Ввод «" + caption + "»: ступени заданы и разделом steps, и секциями (sections) — оставьте один способ.");
        }

        // With neither form there are no steps to check, so the input check stops here.
        if (!sectioned && input.Steps == null)
        {
            report.Error(ConfigPath.Join(path, "steps"),
                "Ввод «" + caption + "»: не заданы ступени — раздел steps или секции (sections).");
            return;
        }

        // Section views of the input. In the shown code, entries of an input without sections are
        // implicit (IsExplicit false), and sections[0] is read for the step-total path.
        var sections = InputSections.Of(input, path);

        if (sectioned)
        {
            // A sections list that is present but empty is reported; the step checks below then
            // have nothing to check.
            if (sections.Count == 0)
            {
                report.Error(ConfigPath.Join(path, "sections"), "Ввод «" + caption + "»: список секций пуст.");
            }

            CheckItems(path, "sections", "Ввод «" + caption + "», секция",
                sections.Select(section => (section.Id, section.Name)).ToList(), report);

            for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                var section = sections[sectionIndex];
                // The view at sectionIndex is paired with the raw section at the same index, which
                // relies on InputSections.Of keeping the order and count of input.Sections.
                var source = input.Sections[sectionIndex];
                var sectionName = $"Ввод «{caption}», секция «{SectionName(section)}»";

                // An unknown kind key is reported; the kind checks that follow use the section's
                // parsed kind.
                if (section.KindKey is string kindKey && !LoadKinds.TryParse(kindKey, out _))
                {
                    report.Error(ConfigPath.Join(section.Path, "kind"),
                        $"{sectionName}: недопустимый род нагрузки «{kindKey}». Допустимы: R, L, C.");
                }

                // Номиналы задаются в единицах рода нагрузки: активная — Вт, реактивная — вар.
                if (section.Kind == LoadKind.Active && source.PowersVar != null)
                {
                    // An active section may not give powers in var.
                    report.Error(ConfigPath.Join(section.Path, "powersVar"),
                        $"{sectionName}: у активной секции номиналы задаются в ваттах (powersW), а не в варах (powersVar).");
                }

                // Reactive sections, inductive or capacitive, may not give powers in watts.
                if (LoadKinds.IsReactive(section.Kind) && source.PowersW != null)
                {
                    report.Error(ConfigPath.Join(section.Path, "powersW"),
                        $"{sectionName}: у " + (section.Kind == LoadKind.Inductive ? "индуктивной" : "ёмкостной") +
                        " секции номиналы задаются в варах (powersVar), а не в ваттах (powersW).");
                }
            }
        }
        else if (input.Coefficients is CoefficientsDto loose
            && (loose.L != null || loose.C != null || loose.RInL != null || loose.RInC != null))
        {
            // Only a warning: reactive coefficients have no steps to apply to on an input without
            // sections, so they are unused.
            report.Warning(ConfigPath.Join(path, "coefficients"),
                $"Ввод «{caption}»: коэффициенты реактивных ступеней заданы, но у ввода без секций только активные ступени.");
        }

        // The mask is checked against the bits all sections need, so it runs after the section
        // views are built.
        ValidateMask(input, path, caption, sections, report);

        if (input.HideMask is HideMaskDto map)
        {
            // The hide mask takes the dimension of the step mask, or one DWORD if there is no
            // mask.
            var (unit, size) = input.Mask == null ? (MaskUnit.Dword, (int?)1) : input.Mask.Dimension();
            // The size is clamped into 1…maximum before multiplying by registers per unit. For
            // example, a three-WORD mask gives three registers, and a missing size gives one unit.
            var units = Math.Clamp(size ?? 1, 1, MaskUnits.MaximumSize(unit)) * MaskUnits.Registers(unit);
            CheckAddress(report, InputSections.HideMaskPath(path), map.Addr,
                "маска скрытия ступеней ввода «" + caption + "»", units);
        }

        // Sum of steps across all sections, checked against the 500-step limit after the loop.
        var totalSteps = 0;
        foreach (var section in sections)
        {
            var sectionCaption = section.IsExplicit
                ? $"Ввод «{caption}», секция «{SectionName(section)}»"
                : "Ввод «" + caption + "»";
            var powers = section.Powers;
            // Anything other than an active kind, including an unparsed one, is shown in var.
            var powerUnit = section.Kind == LoadKind.Active ? "Вт" : "вар";

            if (powers.Count == 0)
            {
                report.Error(section.PowersPath, $"{sectionCaption}: список номиналов ступеней пуст.");
            }

            for (var stepIndex = 0; stepIndex < powers.Count; stepIndex++)
            {
                var power = powers[stepIndex];
                // Each power must be at least 1 and not above int.MaxValue; a bad step is reported
                // at its own index.
                if (power < 1 || power > int.MaxValue)
                {
                    report.Error(ConfigPath.Join(section.PowersPath, stepIndex),
                        $"{sectionCaption}: номинал ступени {stepIndex + 1} ({powers[stepIndex]} {powerUnit}) должен быть целым числом 1…{int.MaxValue} {powerUnit}.");
                }
            }

            // Only explicit sections state their start bit. The bit must be given and lie in
            // 0…1023.
            if (section.IsExplicit)
            {
                if (section.Bit == null)
                {
                    report.Error(section.BitPath, $"{sectionCaption}: не задан начальный бит маски (bit).");
                }
                else if (section.Bit is < 0 or >= 1024)
                {
                    report.Error(section.BitPath, $"{sectionCaption}: начальный бит маски {section.Bit} вне диапазона 0…1023.");
                }
            }

            // The states type must parse. Byte-wide states also need every step code to fit in a
            // byte.
            if (!StatesTypes.TryParse(section.StatesTypeKey, out var states))
            {
                report.Error(section.StatesTypePath,
                    $"{sectionCaption}: недопустимый тип регистров состояний «{section.StatesTypeKey}». Допустимы: {string.Join(", ", StatesTypes.Keys)}.");
            }
            else if (states == StatesType.Byte && maxStepCode > byte.MaxValue)
            {
                // For example, a step enum with a largest code of 300 cannot be stored in
                // byte-wide state registers.
                report.Error(section.StatesTypePath,
                    $"{sectionCaption}: состояния ступеней — по байту, а в перечислении состояний ступеней есть коды больше 255 (наибольший — {maxStepCode}).");
            }

            // The states area is at least one register wide, even with no steps.
            CheckAddress(report, section.StatesPath, section.States,
                "состояния ступеней (" + sectionCaption + ")", Math.Max(1, section.StatesRegisters));

            if (section.Counters != null)
            {
                // Counters take two registers per step, with at least one step. For example, 8
                // steps need 16 registers.
                CheckAddress(report, section.CountersPath, section.Counters,
                    "счётчики отключений (" + sectionCaption + ")", Math.Max(1, powers.Count) * 2);
            }

            // Element counts, tolerances and the first step number are checked per section after
            // its powers.
            ValidateElements(section, sectionCaption, report);
            totalSteps += powers.Count;
        }

        // The error goes on the sections path for sectioned inputs, otherwise on the single
        // implicit section's powers path.
        if (totalSteps > 500)
        {
            report.Error(sectioned ? ConfigPath.Join(path, "sections") : sections[0].PowersPath,
                $"Ввод «{caption}»: {totalSteps} ступеней — поддерживается не более 500.");
        }

        // Ступени каждой секции занимают свой диапазон битов маски.
        for (var i = 1; i < sections.Count; i++)
        {
            // Each pair of sections is compared once, and the later one carries the error. Bits
            // are half-open ranges [StartBit, StartBit + StepCount). For example, 0…7 and 6…9
            // overlap because 0 < 10 and 6 < 8.
            for (var j = 0; j < i; j++)
            {
                var first = sections[j];
                var second = sections[i];
                // Sections with no steps take no bits and never overlap.
                if (first.StepCount != 0 && second.StepCount != 0
                    && first.StartBit < second.StartBit + second.StepCount
                    && second.StartBit < first.StartBit + first.StepCount)
                {
                    report.Error(second.BitPath,
                        $"Ввод «{caption}»: биты маски секции «{SectionName(second)}» ({second.StartBit}…{second.StartBit + second.StepCount - 1}) " +
                        $"пересекаются с битами секции «{SectionName(first)}» ({first.StartBit}…{first.StartBit + first.StepCount - 1}).");
                }
            }
        }

        if (sectioned)
        {
            // cursor is the first bit not yet covered by the sorted sections, starting at bit 0.
            var cursor = 0;
            // Only sections with a non-negative bit and at least one step are walked, in order of
            // start bit.
            foreach (var section in sections.Where(section => section.Bit is >= 0 && section.StepCount > 0).OrderBy(section => section.StartBit))
            {
                // A gap is only a warning. For example, a first section starting at bit 4 warns
                // about bits 0…3.
                if (section.StartBit > cursor)
                {
                    report.Warning(section.BitPath,
                        $"Ввод «{caption}»: перед секцией «{SectionName(section)}» не заняты биты маски {cursor}…{section.StartBit - 1} — " +
                        "ступени секций обычно идут подряд.");
                }

                // Math.Max keeps the cursor from moving back when a section lies inside an earlier
                // one.
                cursor = Math.Max(cursor, section.StartBit + section.StepCount);
            }
        }

        if (input.Coefficients is CoefficientsDto coefficients)
        {
            var coefficientsPath = ConfigPath.Join(path, "coefficients");

            void Factor(double? value, string name, string what)
            {
                // Step coefficients, when present, must be finite and in 0.5…1.5.
                if (value is double factor && (!double.IsFinite(factor) || factor < 0.5 || factor > 1.5))
                {
                    report.Error(ConfigPath.Join(coefficientsPath, name),
                        $"Ввод «{caption}»: коэффициент {what} ({name}) должен быть в диапазоне {0.5:0.0#}…{1.5:0.0#}.");
                }
            }

            void Part(double? value, string name, string what)
            {
                // Active shares of reactive steps, when present, must be finite and in 0…0.5.
                if (value is double part && (!double.IsFinite(part) || part < 0.0 || part > 0.5))
                {
                    report.Error(ConfigPath.Join(coefficientsPath, name),
                        $"Ввод «{caption}»: {what} ({name}) должна быть в диапазоне 0…{0.5:0.0#}.");
                }
            }

            Factor(coefficients.R, "r", "активных ступеней");
            Factor(coefficients.L, "l", "индуктивных ступеней");
            Factor(coefficients.C, "c", "ёмкостных ступеней");
            Part(coefficients.RInL, "rInL", "активная часть индуктивных ступеней");
            Part(coefficients.RInC, "rInC", "активная часть ёмкостных ступеней");
        }
    }

    /// <summary>Маска ступеней ввода: адрес, размер в DWORD или WORD и достаточность для всех ступеней.</summary>
    private static void ValidateMask(InputDto input, string path, string caption, IReadOnlyList<InputSections.Section> sections, ValidationReport report)
    {
        var maskPath = InputSections.MaskPath(path);

        // A missing mask is reported and nothing else about it is checked.
        if (input.Mask == null)
        {
            report.Error(maskPath, $"Ввод «{caption}»: не задана маска ступеней (mask) — начальный регистр, размер в DWORD или WORD и служебный бит.");
            return;
        }

        // With both sizes given, only the start address is checked, one register wide, because the
        // width is ambiguous.
        if (input.Mask.Dwords != null && input.Mask.Words != null)
        {
            report.Error(ConfigPath.Join(maskPath, "words"),
                $"Ввод «{caption}»: у маски ступеней задан и размер в DWORD (dwords), и в WORD (words) — оставьте один.");
            CheckAddress(report, maskPath, input.Mask.Addr, $"маска ступеней ввода «{caption}»", 1);
            return;
        }

        // Dimension gives the unit and the size in that unit; a null size means neither was given.
        var (unit, size) = input.Mask.Dimension();
        var unitText = MaskUnits.ToText(unit);
        var sizePath = ConfigPath.Join(maskPath, unit == MaskUnit.Word ? "words" : "dwords");
        var maxSize = MaskUnits.MaximumSize(unit);
        // A missing or out-of-range size is reported. The address is then checked only one
        // register wide, because the real width is unknown.
        if (size is not int concrete || concrete < 1 || concrete > maxSize)
        {
            report.Error(sizePath, size == null
                ? $"Ввод «{caption}»: не задан размер маски ступеней — dwords (в DWORD) или words (в WORD)."
                : $"Ввод «{caption}»: размер маски ступеней {size} {unitText} вне диапазона 1…{maxSize}.");
            CheckAddress(report, maskPath, input.Mask.Addr, $"маска ступеней ввода «{caption}»", 1);
            return;
        }

        // With a valid size the full span is checked: size × registers per unit.
        CheckAddress(report, maskPath, input.Mask.Addr, $"маска ступеней ввода «{caption}»",
            concrete * MaskUnits.Registers(unit));

        // Bits are counted over all sections; RequiredMaskSize adds room for the command bit when
        // it is requested.
        var bits = InputSections.BitCount(sections);
        // The required size is in the mask's own unit, so it compares directly with concrete and
        // maxSize.
        var required = LoadInputModel.RequiredMaskSize(bits, input.Mask.CommandBit, unit);
        var need = $"ступени занимают биты маски 0…{bits - 1}{(input.Mask.CommandBit ? " и нужен служебный бит" : string.Empty)}";
        // If even the largest mask cannot hold the bits, the too-small comparison below is
        // skipped.
        if (required > maxSize)
        {
            report.Error(sizePath, $"Ввод «{caption}»: {need} — нужно {required} {unitText}, а маска может быть не более {maxSize} {unitText}.");
            return;
        }

        // For example, needing 3 units when 2 are given reports "нужно не меньше 3, задано 2".
        if (required > concrete)
        {
            report.Error(sizePath,
                $"Ввод «{caption}»: {need} — нужно не меньше {required} {unitText}, задано {concrete}.");
        }
    }

    /// <summary>Обозначение секции в сообщениях: имя, при его отсутствии — id[номер].</summary>
    private static string SectionName(InputSections.Section section)
    {
        // The name is used as written; without one the id or index form names the section.
        return string.IsNullOrWhiteSpace(section.Name) ? ConfigPath.Item(section.Id, section.Index) : section.Name;
    }

    /// <summary>
    /// Комплекты измерения постоянного тока: идентификаторы и имена не совпадают с измерителями
    /// переменного тока, ввод постоянного тока измеряется одним комплектом, структура измерений,
    /// номинальное напряжение и биты аварий связи с вольтметром и амперметрами.
    /// </summary>
    private static void ValidateDcMeters(string typePath, IReadOnlyList<DcMeterDto> dcMeters, IReadOnlyList<MeterRefDto> meters, IReadOnlyList<InputDto> inputs, AlarmsDto? alarms, ValidationReport report)
    {
        // Without DC meters none of these checks, including the alarm-block requirement, apply.
        if (dcMeters.Count == 0)
        {
            return;
        }

        CheckItems(typePath, "dcMeters", "Измеритель постоянного тока",
            dcMeters.Select(meter => (meter.Id, meter.Name)).ToList(), report);

        // DC meters may not reuse an AC meter's id (ignoring case) or name (ignoring case by
        // culture), because both kinds share the id space used by groups.
        var usedIds = meters.Select(meter => meter.Id?.Trim()).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedNames = meters.Select(meter => meter.Name?.Trim()).OfType<string>()
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        // Alarm dimensions decide which bit codes are valid. A null alarms section gives zero
        // words, so no code passes.
        var alarmDims = AlarmDims.Of(alarms);
        // Maps each measured input id, ignoring case, to the caption of the first DC meter that
        // claimed it, so a second claimant is reported.
        var busBits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each valid link alarm bit to its owner across all DC meters, so a bit can carry
        // only one link.
        var alarmBits = new Dictionary<string, string>(StringComparer.Ordinal);

        for (var index = 0; index < dcMeters.Count; index++)
        {
            var meter = dcMeters[index];
            var path = ConfigPath.Join(typePath, "dcMeters", ConfigPath.Item(meter.Id, index));
            var caption = string.IsNullOrWhiteSpace(meter.Name) ? ConfigPath.Item(meter.Id, index) : meter.Name.Trim();
            var owner = "Измеритель постоянного тока «" + caption + "»";

            var meterId = meter.Id;
            // The id is trimmed before the lookup, matching how the AC ids were collected.
            if (meterId != null && usedIds.Contains(meterId.Trim()))
            {
                report.Error(path, owner + ": идентификатор «" + meterId.Trim() +
                    "» уже занят измерителем переменного тока — группы ссылаются на измерители по идентификатору.");
            }

            var meterName = meter.Name;
            if (meterName != null && usedNames.Contains(meterName.Trim()))
            {
                report.Error(path, owner + ": наименование совпадает с измерителем переменного тока.");
            }

            var inputPath = ConfigPath.Join(path, "input");
            // A blank reference becomes empty and is reported as missing.
            var inputRef = meter.Input?.Trim();
            if (string.IsNullOrEmpty(inputRef))
            {
                report.Error(inputPath, owner + ": не задан ввод, который он измеряет.");
            }
            else
            {
                // Inputs are matched on trimmed id, ignoring case.
                var input = inputs.FirstOrDefault(item =>
                    string.Equals(item.Id?.Trim(), inputRef, StringComparison.OrdinalIgnoreCase));
                if (input == null)
                {
                    report.Error(inputPath, owner + ": ввод «" + inputRef + "» не найден в этом типе устройства.");
                }
                else
                {
                    var inputCaption = string.IsNullOrWhiteSpace(input.Name) ? inputRef : input.Name.Trim();
                    // A missing supply is read as "AC3", so an input without a supply counts as
                    // AC. An unparseable supply is skipped here because ValidateInput reports it.
                    if (SupplyKinds.TryParse(input.Supply ?? "AC3", out var inputSupply)
                        && inputSupply != SupplyKind.DC)
                    {
                        report.Error(inputPath, $"{owner}: ввод «{inputCaption}» — переменного тока ({SupplyKinds.ToText(inputSupply)}), а Щ01П измеряет ввод постоянного тока (род тока DC).");
                    }

                    // The first DC meter on an input keeps it; later ones get an error naming it.
                    if (busBits.TryGetValue(inputRef, out var previousOwner))
                    {
                        report.Error(inputPath, $"{owner}: ввод «{inputCaption}» уже измеряет «{previousOwner}» — у ввода может быть только один комплект Щ01П.");
                    }
                    else
                    {
                        busBits[inputRef] = caption;
                    }
                }
            }

            // The measurement structure takes six registers, matching the three REAL values named
            // in the message.
            CheckAddress(report, ConfigPath.Join(path, "addr"), meter.Addr,
                "структура измерений (" + owner + ": U, A, Kw — REAL)", 6);

            var voltagePath = ConfigPath.Join(path, "nominalVoltage");
            // A missing voltage and an out-of-range one are separate messages; the range is
            // 1…10000 V.
            if (meter.NominalVoltage is not double voltage)
            {
                report.Error(voltagePath, owner + ": не задано номинальное напряжение, В.");
            }
            else if (!double.IsFinite(voltage) || voltage < 1 || voltage > 10000)
            {
                report.Error(voltagePath,
                    $"{owner}: номинальное напряжение {FormatNumber(voltage)} В вне диапазона " +
                    $"{FormatNumber(1)}…{FormatNumber(10000)} В.");
            }

            var linkAlarmsPath = ConfigPath.Join(path, "linkAlarms");

            // Link bits live in the alarm block, so with no block the individual bits are not
            // checked.
            if (alarms == null)
            {
                report.Error(linkAlarmsPath,
                    owner + ": связь с приборами задаётся битами аварий, а у типа устройства не задан блок аварий (alarms).");
            }
            else if (meter.LinkAlarms is not DcLinkAlarmsDto link)
            {
                report.Error(linkAlarmsPath,
                    owner + ": не заданы биты аварий связи с приборами (linkAlarms): вольтметр и каждый амперметр.");
            }
            else
            {
                // Bits that passed CheckAlarmCode, with a label and path, collected so that
                // cross-meter uniqueness is only tested on valid codes.
                var alarmBitsOk = new List<(string Bit, string What, string CodePath)>();
                var voltmeterPath = ConfigPath.Join(linkAlarmsPath, "voltmeter");

                if (string.IsNullOrWhiteSpace(link.Voltmeter))
                {
                    report.Error(voltmeterPath, owner + ": не задан бит аварии «нет связи с вольтметром».");
                }
                else if (CheckAlarmCode(report, voltmeterPath, link.Voltmeter, alarmDims, "бит аварии связи с вольтметром"))
                {
                    alarmBitsOk.Add((link.Voltmeter, "вольтметр", voltmeterPath));
                }

                var ammeters = link.Ammeters ?? new List<string>();
                var ammetersPath = ConfigPath.Join(linkAlarmsPath, "ammeters");

                // The count must be 1…MaxApparatusValues, but every listed bit is still checked.
                if (ammeters.Count is < 1 or > MaxApparatusValues)
                {
                    report.Error(ammetersPath, $"{owner}: амперметров {ammeters.Count} — допускается 1…{MaxApparatusValues}, " +
                        "у каждого — бит аварии «нет связи».");
                }

                for (var i = 0; i < ammeters.Count; i++)
                {
                    var bitPath = ConfigPath.Join(ammetersPath, i);
                    // With a single ammeter the label has no number; otherwise ammeters are
                    // numbered from 1.
                    var what = ammeters.Count == 1 ? "амперметр" : "амперметр " + (i + 1);
                    if (CheckAlarmCode(report, bitPath, ammeters[i], alarmDims, "бит аварии связи (" + what + ")"))
                    {
                        alarmBitsOk.Add((ammeters[i], what, bitPath));
                    }
                }

                // Один бит аварии — одна связь.
                foreach (var (bit, what, codePath) in alarmBitsOk)
                {
                    // The first owner is recorded with its role and meter caption. The check
                    // covers bits within the same meter too, so a voltmeter and an ammeter sharing
                    // a bit is reported.
                    var bitOwner = what + " «" + caption + "»";
                    // A later bit already in the dictionary is reported against the first owner.
                    if (alarmBits.TryGetValue(bit, out var bitName))
                    {
                        report.Error(codePath, $"{owner}: бит аварии {AlarmBlockModel.DisplayCode(bit)} уже обозначает связь: {bitName}.");
                    }
                    else
                    {
                        alarmBits[bit] = bitOwner;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Аппараты: облик, место, регистр состояния, значения, собственные аварии, запреты,
    /// команда и правило событий.
    /// </summary>
    private static void ValidateApparatus(string typePath, DeviceTypeDto type, IReadOnlyDictionary<string, EnumTypeDto> types, ValidationReport report)
    {
        // Without apparatus these checks do nothing.
        var apparatus = type.Apparatus ?? new List<ApparatusDto>();
        if (apparatus.Count == 0)
        {
            return;
        }

        var path = ConfigPath.Join(typePath, "apparatus");
        if (apparatus.Count > MaxApparatus)
        {
            report.Error(path, $"Слишком много аппаратов: {apparatus.Count} (не более {MaxApparatus}).");
        }

        CheckItems(typePath, "apparatus", "Аппарат",
            apparatus.Select(item => (item.Id, item.Name)).ToList(), report);

        var inputs = type.Inputs ?? new List<InputDto>();
        // Alarm dimensions used by the own-alarm and interlock bit checks.
        var dims = AlarmDims.Of(type.Alarms);
        // Shared across all apparatus: maps each own alarm bit to the first apparatus that listed
        // it, so a later one gets a warning.
        var auxBits = new Dictionary<string, string>(StringComparer.Ordinal);
        // Shared across all apparatus: maps each earthing bit to the first apparatus caption, so
        // one bit cannot mark two earthings.
        var earthingBits = new Dictionary<string, string>(StringComparer.Ordinal);
        // Built once up front, so an interlock bit is compared against all occupied bits,
        // including those of apparatus later in the list.
        var alarmBitNames = AlarmBitUsers(type);

        for (var index = 0; index < apparatus.Count; index++)
        {
            var item = apparatus[index];
            var itemPath = DeviceTypeLayout.ApparatusPath(typePath, item, index);
            var caption = string.IsNullOrWhiteSpace(item.Name) ? ConfigPath.Item(item.Id, index) : item.Name.Trim();

            // The owner label in messages depends on the view. An unknown view uses a generic
            // label and is reported.
            var viewKnown = ApparatusViews.TryParse(item.View, out var view);
            var owner = viewKnown ? ApparatusViews.Owner(view, caption) : "Аппарат «" + caption + "»";
            if (!viewKnown)
            {
                report.Error(ConfigPath.Join(itemPath, "view"), item.View == null
                    ? owner + ": не задан облик (view): " + string.Join(", ", ApparatusViews.Keys) + "."
                    : $"{owner}: неизвестный облик «{item.View}». Допустимы: {string.Join(", ", ApparatusViews.Keys)}.");
            }

            var placePath = ConfigPath.Join(itemPath, "place");
            var references = item.Place ?? new List<string>();
            // An empty place list is an error. More than one place is only an error for known
            // views other than Fan.
            if (references.Count == 0)
            {
                report.Error(placePath, owner + ": не задано место — ввод («in1») или секция ввода («in1/s2»).");
            }
            else if (viewKnown && view != ApparatusView.Fan && references.Count > 1)
            {
                // Kso and breaker views each get their own wording for the single-place rule.
                report.Error(placePath, view == ApparatusView.Kso
                    ? owner + ": у КСО одно место — ввод или секция, которую она питает."
                    : owner + ": у автомата одно место — ввод или секция, на которой он стоит.");
            }

            // Place references are checked even after a count error, so bad references are also
            // reported.
            CheckPlaces(placePath, owner, references, inputs, report);

            var statePath = ConfigPath.Join(itemPath, "state");
            var state = item.State;
            // A missing state section is reported, and only a present one has its address and enum
            // checked.
            if (state == null)
            {
                report.Error(statePath, owner + ": не задан регистр состояния (state) — адрес и перечисление состояний.");
            }
            else
            {
                CheckAddress(report, statePath, state.Addr, $"состояние ({owner})", 1);
                CheckApparatusEnum(ConfigPath.Join(statePath, "enum"), owner, "состояний", state.Enum, types, report);
            }

            // Missing values become an empty list, so only present values are checked.
            ValidateApparatusValues(itemPath, owner, item.Values ?? new List<ApparatusValueDto>(), types, report);
            // Own alarm checks need to know whether the device has an alarm block; auxBits carries
            // owners across apparatus.
            CheckOwnAlarms(ConfigPath.Join(itemPath, "alarms"), owner, caption, item.Alarms ?? new List<string>(),
                type.Alarms != null, dims, auxBits, report);
            // Interlocks receive the shared earthing owners and the precomputed bit users.
            ValidateInterlocks(itemPath, owner, caption, item, type.Alarms != null, dims, earthingBits, alarmBitNames, report);

            var commandPath = ConfigPath.Join(itemPath, "command");
            if (item.Command is CommandDto command)
            {
                // With an unknown view, command texts are taken as for a Breaker.
                CheckCommand(commandPath, owner, viewKnown ? view : ApparatusView.Breaker, command, report);
            }

            // Events are optional; when given they must parse.
            var events = item.Events;
            if (events != null && !ApparatusViews.TryParseEvents(events, out _))
            {
                report.Error(ConfigPath.Join(itemPath, "events"),
                    $"{owner}: недопустимое правило событий «{events}». Допустимы: {string.Join(", ", ApparatusViews.EventKeys)}.");
            }
        }
    }

    /// <summary>
    /// Перечисление состояния или значения аппарата: задано, найдено и не системное.
    /// </summary>
    private static void CheckApparatusEnum(string path, string owner, string what,
        string? id, IReadOnlyDictionary<string, EnumTypeDto> types, ValidationReport report)
    {
        // Blank ids are reported as missing; otherwise the id is trimmed for lookup.
        if (string.IsNullOrWhiteSpace(id))
        {
            report.Error(path, owner + ": не задано перечисление " + what + " (enum).");
            return;
        }

        // An unknown enum ends the check, because there is no role to inspect.
        if (!types.TryGetValue(id.Trim(), out var type))
        {
            report.Error(path, $"{owner}: перечисление «{id.Trim()}» не найдено в разделе «types».");
            return;
        }

        // A system enum cannot serve an apparatus; the message names its role caption.
        if (!string.IsNullOrWhiteSpace(type.Role))
        {
            report.Error(path, $"{owner}: перечисление «{EnumCaption(id.Trim(), type)}» — системное ({CodeKeys.EnumRoleCaption(type.Role.Trim())}); " +
                $"для аппарата нужно своё перечисление.");
        }
    }

    /// <summary>
    /// Значения аппарата: наименования и роли без повторов, код — с перечислением,
    /// число — с типом регистра и множителем.
    /// </summary>
    private static void ValidateApparatusValues(string path, string owner, IReadOnlyList<ApparatusValueDto> values,
        IReadOnlyDictionary<string, EnumTypeDto> types, ValidationReport report)
    {
        // Too many values is reported, but each value is still checked.
        if (values.Count > MaxApparatusValues)
        {
            report.Error(ConfigPath.Join(path, "values"), $"{owner}: значений {values.Count} — допускается не более {MaxApparatusValues}.");
        }

        // Names are compared ignoring case by culture, and roles exactly. Both sets are local to
        // one apparatus.
        var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var roles = new HashSet<string>(StringComparer.Ordinal);

        for (var index = 0; index < values.Count; index++)
        {
            var value = values[index];
            var valuePath = DeviceTypeLayout.ValuePath(path, index);
            // A blank name falls back to the number, which keeps the caption readable while the
            // missing-name error is reported.
            var name = string.IsNullOrWhiteSpace(value.Name) ? $"№{index + 1}" : value.Name.Trim();
            var caption = owner + ", значение «" + name + "»";

            if (string.IsNullOrWhiteSpace(value.Name))
            {
                report.Error(valuePath, $"{owner}: у значения №{index + 1} не задано наименование.");
            }
            else if (!names.Add(name))
            {
                report.Error(valuePath, owner + ": наименование значения «" + name + "» повторяется.");
            }

            // Roles are trimmed; whitespace counts as no role.
            var role = string.IsNullOrWhiteSpace(value.Role) ? null : value.Role.Trim();
            if (role != null && !ApparatusViews.ValueRoles.Contains(role))
            {
                report.Error(valuePath, $"{caption}: неизвестная роль «{role}». Допустимы: {string.Join(", ", ApparatusViews.ValueRoles)}.");
            }
            else if (role != null && !roles.Add(role))
            {
                report.Error(valuePath, owner + ": роль «" + role + "» у нескольких значений.");
            }

            // The type "code" is matched exactly after trimming. Code values are one register wide
            // and take their texts from an enum.
            if (string.Equals(value.Type?.Trim(), "code", StringComparison.Ordinal))
            {
                if (value.Scale != null || value.Unit != null)
                {
                    report.Error(valuePath, caption + ": у кода не задаются множитель и единица — текст значения задаёт перечисление.");
                }

                // These roles must be numbers, so declaring them as code is an error.
                if (role is "remain" or "current" or "startCurrent")
                {
                    report.Error(valuePath, caption + ": значение с ролью «" + role + "» — число, а не код.");
                }

                CheckApparatusEnum(ConfigPath.Join(valuePath, "enum"), caption, "значения", value.Enum, types, report);
                CheckAddress(report, valuePath, value.Addr, caption, 1);
            }
            else
            {
                if (value.Enum != null)
                {
                    report.Error(valuePath, caption + ": перечисление задаётся только у значения с типом «code».");
                }

                // A missing type means u16. An unknown type is reported, and U16's width is then
                // used so the address is still checked.
                if (!RegisterTypes.TryParseNumeric(value.Type ?? "u16", out var valueType))
                {
                    report.Error(valuePath, $"{caption}: недопустимый тип «{value.Type}». Допустимы: {string.Join(", ", RegisterTypes.NumericNames)}, code.");
                    valueType = RegisterType.U16;
                }

                // The address must leave room for the full width of the parsed type.
                CheckAddress(report, valuePath, value.Addr, caption, RegisterTypes.Width(valueType));

                if (value.Scale is double factor && (!double.IsFinite(factor) || factor == 0))
                {
                    report.Error(valuePath, caption + ": множитель должен быть конечным и ненулевым.");
                }
            }
        }
    }

    /// <summary>
    /// Биты блока аварий, уже занятые блокирующими авариями, авариями аппаратов, связью
    /// с приборами и текстами аварий, — с описанием владельца.
    /// </summary>
    private static Dictionary<string, string> AlarmBitUsers(DeviceTypeDto type)
    {
        // Maps a raw alarm code string to a description of what uses it; codes are compared
        // exactly and are not validated here.
        var local = new Dictionary<string, string>(StringComparer.Ordinal);
        var alarms = type.Alarms;
        // With no alarm block nothing is occupied, and ValidateInterlocks reports the missing
        // block anyway.
        if (alarms == null)
        {
            return local;
        }

        // TryAdd keeps the first description, so the order here sets precedence: blocking alarms,
        // then apparatus alarms, then DC links, then texts. For example, a bit both blocking and
        // with a text is described as blocking.
        foreach (var code in alarms.BlockControl ?? new List<string>())
        {
            local.TryAdd(code, "блокирующая авария (blockControl)");
        }

        // Apparatus alarms are labelled by trimmed name, or by id when the name is missing.
        foreach (var item in type.Apparatus ?? new List<ApparatusDto>())
        {
            foreach (var code in item.Alarms ?? new List<string>())
            {
                local.TryAdd(code, "авария аппарата «" + (item.Name?.Trim() ?? item.Id) + "»");
            }
        }

        // Voltmeter and ammeter link bits are labelled with the meter caption.
        foreach (var meter in type.DcMeters ?? new List<DcMeterDto>())
        {
            var caption = meter.Name?.Trim() ?? meter.Id;
            var link = meter.LinkAlarms;
            if (link?.Voltmeter != null)
            {
                local.TryAdd(link.Voltmeter, "связь с вольтметром «" + caption + "»");
            }

            foreach (var code in link?.Ammeters ?? new List<string>())
            {
                local.TryAdd(code, "связь с амперметром «" + caption + "»");
            }
        }

        // Texts count only when non-blank.
        foreach (var (code, meaning) in alarms.Texts ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(meaning))
            {
                local.TryAdd(code, "авария «" + meaning.Trim() + "»");
            }
        }

        return local;
    }

    /// <summary>
    /// Запреты команд аппарата и заземление: роль, запрещаемая команда, текст причины и
    /// свободный бит блока аварий.
    /// </summary>
    private static void ValidateInterlocks(string path, string owner, string caption, ApparatusDto item,
        bool hasAlarmBlock, AlarmDims dims, Dictionary<string, string> earthingOwners,
        IReadOnlyDictionary<string, string> alarmUsers, ValidationReport report)
    {
        // No interlocks means nothing to check.
        var interlocks = item.Interlocks ?? new List<InterlockDto>();
        if (interlocks.Count == 0)
        {
            return;
        }

        var path2 = ConfigPath.Join(path, "interlocks");

        // Interlocks are encoded in alarm bits, so without a block one error replaces all
        // per-interlock checks.
        if (!hasAlarmBlock)
        {
            report.Error(path2, owner + ": запреты задаются битами блока аварий, а у типа устройства не задан блок аварий (alarms).");
            return;
        }

        // Counts earthing interlocks on this apparatus; the second and later ones are reported.
        var earthings = 0;
        for (var index = 0; index < interlocks.Count; index++)
        {
            var interlock = interlocks[index];
            var itemPath = ConfigPath.Join(path2, ConfigPath.Item(null, index));

            // The only known role is earthing; any other non-blank role is reported.
            var role = string.IsNullOrWhiteSpace(interlock.Role) ? null : interlock.Role.Trim();
            var earthing = role == "earthing";
            if (role != null && !earthing)
            {
                report.Error(itemPath, $"{owner}: неизвестная роль запрета «{role}». Допустима: earthing (заземление).");
            }

            // The counter is incremented only for earthing interlocks.
            if (earthing && ++earthings > 1)
            {
                report.Error(itemPath, owner + ": заземление задано дважды.");
            }

            // An unparsed command gets a message for missing or invalid. A parsed one is checked
            // against the earthing rule that only on may be forbidden.
            if (!ApparatusRoles.TryParseCommand(interlock.Forbids, out var forbids))
            {
                report.Error(itemPath, interlock.Forbids == null
                    ? $"{owner}: у запрета №{index + 1} не задана запрещаемая команда (forbids): on или off."
                    : $"{owner}: у запрета №{index + 1} недопустимая команда «{interlock.Forbids}». Допустимы: on, off.");
            }
            else if (earthing && forbids != ApparatusCommand.On)
            {
                report.Error(itemPath, owner + ": заземление запрещает включение (forbids: on).");
            }

            // Earthing interlocks need no text; the rest must show a reason to the operator.
            if (!earthing && string.IsNullOrWhiteSpace(interlock.Text))
            {
                report.Error(itemPath, $"{owner}: у запрета №{index + 1} не задан текст причины (text) — его видит оператор.");
            }

            // Only a valid, canonical bit goes on to the ownership checks.
            if (string.IsNullOrWhiteSpace(interlock.Bit))
            {
                report.Error(itemPath, $"{owner}: у запрета №{index + 1} не задан бит блока аварий (bit).");
            }
            else if (CheckAlarmCode(report, itemPath, interlock.Bit, dims, "бит запрета (" + owner + ")"))
            {
                // The apparatus's own alarm list is checked first, with a specific message,
                // because those bits are also in alarmUsers.
                if ((item.Alarms ?? new List<string>()).Contains(interlock.Bit, StringComparer.Ordinal))
                {
                    report.Error(itemPath, owner + ": бит " + AlarmBlockModel.DisplayCode(interlock.Bit) +
                        " обозначает запрет — он не может быть и битом аварии аппарата.");
                }
                else if (alarmUsers.TryGetValue(interlock.Bit, out var bitOwner))
                {
                    // Any other user of the bit, whether blocking alarm, apparatus alarm, DC link
                    // or alarm text, makes it unusable for an interlock.
                    report.Error(itemPath,
                        $"{owner}: бит запрета {AlarmBlockModel.DisplayCode(interlock.Bit)} уже занят — {bitOwner}. " +
                        "Бит запрета не попадает в список аварий: совпав с аварией, он спрятал бы её и снял бы блокировку управления — выберите свободный бит.");
                }

                // Earthing bits are tracked across apparatus independently of the ownership checks
                // above.
                if (earthing)
                {
                    if (earthingOwners.TryGetValue(interlock.Bit, out var earthingOwner))
                    {
                        report.Error(itemPath, $"{owner}: бит {AlarmBlockModel.DisplayCode(interlock.Bit)} уже обозначает заземление «{earthingOwner}».");
                    }
                    else
                    {
                        earthingOwners[interlock.Bit] = caption;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ссылки на места — вводы («in1») и секции («in1/s2») этого типа устройства, без повторов.
    /// </summary>
    private static void CheckPlaces(string placePath, string owner,
        IReadOnlyList<string> references, IReadOnlyList<InputDto> inputs, ValidationReport report)
    {
        // Keys are "input/target", ignoring case, so the same input or section reached two ways
        // counts once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Repeats are collected and reported once after the loop, not per reference.
        var duplicated = false;

        foreach (var reference in references)
        {
            // A reference that does not parse as input or input/section is reported and skipped.
            if (!PlaceReference.TryParse(reference, out var inputId, out var sectionId))
            {
                report.Error(placePath, owner + ": недопустимая ссылка на место «" + reference + "». Ожидается «ввод» или «ввод/секция».");
                continue;
            }

            // Inputs are matched on trimmed id, ignoring case.
            var input = inputs.FirstOrDefault(item => string.Equals(item.Id?.Trim(), inputId, StringComparison.OrdinalIgnoreCase));
            if (input == null)
            {
                report.Error(placePath, owner + ": ввод «" + inputId + "» не найден в этом типе устройства.");
                continue;
            }

            IEnumerable<string> targets;
            // A reference to a whole sectioned input expands to every section, named through
            // ConfigPath.Item, so a section also named directly can repeat. An input without
            // sections becomes one empty target.
            if (sectionId == null)
            {
                targets = InputSections.HasSections(input)
                    ? (input.Sections ?? new List<SectionDto>()).Select((section, position) => ConfigPath.Item(section.Id, position))
                    : new[] { string.Empty };
            }
            else if (!InputSections.HasSections(input))
            {
                // Section references on an input without sections are rejected; the message
                // suggests the plain input reference.
                report.Error(placePath, $"{owner}: ввод «{inputId}» не разделён на секции — укажите ссылку «{inputId}».");
                continue;
            }
            else if (!(input.Sections ?? new List<SectionDto>()).Any(section => string.Equals(section.Id?.Trim(), sectionId, StringComparison.OrdinalIgnoreCase)))
            {
                report.Error(placePath, $"{owner}: секция «{sectionId}» не найдена во вводе «{inputId}».");
                continue;
            }
            else
            {
                // A direct section reference adds just that section.
                targets = new[] { sectionId };
            }

            foreach (var target in targets)
            {
                // Each target already seen marks the list as repeated.
                if (!seen.Add(inputId + "/" + target))
                {
                    duplicated = true;
                }
            }
        }

        // One error covers every repeat in the list.
        if (duplicated)
        {
            report.Error(placePath, owner + ": вводы или секции указаны повторно.");
        }
    }

    /// <summary>
    /// Места измерителя переменного тока: заданы, найдены и не указывают на ввод постоянного тока.
    /// </summary>
    private static void CheckMeterPlaces(string placePath, string owner, IReadOnlyList<string> references,
        IReadOnlyList<InputDto> inputs, ValidationReport report)
    {
        // Once any meter gives places, a meter with none is reported and its places are not
        // checked further.
        if (references.Count == 0)
        {
            report.Error(placePath, owner + ": не задано, что он измеряет (ввод или секция), а у других измерителей переменного тока задано. Задайте у всех — или ни у одного (тогда по порядку вводов).");
            return;
        }

        // The general place rules apply first; the DC check below only looks at references that
        // parse.
        CheckPlaces(placePath, owner, references, inputs, report);

        // Unparseable or unknown references were reported by CheckPlaces, so they are passed over
        // here.
        foreach (var reference in references)
        {
            if (!PlaceReference.TryParse(reference, out var inputId, out _))
            {
                continue;
            }

            var input = inputs.FirstOrDefault(item =>
                string.Equals(item.Id?.Trim(), inputId, StringComparison.OrdinalIgnoreCase));
            // A missing supply counts as "AC3". Only an input that parses as DC is rejected, since
            // DC inputs belong to the dcMeters section.
            if (input != null && SupplyKinds.TryParse(input.Supply ?? "AC3", out var supplyKind)
                && supplyKind == SupplyKind.DC)
            {
                var inputCaption = string.IsNullOrWhiteSpace(input.Name) ? inputId : input.Name.Trim();
                report.Error(placePath, owner + ": ввод «" + inputCaption + "» — постоянного тока, его измеряет комплект Щ01П (раздел dcMeters).");
            }
        }
    }

    /// <summary>
    /// Вводы переменного тока, которые не измеряет ни один измеритель, — предупреждение.
    /// </summary>
    private static void CheckUnmeasuredInputs(string typePath, IReadOnlyList<MeterRefDto> meters,
        IReadOnlyList<InputDto> inputs, ValidationReport report)
    {
        // Walks inputs in order so warnings point at each input's own path.
        for (var index = 0; index < inputs.Count; index++)
        {
            var input = inputs[index];
            // Inputs without an id cannot be referenced and are skipped.
            var inputId = input.Id?.Trim();
            if (string.IsNullOrEmpty(inputId))
            {
                continue;
            }

            // Warns for a parsed, non-DC input that no meter place names. Only the input part of a
            // reference counts, so a reference to any of its sections covers it.
            if (SupplyKinds.TryParse(input.Supply ?? "AC3", out var supply) && supply != SupplyKind.DC
                && !meters.Any(meter => (meter.Place ?? new List<string>()).Any(reference =>
                    PlaceReference.TryParse(reference, out var measuredInput, out _)
                    && measuredInput.Equals(inputId, StringComparison.OrdinalIgnoreCase))))
            {
                var caption = string.IsNullOrWhiteSpace(input.Name) ? inputId : input.Name.Trim();
                report.Warning(ConfigPath.Join(typePath, "inputs", ConfigPath.Item(input.Id, index)),
                    "Ввод «" + caption + "»: его не измеряет ни один измеритель переменного тока — у группы ввода по умолчанию не будет измерений.");
            }
        }
    }

    /// <summary>Собственные аварии аппарата: коды блока аварий устройства без повторов.</summary>
    private static void CheckOwnAlarms(string alarmsPath, string owner, string caption,
        IReadOnlyList<string> alarms, bool hasAlarmBlock, AlarmDims dims, Dictionary<string, string> bitOwners,
        ValidationReport report)
    {
        // Alarm bits need an alarm block; without one a single error replaces the per-bit checks.
        if (alarms.Count > 0 && !hasAlarmBlock)
        {
            report.Error(alarmsPath, owner + ": заданы биты аварий, а у типа устройства не задан блок аварий (alarms).");
            return;
        }

        // More than 32 bits is reported, but each bit is still checked.
        if (alarms.Count > 32)
        {
            report.Error(alarmsPath, $"{owner}: битов аварий {alarms.Count} — допускается не более 32.");
        }

        // Local to this apparatus; catches a bit listed twice.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < alarms.Count; index++)
        {
            var code = alarms[index];
            var path = ConfigPath.Join(alarmsPath, index);
            // Invalid or non-canonical codes are reported by CheckAlarmCode and skipped.
            if (!CheckAlarmCode(report, path, code, dims, "бит аварии (" + owner + ")"))
            {
                continue;
            }

            // The checks are exclusive: a repeat within the apparatus is an error; sharing with
            // another apparatus is only a warning.
            if (!seen.Add(code))
            {
                report.Error(path, owner + ": авария " + AlarmBlockModel.DisplayCode(code) + " указана дважды.");
            }
            else if (bitOwners.TryGetValue(code, out var previousOwner))
            {
                // A shared bit keeps its first owner in bitOwners, and the warning names that
                // owner.
                report.Warning(path, $"{owner}: авария {AlarmBlockModel.DisplayCode(code)} относится и к аппарату «{previousOwner}».");
            }
            else
            {
                // The first apparatus to list a bit becomes its owner for later apparatus.
                bitOwners[code] = caption;
            }
        }
    }

    /// <summary>
    /// Команда аппарата: адрес, 1…4 WORD отключения (останова), включение (пуск) той же длины,
    /// значения WORD и различие команд.
    /// </summary>
    private static void CheckCommand(string commandPath, string owner, ApparatusView view, CommandDto command,
        ValidationReport report)
    {
        // Missing word lists become empty; the off command is required and the on command
        // optional.
        var on = command.On ?? new List<int>();
        var off = command.Off ?? new List<int>();
        // Fan views use start/stop wording; all others use on/off.
        var (onText, offText) = view != ApparatusView.Fan ? ("включения", "отключения") : ("пуска", "останова");
        const int maximum = 4;

        // The address must leave room for as many registers as the off command has words, at least
        // one.
        CheckAddress(report, commandPath, command.Addr, $"команда ({owner})", Math.Max(1, off.Count));

        // Off must be 1…4 words. The length-match check is in the else branch, so it only runs
        // when off has a valid length.
        if (off.Count is < 1 or > maximum)
        {
            report.Error(commandPath, $"{owner}: команда {offText} должна содержать 1…{maximum} WORD.");
        }
        else if (on.Count > 0 && on.Count != off.Count)
        {
            report.Error(commandPath, $"{owner}: команды {onText} и {offText} должны содержать одинаковое число WORD (1…{maximum}).");
        }

        // Every word of both commands must fit in a WORD.
        if (on.Concat(off).Any(value => value is < 0 or > MaxAddress))
        {
            report.Error(commandPath, owner + ": значения команд должны быть в диапазоне 0…65535.");
        }

        // Identical sequences cannot be told apart. For example, on [1, 0] and off [1, 0] give an
        // error, while an empty on list is not compared.
        if (on.Count > 0 && on.SequenceEqual(off))
        {
            report.Error(commandPath, $"{owner}: значения {onText} и {offText} совпадают.");
        }
    }

    /// <summary>
    /// Команды разных аппаратов, heartbeat и сброс аварий в одном регистре не должны совпадать
    /// общим началом — иначе ПЛК их не различит.
    /// </summary>
    private static void CheckCommandCollisions(string typePath, DeviceTypeDto type, ValidationReport report)
    {
        // True when the shorter list is a prefix of the longer one. For example, [5] and [5, 7]
        // match, [5, 6] and [5, 7] do not, and an empty list never matches.
        static bool WordsMatch(IReadOnlyList<int> first, IReadOnlyList<int> second)
        {
            // Only the common length is compared, so different command lengths can still collide
            // on their shared start.
            var count = Math.Min(first.Count, second.Count);
            for (var i = 0; i < count; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }

            // A zero count means one list was empty, which is no collision.
            return count > 0;
        }

        // Command words registered so far, with address, label and apparatus index; heartbeat and
        // reset use index -1 so they never match the current apparatus's own index.
        var words = new List<(int Address, IReadOnlyList<int> Words, string What, int Item)>();

        var heartbeat = type.Control?.Heartbeat;
        // Heartbeat is registered only with both address and value, as a one-word command.
        if (heartbeat?.Addr is int heartbeatAddress && heartbeat.Value is int heartbeatValue)
        {
            words.Add((heartbeatAddress, new[] { heartbeatValue }, "heartbeat", -1));
        }

        var reset = type.Control?.AlarmReset;
        if (reset?.Addr is int resetAddress && reset.Value is int resetValue)
        {
            // The alarm reset is registered the same way, also with index -1.
            words.Add((resetAddress, new[] { resetValue }, "сброс аварий", -1));
        }

        var apparatus = type.Apparatus ?? new List<ApparatusDto>();
        // Apparatus are processed in order. Each is checked against everything registered before
        // it and then added, so each colliding pair is reported once, on the later apparatus.
        for (var number = 0; number < apparatus.Count; number++)
        {
            var item = apparatus[number];
            if (item.Command is CommandDto command && command.Addr is int address)
            {
                var caption = string.IsNullOrWhiteSpace(item.Name) ? ConfigPath.Item(item.Id, number) : item.Name.Trim();
                // An unknown view falls back to Breaker for labels, matching CheckCommand.
                var view = ApparatusViews.TryParse(item.View, out var parsed) ? parsed : ApparatusView.Breaker;
                var owner = ApparatusViews.Owner(view, caption);
                var path = ConfigPath.Join(DeviceTypeLayout.ApparatusPath(typePath, item, number), "command");
                // Copied into a local for use inside the lambda below.
                var current = number;

                // Both the on and off commands are compared against earlier entries. Their
                // equality with each other is left to CheckCommand.
                foreach (var (commandWords, role) in new[] { (command.On, ApparatusCommand.On), (command.Off, ApparatusCommand.Off) })
                {
                    if (commandWords is { Count: > 0 } carrier)
                    {
                        // Only entries at the same address from other apparatus, or from heartbeat
                        // and reset, can collide. For example, heartbeat value 1 at address 100
                        // collides with an on command [1, 2] at 100.
                        var collision = words.FirstOrDefault(other => other.Address == address && other.Item != current
                            && WordsMatch(carrier, other.Words));
                        // The default tuple has a null label, which means no collision was found.
                        if (collision.What != null)
                        {
                            report.Error(path,
                                $"{owner}: команда «{ApparatusViews.CommandText(view, role)}» ({string.Join(", ", carrier)}) в регистре {address} " +
                                $"совпадает с командой «{collision.What}» — ПЛК не сможет их различить.");
                        }
                    }
                }

                // Own commands are added after the comparison, so the on and off of one apparatus
                // are never checked against each other here.
                if (command.On is { Count: > 0 } commandOn)
                {
                    words.Add((address, commandOn, ApparatusViews.CommandText(view, ApparatusCommand.On) + ": " + owner, number));
                }

                if (command.Off is { Count: > 0 } commandOff)
                {
                    words.Add((address, commandOff, ApparatusViews.CommandText(view, ApparatusCommand.Off) + ": " + owner, number));
                }
            }
        }
    }

    /// <summary>
    /// Группы параметров (в том числе группы АВТО вводов) и параметры: наименования, правило
    /// записи, роль, уставки аппаратов, задание нагрузки, тип, адрес, множитель и границы.
    /// </summary>
    private static void ValidateParameters(
        string typePath, DeviceTypeDto type, IReadOnlyDictionary<string, EnumTypeDto> types, ValidationReport report)
    {
        // Group ids and names are checked before any parameter refers to them.
        var groups = type.ParameterGroups ?? new List<ParameterGroupDto>();
        CheckItems(typePath, "parameterGroups", "Группа параметров",
            groups.Select(group => (group.Id, group.Name)).ToList(), report);

        var inputs = type.Inputs ?? new List<InputDto>();
        // Maps each auto group id to its path and caption. Only groups whose input was found are
        // added, and they are checked after the parameters.
        var autoGroups = new Dictionary<string, (string Path, string Caption)>(StringComparer.Ordinal);
        // Maps each input id, ignoring case, to the caption of the first auto group on it, so a
        // second auto group on the same input is reported.
        var autoInputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            var auto = group.Auto;
            // Ordinary groups need none of the auto checks.
            if (auto == null)
            {
                continue;
            }

            var groupPath = ConfigPath.Join(typePath, "parameterGroups", ConfigPath.Item(group.Id, groupIndex));
            var groupCaption = string.IsNullOrWhiteSpace(group.Name) ? ConfigPath.Item(group.Id, groupIndex) : group.Name.Trim();
            var inputId = auto.Trim();
            // A missing input is reported and the group is not registered, so its parameters are
            // not treated as auto parameters.
            var input = inputs.FirstOrDefault(item => string.Equals(item.Id?.Trim(), inputId, StringComparison.OrdinalIgnoreCase));

            if (input == null)
            {
                report.Error(ConfigPath.Join(groupPath, "auto"), $"Группа АВТО «{groupCaption}»: ввод «{inputId}» не найден в этом типе устройства.");
                continue;
            }

            // Reactive kinds in any section of the input make the group an error, but it is still
            // registered and checked.
            if (InputSections.Kinds(InputSections.Of(input, string.Empty)).Any(kind => LoadKinds.IsReactive(kind)))
            {
                report.Error(ConfigPath.Join(groupPath, "auto"), "Группа АВТО «" + groupCaption + "»: АВТО не поддерживается для ввода с реактивными ступенями (L, C).");
            }

            // One auto group per input; the error names the first group.
            if (!autoInputs.TryAdd(inputId, groupCaption))
            {
                report.Error(ConfigPath.Join(groupPath, "auto"), $"Группа АВТО «{groupCaption}»: у ввода «{inputId}» уже есть группа АВТО «{autoInputs[inputId]}».");
            }

            // Groups without an id cannot be referenced by parameters and are left out.
            if (!string.IsNullOrWhiteSpace(group.Id))
            {
                autoGroups.TryAdd(group.Id.Trim(), (groupPath, groupCaption));
            }
        }

        var parameters = type.Parameters ?? new List<ParameterDto>();
        var parameterPath = ConfigPath.Join(typePath, "parameters");
        if (parameters.Count > MaxParameters)
        {
            report.Error(parameterPath, $"Слишком много параметров: {parameters.Count} (не более {MaxParameters}).");
        }

        // Maps each trimmed group id to the trimmed name of its first group, falling back to the
        // id, for use in messages.
        var groupNames = groups
            .Where(group => !string.IsNullOrWhiteSpace(group.Id))
            .GroupBy(group => group.Id.Trim(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Name?.Trim() ?? group.Key);
        // Apparatus ids, trimmed and ignoring case, that setting parameters may refer to.
        var apparatusIds = (type.Apparatus ?? new List<ApparatusDto>())
            .Select(item => item.Id?.Trim()).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Pairs "apparatus\nrole" for the specific setting roles, so each apparatus has at most
        // one parameter of each such role.
        var settings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roles of the parameters in each auto group, with their index and path, collected for
        // ValidateAutoGroup after the loop.
        var autoRoles = new Dictionary<string, List<(ParameterRole Role, int? Index, string Path)>>(StringComparer.Ordinal);
        // Keys are group id plus a newline plus trimmed name, so names need only be unique within
        // a group. For example, two "Voltage" parameters in different groups are accepted.
        var namesInGroup = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Caption of the first load setpoint, kept to name it when another one appears.
        string? loadSetpoint = null;

        for (var index = 0; index < parameters.Count; index++)
        {
            var parameter = parameters[index];
            var itemPath = DeviceTypeLayout.ParameterPath(typePath, index);
            var caption = string.IsNullOrWhiteSpace(parameter.Name) ? $"№{index + 1}" : parameter.Name.Trim();
            var owner = "Параметр «" + caption + "»";

            if (string.IsNullOrWhiteSpace(parameter.Name))
            {
                report.Error(itemPath, $"Параметр №{index + 1}: не задано наименование.");
            }

            string? groupName = null;
            // The group id is trimmed; an unknown id is reported but the parameter is still
            // checked.
            var groupId = parameter.Group?.Trim();
            if (groupId != null)
            {
                if (groupNames.TryGetValue(groupId, out var name))
                {
                    groupName = name;
                }
                else
                {
                    report.Error(itemPath, owner + ": группа «" + groupId + "» не найдена в группах параметров.");
                }
            }

            // Parameters without a group share an empty prefix, so their names must be unique
            // among themselves.
            if (!string.IsNullOrWhiteSpace(parameter.Name)
                && !namesInGroup.Add(groupId + "\n" + parameter.Name.Trim()))
            {
                report.Error(itemPath, owner + ": наименование повторяется в " + (groupName == null ? "прочих параметрах" : "группе «" + groupName + "»") + ".");
            }

            // An invalid write rule is reported and then treated as read-only, so the
            // write-dependent checks below behave as for none.
            if (!ParameterRoles.TryParseWrite(parameter.Write, out var write))
            {
                report.Error(itemPath, owner + ": недопустимое правило записи «" + parameter.Write +
                    "». Допустимы: none (только чтение), any (в любом режиме управления), remote (при дистанционном управлении).");
                write = ParameterWrite.None;
            }

            // Blank roles mean None; a non-blank unknown role is reported.
            var role = ParameterRole.None;
            if (!string.IsNullOrWhiteSpace(parameter.Role) && !ParameterRoles.TryParse(parameter.Role, out role))
            {
                report.Error(itemPath, $"{owner}: неизвестная роль «{parameter.Role.Trim()}». Допустимы: {string.Join(", ", ParameterRoles.Keys)}.");
            }

            // A parameter is in an auto group only if its group id was registered above. Auto-only
            // roles are rejected elsewhere.
            var inAuto = groupId != null && autoGroups.ContainsKey(groupId);
            if (ParameterRoles.IsAuto(role) && !inAuto)
            {
                report.Error(itemPath, owner + ": роль «" + ParameterRoles.Caption(role) + "» — только у параметра группы АВТО (группа параметров с полем auto).");
            }

            // Every parameter of an auto group is recorded, including ones without a role, so the
            // group check sees them all.
            if (inAuto)
            {
                if (!autoRoles.TryGetValue(groupId!, out var groupRoles))
                {
                    autoRoles[groupId!] = groupRoles = new List<(ParameterRole Role, int? Index, string Path)>();
                }

                groupRoles.Add((role, parameter.Index, itemPath));
            }

            // Setting roles tie a parameter to apparatus: it cannot be in an auto group, needs at
            // least one apparatus, and each one must exist and appear once.
            if (ParameterRoles.IsApparatusSetting(role))
            {
                if (inAuto)
                {
                    report.Error(itemPath, owner + ": уставка аппаратов не может быть в группе АВТО.");
                }

                // A missing list is treated as empty and reported.
                var selected = parameter.Apparatus ?? new List<string>();
                if (selected.Count == 0)
                {
                    report.Error(itemPath, owner + ": у уставки аппаратов не указаны аппараты (apparatus).");
                }

                // Repeats within this parameter's list are detected ignoring case.
                var seenApparatus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var apparatusId in selected.Select(id => id.Trim()))
                {
                    if (!apparatusIds.Contains(apparatusId))
                    {
                        report.Error(itemPath, owner + ": аппарат «" + apparatusId + "» не найден.");
                    }
                    else if (!seenApparatus.Add(apparatusId))
                    {
                        report.Error(itemPath, owner + ": аппарат «" + apparatusId + "» указан дважды.");
                    }
                    else if (role != ParameterRole.Setting && !settings.Add($"{apparatusId}\n{role}"))
                    {
                        // Only specific setting roles are limited to one parameter per apparatus;
                        // the general setting role is not.
                        report.Error(itemPath,
                            $"{owner}: у аппарата «{apparatusId}» уже есть {ParameterRoles.Caption(role)} — общая уставка нескольких аппаратов " +
                            "задаётся одним параметром.");
                    }
                }
            }
            else if (parameter.Apparatus is { Count: > 0 })
            {
                report.Error(itemPath, owner + ": аппараты задаются только у уставки аппаратов (роль purgeTime, nominalCurrent или setting).");
            }

            if (role == ParameterRole.AutoSetpoint)
            {
                // An auto setpoint needs an index of 1…10; other roles must not have one.
                if (parameter.Index is not (>= 1 and <= 10))
                {
                    report.Error(itemPath, $"{owner}: номер уставки АВТО (index) — 1…10.");
                }
            }
            else if (parameter.Index != null)
            {
                report.Error(itemPath, owner + ": номер (index) задаётся только у уставки АВТО (роль autoSetpoint).");
            }

            // The auto switch is operated by writing, so a read-only one is an error.
            if (role == ParameterRole.AutoOn && write == ParameterWrite.None)
            {
                report.Error(itemPath, owner + ": режим АВТО включают записью — задайте правило записи (write: remote).");
            }

            // The service flag only matters on writable parameters of roles that allow it; a
            // read-only one only warns.
            if (parameter.Service == true)
            {
                if (!ParameterRoles.AllowsService(role))
                {
                    report.Error(itemPath, owner + ": признак «Сервис» не задаётся у роли «" + ParameterRoles.Caption(role) + "» — это рабочая величина оператора.");
                }
                else if (write == ParameterWrite.None)
                {
                    report.Warning(itemPath, owner + ": признак «Сервис» — только у записываемых параметров; у параметра только для чтения он не используется.");
                }
            }

            // The load setpoint must be outside auto groups, writable, unique per profile and in
            // one of the allowed units.
            if (role == ParameterRole.LoadSetpoint)
            {
                if (inAuto)
                {
                    report.Error(itemPath, owner + ": задание нагрузки не может быть в группе АВТО.");
                }

                if (write == ParameterWrite.None)
                {
                    report.Error(itemPath, owner + ": задание нагрузки записывает телефон через модем — задайте правило записи (write: any или remote).");
                }

                if (loadSetpoint != null)
                {
                    report.Error(itemPath, owner + ": задание нагрузки уже есть — «" + loadSetpoint + "»; поле задания нагрузки одно на профиль.");
                }

                // ??= keeps the first caption, so every later duplicate names the same original.
                loadSetpoint ??= caption;

                var unit = parameter.Unit?.Trim() ?? string.Empty;
                // The trimmed unit must be one of ParameterRoles.LoadSetpointUnits, compared
                // exactly; a missing unit is the empty string.
                if (!ParameterRoles.LoadSetpointUnits.Contains(unit, StringComparer.Ordinal))
                {
                    report.Error(itemPath, owner + ": единица задания нагрузки — «Вт» или «кВт» (сейчас «" + unit + "»).");
                }
            }

            // Without a known type neither the address width nor the bounds can be checked, so the
            // rest of this parameter is skipped.
            if (!ParameterTypes.TryParse(parameter.Type, out var parameterType))
            {
                report.Error(itemPath, $"{owner}: недопустимый тип «{parameter.Type}». " +
                    $"Допустимы: {string.Join(", ", ParameterTypes.Names)}.");
                continue;
            }

            // The address must leave room for the full width of the parameter's register type.
            CheckAddress(report, itemPath, parameter.Addr, $"параметр «{caption}»",
                RegisterTypes.Width(ParameterTypes.ToRegisterType(parameterType)));

            // The active setpoint number must be an integer type; F32 is rejected.
            if (role == ParameterRole.AutoActive && parameterType == ParameterType.F32)
            {
                report.Error(itemPath, owner + ": номер действующей уставки — целое число (u16, i16, u32, i32).");
            }

            if (role == ParameterRole.LoadSetpoint
                && parameterType is ParameterType.F32 or ParameterType.Code)
            {
                report.Error(itemPath, owner + ": задание нагрузки — целое число со знаком или без (u16, i16, u32, i32).");
            }

            // Code parameters take their values from an enum, so scale (other than 1), decimals
            // and bounds are rejected, and the numeric checks are skipped by continue.
            if (parameterType == ParameterType.Code)
            {
                // A scale of exactly 1 is allowed because it changes nothing.
                if ((parameter.Scale is double scale && scale != 1d) || parameter.Decimals != null || parameter.Min != null || parameter.Max != null)
                {
                    report.Error(itemPath, $"{owner}: у кода не задаются множитель, знаки после запятой и границы — значения задаёт перечисление.");
                }

                // The enum must be given and exist under the trimmed id.
                if (string.IsNullOrWhiteSpace(parameter.Enum))
                {
                    report.Error(itemPath, owner + ": не задано перечисление (enum).");
                }
                else if (!types.ContainsKey(parameter.Enum.Trim()))
                {
                    report.Error(itemPath, $"{owner}: перечисление «{parameter.Enum.Trim()}» не найдено в разделе «types».");
                }

                continue;
            }

            // Only code parameters may name an enum.
            if (parameter.Enum != null)
            {
                report.Error(itemPath, owner + ": перечисление задаётся только у параметра с типом «code».");
            }

            // A missing scale means 1. An invalid one is reported and replaced by 1, so the bound
            // check below still runs.
            var factor = parameter.Scale ?? 1d;
            if (!double.IsFinite(factor) || factor == 0)
            {
                report.Error(itemPath, owner + ": множитель должен быть конечным и ненулевым.");
                factor = 1d;
            }

            // Decimals, when given, must be 0…6.
            if (parameter.Decimals is int digits && (digits < 0 || digits > 6))
            {
                report.Error(itemPath, $"{owner}: знаков после запятой — от 0 до 6.");
            }

            // Without bounds nothing else is checked.
            if (parameter.Min == null && parameter.Max == null)
            {
                continue;
            }

            // Bounds on a read-only parameter are only a warning because they are not used.
            if (write == ParameterWrite.None)
            {
                report.Warning(itemPath, owner + ": границы задают только у записываемых параметров — у параметра только для чтения они не используются.");
            }

            // Non-finite bounds would make the comparisons below meaningless, so the parameter
            // stops here.
            if ((parameter.Min is double min && !double.IsFinite(min))
                || (parameter.Max is double max && !double.IsFinite(max)))
            {
                report.Error(itemPath, owner + ": границы должны быть конечными числами.");
                continue;
            }

            // Only reported when both bounds are set.
            if (parameter.Min is double lower && parameter.Max is double upper && lower > upper)
            {
                report.Error(itemPath, $"{owner}: нижняя граница {FormatNumber(lower)} больше верхней {FormatNumber(upper)}.");
            }

            // Границы не выходят за диапазон типа с учётом множителя.
            var (raw0, raw1) = ParameterTypes.RawRange(parameterType);
            // The raw range of the type is scaled, and its ends swap for a negative factor. For
            // example, if RawRange gives 0…65535, factor 0.1 yields 0…6553.5 and factor -1 yields
            // -65535…0.
            var (low, high) = factor > 0 ? (raw0 * factor, raw1 * factor) : (raw1 * factor, raw0 * factor);
            // A tolerance of 1E-9 absorbs rounding from the multiplication. A missing bound
            // compares as false, so only bounds that are given can fail.
            if (parameter.Min < low - 1E-9 || parameter.Max > high + 1E-9)
            {
                report.Error(itemPath, $"{owner}: границы выходят за пределы типа {ParameterTypes.ToKey(parameterType)} с множителем {FormatNumber(factor)} " +
                    $"({FormatNumber(low)}…{FormatNumber(high)}).");
            }
        }

        // Every registered auto group is checked, including one with no parameters, which gets an
        // empty list and reports its missing roles.
        foreach (var (groupId, (groupPath, groupCaption)) in autoGroups)
        {
            ValidateAutoGroup(groupPath, groupCaption,
                autoRoles.TryGetValue(groupId, out var groupRoles) ? groupRoles : new List<(ParameterRole Role, int? Index, string Path)>(),
                report);
        }
    }

    /// <summary>
    /// Группа параметров АВТО: параметр режима, единичные роли, уставки нагрузки с номерами
    /// подряд с 1 и номер действующей уставки при нескольких уставках.
    /// </summary>
    private static void ValidateAutoGroup(string groupPath, string caption,
        IReadOnlyList<(ParameterRole Role, int? Index, string Path)> roles, ValidationReport report)
    {
        // Every message of this group starts with its caption.
        var owner = "Группа АВТО «" + caption + "»";

        // An auto group must contain the switch parameter.
        if (roles.All(item => item.Role != ParameterRole.AutoOn))
        {
            report.Error(groupPath, owner + ": нет параметра режима АВТО (роль autoOn) — его переключает оператор.");
        }

        // These roles may appear once. Each occurrence after the first is reported at its own
        // path.
        foreach (var single in new[] { ParameterRole.AutoOn, ParameterRole.AutoActive, ParameterRole.AutoHysteresis, ParameterRole.SourceLoad })
        {
            foreach (var extra in roles.Where(item => item.Role == single).Skip(1))
            {
                report.Error(extra.Path, owner + ": параметр с ролью «" + ParameterRoles.Caption(single) + "» уже есть — он один на группу АВТО.");
            }
        }

        // Setpoints are the core of the group; with none, the numbering checks are skipped.
        var setpoints = roles.Where(item => item.Role == ParameterRole.AutoSetpoint).ToArray();
        if (setpoints.Length == 0)
        {
            report.Error(groupPath, $"{owner}: нет уставок нагрузки (роль autoSetpoint, номера 1…10).");
            return;
        }

        // More than 10 is reported, and the numbering is still checked.
        if (setpoints.Length > 10)
        {
            report.Error(groupPath, $"{owner}: уставок {setpoints.Length} — допускается не более 10.");
        }

        // Distinct indexes given; missing ones are skipped, since the per-parameter check already
        // reported them.
        var indexes = new HashSet<int>();
        foreach (var (_, index, path) in setpoints)
        {
            if (index is int value && !indexes.Add(value))
            {
                report.Error(path, $"{owner}: уставка №{value} задана дважды.");
            }
        }

        // Numbers are consecutive from 1 exactly when the largest equals the count of distinct
        // numbers. For example, {1, 2, 4} has a maximum of 4 and a count of 3, so it is reported.
        if (indexes.Count > 0 && indexes.Max() != indexes.Count)
        {
            report.Error(groupPath, owner + ": номера уставок должны идти подряд с 1, а заданы " +
                string.Join(", ", indexes.OrderBy(value => value)) + ".");
        }

        // With several setpoints the group also needs the parameter that says which one is active.
        if (setpoints.Length > 1 && roles.All(item => item.Role != ParameterRole.AutoActive))
        {
            report.Error(groupPath, $"{owner}: уставок {setpoints.Length} — нужен параметр с номером действующей уставки (роль autoActive): " +
                "её показывает плитка «Задание нагрузки».");
        }
    }

    /// <summary>
    /// Блок аварий: размер, адрес, тексты аварий и список блокирующих аварий.
    /// </summary>
    private static void ValidateAlarms(string typePath, AlarmsDto? alarms, ValidationReport report)
    {
        // The alarm block is optional.
        if (alarms == null)
        {
            return;
        }

        var path = ConfigPath.Join(typePath, "alarms");
        // Both sizes given is reported but checking continues with the dimension AlarmDims
        // derives.
        if (alarms.Dwords != null && alarms.Words != null)
        {
            report.Error(ConfigPath.Join(path, "words"), "У блока аварий задан и размер в DWORD (dwords), и в WORD (words) — оставьте один.");
        }

        // A missing size gives 0 words, which then fails the range check.
        var dims = AlarmDims.Of(alarms);
        var maxWords = DeviceLimits.MaxAlarmWords(dims.Unit);
        // The limit depends on whether the block counts WORDs or DWORDs.
        if (dims.Words < 1 || dims.Words > maxWords)
        {
            report.Error(path, $"Количество {MaskUnits.ToText(dims.Unit)} аварий должно быть в диапазоне 1…{maxWords}.");
        }

        // The address span is words × registers per unit, at least one unit, so a bad size still
        // has its address checked.
        CheckAddress(report, path, alarms.Addr, "начальный адрес аварий", Math.Max(1, dims.Words) * MaskUnits.Registers(dims.Unit));

        // Each text key must be a valid canonical code. An empty text is only reported for valid
        // keys.
        foreach (var (code, meaning) in alarms.Texts ?? new Dictionary<string, string>())
        {
            var codePath = ConfigPath.Join(path, "texts", code);
            if (CheckAlarmCode(report, codePath, code, dims, "ключ аварии") && string.IsNullOrWhiteSpace(meaning))
            {
                report.Error(codePath, "Текст аварии " + AlarmBlockModel.DisplayCode(code) + " пуст.");
            }
        }

        // Codes in the blocking list are reported at the list path, not per index.
        var blockControl = alarms.BlockControl ?? new List<string>();
        var blockControlPath = ConfigPath.Join(path, "blockControl");

        foreach (var code in blockControl)
        {
            CheckAlarmCode(report, blockControlPath, code, dims, "ключ блокирующей аварии");
        }

        // Repeats are found by exact string, so two spellings of the same bit are not grouped
        // here; CheckAlarmCode already rejects non-canonical ones.
        foreach (var group in blockControl.GroupBy(code => code).Where(group => group.Count() > 1))
        {
            report.Error(blockControlPath, "Авария " + AlarmBlockModel.DisplayCode(group.Key) + " указана в списке блокирующих дважды.");
        }
    }

    /// <summary>
    /// Бит блока аварий — ключ «N.BB» в пределах блока и в канонической записи.
    /// </summary>
    private static bool CheckAlarmCode(ValidationReport report, string path, string code, AlarmDims dims, string caption)
    {
        // Number of bits in one unit of the block, used as the bit limit.
        var units = MaskUnits.Bits(dims.Unit);
        // The word must be below the block's unit count and the bit below the unit's bit count.
        // With no block (zero words) every code fails.
        if (!AlarmBlockModel.TryParseCode(code, out var word, out var bit) || word >= dims.Words || bit >= units)
        {
            report.Error(path, $"Недопустимый {caption} «{code}». В файле ожидается «N.BB», где N — номер {MaskUnits.ToText(dims.Unit)} от начала блока " +
                $"(0…{Math.Max(0, dims.Words - 1)}), BB — бит 00…{units - 1}.");
            return false;
        }

        // A code that parses to a valid position must also be written exactly in its canonical
        // form, so every map keyed by code string matches.
        var canonical = AlarmBlockModel.Code(word, bit);
        if (code == canonical)
        {
            return true;
        }

        // Returning false for a non-canonical code keeps callers from recording it as an owner.
        report.Error(path, $"Неверно записан {caption} «{code}»: ожидается «{canonical}» (авария {AlarmBlockModel.DisplayCode(word, bit)}).");
        return false;
    }

    /// <summary>
    /// Вычисляемая карта регистров устройства: области помещаются в <paramref name="registerCount"/>
    /// и не пересекаются.
    /// </summary>
    private static void ValidateLayout(DeviceTypeDto type, IReadOnlyDictionary<string, MeterTypeDto> meterTypes,
        int registerCount, ValidationReport report)
    {
        // Layout positions come from the device map and meter types together.
        var layout = DeviceTypeLayout.Build(type, meterTypes);

        // One error per owner path, shared across registers and reservations, so an area with many
        // stray registers is reported once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var register in layout.Registers)
        {
            // For example, with registerCount 100, a register at 98…101 is reported as outside
            // 0…99.
            if (register.Address < 0 || register.End >= registerCount)
            {
                if (seen.Add(register.OwnerPath))
                {
                    report.Error(register.OwnerPath,
                        $"«{register.Title}»: адрес {register.Address}…{register.End} выходит за карту 0…{registerCount - 1}.");
                }
            }
        }

        // Reservations are whole ranges and follow the same rule as registers.
        foreach (var reservation in layout.Reservations)
        {
            if (reservation.Range.Start < 0 || reservation.Range.End >= registerCount)
            {
                if (seen.Add(reservation.OwnerPath))
                {
                    report.Error(reservation.OwnerPath,
                        $"{reservation.Title}: область {reservation.Range} выходит за карту 0…{registerCount - 1}.");
                }
            }
        }

        // Each conflict goes on the second owner's path and names the first.
        foreach (var conflict in RegisterOccupancy.FindConflicts(layout))
        {
            report.Error(conflict.SecondPath,
                $"«{conflict.SecondTitle}» пересекается с «{conflict.FirstTitle}» по адресу {conflict.Address}.");
        }
    }

    /// <summary>Id элементов раздела допустимы и уникальны без учёта регистра; наименования заданы и не повторяются.</summary>
    private static void CheckItems(string typePath, string section, string caption,
        IReadOnlyList<(string? Id, string? Name)> items, ValidationReport report)
    {
        // Ids are compared ignoring case and names ignoring case by culture, so items that differ
        // only in letter case are reported as repeats.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        for (var index = 0; index < items.Count; index++)
        {
            var (id, name) = items[index];
            var path = ConfigPath.Join(typePath, section, ConfigPath.Item(id, index));

            // An invalid id is not added to the set, so it cannot also be reported as a repeat.
            if (!IsValidId(id))
            {
                report.Error(path, $"{caption}: недопустимый идентификатор «{id}» ({IdRules}).");
            }
            else if (!ids.Add(id))
            {
                report.Error(path, caption + ": идентификатор «" + id + "» повторяется.");
            }

            // Names are trimmed before the repeat check; the message shows the name as written.
            if (string.IsNullOrWhiteSpace(name))
            {
                report.Error(path, caption + " «" + id + "»: не задано наименование.");
            }
            else if (!names.Add(name!.Trim()))
            {
                report.Error(path, caption + ": наименование «" + name + "» повторяется.");
            }
        }
    }

    /// <summary>Адрес задан и область из <paramref name="width"/> регистров помещается в 0…65535.</summary>
    private static bool CheckAddress(ValidationReport report, string path, int? address, string what, int width = 1)
    {
        // A missing address is reported; callers decide whether to go on.
        if (address == null)
        {
            report.Error(path, "Не задан адрес: " + what + ".");
            return false;
        }

        // The highest start is 65535 − (width − 1). For example, a two-register value starting at
        // 65535 is reported, and its maximum start is 65534.
        if (address < 0 || address > MaxAddress - (width - 1))
        {
            report.Error(path, $"Адрес {address} ({what}) вне диапазона 0…{MaxAddress - (width - 1)}.");
            return false;
        }

        // The result tells callers the address was present and the span fits.
        return true;
    }

    public static string FormatNumber(double value)
    {
        // Up to three decimals with trailing zeros dropped, in TextFormat.Culture. For example,
        // 400 gives "400" and 0.1234 gives 0.123 with that culture's decimal separator.
        return value.ToString("0.###", TextFormat.Culture);
    }

    /// <summary>
    /// The whole id must be 1–64 characters from Latin letters, digits, dot, underscore or hyphen.
    /// CultureInvariant keeps the letter ranges the same in every culture.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRegex();

    /// <summary>Размер блока аварий: единица (WORD или DWORD) и число единиц.</summary>
    private readonly record struct AlarmDims(MaskUnit Unit, int Words)
    {
        /// <summary>
        /// Derives the block size once so every bit check uses the same limits.
        /// </summary>
        public static AlarmDims Of(AlarmsDto? alarms)
        {
            // A missing block gives DWORD units with zero words, so CheckAlarmCode rejects every
            // code.
            if (alarms == null)
            {
                return new AlarmDims(MaskUnit.Dword, 0);
            }

            // A missing count becomes 0, which ValidateAlarms reports as out of range.
            var (unit, words) = alarms.Dimension();
            return new AlarmDims(unit, words.GetValueOrDefault());
        }
    }
}
