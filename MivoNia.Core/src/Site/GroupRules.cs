/*
 * Checks group-of-control profiles against the loaded system model and builds or repairs them.
 * `Validate` collects human-readable error strings and never throws or stops early, so one call
 * reports every problem. `CreateDefaultProfile`, `MetersOf`, `MeasurementOf` and `DefaultSettings`
 * together derive a group for each device input from its nominal ratings. `SyncWithComposition`
 * edits an existing `GroupsDocument` in place after modules are removed or added, and reuses the
 * same defaults for new devices. `UniqueId` and `UniqueName` keep generated identifiers and names
 * from clashing with those already in a profile.
 */
using System.Globalization;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;

namespace MivoNia.Core.Site;

/// <summary>Проверка состава групп управления и построение профиля по умолчанию.</summary>
public static class GroupRules
{
    /// <summary>
    /// Walks every group once and appends a message per broken rule, so the result lists all
    /// problems rather than the first one; an empty list means the profile passed.
    /// </summary>
    public static IReadOnlyList<string> Validate(GroupProfile profile, SystemModel model)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.Name)) errors.Add("Не задано название профиля.");
        // Ids are compared ordinally and names by current culture, both ignoring case, so "Pump"
        // and "pump" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Maps each input key to the label of the first group that claimed it; any later group
        // naming the same input is reported instead of overwriting the owner.
        var usedInputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (GroupDefinition group in profile.Groups)
        {
            // Messages use the name when there is one and fall back to the id, so a nameless group
            // is still identifiable.
            string label = string.IsNullOrWhiteSpace(group.Name) ? group.Id : group.Name;
            // An invalid id is never added to the set, so it is not reported a second time as a
            // duplicate.
            if (!ConfigValidator.IsValidId(group.Id)) errors.Add($"Группа «{label}»: недопустимый идентификатор «{group.Id}».");
            else if (!ids.Add(group.Id)) errors.Add($"Идентификатор группы «{group.Id}» повторяется.");
            if (string.IsNullOrWhiteSpace(group.Name)) errors.Add($"Группа «{group.Id}»: не задано название.");
            else if (!names.Add(group.Name.Trim())) errors.Add($"Название группы «{group.Name}» повторяется.");
            if (!SelectionPolicies.TryParse(group.Policy, out _)) errors.Add($"Группа «{label}»: неизвестная политика подбора «{group.Policy}».");
            if (group.Inputs.Count == 0) errors.Add($"Группа «{label}» не содержит вводов.");
            foreach (InputRef input in group.Inputs)
            {
                // An input missing from the model is reported and not recorded as owned, so it
                // cannot also trigger the shared-input message.
                if (model.FindInput(input.Device, input.Input) == null) errors.Add($"Группа «{label}»: ввод «{input.Key}» не найден в конфигурации.");
                else if (usedInputs.TryGetValue(input.Key, out string? other)) errors.Add($"Ввод «{input.Key}» входит в группы «{other}» и «{label}» — ввод может принадлежать только одной группе.");
                else usedInputs[input.Key] = label;
            }
            // Измерения модулей группы.
            GroupMeasurementDefinition measurement = group.Measurement;
            // All meter, supply-kind and settings checks below run only when the mode parses; with
            // an unknown mode only that one message is produced for this part.
            if (!MeasurementModes.TryParse(measurement.Mode, out MeasurementMode mode)) errors.Add($"Группа «{label}»: неизвестный режим измерений «{measurement.Mode}».");
            else
            {
                foreach (MeterRef meter in measurement.Meters.Where(meter => model.FindMeter(meter.Device, meter.Meter) == null))
                    errors.Add($"Группа «{label}»: измеритель «{meter.Key}» не найден в конфигурации.");
                // Counting distinct keys against the list length detects repeats, e.g. keys [a, A,
                // b] give 2 distinct against 3 entries.
                int distinct = measurement.Meters.Select(meter => meter.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (distinct != measurement.Meters.Count) errors.Add($"Группа «{label}»: измеритель указан несколько раз.");
                // Only the case whose guard fails adds a message; a mode with a valid meter count
                // matches no case and adds nothing.
                switch (mode)
                {
                    case MeasurementMode.None when measurement.Meters.Count != 0:
                        errors.Add($"Группа «{label}»: в режиме «без измерений» список измерителей должен быть пустым."); break;
                    case MeasurementMode.Single when measurement.Meters.Count != 1:
                        errors.Add($"Группа «{label}»: в режиме «один измеритель» должен быть назначен ровно один измеритель."); break;
                    case MeasurementMode.Sum when measurement.Meters.Count < 1:
                        errors.Add($"Группа «{label}»: в режиме суммы должен быть назначен хотя бы один измеритель."); break;
                }
                // A reference is optional, but when set it must match one of the group's own
                // meters.
                if (measurement.Reference is MeterRef reference
                    && !measurement.Meters.Any(meter => meter.Matches(reference)))
                    errors.Add($"Группа «{label}»: опорный измеритель не входит в список измерителей группы.");
                // Все вводы группы — одного рода тока (переменный или постоянный).
                SupplyKind[] supplies = group.Inputs
                    .Select(input => model.FindInput(input.Device, input.Input))
                    .Where(found => found.HasValue).Select(found => found!.Value.Input.Supply).Distinct().ToArray();
                // Supply kinds are gathered only from inputs found in the model, so unknown
                // inputs, already reported above, do not add a kind.
                if (supplies.Length > 1) errors.Add($"Группа «{label}»: вводы разного рода тока ({string.Join(", ", supplies.Select(SupplyKinds.ToText))}) — "
                    + "сделайте отдельные группы управления.");
                else if (supplies.Length == 1)
                {
                    // Род измерителей — по роду тока: переменный ввод измеряют
                    // измерители переменного тока, постоянный — постоянного.
                    MeterKind required = MeterQuantities.MeterKindOf(supplies[0]);
                    // Meters missing from the model fail the pattern and are skipped here, having
                    // been reported at the existence check.
                    foreach (MeterRef meter in measurement.Meters)
                        if (model.FindMeter(meter.Device, meter.Meter) is (_, MeterModel m) && m.Kind != required)
                            errors.Add($"Группа «{label}»: измеритель «{m.Name}» — {MeterQuantities.ToText(m.Kind)}, "
                                + $"а вводы группы — {MeterQuantities.ToText(required)}.");
                }
                // Для реактивной группы уставка S должна быть задана, иначе мощности не собрать.
                GroupSettings settings = group.Settings;
                // The required setpoints depend on which load kinds the group's inputs provide.
                IReadOnlyList<LoadKind> kinds = Kinds(model, group);
                // With no known kinds, for example when no input is found, the P maximum is still
                // required.
                if (kinds.Count == 0 || kinds.Contains(LoadKind.Active))
                {
                    if (!double.IsFinite(settings.MaxSetpointKw) || settings.MaxSetpointKw <= 0)
                        errors.Add($"Группа «{label}»: максимальная уставка P должна быть положительной.");
                }
                if (!double.IsFinite(settings.StepKw) || settings.StepKw <= 0)
                    errors.Add($"Группа «{label}»: шаг изменения уставки должен быть положительным.");
                if (kinds.Contains(LoadKind.Inductive) && !Positive(settings.MaxInductiveKvar)) errors.Add($"Группа «{label}»: максимальная уставка Q(L) должна быть положительной.");
                if (kinds.Contains(LoadKind.Capacitive) && !Positive(settings.MaxCapacitiveKvar)) errors.Add($"Группа «{label}»: максимальная уставка Q(C) должна быть положительной.");
                // Any reactive kind also requires an S maximum and a Q step, because reactive
                // power is assembled against S.
                if (kinds.Any(LoadKinds.IsReactive))
                {
                    if (!Positive(settings.MaxSetpointKva)) errors.Add($"Группа «{label}»: максимальная уставка S должна быть положительной.");
                    if (!Positive(settings.StepKvar)) errors.Add($"Группа «{label}»: шаг изменения Q должен быть положительным.");
                }
            }
        }
        return errors;
    }

    /// <summary>Проверка всего файла групп: формат, профили и их группы.</summary>
    public static IReadOnlyList<string> Validate(GroupsDocument document, SystemModel model)
    {
        var errors = new List<string>();
        // Only the format name "mivonia-groups" at version 1 is accepted; the profiles are still
        // checked even when this fails.
        if (document.Format != "mivonia-groups" || document.FormatVersion != 1) errors.Add("Файл групп имеет неизвестный формат или версию.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GroupProfile profile in document.Profiles)
        {
            // Through short-circuit evaluation an invalid id is not added to the set, so one
            // message covers both the invalid and the repeated case.
            if (!ConfigValidator.IsValidId(profile.Id) || !ids.Add(profile.Id)) errors.Add($"Профиль «{profile.Name}»: идентификатор «{profile.Id}» недопустим или повторяется.");
            // Each profile's messages are prefixed with its name so that errors from different
            // profiles can be told apart.
            errors.AddRange(Validate(profile, model).Select(error => $"Профиль «{profile.Name}»: " + error));
        }
        return errors;
    }

    /// <summary>Задано ли конечное положительное значение.</summary>
    private static bool Positive(double? value) => value is double v && double.IsFinite(v) && v > 0;

    /// <summary>Роды управления, доступные группе, по объединению её нагрузок.</summary>
    public static IReadOnlyList<LoadKind> Kinds(SystemModel model, GroupDefinition group)
    {
        // Unresolvable input references are dropped silently; `Validate` is what reports them.
        LoadInputModel[] inputs = group.Inputs.Select(reference => model.FindInput(reference.Device, reference.Input)).Where(found => found.HasValue).Select(found => found!.Value.Input).ToArray();
        // Kinds come back in the order of `LoadKinds.All`, each at most once, if at least one
        // input supports it.
        return LoadKinds.All.Where(kind => inputs.Any(input => input.Has(kind))).ToArray();
    }

    /// <summary>Заполняет отсутствующие уставки реактивной группы.</summary>
    public static bool FillMissing(GroupProfile profile, SystemModel model)
    {
        // Becomes true as soon as any value is assigned, so callers know whether the profile needs
        // saving.
        bool changed = false;
        foreach (GroupDefinition group in profile.Groups)
        {
            IReadOnlyList<LoadKind> kinds = Kinds(model, group);
            // Groups with only active loads are left untouched.
            if (!kinds.Any(LoadKinds.IsReactive)) continue;
            GroupSettings defaults = DefaultSettings(model, group);
            GroupSettings current = group.Settings;
            // Only missing or non-positive values are replaced; a positive value the user entered
            // is kept.
            if (kinds.Contains(LoadKind.Inductive) && !Positive(current.MaxInductiveKvar)) { current.MaxInductiveKvar = defaults.MaxInductiveKvar; changed = true; }
            if (kinds.Contains(LoadKind.Capacitive) && !Positive(current.MaxCapacitiveKvar)) { current.MaxCapacitiveKvar = defaults.MaxCapacitiveKvar; changed = true; }
            if (!Positive(current.MaxSetpointKva)) { current.MaxSetpointKva = defaults.MaxSetpointKva; changed = true; }
            if (!Positive(current.StepKvar)) { current.StepKvar = defaults.StepKvar; changed = true; }
        }
        return changed;
    }

    /// <summary>Создаёт профиль «По умолчанию»: по группе на каждый ввод модулей.
    /// Каждая группа сразу получает измерения по умолчанию — все подходящие
    /// измерители своего модуля.</summary>
    public static GroupProfile CreateDefaultProfile(SystemModel model)
    {
        // The fixed id "default" and the name are the starting point; groups are added in device
        // order, then input order.
        var profile = new GroupProfile { Id = "default", Name = "По умолчанию" };
        foreach (DeviceModel device in model.Devices)
            foreach (LoadInputModel input in device.Type.Inputs)
            {
                GroupDefinition group = new()
                {
                    Id = UniqueId(device.Id + "-" + input.Id, profile.Groups.Select(item => item.Id)),
                    Name = UniqueName(device.Type.Inputs.Count > 1 ? device.Name + " · " + input.Name : device.Name, profile.Groups.Select(item => item.Name)),
                    Inputs = [new InputRef { Device = device.Id, Input = input.Id }]
                };
                // Meter references are built from the device and meter ids; `MeasurementOf` then
                // chooses the mode from how many were found.
                var meters = MetersOf(device, input).Select(meter => new MeterRef { Device = device.Id, Meter = meter.Id }).ToList();
                group.Measurement = MeasurementOf(meters);
                // Settings are derived last because `DefaultSettings` reads the group's inputs,
                // which must already be set.
                group.Settings = DefaultSettings(model, group);
                profile.Groups.Add(group);
            }
        // The profile is returned unsaved; callers decide whether to store it.
        return profile;
    }

    /// <summary>Измерители ввода: для переменного тока — измерители переменного тока
    /// модуля, охватывающие этот ввод; для постоянного — измеритель постоянного
    /// тока этого ввода, если он есть.</summary>
    public static IReadOnlyList<MeterModel> MetersOf(DeviceModel device, LoadInputModel input)
        => input.Supply != SupplyKind.DC
            ? device.Type.Meters.Where(meter => meter.Kind == MeterKind.AC && meter.Inputs.Contains(input)).ToArray()
            : device.Type.DcMeterOf(input) is MeterModel meter ? [meter] : Array.Empty<MeterModel>();

    /// <summary>Измерения группы по умолчанию по её измерителям: один измеритель —
    /// режим одного измерителя, несколько — сумма, опорный — первый измеритель;
    /// без измерителей — без измерений.</summary>
    public static GroupMeasurementDefinition MeasurementOf(IReadOnlyList<MeterRef> meters)
        => meters.Count == 0
            ? new GroupMeasurementDefinition()
            : new GroupMeasurementDefinition { Mode = MeasurementModes.ToKey(meters.Count == 1 ? MeasurementMode.Single : MeasurementMode.Sum), Meters = [.. meters], Reference = new MeterRef { Device = meters[0].Device, Meter = meters[0].Meter } };

    /// <summary>Синхронизирует профиль групп с составом площадки: убирает из групп
    /// устройства, удалённые из состава (группа без вводов удаляется), и дополняет
    /// профиль по умолчанию группами для новых устройств.</summary>
    public static IReadOnlyList<string> SyncWithComposition(GroupsDocument document, IReadOnlyCollection<string> removedModules, SystemModel added)
    {
        // Module ids are compared ignoring case, the same way input and meter keys are compared in
        // validation.
        var removed = removedModules.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        foreach (GroupProfile profile in document.Profiles)
            foreach (GroupDefinition group in profile.Groups.ToArray())
            {
                // Iterates over a copy of the groups list because groups with no remaining inputs
                // are removed from the live list inside the loop.
                int removedInputs = group.Inputs.RemoveAll(input => removed.Contains(input.Device));
                // Измерения группы: из списка измерителей убираются измерители
                // удалённых модулей; режим и опорный измеритель пересчитываются.
                GroupMeasurementDefinition measurement = group.Measurement;
                int removedMeters = measurement.Meters.RemoveAll(meter => removed.Contains(meter.Device));
                MeterRef? reference = measurement.Reference;
                // When the reference meter belonged to a removed module, it is replaced by a copy
                // of the first remaining meter, or by null if none remain.
                if (reference is not null && removed.Contains(reference.Device))
                    measurement.Reference = measurement.Meters.FirstOrDefault() is { } first ? new MeterRef { Device = first.Device, Meter = first.Meter } : null;
                // With no meters left the whole measurement is reset to its default; with exactly
                // one it switches to single-meter mode; with more the existing mode is kept.
                if (measurement.Meters.Count == 0) group.Measurement = new GroupMeasurementDefinition();
                else if (measurement.Meters.Count == 1) measurement.Mode = MeasurementModes.ToKey(MeasurementMode.Single);
                // A group that has lost all of its inputs is removed entirely; otherwise a warning
                // is added only if something was actually stripped from it.
                if (group.Inputs.Count == 0)
                {
                    profile.Groups.Remove(group);
                    warnings.Add($"Профиль групп «{profile.Name}»: группа «{group.Name}» удалена — её модули убраны из состава.");
                }
                else if (removedInputs > 0 || removedMeters > 0)
                    warnings.Add($"Профиль групп «{profile.Name}»: из группы «{group.Name}» убраны вводы и измерители удалённых модулей.");
            }
        // New devices go into the active profile, or into the first profile when no active profile
        // is found; with no profiles at all nothing is added.
        if (added.Devices.Count == 0) return warnings;
        GroupProfile? target = document.FindProfile(document.ActiveProfile) ?? document.Profiles.FirstOrDefault();
        if (target is null) return warnings;
        // Default groups for the added devices are unique only among themselves, so each id and
        // name is made unique again against the target profile before it is appended.
        foreach (GroupDefinition fresh in CreateDefaultProfile(added).Groups)
        {
            fresh.Id = UniqueId(fresh.Id, target.Groups.Select(item => item.Id));
            fresh.Name = UniqueName(fresh.Name, target.Groups.Select(item => item.Name));
            target.Groups.Add(fresh);
            warnings.Add($"Профиль групп «{target.Name}»: добавлена группа «{fresh.Name}».");
        }
        return warnings;
    }

    /// <summary>Уставки по умолчанию для группы — от номиналов её вводов: максимум P —
    /// суммарная активная мощность, шаг — наименьшая активная ступень; при реактивных
    /// нагрузках — максимумы Q(L), Q(C), S и шаг Q.</summary>
    public static GroupSettings DefaultSettings(SystemModel model, GroupDefinition group)
    {
        // Inputs that do not resolve in the model contribute nothing to any default.
        LoadInputModel[] inputs = group.Inputs.Select(reference => model.FindInput(reference.Device, reference.Input)).Where(found => found.HasValue).Select(found => found!.Value.Input).ToArray();
        double maxKw = inputs.Sum(input => input.CalculatedActivePowerW) / 1000.0;
        // The smallest active step nominal in watts across all inputs, or 1000 when there are no
        // active steps.
        double stepWatt = inputs.SelectMany(input => Enumerable.Range(0, input.StepCount).Where(step => input.StepKinds[step] == LoadKind.Active).Select(step => input.StepNominals[step])).DefaultIfEmpty(1000).Min();
        // For example a smallest step of 500 W gives 0.5 kW, which is raised to the floor of 1.0
        // kW; 2345 W gives 2.345 kW.
        double stepKw = Math.Max(1.0, Math.Round(stepWatt / 1000.0, 3));
        // The total active power is rounded up to whole kW with a minimum of 1, e.g. 2500 W gives
        // 3 kW.
        double maxKw2 = Math.Max(1.0, Math.Ceiling(maxKw));
        var settings = new GroupSettings { MaxSetpointKw = maxKw2, StepKw = stepKw, CompensateLostSteps = true };
        double maxInductive = inputs.Sum(input => input.NominalInductiveVar) / 1000.0;
        double maxCapacitive = inputs.Sum(input => input.NominalCapacitiveVar) / 1000.0;
        // The Q maximums are set only for reactive kinds that have a non-zero nominal and remain
        // null otherwise.
        if (maxInductive > 0) settings.MaxInductiveKvar = Math.Ceiling(maxInductive);
        if (maxCapacitive > 0) settings.MaxCapacitiveKvar = Math.Ceiling(maxCapacitive);
        if (maxInductive > 0 || maxCapacitive > 0)
        {
            double maxReactive = Math.Max(settings.MaxInductiveKvar ?? 0, settings.MaxCapacitiveKvar ?? 0);
            // S is the rounded-up magnitude of P and the larger Q, e.g. P 3 and Q 2 give ceil(√13)
            // = ceil(3.606) = 4 kVA.
            settings.MaxSetpointKva = Math.Ceiling(Math.Sqrt(maxKw2 * maxKw2 + maxReactive * maxReactive));
            double reactiveStepWatt = inputs.SelectMany(input => Enumerable.Range(0, input.StepCount).Where(step => LoadKinds.IsReactive(input.StepKinds[step])).Select(step => input.StepNominals[step])).DefaultIfEmpty(1000).Min();
            // The Q step is the smallest reactive step nominal in kvar, kept above zero at 0.001;
            // for example 250 var gives 0.25.
            settings.StepKvar = Math.Max(0.001, Math.Round(reactiveStepWatt / 1000.0, 3));
        }
        return settings;
    }

    /// <summary>Идентификатор группы: допустимые для файла символы и уникальность.</summary>
    public static string UniqueId(string proposed, IEnumerable<string> existing)
    {
        // Every character other than an ASCII letter, digit, '-', '.' or '_' becomes '-', e.g.
        // "dev 1/in" becomes "dev-1-in".
        string cleaned = new string(proposed.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '-').ToArray());
        if (cleaned.Length == 0) cleaned = "group";
        // Truncation happens before the numeric suffix is added, so a suffixed id can be longer
        // than 60 characters.
        if (cleaned.Length > 60) cleaned = cleaned[..60];
        HashSet<string> taken = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(cleaned)) return cleaned;
        // Counting starts at 2, so the first clash of "pump" yields "pump-2"; the loop ends
        // because the set of taken ids is finite.
        for (int index = 2; ; index++)
        {
            string candidate = cleaned + "-" + index.ToString(CultureInfo.InvariantCulture);
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>Название группы, уникальное в профиле (без учёта регистра).</summary>
    public static string UniqueName(string proposed, IEnumerable<string> existing)
    {
        // Uses the same culture-aware, case-insensitive comparison as the duplicate-name check in
        // `Validate`.
        HashSet<string> taken = existing.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!taken.Contains(proposed)) return proposed;
        for (int index = 2; ; index++)
        {
            // Clashing names get " (2)", " (3)" and so on, e.g. "Hall" becomes "Hall (2)".
            string candidate = $"{proposed} ({index})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
