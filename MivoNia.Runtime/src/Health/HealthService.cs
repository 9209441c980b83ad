using System.Collections.Concurrent;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Core.Configuration;
using MivoNia.Core.Health;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Health;

/// <summary>Оценивает фактическую мощность ступеней по измерениям при их переключении и ведет статистику включений и неисправностей.</summary>
public sealed class HealthService : IAsyncDisposable
{
    /// <summary>Начало окна «до» относительно переключения.</summary>
    public static readonly TimeSpan BeforeFrom = TimeSpan.FromSeconds(4);

    /// <summary>Конец окна «до» относительно переключения.</summary>
    public static readonly TimeSpan BeforeTo = TimeSpan.FromSeconds(1);

    /// <summary>Начало окна «после» относительно переключения.</summary>
    public static readonly TimeSpan AfterFrom = TimeSpan.FromSeconds(2);

    /// <summary>Конец окна «после» относительно переключения.</summary>
    public static readonly TimeSpan AfterTo = TimeSpan.FromSeconds(5);

    /// <summary>Интервал без других переключений перед переключением.</summary>
    public static readonly TimeSpan QuietBefore = TimeSpan.FromSeconds(5);

    /// <summary>Интервал без других переключений после переключения.</summary>
    public static readonly TimeSpan QuietAfter = TimeSpan.FromSeconds(6);

    /// <summary>Наибольший допустимый пропуск между выборками данных.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMilliseconds(2500);

    /// <summary>Срок, по истечении которого ожидающее переключение обрабатывается без ожидания данных.</summary>
    public static readonly TimeSpan PendingExpiry = TimeSpan.FromSeconds(30);

    /// <summary>Переключения с интервалом не больше этого объединяются в одно сочетание.</summary>
    public static readonly TimeSpan ClusterGap = TimeSpan.FromSeconds(1.5);

    /// <summary>Интервал сохранения файла «Мощности ступеней».</summary>
    public static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(30);

    /// <summary>Наибольшее число уравнений, хранимых для группы.</summary>
    public const int MaxEquations = 10;

    /// <summary>Состояние, в котором нет данных.</summary>
    private static readonly DeviceRuntimeState NoData = new();

    /// <summary>Переключение ступени.</summary>
    /// <param name="Time">Время данных.</param>
    /// <param name="Input">Номер ввода.</param>
    /// <param name="Step">Номер ступени во вводе.</param>
    private sealed record StepEvent(DateTimeOffset Time, int Input, int Step);

    /// <summary>Переключение, ожидающее измерения.</summary>
    /// <param name="Health">Состояние устройства.</param>
    /// <param name="Input">Ввод управления.</param>
    /// <param name="Step">Номер ступени во вводе.</param>
    /// <param name="SwitchedOn">Ступень включилась.</param>
    /// <param name="Time">Время данных.</param>
    private sealed record PendingSwitch(
        DeviceHealth Health, InputControl Input, int Step, bool SwitchedOn, DateTimeOffset Time);

    /// <summary>Ступень устройства.</summary>
    private readonly record struct StepKey(IDeviceLink Device, int Input, int Step);

    /// <summary>Сведения об измерении сочетания ступеней.</summary>
    /// <param name="Time">Время измерения.</param>
    /// <param name="Voltage">Измеренное напряжение.</param>
    /// <param name="NominalVoltage">Номинальное напряжение ступеней.</param>
    /// <param name="Frequency">Частота в герцах.</param>
    /// <param name="Cluster">Переключения сочетания.</param>
    private sealed record CombinationInfo(
        DateTimeOffset Time, double Voltage, double NominalVoltage, double Frequency,
        IReadOnlyList<PendingSwitch> Cluster);

    /// <summary>Состояние ступеней одного устройства.</summary>
    private sealed class DeviceHealth
    {
        /// <summary>Создает состояние устройства.</summary>
        /// <param name="device">Устройство.</param>
        /// <param name="path">Путь к файлу или <see langword="null"/>.</param>
        /// <param name="document">Документ состояния ступеней.</param>
        /// <param name="now">Начало отсчета статистики новых ступеней.</param>
        public DeviceHealth(IDeviceLink device, string? path, HealthDocument document, DateTimeOffset now)
        {
            Device = device;
            Path = path;
            Document = document;
            since = now;
        }

        /// <summary>Устройство, к которому относятся данные.</summary>
        public IDeviceLink Device { get; }

        /// <summary>Путь к файлу. <see langword="null"/>, если файл не ведется.</summary>
        public string? Path { get; }

        /// <summary>Документ состояния ступеней.</summary>
        public HealthDocument Document { get; }

        /// <summary>Недавние переключения ступеней устройства.</summary>
        public List<StepEvent> RecentSteps { get; } = new();

        /// <summary>Недавние изменения состояния аппаратов модуля.</summary>
        public List<DateTimeOffset> RecentApparatus { get; } = new();

        /// <summary>Данные для записи были изменены после последнего сохранения в файл.</summary>
        public bool Dirty { get; set; }

        /// <summary>Последнее сохранение не удалось; предупреждение уже записано в журнал.</summary>
        public bool SaveFailed { get; set; }

