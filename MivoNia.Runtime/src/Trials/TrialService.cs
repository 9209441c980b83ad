/*
 * Holds the trial configuration (own programs, directories, settings), checks a trial request
 * before start, launches a TrialRun and clears load left by an interrupted run. The three
 * documents are read from JSON once at construction. Each save swaps the field under `sync` and
 * then writes the file. Start re-runs the preflight checks inside the same lock that sets
 * `current`, and creates the trial file before the run issues any command. When a finished run
 * reports unreachable modules, the service watches that group's state and removes the load, either
 * automatically or on the operator's command. Disposal first stops a running trial gently and then
 * forces it.
 */
using System.IO;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Core.Steps;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MivoNia.Runtime.Trials;

/// <summary>Сервис испытаний: единый справочник, атрибуты завода, «свои программы», настройки и архив.</summary>
public sealed class TrialService : IAsyncDisposable
{
    private readonly MivoNiaRuntime runtime;
    private readonly TrialOptions options;
    private readonly ILogger logger;
    /// <summary>
    /// The three documents are replaced whole on save and never edited in place; getters hand out
    /// normalized or cloned instances rather than these fields.
    /// </summary>
    private TrialProgramsDocument programs;
    private TrialDirectoryDocument directory;
    private TrialSettings settings;
    /// <summary>
    /// Set only in StartLocked and read through `Current` under `sync`; it keeps the last run after
    /// it finishes, so `IsRunning` compares its status rather than testing for null.
    /// </summary>
    private TrialRun current;

    /// <summary>Нагрузка прерванного испытания, которую надо снять.</summary>
    private TrialPendingUnload pendingUnload;

    /// <summary>Группа, чья нагрузка требует снятия: на изменения её состояния подписано снятие.</summary>
    private GroupController pendingGroup;

    /// <summary>1, когда автоматическое снятие уже идёт: событие связи приходит часто.</summary>
    private int unloadingPending;

    /// <summary>Защищает изменяемые поля сервиса.</summary>
    private readonly object sync = new();

    /// <summary>
    /// The runtime is assigned before any Load call because Load writes recovery and corruption
    /// notices to `runtime.Journal`.
    /// </summary>
    internal TrialService(MivoNiaRuntime runtime, TrialOptions options, ILogger? logger = null)
    {
        this.runtime = runtime;
        this.options = options;
        this.logger = logger ?? NullLogger.Instance;
        // Resolved once here, so later archive listing, numbering and crash recovery all use one
        // absolute folder.
        Root = Path.GetFullPath(options.Directory);
        // A null path, an unreadable file or a corrupt file makes Load return null, and the
        // service then starts from an empty default document instead of failing.
        programs = Load<TrialProgramsDocument>(options.ProgramsFile, "своих программ испытаний")?.Normalized() ?? new TrialProgramsDocument();
        directory = Load<TrialDirectoryDocument>(options.DirectoryFile, "справочников испытаний")?.Normalized() ?? new TrialDirectoryDocument();
        settings = Load<TrialSettings>(options.SettingsFile, "настроек испытаний")?.Normalized() ?? new TrialSettings();
    }

    /// <summary>Папка архива испытаний на рабочем месте вычислителя.</summary>
    public string Root { get; }

    /// <summary>Настраиваемый интервал выполнения шагов испытания.</summary>
    public TrialTiming Timing => options.Timing;

    /// <summary>Текущее или последнее испытание.</summary>
    public TrialRun? Current { get { lock (sync) { return current; } } }

    /// <summary>Идёт ли испытание.</summary>
    public bool IsRunning => Current?.Status == TrialRunStatus.Running;

    /// <summary>Испытание начато или закончилось.</summary>
    public event Action<TrialRun>? RunChanged;

    /// <summary>Свои программы испытаний с учётом установленных новых (копия; <see cref="SavePrograms"/> переписывает сохранённое и действующее).</summary>
    public TrialProgramsDocument Programs
    {
        // Callers receive the normalized result rather than the stored field; changing the stored
        // programs goes only through SavePrograms.
        get { lock (sync) { return programs.Normalized(); } }
    }

    /// <summary>Справочники испытаний: атрибуты завода и подписи с учётом установленных новых (копия).</summary>
    public TrialDirectoryDocument Directory
    {
        get { lock (sync) { return directory.Normalized(); } }
    }

    /// <summary>Настройки испытаний по умолчанию (копия).</summary>
    public TrialSettings Settings
    {
        get { lock (sync) { return settings.Clone(); } }
    }

    /// <summary>Сохранить «свои программы» в файл установки.</summary>
    public void SavePrograms(TrialProgramsDocument document)
    {
        // Normalization runs outside the lock; only the field swap is locked, and the file write
        // follows it. A failed write is only logged and journaled, so the in-memory document stays
        // updated even when the file is not.
        var normalized = document.Normalized();
        lock (sync)
            programs = normalized;
        Save(options.ProgramsFile, normalized, "своих программ испытаний");
    }

    /// <summary>Сохранить справочники испытаний в файл установки.</summary>
    public void SaveDirectory(TrialDirectoryDocument document)
    {
        var normalized = document.Normalized();
        lock (sync)
            directory = normalized;
        Save(options.DirectoryFile, normalized, "справочников испытаний");
    }

