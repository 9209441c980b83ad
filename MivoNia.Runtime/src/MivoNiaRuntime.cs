/*
 * Builds and owns the running object graph for a SystemModel: one Modbus link per device, an
 * InputControl per input of each device type, apparatus and parameter controllers over those
 * inputs, then the state pipeline, alarms, groups, health and the optional archive and trial
 * services. The constructor wires them in dependency order, because later parts take earlier ones
 * as arguments. Start must be called after construction to begin polling, and DisposeAsync tears
 * everything down with Trials first and Archive last. The site document is shared state guarded by
 * siteSync: network-setting saves and composition saves both change it and rewrite the site file.
 * UnloadAsync is the common path apparatus controllers use to take load off their inputs and wait
 * for confirmation.
 */
using System.Text.Json;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime.Alarms;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Health;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;
using MivoNia.Runtime.Trials;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MivoNia.Runtime;

/// <summary>Среда работы программы: устройства, входы нагрузки, аппараты, параметры, журнал, группы ступеней, аварии, архив и испытания.</summary>
public sealed class MivoNiaRuntime : IAsyncDisposable
{
    public MivoNiaRuntime(SystemModel model, RuntimeOptions options, ILoggerFactory? loggerFactory = null)
    {
        // A null factory becomes the no-op factory, so every logger created below is usable
        // without checks.
        loggerFactory ??= NullLoggerFactory.Instance;
        Model = model;
        this.options = options;
        this.logger = loggerFactory.CreateLogger("MivoNia.Runtime");
        Clock = options.Clock ?? TimeProvider.System;
        // The journal is created first because almost every component built afterwards writes to
        // it.
        Journal = new EventJournal(loggerFactory, 1_000, Clock);
        // The site must be assigned before Devices is built, since NetworkOf reads this field for
        // each device.
        site = options.Site ?? LoadSite(options.SiteFile);
        // Each device gets its own link, and its network settings come from the site document or
        // from defaults if the site has no module for it.
        Devices = [.. model.Devices.Select(device => (IDeviceLink)new ModbusLink(
            device, NetworkOf(device), Journal, loggerFactory.CreateLogger("MivoNia.Device." + device.Id),
            Clock, options.Connector))];
        // Inputs is a flat list across all devices, in device order then in type-input order;
        // later lookups filter it by device.
        Inputs = [.. Devices.SelectMany(device => device.Device.Type.Inputs.Select(input => new InputControl(device, input, Clock)))];
        // An apparatus receives only inputs of its own device whose Input is listed in the
        // apparatus definition.
        Apparatus = [.. Devices.SelectMany(device => device.Device.Type.Apparatus.Select(apparatus => new ApparatusController(
            device, apparatus,
            Inputs.Where(input => input.Device == device && apparatus.Inputs.Contains(input.Input)).ToArray())))];
        // A single gate is shared by all parameter controllers; each controller gets its own
        // per-device ServiceAccess over it.
        ServiceGate service = new(
            options.ServicePassword ?? "SERVICE_PASSWORD_HASH_PLACEHOLDER",
            Clock, Journal);
        // Only devices whose type declares at least one parameter get a ParameterController.
        Parameters = [.. Devices.Where(device => device.Device.Type.Parameters.Count > 0).Select(device => new ParameterController(
            device, Inputs.Where(input => input.Device == device).ToArray(),
            new ServiceAccess(service, device)))];
        // Each input is attached to its device's parameter controller; inputs of devices without
        // parameters stay unattached.
        foreach (ParameterController parameters in Parameters)
        {
            foreach (InputControl input in Inputs.Where(input => input.Device == parameters.Device))
            {
                input.Attach(parameters);
            }
        }
        // Pipeline warnings are redirected into the journal under the "Программа" source.
        Pipeline = new StatePipeline(Devices, loggerFactory.CreateLogger("MivoNia.Pipeline"),
            null, (text) => Journal.Add(
                JournalLevel.Warning, "Программа", text));
        Alarms = new AlarmMonitor(Devices, Journal, Pipeline);
        // groupsBusy is set when the file could not be read for I/O reasons; passing a null path
        // then keeps GroupManager from writing the file this session.
        GroupsDocument? groups = LoadGroups(options.GroupsFile, out bool groupsBusy);
        Groups = new GroupManager(model, Devices, Inputs, groups, groupsBusy ? null : options.GroupsFile,
            Journal, loggerFactory.CreateLogger("MivoNia.Groups"), Pipeline, Clock);
        // Unloaders are assigned only after Groups exists, because UnloadAsync looks inputs up
        // through Groups; each closure captures its own item.
        foreach (ApparatusController item in Apparatus)
        {
            item.Unloader = (cancellationToken) => UnloadAsync(item.Inputs, cancellationToken);
        }
        Health = new HealthService(Devices, Inputs, Groups, Pipeline, Journal, options.Archive?.Directory,
            Clock, loggerFactory.CreateLogger("MivoNia.Health"));
        // Archive and Trials are created last and receive this runtime, so they can reach any
        // property already initialised.
        if (options.Archive is { } archive)
        {
            Archive = new ArchiveService(this, archive, loggerFactory.CreateLogger("MivoNia.Archive"));
        }
        if (options.Trials is { } trials)
        {
            Trials = new TrialService(this, trials, loggerFactory.CreateLogger("MivoNia.Trials"));
        }
    }