        /// <summary>Находит или создает запись ступени; запись, не совпадающая с паспортом ступени, переносится в архивные.</summary>
        /// <param name="input">Ввод управления.</param>
        /// <param name="step">Номер ступени во вводе.</param>
        /// <returns>Статус ступени.</returns>
        public StepHealthRecord Record(LoadInputModel input, int step)
        {
            // Records are cached by input index and step. A later change of the passport for an
            // already cached step is therefore not seen until a new DeviceHealth is created.
            if (records.TryGetValue((input.Index, step), out var cached))
            {
                return cached;
            }

            var (section, number, kind, nominal) = Key(input, step);
            var record = Document.Find(input.Id, section, number);
            // A record is reused only when its kind and nominal still match the passport. A
            // mismatch moves it to the retired list.
            if (record == null || record.Kind != kind || record.Nominal != nominal)
            {
                if (record != null)
                {
                    // Ступень поменяла данные в паспорте: прежняя статистика к ней больше не относится.
                    Document.Steps.Remove(record);
                    Document.Retired.Add(record);
                    // The retired list keeps at most 200 records, dropping the oldest first.
                    if (Document.Retired.Count > 200)
                    {
                        Document.Retired.RemoveAt(0);
                    }
                }

                // When the passport returns to earlier values, the newest retired record with
                // those values is brought back, together with its statistics.
                record = Document.Retired.LastOrDefault(
                    item => item.Is(input.Id, section, number)
                        && item.Kind == kind && item.Nominal == nominal);
                if (record != null)
                {
                    Document.Retired.Remove(record);
                }
                else
                {
                    // A new record starts its statistics at the time this DeviceHealth was
                    // created.
                    record = new StepHealthRecord
                    {
                        Input = input.Id,
                        Section = section,
                        Step = number,
                        Kind = kind,
                        Nominal = nominal,
                        Since = since
                    };
                }

                Document.Steps.Add(record);
                Dirty = true;
            }

            records[(input.Index, step)] = record;
            return record;
        }

        /// <summary>Находит запись ступени, не изменяя документ.</summary>
        /// <param name="input">Ввод управления.</param>
        /// <param name="step">Номер ступени во вводе.</param>
        /// <returns>Статус ступени.</returns>
        public StepHealthRecord Peek(LoadInputModel input, int step)
        {
            if (records.TryGetValue((input.Index, step), out var cached))
            {
                return cached;
            }

            var (section, number, kind, nominal) = Key(input, step);
            var record = Document.Find(input.Id, section, number);
            // A record that is not in the document comes back as a fresh object that is neither
            // added nor cached, so viewing rows never changes the file.
            return record == null || record.Kind != kind || record.Nominal != nominal
                ? new StepHealthRecord { Input = input.Id, Section = section, Step = number, Kind = kind, Nominal = nominal, Since = since }
                : record;
        }

        /// <summary>Ключ записи ступени в документе.</summary>
        /// <param name="input">Ввод устройства.</param>
        /// <param name="step">Номер ступени во вводе.</param>
        /// <returns>Раздел, позиция, род и номинал.</returns>
        private static (string Section, int Number, string Kind, long Nominal) Key(LoadInputModel input, int step)
            => (input.SectionOf(step).Id, input.StepPosition(step),
                LoadKinds.ToKey(input.StepKinds[step]), input.StepNominals[step]);

        /// <summary>Помечает данные измененными и увеличивает версию.</summary>
        public void Touch()
        {
            Dirty = true;
            // Version is raised atomically and read with Volatile.Read in Version, so readers on
            // other threads see each change.
            Interlocked.Increment(ref Version);
        }

        /// <summary>Удаляет события старше горизонта.</summary>
        public void Trim(DateTimeOffset horizon)
        {
            RecentSteps.RemoveAll(item => item.Time < horizon);
            RecentApparatus.RemoveAll(time => time < horizon);
        }

        /// <summary>Начало отсчета статистики новых ступеней.</summary>
        private DateTimeOffset since;

        /// <summary>Найденные записи по номеру ввода и ступени.</summary>
        private readonly Dictionary<(int Input, int Step), StepHealthRecord> records = new();

        /// <summary>Синхронный доступ к данным прибора.</summary>
        public readonly object Sync = new();

        /// <summary>Версия данных; увеличивается при каждом изменении.</summary>
        public int Version;
    }

    private readonly StatePipeline pipeline;

    private readonly GroupManager groups;

    private readonly EventJournal journal;

    private readonly ILogger logger;

    private readonly TimeProvider clock;

    private readonly IDisposable subscription;

    private readonly Timer saveTimer;

    private int disposed;

    /// <summary>Ступени со сброшенной статистикой, которые нужно убрать из ожидания и уравнений.</summary>
    private readonly ConcurrentQueue<StepKey> forgotten = new();

    /// <summary>Состояние по устройству.</summary>
    private readonly Dictionary<IDeviceLink, DeviceHealth> devices = new();

    /// <summary>Вводы управления по устройству и номеру ввода.</summary>
    private readonly Dictionary<(IDeviceLink Device, int Input), InputControl> inputs = new();

    /// <summary>Переключения, ожидающие измерения.</summary>
    private readonly List<PendingSwitch> pending = new();

    /// <summary>Уравнения для расчета, отдельно по каждой группе.</summary>
    private readonly Dictionary<string, List<HealthEquation<StepKey>>> equations = new(StringComparer.Ordinal);

    /// <summary>Синхронизация сохранения.</summary>
    private readonly object saveSync = new();

    /// <summary>Создает.</summary>
    /// <param name="deviceList">Подключенные устройства.</param>
    /// <param name="inputList">Вводы управления.</param>
    /// <param name="groups">Группы управления.</param>
    /// <param name="pipeline">Поток состояний устройств.</param>
    /// <param name="journal">Журнал событий.</param>
    /// <param name="archiveDirectory">Каталог архива или <see langword="null"/>, если файлы не ведутся.</param>
    /// <param name="clock">Источник времени.</param>
    /// <param name="logger">Журнал отладки.</param>
    internal HealthService(
        IReadOnlyList<IDeviceLink> deviceList, IReadOnlyList<InputControl> inputList,
        GroupManager groups, StatePipeline pipeline, EventJournal journal, string? archiveDirectory,
        TimeProvider clock, ILogger logger)
    {
        this.pipeline = pipeline;
        this.groups = groups;
        this.journal = journal;
        this.logger = logger;
        this.clock = clock;
        var archiveRoot = archiveDirectory == null ? null : Path.GetFullPath(archiveDirectory);
        foreach (var input in inputList)
        {
            // Inputs are keyed by device and input index. A later duplicate replaces the earlier
            // one.
            inputs[(input.Device, input.Input.Index)] = input;
        }

        foreach (var device in deviceList)
        {
            var serial = device.Device.Serial;
            // A file is kept only when an archive directory is given and the device has a
            // non-blank serial.
            var path = archiveRoot != null && !string.IsNullOrWhiteSpace(serial)
                ? Path.Combine(ArchiveAreas.ModuleRoot(archiveRoot, serial), "health.json")
                : null;
            devices[device] = new DeviceHealth(device, path, Load(device, path), clock.GetUtcNow());
        }

        subscription = pipeline.Subscribe(StatePipeline.HealthOrder, "мощность ступеней", OnUpdate);
        // The first timed save comes one interval after start-up, and then one every 30 s.
        saveTimer = new Timer(_ => Save(), null, SaveInterval, SaveInterval);
    }