    /// <summary>Сохранить настройки испытаний в файл установки.</summary>
    public void SaveSettings(TrialSettings value)
    {
        var normalized = value.Normalized();
        lock (sync)
            settings = normalized;
        Save(options.SettingsFile, normalized, "настроек испытаний");
    }

    /// <summary>Очередной номер протокола на этом рабочем месте с учётом архива испытаний.</summary>
    public string NextProtocolNumber(DateTimeOffset? now = null) =>
        TrialArchive.NextNumber(Root, (now ?? runtime.Clock.GetLocalNow()).Year, options.Workplace ?? Workstation.Computer);

    /// <summary>Протоколы испытаний в архиве (новые — первыми).</summary>
    public IReadOnlyList<TrialArchiveEntry> Archive() => TrialArchive.List(Root);

    /// <summary>Файлы испытаний «в процессе», оставшиеся после аварийного завершения программы (при запуске ПО).</summary>
    public IReadOnlyList<string> RecoverCrashed()
    {
        // файл идущего сейчас испытания не восстанавливается
        var inWork = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The running trial's file is excluded by full path, compared case-insensitively, so
        // recovery never finishes a file that is still being written.
        var run = Current;
        if (run is { Status: TrialRunStatus.Running } && run.FilePath is { } path)
            inWork.Add(Path.GetFullPath(path));
        // Every file that FinishAll returns gets its own warning in the journal; the list is also
        // returned to the caller.
        var recovered = TrialFileRecovery.FinishAll(Root, inWork);
        foreach (var file in recovered)
            runtime.Journal.Add(JournalLevel.Warning, "Испытания",
                "Файл испытания, оставшийся после аварийного завершения программы, восстановлен: " + Path.GetFileName(file) + ".");
        return recovered;
    }

    // ---------------- доступность группы ----------------

    /// <summary>Возможности группы (от них предложения подбираются по режиму).</summary>
    public static GroupCapabilities Capabilities(GroupController group)
    {
        // Limits take the smaller of what the group can still switch on and the settings cap. For
        // example, AvailableW 120000 becomes 120 kW, and with MaxSetpointKw 100 the result is 100.
        // A reactive limit is 0 when the group has no load of that kind.
        var state = group.State;
        var settings = group.Settings;
        var meters = group.Measurement.Meters;
        // The reference meter falls back to the first meter; with no meters it is null, and the
        // THD and refresh flags become false.
        var reference = group.Measurement.Compute().Reference ?? meters.FirstOrDefault();
        var directCurrent = group.Measurement.IsDirectCurrent;
        string? problem = null;
        // For AC groups the step voltage and its problem both stay null.
        double? stepVoltage = directCurrent ? DcStepVoltage(group, out problem) : null;
        var capabilities = new GroupCapabilities
        {
            MaxActiveKw = Math.Min(state.AvailableW / 1000d, settings.MaxSetpointKw),
            MaxInductiveKvar = group.Has(LoadKind.Inductive) ? Math.Min(state.AvailableInductiveVar / 1000d, settings.MaxReactiveKvar(LoadKind.Inductive)) : 0,
            MaxCapacitiveKvar = group.Has(LoadKind.Capacitive) ? Math.Min(state.AvailableCapacitiveVar / 1000d, settings.MaxReactiveKvar(LoadKind.Capacitive)) : 0,
            HasFastBlock = meters.Count > 0 && (directCurrent || meters.All(meter => meter.Meter.Type.Fast is not null)),
            DirectCurrent = directCurrent,
            StepVoltageV = stepVoltage,
            StepVoltageProblem = problem,
            HasThd = reference?.Meter.HasThd ?? false,
            HasRefreshCounter = reference?.Meter.HasRefresh ?? false,
            RemoteControl = state.Members.All(member => StateTexts.IsRemote(member.Mode)),
            AutoMode = state.IsAutoMode || state.Members.Any(member => member.Data?.Auto?.IsOn ?? false),
            ControlBlocked = state.CanControl ? state.BlockingAlarm is { } alarm ? "Активна " + alarm + " — испытание прервалось бы сразу." : null : state.BlockReason,
            Achievable = (kw, kvar, character) =>
            {
                // Capacitive reactive power is sent as a negative value, and kW/kvar are rounded
                // to whole W/var. For example, 12.5 kW with 3 kvar capacitive becomes
                // LoadTarget(12500, -3000). The answer is the previewed active power in kW, or
                // null when the preview gives none.
                var preview = group.Preview(new LoadTarget(
                    (long)Math.Round(kw * 1000d),
                    (long)Math.Round((character == LoadKind.Capacitive ? -kvar : kvar) * 1000d)));
                return preview?.ActiveW is { } activeW ? activeW / 1000d : null;
            }
        };
        return capabilities;
    }

    /// <summary>Напряжение ступеней группы постоянного тока: одно на все вводы группы, иначе null и причина в <paramref name="problem"/>.</summary>
    public static double? DcStepVoltage(GroupController group, out string? problem)
    {
        // Each input is counted once even when several members share it, and only its first rated
        // voltage is compared.
        problem = null;
        var inputs = group.Members.Select(member => member.Input).Distinct().ToList();
        if (inputs.Any(input => input.RatedVoltages.Count == 0))
        {
            problem = "У ввода группы не задано номинальное напряжение ступеней — нагрузку по току не подобрать (конфигуратор: ввод, «Номинальное напряжение»).";
            return null;
        }
        // For example, inputs rated 220 and 220 give 220. Inputs rated 220 and 110 give null, with
        // both values listed in the problem text. Equality is exact double comparison.
        var voltages = inputs.Select(input => input.RatedVoltages[0]).Distinct().ToList();
        if (voltages.Count == 1) return voltages[0];
        problem = "Ступени вводов группы рассчитаны на разные напряжения (" +
                  string.Join(", ", voltages.Select(voltage => TrialText.Number(voltage, 3))) +
                  " В) — источник постоянного тока испытывается на группе с одним напряжением ступеней.";
        return null;
    }