    private readonly RuntimeOptions options;
    private readonly ILogger logger;
    /// <summary>Привязка устройств к конфигурации площадки.</summary>
    private SiteDocument site;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange; never reset.
    /// </summary>
    private int disposeStarted;
    private readonly object siteSync = new();
    /// <summary>
    /// Completed when the first dispose finishes so that concurrent callers can wait for it;
    /// continuations run asynchronously instead of inline on the completing thread.
    /// </summary>
    private readonly TaskCompletionSource disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SystemModel Model { get; }
    public ModbusConnector? Connector => options.Connector;
    public TimeProvider Clock { get; }
    public EventJournal Journal { get; }
    public IReadOnlyList<IDeviceLink> Devices { get; }
    public IReadOnlyList<InputControl> Inputs { get; }
    public IReadOnlyList<ApparatusController> Apparatus { get; }
    public IReadOnlyList<ParameterController> Parameters { get; }
    public AlarmMonitor Alarms { get; }
    public GroupManager Groups { get; }
    public StatePipeline Pipeline { get; }
    public HealthService Health { get; }
    public ArchiveService? Archive { get; }
    public TrialService? Trials { get; }

    /// <summary>Максимальное время ожидания подтверждения снятия нагрузки.</summary>
    public static readonly TimeSpan UnloadWait = TimeSpan.FromSeconds(15);

    /// <summary>Записывает запуск в журнал, запускает архив, восстанавливает прерванные испытания и запускает опрос устройств.</summary>
    public void Start()
    {
        // The order is journal entry, archive, recovery of interrupted trials, then device
        // polling, so the recovery runs before any device starts.
        Journal.Add(JournalLevel.Info, "Система",
            $"Запуск. Объект «{Model.Title}», устройств: {Devices.Count}.");
        Archive?.Start();
        Trials?.RecoverCrashed();
        foreach (IDeviceLink device in Devices)
        {
            device.Start();
        }
    }