    /// <summary>Текущая версия данных устройства.</summary>
    /// <param name="device">Устройство.</param>
    /// <returns>Версия.</returns>
    public int Version(IDeviceLink device)
        => devices.TryGetValue(device, out var health) ? Volatile.Read(ref health.Version) : 0;

    /// <summary>Возвращает путь к файлу состояния ступеней устройства.</summary>
    /// <param name="device">Устройство.</param>
    /// <returns>Путь или <see langword="null"/>, если файл не ведется.</returns>
    public string? FileOf(IDeviceLink device)
        => devices.TryGetValue(device, out var health) ? health.Path : null;

    /// <summary>Состояние всех ступеней устройства.</summary>
    /// <param name="device">Устройство.</param>
    /// <returns>Строки по ступеням.</returns>
    public IReadOnlyList<StepHealthView> Rows(IDeviceLink device)
    {
        if (!devices.TryGetValue(device, out var health))
        {
            return Array.Empty<StepHealthView>();
        }

        lock (health.Sync)
        {
            var rows = new List<StepHealthView>();
            foreach (var input in device.Device.Type.Inputs)
            {
                for (var step = 0; step < input.StepCount; step++)
                {
                    // Each row gets its own copy, so callers never hold the live record.
                    var record = Copy(health.Peek(input, step));
                    rows.Add(new StepHealthView(input, step, record, Summary(record, input, step)));
                }
            }

            return rows;
        }
    }

    /// <summary>Итог по ступени с учетом допусков ее раздела.</summary>
    /// <param name="record">Запись ступени.</param>
    /// <param name="input">Ввод управления.</param>
    /// <param name="step">Номер ступени во вводе.</param>
    /// <returns>Итог.</returns>
    private static StepHealthSummary Summary(StepHealthRecord record, LoadInputModel input, int step)
        => StepHealthSummary.Of(record, StepTolerance.Of(input.SectionOf(step)), input.StepElements[step]);

    /// <summary>Проверяет, можно ли измерять мощность ступеней ввода.</summary>
    /// <param name="input">Ввод управления.</param>
    /// <returns>Причина, по которой измерять нельзя, или <see langword="null"/>.</returns>
    public string? MeasureBlock(InputControl input)
    {
        var group = groups.FindByInput(input);
        if (group == null)
        {
            return "ввод не входит ни в одну группу управления";
        }

        // A group with meters whose measurement mode is None is reported the same way as a group
        // with no meters.
        return group.Measurement.Meters.Count == 0 || group.Measurement.Mode == MeasurementMode.None
            ? "у группы «" + group.Name + "» не назначены измерители"
            : null;
    }

    /// <summary>Выгружает состояние ступеней в CSV-файл.</summary>
    /// <param name="device">Устройство.</param>
    /// <param name="path">Путь к файлу.</param>
    public void ExportCsv(IDeviceLink device, string path)
    {
        var health = devices[device];
        HealthDocument snapshot;
        lock (health.Sync)
        {
            // The export works on a copy, so the file is written outside the lock. An unknown
            // device makes the indexer throw.
            snapshot = Clone(health.Document);
        }

        HealthCsv.Export(path, device.Device.Type, snapshot);
    }

    /// <summary>Сбрасывает статистику ступени.</summary>
    /// <param name="device">Устройство.</param>
    /// <param name="input">Ввод устройства.</param>
    /// <param name="step">Номер ступени во вводе.</param>
    /// <returns><see langword="true"/>, если было что сбрасывать.</returns>
    public bool ResetStep(IDeviceLink device, LoadInputModel input, int step)
    {
        if (!devices.TryGetValue(device, out var health))
        {
            return false;
        }

        string summary;
        lock (health.Sync)
        {
            // Record adds the step to the document if it is not there yet.
            var record = health.Record(input, step);
            if (record.Measurements.Count == 0 && record.SwitchOns == 0 && record.Faults == 0)
            {
                return false;
            }

            summary = $"измерений {record.Measurements.Count}, "
                    + $"включений {record.SwitchOns}, неисправностей {record.Faults}";
            record.Measurements.Clear();
            record.SwitchOns = 0;
            record.Faults = 0;
            record.LastFault = null;
            record.LastFaultText = null;
            // Moving Since forward makes Record discard any measurement timed before the reset.
            record.Since = clock.GetUtcNow();
            health.Touch();
        }

        // Pending switches and equations are changed only on the update path, so the reset step is
        // handed over through the queue. It is removed at the start of the next update.
        forgotten.Enqueue(new StepKey(device, input.Index, step));
        journal.Add(JournalLevel.Action, device.Device.Name,
            "Мощность ступеней: статистика — " + StepCaption(device, input, step)
            + " сброшена (было: " + summary + ").", Target(device));
        // A reset is saved at once instead of waiting for the timer.
        Save();
        return true;
    }

    /// <summary>Название ступени для журнала событий.</summary>
    private static string StepCaption(IDeviceLink device, LoadInputModel input, int step)
        => input.StepCaption(step)
           + (input.Index > 0 || device.Device.Type.Inputs.Count > 1
               ? " ввода «" + input.Name + "»" : string.Empty);

    /// <summary>Убирает из ожидания и уравнений ступени со сброшенной статистикой.</summary>
    private void ForgetResetSteps()
    {
        // This runs before anything else in the update, even for unknown devices or updates
        // without changes, so a reset takes effect on the next update of any device.
        while (forgotten.TryDequeue(out var key))
        {
            pending.RemoveAll(item =>
                item.Health.Device == key.Device && item.Input.Input.Index == key.Input
                && item.Step == key.Step);
            foreach (var set in equations.Values)
            {
                set.RemoveAll(equation => equation.Terms.Any(term => term.Item1 == key));
            }
        }
    }