    // ---------------- предполётный контроль ----------------

    /// <summary>Начало сообщения о нагрузке, оставшейся на группе перед испытанием.</summary>
    public const string LoadOnPrefix = "Перед испытанием снимите нагрузку группы";

    /// <summary>Не указано питание вентиляторов нагрузочного комплекса.</summary>
    public const string FanSupplyMissing = "Укажите, откуда питаются вентиляторы нагрузочного комплекса.";

    /// <summary>Не подтверждено отключение зарядного устройства от батареи.</summary>
    public const string ChargerMissing = "Подтвердите, что зарядное устройство отключено от батареи: иначе оно подзаряжает её во время разряда и ёмкость получается завышенной.";

    /// <summary>Свободное место на диске архива, МБ, меньше которого испытание не запускается.</summary>
    public const long MinFreeMb = 50;

    /// <summary>Свободное место на диске архива, МБ, меньше которого выдаётся предупреждение.</summary>
    public const long LowFreeMb = 500;

    /// <summary>Допустимое отклонение напряжения или частоты холостого хода от паспорта (доля).</summary>
    public const double IdleMismatch = 0.10;

    /// <summary>Допустимое занижение напряжения батареи относительно номинального (доля).</summary>
    public const double BatteryVoltageMismatch = 0.15;

    /// <summary>Допустимое превышение напряжения батареи над номинальным (доля).</summary>
    public const double BatteryVoltageMismatchHigh = 0.25;

    /// <summary>
    /// Issues created with `true` are the ones whose texts say the trial cannot go ahead; the
    /// others are warnings. A missing group returns at once, but a running trial is only recorded,
    /// so later checks still add their issues.
    /// </summary>
    public TrialPreflightResult Check(TrialRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var group = runtime.Groups.Find(request.GroupId);
        var result = new TrialPreflightResult();
        if (group is null)
        {
            result.Issues.Add(new PreflightIssue(true, "Группа не найдена в активном профиле групп."));
            return result;
        }
        if (IsRunning) result.Issues.Add(new PreflightIssue(true, "Уже идёт испытание — одновременно возможно только одно."));
        result.Issues.AddRange(GroupIssues(group));

        // A disk-space issue may be blocking or only a warning; see DiskSpaceIssue.
        if (DiskSpaceIssue(Root) is { } space) result.Issues.Add(space);

        if (!string.IsNullOrWhiteSpace(request.ProtocolNumber))
        {
            // The index part is stripped before the archive lookup, and only this year's numbers
            // are compared. A duplicate is a warning, not a block.
            var number = ProtocolNumbers.WithoutIndex(request.ProtocolNumber);
            if (TrialArchive.NumberTaken(Root, number, runtime.Clock.GetLocalNow().Year))
                result.Issues.Add(new PreflightIssue(false, "Номер испытания «" + number + "» уже есть в архиве испытаний — у двух испытаний был бы один номер протокола."));
        }

        if (request.FanSupply is null)
            result.Issues.Add(new PreflightIssue(true, FanSupplyMissing));
        else if (request.FanSupply == FanSupply.TestedSource)
            result.Issues.Add(new PreflightIssue(false, "Вентиляторы нагрузочного комплекса питаются от испытуемого источника: их мощность входит в измеренную нагрузку — на холостом ходу установка нагружена вентиляторами, переходы «→ 0 %» — не до нуля. В протоколе будет указана фактическая нагрузка таких режимов."));

        if (request.Passport.IsBattery && !request.ChargerDisconnected)
            result.Issues.Add(new PreflightIssue(true, ChargerMissing));

        // The plan, passport and power-correction checks run only once the basic checks allow a
        // start; otherwise the result carries no plan.
        if (!result.CanStart) return result;

        var alpha = CorrectionAlpha(request, out var alphaProblem);
        // The plan is checked against the group's current capabilities and today's local date,
        // with the correction coefficient from CorrectionAlpha.
        var plan = TrialPreflight.Check(request.Program, request.Norms, request.Passport, Capabilities(group), request.Equipment,
            DateOnly.FromDateTime(runtime.Clock.GetLocalNow().DateTime), alpha, request.ConditionsStart, request.BatteryTemperatureC);
        result.Issues.AddRange(PassportProblems(request.Passport, group));
        result.Issues.AddRange(plan.Issues);
        result.Plan.AddRange(plan.Plan);
        // A failed power-correction calculation is reported only as a warning, with its reason
        // appended.
        if (alphaProblem is not null) result.Issues.Add(new PreflightIssue(false, "Пересчёт мощности: " + alphaProblem));
        return result;
    }