    /// <summary>Находит устройство по идентификатору модели, игнорируя регистр.</summary>
    public IDeviceLink? FindDevice(string id) =>
        Devices.FirstOrDefault(device => device.Device.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Канал устройства объекта по идентификаторам устройства и Входа.</summary>
    public InputControl? FindInput(string deviceId, string inputId) =>
        Inputs.FirstOrDefault(input => input.Device.Device.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase)
                                       && input.Input.Id.Equals(inputId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Снимает нагрузку с входов (через их группы, если они в группах) и ждёт подтверждения; возвращает текст ошибки или null.</summary>
    public async Task<string?> UnloadAsync(
        IEnumerable<InputControl> inputs, CancellationToken cancellationToken = default)
    {
        // Duplicates are removed so that each input is switched and waited on once.
        InputControl[] targets = [.. inputs.Distinct()];
        try
        {
            // Сначала снимаются группы нагруженных входов, затем нагруженные входы вне групп.
            foreach (GroupController group in targets.Where(IsLoaded)
                         .Select(Groups.FindByInput).OfType<GroupController>().Distinct().ToArray())
            {
                await group.UnloadAsync(cancellationToken).ConfigureAwait(false);
            }
            foreach (InputControl input in targets.Where(
                         input => IsLoaded(input) && Groups.FindByInput(input) is null))
            {
                await input.SwitchOffAllAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return exception.Message;
        }
        // Every target is waited on, including those that were not loaded: the loop runs until
        // each has data and OnCount is 0. An input with only Auto on does not hold the loop.
        long started = Clock.GetTimestamp();
        while (targets.Any(input => input.Data is null || input.Data.OnCount > 0))
        {
            // Example: after more than 15 s, if any target still has no data the "no data" message
            // wins; otherwise the PLC-timeout message is returned.
            if (Clock.GetElapsedTime(started) > UnloadWait)
            {
                return targets.Any(input => input.Data is null)
                    ? "нет данных от модуля — снятие нагрузки не подтверждено."
                    : $"ПЛК не отключил ступени за {UnloadWait.TotalSeconds:0} с.";
            }
            // Polls every 100 ms; a cancelled token throws out of the delay instead of returning a
            // message.
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Применяет сетевые настройки к устройству и сохраняет их в файл площадки.</summary>
    public void UpdateNetworkSettings(IDeviceLink device, DeviceNetworkSettings settings)
    {
        // The live link gets the normalized settings first; persisting happens afterwards and
        // cannot undo it.
        DeviceNetworkSettings normalized = settings.Normalized();
        device.UpdateSettings(normalized);
        lock (siteSync)
        {
            DeviceModel model = device.Device;
            // A module missing from the site is created from the model's identity, so saving
            // settings for a new device also registers it.
            SiteModule module = site.Find(model.Id) ?? new SiteModule
            {
                Id = model.Id, Name = model.Name, Profile = model.Profile.IdeText, Serial = model.Serial,
            };
            // The Contains check adds a freshly created module only once; an existing one is
            // updated in place.
            if (!site.Modules.Contains(module))
            {
                site.Modules.Add(module);
            }
            module.SetNetwork(normalized, model.Type.Ports);
            // With no site file the change lives only in the in-memory document.
            if (options.SiteFile is null)
            {
                return;
            }
            // Write failures are logged and journaled, not thrown; the device keeps running with
            // the new settings.
            try
            {
                JsonStore.Write(options.SiteFile, site);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogError(exception, "Не удалось сохранить сетевые настройки");
                Journal.Add(JournalLevel.Warning, "Система", "Не удалось сохранить сетевые настройки: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Записывает состав объекта из редактора (site.json) и приводит к нему группы (groups.json):
    /// группы убранных модулей удаляются, новым модулям добавляются группы, собранный комплекс
    /// ставится активным профилем. Вступает в силу после перезапуска.
    /// </summary>
    /// <param name="working">Состав из редактора.</param>
    /// <param name="baseline">Состав, с которого редактор начинал.</param>
    /// <param name="removed">Модули, убранные из состава или пересоздаваемые с новым профилем.</param>
    /// <param name="added">Модель новых и пересоздаваемых модулей.</param>
    /// <param name="complex">Собранная группа комплекса или null.</param>
    /// <exception cref="IOException">Файл недоступен.</exception>
    /// <exception cref="UnauthorizedAccessException">Нет прав на запись.</exception>
    /// <exception cref="InvalidDataException">Файл групп повреждён.</exception>
    public void SaveComposition(SiteDocument working, SiteDocument baseline, IReadOnlyList<string> removed,
        SystemModel added, GroupProfile? complex)
    {
        // The same lock as UpdateNetworkSettings, so a settings save cannot interleave with
        // replacing the site document.
        lock (siteSync)
        {
            // A module the editor left as it was keeps what was saved for it meanwhile (network
            // settings changed from the device panel).
            for (int index = 0; index < working.Modules.Count; index++)
            {
                SiteModule module = working.Modules[index];
                // Unchanged is judged by comparing serialized JSON. Example: the editor left
                // module M as in baseline, but its network was changed from the panel meanwhile,
                // so the current copy from site replaces the editor's.
                if (baseline.Find(module.Id) is { } before && site.Find(module.Id) is { } current
                    && JsonSerializer.Serialize(module, ConfigJson.WriteOptions) == JsonSerializer.Serialize(before, ConfigJson.WriteOptions))
                {
                    working.Modules[index] = current;
                }
            }
            GroupsDocument? groups = null;
            IReadOnlyList<string> notes = [];
            if (options.GroupsFile is { } groupsFile)
            {
                // The file, not the running profile, is what the next start reads. A damaged or
                // locked file fails the save instead of being overwritten.
                groups = JsonStore.Read<GroupsDocument>(groupsFile) is { Format: GroupsDocument.FormatName, FormatVersion: 1 } stored
                    ? stored
                    : Groups.Document;
                // notes describe the group changes made for removed and added modules; they are
                // journaled only if the file is written.
                notes = GroupRules.SyncWithComposition(groups, removed, added);
                if (complex is not null)
                {
                    ComplexRules.Apply(groups, complex);
                }
            }
            if (options.SiteFile is not null)
            {
                // The site file is written before the groups file, so a failing groups write
                // leaves the new site already saved.
                JsonStore.Write(options.SiteFile, working);
            }
            // The groups file is rewritten only when the sync changed something or a complex was
            // given; GroupsFile is non-null here because groups is set only in that branch.
            if (groups is not null && (notes.Count > 0 || complex is not null))
            {
                JsonStore.Write(options.GroupsFile!, groups);
                foreach (string note in notes)
                {
                    Journal.Add(JournalLevel.Info, "Группы", note);
                }
            }
            // Later network-settings saves of this session write the new composition, not the old.
            site = working;
        }
    }

    /// <summary>Текст предупреждения для устройства с тем же TCP-адресом и Портом, что в другом Блоке.</summary>
    public IReadOnlyDictionary<string, string> DuplicateEndpointWarnings() =>
        DeviceNetworkSettings.FindDuplicateEndpoints(
            [.. Devices.Select(device => (device.Device.Id, device.Device.Name, device.Settings))]);

    /// <summary>
    /// Modules absent from the site fall back to an empty module with the device id, which yields
    /// its default network for the type's ports.
    /// </summary>
    private DeviceNetworkSettings NetworkOf(DeviceModel device) =>
        (site.Find(device.Id) ?? new SiteModule { Id = device.Id }).Network(device.Type.Ports);

    public async ValueTask DisposeAsync()
    {
        // Only the first caller performs disposal; later or concurrent callers wait for it to
        // finish and then return.
        if (Interlocked.Exchange(ref disposeStarted, 1) != 0)
        {
            await disposed.Task.ConfigureAwait(false);
            return;
        }
        try
        {
            // Trials go first while devices, groups and the pipeline are still alive.
            if (Trials is not null)
            {
                await Trials.DisposeAsync().ConfigureAwait(false);
            }
            Groups.Dispose();
            Alarms.Dispose();
            // All device links are disposed in parallel; the first failure surfaces after all have
            // finished.
            await Task.WhenAll(Devices.Select(device => device.DisposeAsync().AsTask())).ConfigureAwait(false);
            await Pipeline.DisposeAsync().ConfigureAwait(false);
            await Health.DisposeAsync().ConfigureAwait(false);
            if (Archive is not null)
            {
                await Archive.DisposeAsync().ConfigureAwait(false);
            }
            Journal.Add(JournalLevel.Info, "Система", "Работа завершена.");
        }
        finally
        {
            // In finally so that waiting callers are released even when a dispose step throws; the
            // exception reaches only the first caller.
            disposed.TrySetResult();
        }
    }

    private static SiteDocument LoadSite(string? path)
    {
        // Without a path the runtime works on an empty in-memory document that is never saved.
        if (path is null)
        {
            return new SiteDocument();
        }
        try
        {
            var site = JsonStore.Read<SiteDocument>(path);
            // Any other format or version is replaced by an empty document after a backup copy. Read
            // errors other than InvalidDataException propagate out of the constructor.
            if (site is { Format: "mivonia-site", FormatVersion: 2 })
            {
                return site;
            }
            // A null read result yields an empty document without a backup.
            if (site is not null)
            {
                JsonStore.Backup(path);
            }
        }
        catch (InvalidDataException)
        {
            JsonStore.Backup(path);
        }
        return new SiteDocument();
    }

    /// <summary>
    /// Returns the stored groups, or null for defaults; busy is true only when the file exists but
    /// could not be accessed.
    /// </summary>
    private GroupsDocument? LoadGroups(string? path, out bool busy)
    {
        busy = false;
        if (path is null)
        {
            return null;
        }
        try
        {
            // defaulted names the fields whose null values were replaced during reading; both it
            // and warning are journaled but do not reject the file.
            var loaded = JsonStore.Read<GroupsDocument>(path, out IReadOnlyList<string> defaulted, out string? warning);
            if (warning is not null)
            {
                Journal.Add(JournalLevel.Warning, "Группы", warning);
            }
            if (defaulted.Count > 0)
            {
                Journal.Add(JournalLevel.Warning, "Группы",
                    "Файл групп: пустые значения (null) исправлены — " + string.Join(", ", defaulted) + ".");
            }
            return loaded;
        }
        catch (InvalidDataException exception)
        {
            // Файл повреждён: сохраняется его копия, группы создаются по умолчанию.
            string backup = JsonStore.Backup(path);
            Journal.Add(JournalLevel.Warning, "Группы",
                exception.Message + " Копия сохранена: " + backup + ". Создан профиль по умолчанию.");
            return null;
        }
        catch (IOException exception)
        {
            // Файл недоступен: группы по умолчанию на этот сеанс, файл не перезаписывается.
            busy = true;
            Journal.Add(JournalLevel.Warning, "Группы",
                exception.Message + " Группы — по умолчанию на этот сеанс; файл групп не изменяется — перезапустите программу.");
            return null;
        }
    }

    /// <summary>
    /// An input counts as loaded when any stage is on or its auto mode is on. An input without data
    /// counts as not loaded, so UnloadAsync skips switching it but still waits for its data.
    /// </summary>
    internal static bool IsLoaded(InputControl input) =>
        input.Data is { } data && (data.OnCount > 0 || (data.Auto?.IsOn ?? false));
}