    /// <summary>Сохраняет измененные данные в файлы.</summary>
    internal void Save()
    {
        // This lock keeps the timer, ResetStep and DisposeAsync from saving at the same time.
        lock (saveSync)
        {
            foreach (var health in devices.Values)
            {
                if (health.Path == null)
                {
                    continue;
                }

                HealthDocument snapshot;
                lock (health.Sync)
                {
                    if (!health.Dirty)
                    {
                        continue;
                    }

                    // The snapshot is taken and Dirty is cleared under the lock, and the file is
                    // written outside it. Changes made during the write set Dirty again and are
                    // saved on the next pass.
                    snapshot = Clone(health.Document);
                    health.Dirty = false;
                }

                try
                {
                    JsonStore.Write(health.Path, snapshot);
                    health.SaveFailed = false;
                }
                catch (Exception exception)
                {
                    lock (health.Sync)
                    {
                        // Dirty is restored after a failed write, so the next pass retries it.
                        health.Dirty = true;
                    }

                    // The journal warning is written once per run of failures, while the debug log
                    // gets every failure. A successful write resets this.
                    if (!health.SaveFailed)
                    {
                        journal.Add(JournalLevel.Warning, health.Device.Device.Name,
                            "Не удалось сохранить файл «Мощности ступеней»: " + exception.Message,
                            Target(health.Device));
                    }

                    health.SaveFailed = true;
                    logger.LogWarning(
                        exception, "Не удалось сохранить мощность ступеней {Path}", health.Path);
                }
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes, and later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // The subscription is ended first so that no further updates change data after the final
        // save.
        subscription.Dispose();
        // Awaiting the timer's disposal lets a save already running finish before the final one
        // starts.
        await saveTimer.DisposeAsync().ConfigureAwait(false);
        Save();
    }

    /// <summary>Обрабатывает обновление состояния устройства.</summary>
    /// <param name="update">Обновление.</param>
    private void OnUpdate(StateUpdate update)
    {
        ForgetResetSteps();
        if (!devices.TryGetValue(update.Device, out var health))
        {
            return;
        }

        var changes = update.Changes;
        var rawData = update.State.Data;
        if (changes == null || rawData == null)
        {
            return;
        }

        // Snapshot times are converted to UTC so that they compare with the windows and the stored
        // events.
        var time = rawData.Snapshot.Timestamp.ToUniversalTime();
        Track(health, update, changes, rawData, time);
        EvaluateDue(time);
    }

    /// <summary>Учитывает переключения и неисправности ступеней и ставит переключения в ожидание измерения.</summary>
    /// <param name="health">Состояние устройства.</param>
    /// <param name="update">Обновление.</param>
    /// <param name="changes">Изменения.</param>
    /// <param name="data">Данные устройства.</param>
    /// <param name="time">Время данных.</param>
    private void Track(
        DeviceHealth health, StateUpdate update, DeviceChanges changes, DeviceData data, DateTimeOffset time)
    {
        var model = health.Device.Device.Type;
        var attention = false;
        lock (health.Sync)
        {
            foreach (var input in model.Inputs)
            {
                for (var step = 0; step < input.StepCount; step++)
                {
                    // The controller counter is copied even on the first update. A null counter
                    // leaves the record untouched.
                    if (data.Inputs[input.Index].Steps[step].Counter is { } count)
                    {
                        var record = health.Record(input, step);
                        if (record.PlcCounter != count)
                        {
                            record.PlcCounter = count;
                            attention = true;
                        }
                    }
                }
            }

            // On the first update every step looks changed, so switch-ons and faults are not
            // counted.
            if (!changes.IsFirst)
            {
                foreach (var change in changes.Steps)
                {
                    health.RecentSteps.Add(new StepEvent(time, change.Input, change.Step));
                    var input = model.Inputs[change.Input];
                    var record = health.Record(input, change.Step);
                    if (change.SwitchedOn)
                    {
                        record.SwitchOns++;
                        attention = true;
                    }

                    // Faults that hit most of a section at once are not counted against the
                    // individual steps.
                    if (change.BecameFaulty && !SectionWide(changes, input, change.Step))
                    {
                        record.Faults++;
                        record.LastFault = time;
                        record.LastFaultText = StateTexts.ToText(change.After);
                        attention = true;
                    }
                }

                // Only changes with a known previous state count. The first appearance of an
                // apparatus state does not block measurements.
                if (changes.Apparatus.Any(change => change.Before != null))
                {
                    health.RecentApparatus.Add(time);
                }
            }

            // The horizon is 35 s behind the current data (PendingExpiry plus QuietBefore). A
            // switch at t = 100 can stay pending until t = 130, and its quiet check then looks
            // back to t = 95. At t = 130 the horizon is also 95, so every event a still-pending
            // switch may need is kept.
            health.Trim(time - PendingExpiry - QuietBefore);
            if (attention)
            {
                health.Touch();
            }
        }

        // A switch is queued for measurement only when the data are continuous: not the first
        // update, not after a gap, and within 2.5 s of the previous snapshot.
        if (changes.IsFirst || update.AfterGap || update.Previous == null
            || time - update.Previous.Snapshot.Timestamp.ToUniversalTime() > MaxGap)
        {
            return;
        }

        foreach (var change in changes.Steps.Where(change => change.IsSwitching))
        {
            // Switches on inputs that are unknown or cannot be measured right now are never
            // queued.
            if (inputs.TryGetValue((health.Device, change.Input), out var input)
                && MeasureBlock(input) == null)
            {
                pending.Add(new PendingSwitch(health, input, change.Step, change.SwitchedOn, time));
            }
        }
    }

    /// <summary>Неисправность охватывает большую часть раздела, то есть имеет общую причину.</summary>
    /// <param name="changes">Изменения.</param>
    /// <param name="input">Ввод.</param>
    /// <param name="step">Ступень.</param>
    /// <returns><see langword="true"/>, если это так.</returns>
    private static bool SectionWide(DeviceChanges changes, LoadInputModel input, int step)
    {
        var section = input.SectionOf(step);
        var count = changes.StepsOf(input.Index).Count(
            change => change.BecameFaulty && input.SectionOf(change.Step) == section);
        // At least two steps, and more than half of the section, must fail together. In a section
        // of 5 steps, 3 faults give 6 > 5 and count as section-wide, while 2 give 4 > 5 and do
        // not. A single fault is never section-wide.
        return count >= 2 && count * 2 > section.StepCount;
    }

    /// <summary>Измеряет ожидающие переключения, для которых собраны данные.</summary>
    /// <param name="now">Время последних данных.</param>
    private void EvaluateDue(DateTimeOffset now)
    {
        // ToList materializes the groups before pending is changed inside the loop.
        foreach (var batch in pending.GroupBy(item => groups.FindByInput(item.Input)).ToList())
        {
            var group = batch.Key;
            var clusters = new List<List<PendingSwitch>>();
            foreach (var item in batch.OrderBy(item => item.Time))
            {
                // Clusters chain on the gap to the previous switch, not to the first one. Switches
                // at 0, 1.2 and 2.5 s form one cluster even though it spans 2.5 s.
                if (clusters.Count > 0 && item.Time - clusters[^1][^1].Time <= ClusterGap)
                {
                    clusters[^1].Add(item);
                }
                else
                {
                    clusters.Add(new List<PendingSwitch> { item });
                }
            }

            foreach (var cluster in clusters)
            {
                // A cluster is ready when every device it depends on has data at least QuietAfter
                // past its last switch. It is also ready when the data time has jumped more than 1
                // s back, or when PendingExpiry (30 s) has passed. An expired cluster still goes
                // on to measurement, and the window checks below decide whether it is accepted.
                var ready = (group != null
                             && Relevant(group).All(device =>
                                 pipeline.Ring(device).Latest?.Time >= cluster[^1].Time + QuietAfter))
                            || now < cluster[^1].Time - TimeSpan.FromSeconds(1)
                            || now - cluster[^1].Time >= PendingExpiry;
                if (!ready)
                {
                    continue;
                }

                foreach (var item in cluster)
                {
                    pending.Remove(item);
                }

                // Clusters whose group no longer exists, or whose data time has moved back, leave
                // pending without being measured.
                if (group == null || now < cluster[^1].Time - TimeSpan.FromSeconds(1))
                {
                    continue;
                }

                var reason = cluster.Count == 1 ? Measure(cluster[0], group) : MeasureCombination(cluster, group);
                if (reason != null)
                {
                    logger.LogDebug(
                        "Мощность ступеней: {Device} {Steps} — измерение не принято: {Reason}",
                        cluster[0].Health.Device.Device.Id,
                        string.Join(", ", cluster.Select(item => item.Input.Input.StepCaption(item.Step))),
                        reason);
                }
            }
        }
    }

    /// <summary>Проверяет, что в окне измерения не было помех.</summary>
    /// <param name="cluster">Переключения сочетания.</param>
    /// <param name="group">Группа.</param>
    /// <returns>Причина отказа или <see langword="null"/>, если окно подходит.</returns>
    private string? QuietProblem(IReadOnlyList<PendingSwitch> cluster, GroupController group)
    {
        // The quiet window runs from 5 s before the first switch to 6 s after the last. It covers
        // both sample windows: for a single switch at t, [t−4, t−1] and [t+2, t+5] fall inside
        // [t−5, t+6].
        var from = cluster[0].Time - QuietBefore;
        var to = cluster[^1].Time + QuietAfter;
        foreach (var member in group.Members)
        {
            // Every group member's device must be one of the devices given to the constructor,
            // because the indexer throws for any other.
            var health = devices[member.Device];
            lock (health.Sync)
            {
                // A switch is ignored here only when it is one of the cluster's own switches,
                // matched by device, input, step and exact time. Any other switch on a member's
                // input inside the window rejects the measurement.
                if (health.RecentSteps.Any(other =>
                        other.Input == member.Input.Index
                        && other.Time >= from && other.Time <= to
                        && !cluster.Any(item => item.Health == health && item.Input.Input.Index == other.Input
                                                                      && item.Step == other.Step
                                                                      && item.Time == other.Time)))
                {
                    return "в окне переключались другие ступени группы";
                }

                if (health.RecentApparatus.Any(time => time >= from && time <= to))
                {
                    return "в окне менялось состояние аппаратов модуля";
                }
            }
        }

        foreach (var device in Relevant(group))
        {
            if (!Continuous(pipeline.Ring(device), from, to))
            {
                return "пропуск данных устройства в окне";
            }
        }

        foreach (var meter in group.Measurement.Meters.Where(meter => meter.Meter.HasRefresh))
        {
            if (pipeline.Ring(meter.Device).Window(from, to)
                .Any(sample => meter.ReadingOf(sample.State)?.IsStale == true))
            {
                return "в окне измеритель не обновлял показания";
            }
        }

        return null;
    }

    /// <summary>Устройства, данные которых нужны для измерения в группе.</summary>
    /// <param name="group">Группа.</param>
    /// <returns>Устройства.</returns>
    private static IEnumerable<IDeviceLink> Relevant(GroupController group)
        => group.Members.Select(member => member.Device)
            .Concat(group.Measurement.Meters.Select(meter => meter.Device)).Distinct();

    /// <summary>Измеряет мощность одиночной ступени.</summary>
    /// <param name="item">Переключение.</param>
    /// <param name="group">Группа.</param>
    /// <returns>Причина отказа или <see langword="null"/>, если измерение принято.</returns>
    private string? Measure(PendingSwitch item, GroupController group)
    {
        var time = item.Time;
        var measurement = group.Measurement;
        if (measurement.Meters.Count == 0)
        {
            return "у группы нет измерителей";
        }

        if (QuietProblem(new[] { item }, group) is { } problem)
        {
            return problem;
        }

        var input = item.Input.Input;
        var kind = input.StepKinds[item.Step];
        var reference = measurement.Meters[0].Device;
        // The before window ends 1 s before the switch and the after window starts 2 s after it,
        // so samples taken during the switching itself are left out.
        var before = Samples(group, reference, time - BeforeFrom, time - BeforeTo, kind, input.Supply);
        var after = Samples(group, reference, time + AfterFrom, time + AfterTo, kind, input.Supply);
        // With no samples the average is 0, and the rated voltage is then looked up for 0.
        var voltage = before.Concat(after).Select(sample => sample.Voltage).DefaultIfEmpty(0).Average();
        if (input.RatedVoltageFor(voltage) is not { } expectedNominal)
        {
            return "не задано номинальное напряжение ступеней";
        }

        var evaluation = HealthMath.Evaluate(
            before, after, HealthMath.Expected(input, item.Step), HealthMath.Sign(kind, item.SwitchedOn),
            expectedNominal, kind, time, item.SwitchedOn);
        if (evaluation.Measurement is not { } result)
        {
            return evaluation.Rejected;
        }

        Record(item.Health, input, item.Step, result);
        var key = new StepKey(item.Health.Device, input.Index, item.Step);
        AddEquation(group,
            new HealthEquation<StepKey>(new[] { (key, 1) },
                result.Reduced, result.Measured),
            new CombinationInfo(
                time, result.Voltage, expectedNominal, result.Frequency, Array.Empty<PendingSwitch>()));
        return null;
    }

    /// <summary>Измеряет суммарную мощность сочетания ступеней.</summary>
    /// <param name="cluster">Переключения сочетания.</param>
    /// <param name="group">Группа.</param>
    /// <returns>Причина отказа или <see langword="null"/>, если измерение принято.</returns>
    private string? MeasureCombination(IReadOnlyList<PendingSwitch> cluster, GroupController group)
    {
        var measurement = group.Measurement;
        if (measurement.Meters.Count == 0)
        {
            return "у группы нет измерителей";
        }

        var kind = cluster[0].Input.Input.StepKinds[cluster[0].Step];
        // Active and reactive steps cannot share one equation, because samples carry either P or Q
        // according to the kind.
        if (cluster.Any(item => item.Input.Input.StepKinds[item.Step] != kind))
        {
            return "в сочетании ступени разного рода";
        }

        // A step that switches twice within one cluster would appear twice in the equation with
        // opposite signs, so such a cluster is rejected.
        if (cluster.Select(item => (item.Health, item.Input.Input.Index, item.Step)).Distinct().Count()
            != cluster.Count)
        {
            return "ступень переключилась в сочетании дважды";
        }

        if (QuietProblem(cluster, group) is { } problem)
        {
            return problem;
        }

        var time = cluster[0].Time;
        var latest = cluster[^1].Time;
        var supply = cluster[0].Input.Input.Supply;
        var reference = measurement.Meters[0].Device;
        // The before window is timed from the first switch and the after window from the last. For
        // switches at 10.0 and 11.2 s, they are [6, 9] and [13.2, 16.2].
        var before = Samples(group, reference, time - BeforeFrom, time - BeforeTo, kind, supply);
        var after = Samples(group, reference, latest + AfterFrom, latest + AfterTo, kind, supply);
        var voltage = before.Concat(after).Select(sample => sample.Voltage).DefaultIfEmpty(0).Average();
        // This matches only when every input yields the same non-null rated voltage. Two different
        // values, or any null, fall through to the reasons below.
        if (cluster.Select(item => item.Input.Input.RatedVoltageFor(voltage)).Distinct().ToArray() is
            [{ } nominal])
        {
            // The expected value sums all steps regardless of switching direction. The direction
            // enters only through the ±1 coefficients of the equation.
            var expected = cluster.Sum(item => HealthMath.Expected(item.Input.Input, item.Step));
            var (delta, rejected) = HealthMath.Delta(before, after, expected, nominal, kind);
            if (delta == null)
            {
                return rejected;
            }

            AddEquation(group,
                new HealthEquation<StepKey>(
                    cluster.Select(item => (
                            new StepKey(item.Health.Device, item.Input.Input.Index, item.Step),
                            item.SwitchedOn ? 1 : -1))
                        .ToList(),
                    delta.Reduced, delta.Measured),
                new CombinationInfo(latest, delta.Voltage, nominal, delta.Frequency, cluster));
            return null;
        }

        return cluster.Select(item => item.Input.Input.RatedVoltageFor(voltage)).Any(value => value == null)
            ? "не задано номинальное напряжение ступеней"
            : "у вводов разные номинальные напряжения";
    }

    /// <summary>Добавляет уравнение группы, решает систему и записывает мощности ступеней,
    /// определенные из сочетаний.</summary>
    /// <param name="group">Группа.</param>
    /// <param name="equation">Уравнение.</param>
    /// <param name="info">Сведения об измерении.</param>
    private void AddEquation(
        GroupController group, HealthEquation<StepKey> equation, CombinationInfo info)
    {
        if (!equations.TryGetValue(group.Id, out var set))
        {
            equations[group.Id] = set = new List<HealthEquation<StepKey>>();
        }

        // The system is solved before the new equation is added, so the loop below can tell which
        // steps were already solvable.
        var previous = HealthSolver.Solve(set);
        // The newest equation sits at index 0, so trimming to MaxEquations drops the oldest ones.
        set.Insert(0, equation);
        if (set.Count > MaxEquations)
        {
            set.RemoveRange(MaxEquations, set.Count - MaxEquations);
        }

        // Все уравнения одиночные: каждая ступень уже измерена напрямую.
        if (set.All(item => item.Terms.Count == 1))
        {
            return;
        }

        var solved = HealthSolver.Solve(set);
        // This holds the steps that have a single-term equation in the set. Those were measured
        // directly and are not overwritten by a solved value.
        var multi = set.Where(item => item.Terms.Count == 1).Select(item => item.Terms[0].Item1).ToHashSet();
        foreach (var (key, (reduced, measured)) in solved)
        {
            // Записываются ступени без прямого измерения, входящие в новое уравнение или решенные впервые.
            if (multi.Contains(key)
                || (!equation.Terms.Any(term => term.Item1 == key)
                    && previous.ContainsKey(key)))
            {
                continue;
            }

            if (!devices.TryGetValue(key.Device, out var health))
            {
                continue;
            }

            var input = key.Device.Device.Type.Inputs[key.Input];
            var expected = HealthMath.Expected(input, key.Step);
            // A solution more than 10 % of nominal below zero is discarded. Smaller negatives are
            // recorded as 0. With an expected value of 20, −2.5 is skipped and −1.5 is recorded as
            // 0.
            if (expected <= 0 || reduced < -0.1 * expected)
            {
                continue;
            }

            // A step solved only through older equations has no switch in this cluster and is
            // recorded as switched on.
            var switched = info.Cluster.FirstOrDefault(item =>
                item.Health == health && item.Input.Input.Index == key.Input && item.Step == key.Step);
            Record(health, input, key.Step, new StepHealthMeasurement
            {
                Time = info.Time,
                On = switched?.SwitchedOn ?? true,
                Measured = Math.Max(0, measured),
                Reduced = Math.Max(0, reduced),
                Expected = expected,
                Ratio = Math.Max(0, reduced) / expected,
                Voltage = info.Voltage,
                NominalVoltage = info.NominalVoltage,
                Frequency = info.Frequency,
                Combined = true
            });
        }
    }

    /// <summary>Проверяет, что в окне у устройства нет пропусков данных.</summary>
    /// <param name="ring">Буфер выборок.</param>
    /// <param name="from">Начало окна.</param>
    /// <param name="to">Конец окна.</param>
    /// <returns><see langword="true"/>, если пропусков нет.</returns>
    private static bool Continuous(SnapshotRing ring, DateTimeOffset from, DateTimeOffset to)
    {
        var start = ring.At(from);
        // The sample found for the window start may lie at most MaxGap (2.5 s) before it. Every
        // later gap must also be within 2.5 s, and the last sample must be no earlier than 2.5 s
        // before the window end.
        if (start == null || from - start.Time > MaxGap)
        {
            return false;
        }

        var previous = start.Time;
        foreach (var sample in ring.Window(from, to))
        {
            if (sample.Time - previous > MaxGap)
            {
                return false;
            }

            previous = sample.Time;
        }

        return previous >= to - MaxGap;
    }

    /// <summary>Выборки мощности, напряжения и частоты группы в окне.</summary>
    /// <param name="group">Группа.</param>
    /// <param name="reference">Устройство, по выборкам которого идет расчет.</param>
    /// <param name="from">Начало окна.</param>
    /// <param name="to">Конец окна.</param>
    /// <param name="kind">Род нагрузки.</param>
    /// <param name="supply">Схема питания.</param>
    /// <returns>Выборки.</returns>
    private List<HealthSample> Samples(
        GroupController group, IDeviceLink reference, DateTimeOffset from, DateTimeOffset to,
        LoadKind kind, SupplyKind supply)
    {
        var samples = new List<HealthSample>();
        foreach (var sample in pipeline.Ring(reference).Window(from, to))
        {
            // Samples are timed by the reference meter. Every other device contributes its state
            // at that moment, or NoData when it has none.
            var measurement = group.Measurement.Compute(device =>
            {
                if (device == reference)
                {
                    return sample.State;
                }

                var other = pipeline.Ring(device).At(sample.Time)?.State;
                return other ?? NoData;
            });
            // A sample is used only when every meter of the group contributed a value.
            if (measurement.Available < measurement.Total)
            {
                continue;
            }

            var values = measurement.Sec1;
            var component = kind == LoadKind.Active ? values.P : values.Q;
            if (component is not { } value || !double.IsFinite(value))
            {
                continue;
            }

            if (Voltage(values, supply) is not { } voltage || !double.IsFinite(voltage) || voltage <= 0)
            {
                continue;
            }

            var frequency = values.F;
            // Reactive steps need a positive finite frequency. For other kinds a missing frequency
            // is stored as 0.
            if (LoadKinds.IsReactive(kind) && !(frequency is { } hertz && double.IsFinite(hertz) && hertz > 0))
            {
                continue;
            }

            samples.Add(new HealthSample(value, voltage, frequency is { } hz && double.IsFinite(hz) ? hz : 0));
        }

        return samples;
    }

    /// <summary>Напряжение для приведения мощности с учетом схемы питания.</summary>
    /// <param name="values">Значения группы.</param>
    /// <param name="supply">Схема питания.</param>
    /// <returns>Напряжение или <see langword="null"/>.</returns>
    private static double? Voltage(PowerValues values, SupplyKind supply)
    {
        switch (supply)
        {
            case SupplyKind.AC1:
                return values[Quantity.Ua];
            case SupplyKind.DC:
                return values[Quantity.Udc];
            default:
                // Without a supply-specific voltage, the line voltages are averaged. Failing
                // those, the phase average is scaled to line voltage: phases of 229, 230 and 231 V
                // average 230 V and give about 398.4 V.
                var linear = new[] { values[Quantity.Uab], values[Quantity.Ubc], values[Quantity.Uca] }
                    .OfType<double>().ToArray();
                return linear.Length > 0
                    ? linear.Average()
                    : new[] { values[Quantity.Ua], values[Quantity.Ub], values[Quantity.Uc] }
                        .OfType<double>().ToArray() is { Length: > 0 } phase
                        ? phase.Average() * Math.Sqrt(3)
                        : null;
        }
    }

    /// <summary>Записывает измерение ступени и сообщает в журнал об изменении ее состояния.</summary>
    /// <param name="health">Состояние устройства.</param>
    /// <param name="input">Ввод.</param>
    /// <param name="step">Ступень.</param>
    /// <param name="measurement">Измерение.</param>
    private void Record(DeviceHealth health, LoadInputModel input, int step, StepHealthMeasurement measurement)
    {
        StepHealthSummary before, after;
        string caption;
            bool recovered;
        lock (health.Sync)
        {
            var record = health.Record(input, step);
            // Измерения, сделанные до сброса статистики, не учитываются.
            if (measurement.Time < record.Since)
            {
                return;
            }

            before = Summary(record, input, step);
            record.Add(measurement);
            after = Summary(record, input, step);
            health.Touch();
        }

        if (!after.IsConfirmed)
        {
            return;
        }

        // The caption follows the same rule as StepCaption, with its first letter capitalized.
        caption = Capitalize(input.StepCaption(step))
                     + (input.Index > 0 || health.Device.Device.Type.Inputs.Count > 1
                         ? " ввода «" + input.Name + "»" : string.Empty);
        // The code relies on a confirmed summary always carrying Median3.
        var percent = Percent(after.Median3!.Value);
        // Recovered means the step was already confirmed bad before this measurement. The journal
        // is written only once the new summary is confirmed.
        recovered = before.IsConfirmed && HealthMath.IsBad(before.Status);
        if (HealthMath.IsBad(after.Status))
        {
            // A step that stays bad is reported again only when its status changes, so repeated
            // bad measurements do not flood the journal.
            if (!recovered || before.Status != after.Status)
            {
                journal.Add(JournalLevel.Warning, health.Device.Device.Name,
                    $"Мощность ступеней: {caption} — {percent} % номинала ({StatusPhrase(after)}).",
                    Target(health.Device));
            }
        }
        else if (after.Status == StepHealthStatus.Normal && recovered)
        {
            journal.Add(JournalLevel.Info, health.Device.Device.Name,
                $"Мощность ступеней: {caption} снова в норме ({percent} % номинала).",
                Target(health.Device));
        }
    }

    /// <summary>Краткое описание состояния ступени для журнала.</summary>
    /// <param name="summary">Итог по ступени.</param>
    /// <returns>Фрагмент.</returns>
    internal static string StatusPhrase(StepHealthSummary summary)
    {
        var text = HealthMath.ToText(summary.Status);
        // The before-and-after figures are added only when the summary reports a drop and both
        // values are present.
        if (summary.Dropped && summary.Baseline is { } baseline && summary.Median3 is { } median)
        {
            text += $": было {Percent(baseline)} %, стало {Percent(median)} %";
        }

        if (summary.Missing is { } list)
        {
            text += "; предположительно не работает " + list;
        }

        return summary.Status switch
        {
            StepHealthStatus.NoPower => text + "; проверьте автомат и предохранители ступени",
            StepHealthStatus.Above => text + "; проверьте номинал ступени в профиле",
            _ => text
        };
    }

    /// <summary>Ссылка на состояние ступеней устройства для журнала.</summary>
    /// <param name="device">Устройство.</param>
    /// <returns>Ссылка.</returns>
    public static string Target(IDeviceLink device) => SourceRef.Health(device.Device.Id).ToString();

    /// <summary>Переводит отношение в проценты номинала.</summary>
    /// <param name="ratio">Отношение.</param>
    /// <returns>Текст.</returns>
    private static string Percent(double ratio) => TextFormat.Fixed(ratio * 100, 0, null);

    /// <summary>Делает первую букву строки заглавной.</summary>
    /// <param name="text">Строка.</param>
    /// <returns>Строка.</returns>
    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], TextFormat.Culture) + text[1..];