    /// <summary>Группа: измерители, нагрузка оборудования, каналы модулей.</summary>
    public static IEnumerable<PreflightIssue> GroupIssues(GroupController group)
    {
        // This is an iterator, so the group state is read when the caller enumerates it, not when
        // the method is called.
        if (group.Measurement.Meters.Count == 0)
            yield return new PreflightIssue(true, "Группе не назначены измерители — испытание невозможно.");
        foreach (var meter in group.Measurement.Meters)
            if (meter.Device.State.CanUseData && (meter.ReadingOf(meter.Device.State)?.IsStale ?? false))
                yield return new PreflightIssue(true, "Измеритель «" + meter.Meter.Name + "» не обновляет показания — проверьте связь ПЛК с прибором.");
        var state = group.State;
        // Any installed active power, or any reactive power of either sign, blocks the start. For
        // example, InstalledW 15300 and InstalledVar -4200 are shown as 15.3 кВт and 4.2 квар; the
        // sign of the reactive power is dropped by Math.Abs.
        if (state.InstalledW > 0 || state.InstalledVar != 0)
        {
            var what = TrialText.Number(state.InstalledW / 1000d, 1) + " кВт";
            if (state.InstalledVar != 0) what += ", " + TrialText.Number(Math.Abs(state.InstalledVar) / 1000d, 1) + " квар";
            yield return new PreflightIssue(true, LoadOnPrefix + " (сейчас включено " + what + ").");
        }

        foreach (var problem in ControlPortProblems(group))
            yield return new PreflightIssue(true, problem);
    }

    /// <summary>Место на диске около файла испытания: меньше — «испытание не запускается», немного — только предупреждение.</summary>
    public static PreflightIssue? DiskSpaceIssue(string folder)
    {
        long freeMb;
        string drive;
        try
        {
            // сетевой путь не проверяется
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // A rootless path or a UNC share gets no check and no issue.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            var info = new DriveInfo(root);
            // Integer division truncates. 52,428,799 bytes is 49 MB and blocks the start. Below
            // 500 MB only a warning is given, and from 500 MB up there is no issue.
            freeMb = info.AvailableFreeSpace / (1024 * 1024);
            // The trailing backslash is trimmed for the message, so "C:\" is shown as "C:".
            drive = info.Name.TrimEnd('\\');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Errors while getting drive information return no issue, so the start is not blocked
            // by them.
            return null;    // не узнали место — не запрещаем запуск
        }
        if (freeMb < MinFreeMb)
            return new PreflightIssue(true,
                $"На диске {drive} (архив испытаний) свободно {freeMb} МБ — испытание не запускается: файл испытания может не записаться.");
        if (freeMb < LowFreeMb)
            return new PreflightIssue(false,
                $"На диске {drive} (архив испытаний) свободно {freeMb} МБ — освободите место перед долгим испытанием.");
        return null;
    }

    /// <summary>Сверка паспорта с фактом: номинал группы, напряжение и частота в показаниях группы.</summary>
    public static IReadOnlyList<PreflightIssue> PassportProblems(GensetPassport passport, GroupController group)
    {
        var issues = new List<PreflightIssue>();
        var measurement = group.Measurement.Compute();
        if (passport.IsBattery)
        {
            // Every battery check needs a measured, positive, finite Udc and a positive rated
            // voltage; without them the battery branch reports nothing.
            if (measurement.HasData && measurement.Sec1[Quantity.Udc] is { } batteryVoltage
                && batteryVoltage > 0 && double.IsFinite(batteryVoltage) && passport.RatedVoltageV > 0)
            {
                // The band is asymmetric. With rated 220 V, 180 V gives about -0.18 and is
                // blocked. 270 V gives about +0.23 and passes. 280 V gives about +0.27 and is
                // blocked.
                var deviation = batteryVoltage / passport.RatedVoltageV - 1d;
                if (deviation < -BatteryVoltageMismatch || deviation > BatteryVoltageMismatchHigh)
                    issues.Add(new PreflightIssue(true,
                        $"Напряжение батареи сейчас {TrialText.Number(batteryVoltage, 1)} В {(deviation < 0 ? "ниже" : "выше")} номинального {TrialText.Number(passport.RatedVoltageV, 1)} В ({passport.CellCount} эл. × {TrialText.Number(passport.CellVoltageV, 2)} В) больше чем на {(deviation < 0 ? "15" : "25")} % — проверьте " +
                        "число и напряжение элементов в паспорте."));
                else if (batteryVoltage <= passport.EndVoltageV)
                    issues.Add(new PreflightIssue(true,
                        $"Напряжение батареи {TrialText.Number(batteryVoltage, 1)} В — не выше конечного {TrialText.Number(passport.EndVoltageV, 1)} В: " +
                        "батарея разряжена, зарядите её перед контрольным разрядом."));
            }
            // Battery and DC-source passports return here, so the AC power, voltage and frequency
            // checks never apply to them.
            return issues;
        }
        if (passport.IsDcSource)
        {
            // A DC source is compared with its setpoint voltage, not its rated voltage, using the
            // same 10 % band as the AC idle checks.
            if (measurement.HasData && measurement.Sec1[Quantity.Udc] is { } sourceVoltage
                && sourceVoltage > 0 && double.IsFinite(sourceVoltage) && Math.Abs(sourceVoltage / passport.SetpointVoltageV - 1d) > IdleMismatch)
                issues.Add(new PreflightIssue(true,
                    $"Напряжение сейчас {TrialText.Number(sourceVoltage, 1)} В отличается от уставки источника {TrialText.Number(passport.SetpointVoltageV, 2)} В больше чем на 10 % — проверьте U ном и уставку в паспорте."));
            return issues;
        }
        var groupKw = group.NominalW / 1000d;
        // Rated power within 0.5 % of the group nominal only gives a warning. For example, a 100
        // kW group and 100.4 kW in the passport differ by 0.4, which is within 0.5.
        if (passport.RatedPowerKw > 0 && groupKw > 0 && Math.Abs(passport.RatedPowerKw - groupKw) <= groupKw * 0.005)
            issues.Add(new PreflightIssue(false,
                "P ном установки равна номиналу группы нагрузки (" + TrialText.Number(groupKw, 1) + " кВт) — проверьте по паспорту установки."));
        // The power check needs no readings; the voltage and frequency checks that follow do.
        if (!measurement.HasData) return issues;
        // линейные напряжения; нет их — фазные
        var stepVoltages = new[] { measurement.Sec1[Quantity.Uab], measurement.Sec1[Quantity.Ubc], measurement.Sec1[Quantity.Uca] }
            .Where(value => value is > 0 && double.IsFinite(value!.Value)).Select(value => value!.Value).ToArray();
        // Phase voltages are used only when none of the three line voltages is positive and
        // finite.
        if (stepVoltages.Length == 0)
            stepVoltages = new[] { measurement.Sec1[Quantity.Ua], measurement.Sec1[Quantity.Ub], measurement.Sec1[Quantity.Uc] }
                .Where(value => value is > 0 && double.IsFinite(value!.Value)).Select(value => value!.Value).ToArray();
        // The average of the usable values is compared. For example, line voltages of 398, 400 and
        // 402 average to 400; against a rated 230 the ratio is about 1.74, well past 10 %, and the
        // start is blocked.
        if (stepVoltages.Length > 0 && passport.RatedVoltageV > 0 && Math.Abs(stepVoltages.Average() / passport.RatedVoltageV - 1d) > IdleMismatch)
            issues.Add(new PreflightIssue(true,
                $"Напряжение сейчас {TrialText.Number(stepVoltages.Average(), 0)} В отличается от U ном паспорта {TrialText.Number(passport.RatedVoltageV, 3)} В больше чем на 10 % — проверьте U ном установки."));
        // For example, 44.9 Hz against a rated 50 Hz deviates by about 10.2 % and blocks the
        // start.
        if (measurement.Sec1.F is { } frequency && double.IsFinite(frequency) && frequency > 0 && passport.RatedFrequencyHz > 0
            && Math.Abs(frequency / passport.RatedFrequencyHz - 1d) > IdleMismatch)
            issues.Add(new PreflightIssue(true,
                $"Частота сейчас {TrialText.Number(frequency, 2)} Гц отличается от f ном паспорта {TrialText.Number(passport.RatedFrequencyHz, 3)} Гц больше чем на 10 % — проверьте f ном установки."));
        return issues;
    }

    /// <summary>Модули испытуемой группы без порта управления или под управлением другой программы.</summary>
    public static IReadOnlyList<string> ControlPortProblems(GroupController group)
    {
        var problems = new List<string>();
        // Each physical module is checked once even when it serves several members, so it gives at
        // most one message: a missing port takes priority over observer role.
        foreach (var device in group.Members.Select(member => member.Device).Distinct())
        {
            if (device.Device.Type.Ports is null)
                problems.Add($"Испытания на группе «{group.Name}» недоступны: у модуля «{device.Device.DisplayName}» нет порта управления. " +
                             "Требуется доработка ПО ПЛК — обратитесь к производителю.");
            else if (device.State.Role == ConnectionRole.Observer)
                problems.Add("Модулем «" + device.Device.DisplayName + "» управляет другая программа — испытание возможно после «Взять управление».");
        }
        return problems;
    }

    // ---------------- запуск ----------------

    /// <summary>Запустить испытание: проверка, файл испытания до первой команды, затем выполнение программы.</summary>
    public TrialRun Start(TrialRequest request)
    {
        // RunChanged is raised after StartLocked has released `sync`, so handlers run without
        // holding the service lock.
        ArgumentNullException.ThrowIfNull(request);
        var started = StartLocked(request);
        RunChanged?.Invoke(started);
        return started;
    }