    /// <summary>Загружает документ состояния ступеней устройства или создает новый.</summary>
    /// <param name="device">Устройство.</param>
    /// <param name="path">Путь к файлу или <see langword="null"/>.</param>
    /// <returns>Документ.</returns>
    private HealthDocument Load(IDeviceLink device, string? path)
    {
        var blank = new HealthDocument { Serial = device.Device.Serial };
        if (path == null)
        {
            return blank;
        }

        try
        {
            var document = JsonStore.Read<HealthDocument>(path, out _, out var note);
            if (note != null)
            {
                journal.Add(JournalLevel.Warning, device.Device.Name, note, Target(device));
            }

            // Only this format and version are accepted. A file of any other format is backed up
            // and replaced by a blank document.
            if (document is { Format: "mivonia-health", FormatVersion: 1 })
            {
                // The serial in the file is replaced by the device's own.
                document.Serial = device.Device.Serial;
                return document;
            }

            if (document != null)
            {
                journal.Add(JournalLevel.Warning, device.Device.Name,
                    $"Файл «Мощности ступеней» «{path}» другого формата — "
                    + $"начат новый, прежний сохранён: {JsonStore.Backup(path)}.", Target(device));
            }
        }
        catch (Exception exception)
            when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            string? backup = null;
            // A failed backup is only logged, and the journal message then omits the backup path.
            try
            {
                backup = JsonStore.Backup(path);
            }
            catch (Exception backupException)
                when (backupException is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(backupException, "Не удалось сохранить копию паспорта {Path}", path);
            }

            journal.Add(JournalLevel.Warning, device.Device.Name,
                $"Файл «Мощности ступеней» не прочитан ({exception.Message}) — "
                + "начат новый" + (backup == null ? string.Empty : ", прежний сохранён: " + backup) + ".",
                Target(device));
        }

        // A read that returns no document and throws nothing also starts a blank one, without a
        // journal entry.
        return blank;
    }

    /// <summary>Создает независимую копию документа.</summary>
    /// <param name="document">Документ.</param>
    /// <returns>Копия.</returns>
    private static HealthDocument Clone(HealthDocument document)
        => System.Text.Json.JsonSerializer.Deserialize<HealthDocument>(
               System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document, ConfigJson.WriteOptions),
               ConfigJson.ReadOptions)!;

    /// <summary>Создает независимую копию записи ступени для представления.</summary>
    /// <param name="record">Запись ступени.</param>
    /// <returns>Копия.</returns>
    private static StepHealthRecord Copy(StepHealthRecord record)
        => System.Text.Json.JsonSerializer.Deserialize<StepHealthRecord>(
               System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record, ConfigJson.WriteOptions),
               ConfigJson.ReadOptions)!;
}