    private TrialRun StartLocked(TrialRequest request)
    {
        lock (sync)
        {
            // Checking again inside the lock makes the running-trial check and the assignment of
            // `current` one step against other Start calls. The nested locks in Check and Current
            // work because Monitor locks are re-entrant on the same thread.
            var result = Check(request);
            if (!result.CanStart) throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors));
            // Check has already reported a missing group as a blocking issue, so a group is
            // expected here.
            var group = runtime.Groups.Find(request.GroupId)!;
            var now = runtime.Clock.GetLocalNow();
            // An operator-supplied number loses its index; with no number, the next free number
            // for the year of `now` is taken.
            var number = string.IsNullOrWhiteSpace(request.ProtocolNumber) ? NextProtocolNumber(now) : ProtocolNumbers.WithoutIndex(request.ProtocolNumber);
            // An interruption set in the request overrides the program's. Compensation not set by
            // either is taken from the group's CompensateLostSteps setting.
            var interruption = (request.Interruption ?? request.Program.Interruption).Normalized();
            interruption.Compensation ??= group.Settings.CompensateLostSteps;
            var description = new TrialDescription
            {
                AppVersion = options.Application ?? string.Empty,
                Started = now,
                ProtocolNumber = number,
                SiteName = runtime.Model.Title,
                ConfigurationFingerprint = options.Fingerprint ?? string.Empty,
                TrialId = Guid.NewGuid(),
                Workstation = options.Demo ? "Демо-версия" : Workstation.Subject,
                Modules = group.Members.Select(member => member.Device).Distinct().Select(device => new TrialModule
                {
                    Name = device.Device.Name,
                    Serial = device.Device.Serial,
                    ProfileIde = device.Device.Profile.IdeText,
                    ProfileVersion = device.Device.Profile.Version,
                    ProfileFingerprint = device.Device.Profile.Fingerprint,
                    ControlPort = device.Device.Type.Ports is not null && device.State.Role == ConnectionRole.Control
                }).ToList(),
                GroupName = group.Name,
                Sources = group.Members.Select(member => member.Title).Concat(group.Measurement.Meters.Select(meter => meter.Title)).ToList(),
                RefreshCounted = (group.Measurement.Compute().Reference ?? group.Measurement.Meters.FirstOrDefault())?.Meter.HasRefresh ?? false,
                Demo = options.Demo ? true : null,
                Customer = Trim(request.Customer),
                Place = Trim(request.Place),
                TestKind = Trim(request.TestKind),
                TestPurpose = Trim(request.TestPurpose),
                FanSupply = request.FanSupply,
                Requisites = CurrentRequisites(),
                Passport = request.Passport.Clone(),
                DcStepVoltageV = request.Passport.IsDirectCurrent ? DcStepVoltage(group, out _) : null,
                ChargerDisconnected = request.Passport.IsBattery ? request.ChargerDisconnected : null,
                BatteryTemperatureC = request.Passport.IsBattery ? request.BatteryTemperatureC : null,
                CellVoltagesBefore = request.Passport.IsBattery && CellVoltages.Any(request.CellVoltagesBefore) ? request.CellVoltagesBefore.ToList() : null,
                PriorDroop = request.Norms.Method == TransientMethod.Gost31540 ? TrialArchive.FindDroop(Root, request.Passport, now, PriorDroopAge) : null,
                Program = request.Program.Clone(),
                Norms = request.Norms.Clone(),
                Interruption = interruption,
                UseCorrectedRating = request.Program.Steps.Any(step => step.LevelUnit == LevelUnit.RatedCorrected),
                ConditionsStart = request.ConditionsStart?.Clone(),
                Equipment = request.Equipment.Select(item => item.Clone()).ToList(),
                Tester = request.Tester?.Clone(),
                CustomerRepresentative = request.CustomerRepresentative?.Clone(),
                Warnings = result.Warnings.ToList(),
                Notes = Trim(request.Notes)
            };
            // The trial file is created with the full description before the run exists, so the
            // record is on disk before run.Start issues any command.
            var path = TrialArchive.BasePath(Root, number, request.Passport.Name, now);
            var file = TrialFileWriter.Create(path, description);
            var run = new TrialRun(group, group.Members, description, result.Plan, file, options.Timing, runtime.Journal, runtime.Archive, logger, runtime.Pipeline, runtime.Clock);
            // `current` is set and Changed is subscribed before run.Start, so no status change of
            // the run can be missed by OnRunChanged.
            current = run;
            run.Changed += OnRunChanged;
            // The directory file is written only when Remember reports that it added something
            // from this description.
            if (directory.Remember(description)) Save(options.DirectoryFile, directory, "справочников испытаний");
            // способ питания вентиляторов запоминается как настройка рабочего места для следующего запуска
            if (settings.FanSupply != request.FanSupply)
            {
                // The new setting goes into a normalized clone that replaces the field; the
                // previous instance is never changed.
                var updated = settings.Clone();
                updated.FanSupply = request.FanSupply;
                settings = updated.Normalized();
                Save(options.SettingsFile, settings, "настроек испытаний");
            }
            runtime.Journal.Add(JournalLevel.Action, group.Name,
                $"Оператор: испытание начато — программа «{description.Program.Name}», установка «{description.Passport.Name}», " +
                $"протокол № {number}.", SourceRef.Group(group.Id).ToString());
            run.Start();
            return run;
        }
    }

    // ---------------- завершение работы ----------------

    /// <summary>Остановить идущее испытание при закрытии программы: ждать до 2 минут, затем прервать срочно.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only a running trial is stopped. Disposal waits up to 2 minutes for a normal stop, then
        // calls DropNow and waits up to 20 seconds more. It returns after that even if the run has
        // still not completed.
        var run = Current;
        if (run is { Status: TrialRunStatus.Running })
        {
            run.Stop(false, "программа закрыта");
            if (await Task.WhenAny(run.Completion, Task.Delay(TimeSpan.FromMinutes(2))).ConfigureAwait(false) != run.Completion)
            {
                run.DropNow();
                await Task.WhenAny(run.Completion, Task.Delay(TimeSpan.FromSeconds(20))).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Испытание закончилось: нагрузка на недоступных модулях запоминается для снятия.</summary>
    private void OnRunChanged(TrialRun run)
    {
        // Only the Finished status is handled here; RunChanged is also raised from Start when a
        // run begins.
        if (run.Status != TrialRunStatus.Finished) return;
        // SetPending runs before RunChanged, so handlers of that event already see PendingUnload.
        if (run.UnreachableModules.Count > 0) SetPending(run);
        RunChanged?.Invoke(run);
    }

    // ---------------- нагрузка прерванного испытания ----------------

    /// <summary>Наибольшая давность испытания в архиве, чей провал напряжения берётся как предыдущий.</summary>
    public static readonly TimeSpan PriorDroopAge = TimeSpan.FromDays(30);

    /// <summary>Нагрузка прерванного испытания, которую надо снять; null — снимать больше нечего.</summary>
    public TrialPendingUnload? PendingUnload
    {
        get { lock (sync) { return pendingUnload; } }
    }

    /// <summary>Нагрузка прерванного испытания или её состояние изменилось (или снята).</summary>
    public event Action? PendingUnloadChanged;

    /// <summary>Снять нагрузку прерванного испытания по команде оператора.</summary>
    public async Task<bool> UnloadPendingAsync()
    {
        // Returns false when nothing is pending or when the unload throws; a true result means the
        // target 0/0 was applied and the pending state was cleared.
        GroupController? group;
        lock (sync) group = pendingGroup;
        return group is not null && await UnloadPendingCoreAsync(group, automatic: false).ConfigureAwait(false);
    }

    /// <summary>Помнит нагрузку прерванного испытания и вправе её снять.</summary>
    private void SetPending(TrialRun run)
    {
        // Device ids are turned into display names before locking; an id the runtime cannot find
        // is shown as the id itself.
        var group = run.Group;
        var missing = run.UnreachableModules
            .Select(id => runtime.FindDevice(id)?.Device.DisplayName ?? id).ToList();
        lock (sync)
        {
            // Only one group is watched at a time: a new pending unload unsubscribes the previous
            // group first.
            if (pendingGroup is { } previous) previous.StateChanged -= OnPendingGroupChanged;
            pendingGroup = group;
            pendingUnload = new TrialPendingUnload(group.Id, group.Name, run.UnreachableModules.ToArray(), missing,
                run.Description.Passport.IsDirectCurrent, false, runtime.Clock.GetLocalNow());
        }
        group.StateChanged += OnPendingGroupChanged;
        RaisePendingChanged();
        // Evaluated once right away, so a group that is already reachable is handled without
        // waiting for its next state change.
        OnPendingGroupChanged(group);
    }

    /// <summary>Связь: все модули доступны и нагрузка прерванного испытания ещё на группе — снять (вправе один запуск за раз).</summary>
    private void OnPendingGroupChanged(GroupController group)
    {
        TrialPendingUnload? pending;
        lock (sync) pending = pendingUnload;
        // Ignores notices from other groups and any notice that arrives after the pending state
        // was cleared.
        if (pending is null || pending.GroupId != group.Id) return;
        var state = group.State;
        // Every module of the interrupted test must have data in the group state at hand, which
        // the installed load below comes from too: a device's own state can be a poll ahead of
        // it, so a state computed before the link was back would read as unloaded. A module no
        // longer in the group counts as unreachable.
        var reachable = pending.Modules.All(id => state.Members.Any(member => member.Connected && member.Data is not null
            && member.Input.Device.Device.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
        if (!reachable)
        {
            // Reachable is set back to false only when it was true, so repeated disconnected
            // states raise PendingUnloadChanged once.
            if (pending.Reachable) Replace(pending with { Reachable = false });
            return;
        }
        // With every module reachable and no installed load left, nothing is sent: a journal note
        // is written and the pending state is cleared.
        if (state.InstalledW == 0 && state.InstalledVar == 0)
        {
            runtime.Journal.Add(JournalLevel.Info, group.Name, "Связь с модулями восстановлена: нагрузки прерванного испытания на них нет.",
                SourceRef.Group(group.Id).ToString());
            ClearPending();
            return;
        }
        if (pending.Automatic)
        {
            // Only the caller that changes the flag from 0 to 1 starts an unload; other state
            // changes during that unload return here. The task is not awaited, so its outcome is
            // known only through the journal and the pending state.
            if (Interlocked.Exchange(ref unloadingPending, 1) == 0) _ = UnloadPendingCoreAsync(group, automatic: true);
            return;
        }
        // In the non-automatic case the group only becomes marked as reachable, so the operator
        // can call UnloadPendingAsync.
        if (!pending.Reachable) Replace(pending with { Reachable = true });
    }

    private async Task<bool> UnloadPendingCoreAsync(GroupController group, bool automatic)
    {
        try
        {
            // Target 0/0 removes both active and reactive load; the source label tells an
            // automatic unload from an operator command.
            await group.ApplyTargetAsync(new LoadTarget(0, 0), automatic ? "испытание" : "оператор")
                .ConfigureAwait(false);
            runtime.Journal.Add(automatic ? JournalLevel.Alarm : JournalLevel.Action, group.Name,
                automatic ? "Связь восстановлена — нагрузка прерванного испытания снята." : "Оператор: нагрузка прерванного испытания снята.",
                SourceRef.Group(group.Id).ToString());
            ClearPending();
            return true;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Нагрузку прерванного испытания снять не удалось");
            runtime.Journal.Add(JournalLevel.Alarm, group.Name, "Нагрузку прерванного испытания снять не удалось: " + exception.Message,
                SourceRef.Group(group.Id).ToString());
            return false;
        }
        finally
        {
            // The flag is always reset, whether the unload worked or failed, so the next
            // qualifying state change can start another attempt.
            Interlocked.Exchange(ref unloadingPending, 0);
        }
    }

    /// <summary>Заменить сведения о нагрузке прерванного испытания, если они всё ещё о той же группе.</summary>
    private void Replace(TrialPendingUnload next)
    {
        lock (sync)
        {
            // Guards against a race: between reading `pendingUnload` and calling Replace, the
            // state may have been cleared or moved to another group.
            if (pendingUnload is null || pendingUnload.GroupId != next.GroupId) return;
            pendingUnload = next;
        }
        RaisePendingChanged();
    }

    /// <summary>
    /// Clearing twice is harmless: the second call finds nothing pending and raises no event. The
    /// group is unsubscribed outside the lock.
    /// </summary>
    private void ClearPending()
    {
        GroupController? group;
        lock (sync)
        {
            if (pendingUnload is null) return;
            group = pendingGroup;
            pendingGroup = null;
            pendingUnload = null;
        }
        if (group is not null) group.StateChanged -= OnPendingGroupChanged;
        RaisePendingChanged();
    }

    private void RaisePendingChanged()
    {
        // A handler exception is logged and not passed on, so it cannot break the state-change or
        // unload path that raised the event.
        try { PendingUnloadChanged?.Invoke(); } catch (Exception exception) { logger.LogError(exception, "Ошибка обработчика нагрузки прерванного испытания"); }
    }

    // ---------------- вспомогательное ----------------

    private static double? CorrectionAlpha(TrialRequest request, out string? problem)
    {
        // Returns null, with no problem, unless the program has a step in corrected rated kW, the
        // passport uses a correction method other than None, and start conditions are given.
        problem = null;
        // коэффициент нужен только ступеням в пересчитанных киловаттах
        var hasCorrectedSteps = request.Program.Steps.Any(step => step.LevelUnit == LevelUnit.RatedCorrected);
        if (!hasCorrectedSteps || request.Passport.PowerCorrection is not { Method: not PowerCorrectionMethod.None } || request.ConditionsStart is null)
            return null;
        return PowerCorrection.Compute(request.Passport, request.ConditionsStart, null, 0, out problem)?.Alpha;
    }

    /// <summary>
    /// Whitespace-only or null text becomes null; other text loses its outer spaces, so "  text  "
    /// becomes "text".
    /// </summary>
    private static string? Trim(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Реквизиты организации для титула протокола с логотипом не больше 2 МБ.</summary>
    private TrialRequisites? CurrentRequisites()
    {
        // Reads through the Settings property, so it works on a copy taken under the lock.
        var s = Settings;
        // Returns null when there are neither requisites nor a logo path; a logo path alone still
        // produces requisites with empty text fields.
        if (!s.HasRequisites && string.IsNullOrWhiteSpace(s.LogoFile)) return null;
        var requisites = new TrialRequisites { Organization = s.Organization, Address = s.Address, Details = s.Details };
        if (!string.IsNullOrWhiteSpace(s.LogoFile))
        {
            try
            {
                var file = new FileInfo(s.LogoFile);
                // The limit is 2,097,152 bytes inclusive; a larger logo, or one that cannot be
                // read, is left out and only logged, and the text requisites are still returned.
                if (file.Length <= 2 * 1024 * 1024) requisites.Logo = File.ReadAllBytes(s.LogoFile);
                else logger.LogWarning("Логотип {File} больше 2 МБ — в файл испытания не записан", s.LogoFile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                logger.LogWarning(exception, "Логотип {File} не прочитан — в файл испытания не записан", s.LogoFile);
            }
        }
        return requisites;
    }

    private T? Load<T>(string? path, string what) where T : class
    {
        // A null path means no file is configured; the caller then uses a default document.
        if (path is null) return null;
        try
        {
            var value = JsonStore.Read<T>(path, out _, out var recovery);
            // A recovery notice from JsonStore is journaled, and the value read is still returned.
            if (recovery is not null) runtime.Journal.Add(JournalLevel.Warning, "Испытания", recovery);
            return value;
        }
        catch (InvalidDataException exception)
        {
            // A corrupt file is backed up before the default takes its place, and the copy's
            // location is written to the journal.
            var copy = JsonStore.Backup(path);
            runtime.Journal.Add(JournalLevel.Warning, "Испытания",
                $"Файл {what} повреждён: {exception.Message} Копия: {copy}.");
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures are only logged, not journaled. Any exception type not caught here
            // propagates out of the constructor.
            logger.LogError(exception, "Не удалось прочитать файл {What}", what);
            return null;
        }
    }

    private void Save<T>(string? path, T value, string what)
    {
        // With no path nothing is written, but callers have already replaced the in-memory value.
        if (path is null) return;
        try { JsonStore.Write(path, value); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Write failures are logged and journaled but not thrown, so a save never interrupts a
            // start or a settings change.
            logger.LogError(exception, "Не удалось сохранить файл {What}", what);
            runtime.Journal.Add(JournalLevel.Warning, "Испытания", "Не удалось сохранить файл " + what + ": " + exception.Message);
        }
    }
}
