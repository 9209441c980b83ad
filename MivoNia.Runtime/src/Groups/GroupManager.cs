/*
 * Keeps the stored groups document, picks a valid active profile when constructed, and builds one
 * GroupController per group of that profile. Operator calls can activate, save or delete profiles
 * and change a group's settings. Each change is made under sync, where the manager also takes a
 * cloned snapshot with a rising version number. The file is written outside sync under writeSync,
 * and snapshots older than the last written one are skipped. Readers take the published group list
 * without a lock. GroupCapture releases a group once, and MeterSource derives a meter's values or
 * the reason they are unavailable from device state.
 */
using System.Text.Json;
using MivoNia.Core.Codes;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Groups;

public sealed class GroupManager : IDisposable
{
    /// <summary>
    /// sync guards document and the replacement of groups, while writeSync only orders file writes,
    /// so a slow disk write does not block profile edits.
    /// </summary>
    private readonly object sync = new();
    private readonly object writeSync = new();
    /// <summary>
    /// The whole list is swapped for a new one and published with Volatile.Write, so a reader sees
    /// either the old list or the new one, never a mix.
    /// </summary>
    private IReadOnlyList<GroupController> groups = Array.Empty<GroupController>();
    private readonly List<string> loadWarnings = [];
    /// <summary>
    /// Example: snapshots 5 and 6 are taken, and 6 reaches the writer first; writtenVersion becomes
    /// 6 and snapshot 5 is then dropped.
    /// </summary>
    private long saveVersion;
    private long writtenVersion;

    internal GroupManager(SystemModel model, IReadOnlyList<IDeviceLink> devices, IReadOnlyList<InputControl> inputs,
        GroupsDocument? stored, string? filePath, EventJournal journal, ILogger logger, StatePipeline pipeline,
        TimeProvider? clock = null)
    {
        this.model = model; this.pipeline = pipeline; this.clock = clock ?? TimeProvider.System;
        this.devices = devices; this.inputs = inputs; this.filePath = filePath;
        this.journal = journal; this.logger = logger; this.document = stored ?? new();
        // A null stored document means there is no file yet, so the result is written at the end.
        bool changed = stored is null;
        // A wrong format or version discards every stored profile, not just the unreadable ones.
        if (document.Format != "mivonia-groups" || document.FormatVersion != 1)
        {
            loadWarnings.Add("Файл групп имеет неизвестный формат — создан профиль по умолчанию.");
            document = new(); changed = true;
        }
        var valid = new List<GroupProfile>();
        foreach (var profile in document.Profiles)
        {
            // FillMissing may add defaults to the profile in place; if it does, the file is
            // rewritten.
            changed |= GroupRules.FillMissing(profile, model);
            var errors = GroupRules.Validate(profile, model);
            if (errors.Count == 0) valid.Add(profile);
            else loadWarnings.Add($"Профиль «{profile.Name}» не соответствует конфигурации и недоступен: {string.Join(" ", errors)}");
        }
        // The stored active id wins only if that profile validated; otherwise the first valid one
        // is used. Example: ActiveProfile "b" fails, valid [a, c] gives a.
        var active = valid.FirstOrDefault(profile => profile.Id.Equals(document.ActiveProfile, StringComparison.OrdinalIgnoreCase)) ?? valid.FirstOrDefault();
        if (active is null)
        {
            active = GroupRules.CreateDefaultProfile(model);
            // The id is made unique against all profiles, including invalid ones kept in the
            // document, so none is overwritten.
            active.Id = GroupRules.UniqueId(active.Id, document.Profiles.Select(profile => profile.Id));
            document.Profiles.Add(active);
            // The count includes the new profile, so the warning appears only when older profiles
            // existed.
            if (document.Profiles.Count > 1) loadWarnings.Add("Ни один сохранённый профиль групп не подходит к текущей конфигурации — создан профиль по умолчанию.");
            changed = true;
        }
        // The comparison ignores case, so an id that differs only in case is rewritten to the
        // profile's own spelling.
        if (!active.Id.Equals(document.ActiveProfile, StringComparison.OrdinalIgnoreCase)) { document.ActiveProfile = active.Id; changed = true; }
        foreach (string warning in loadWarnings) journal.Add(JournalLevel.Warning, "Группы", warning);
        // Groups are built before the save, so a failed write (logged, not thrown) still leaves
        // working groups.
        groups = Build(active);
        if (changed) Persist();
    }

    private readonly SystemModel model;
    private readonly IReadOnlyList<IDeviceLink> devices;
    private readonly IReadOnlyList<InputControl> inputs;
    private readonly EventJournal journal;
    private readonly ILogger logger;
    private readonly StatePipeline pipeline;
    private readonly TimeProvider clock;
    private readonly string? filePath;
    private GroupsDocument document;

    /// <summary>Снимок активных групп.</summary>
    public IReadOnlyList<GroupController> Groups => Volatile.Read(ref groups);
    public IReadOnlyList<string> LoadWarnings => loadWarnings;
    /// <summary>
    /// A clone is handed out so callers cannot change the internal document outside the lock.
    /// </summary>
    public GroupsDocument Document { get { lock (sync) return Clone(document); } }
    public string ActiveProfileId { get { lock (sync) return document.ActiveProfile ?? ""; } }
    public event Action? GroupsChanged;

    /// <summary>
    /// Searches the lock-free snapshot, so during a concurrent rebuild it may return a controller
    /// that is about to be disposed.
    /// </summary>
    public GroupController? Find(string id) => Groups.FirstOrDefault(group => group.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    public GroupController? FindByInput(InputControl input) => Groups.FirstOrDefault(group => group.Members.Contains(input));
    public IReadOnlyList<string> Validate(GroupProfile profile) => GroupRules.Validate(profile, model);

    public void ActivateProfile(string profileId)
    {
        (GroupsDocument Document, long Version) save;
        lock (sync)
        {
            // Validation and EnsureIdle both run before any change, so a throw leaves the document
            // and groups as they were.
            var profile = document.FindProfile(profileId) ?? throw new InvalidOperationException("Профиль не найден.");
            var errors = GroupRules.Validate(profile, model);
            if (errors.Count > 0) throw new InvalidOperationException("Профиль не соответствует конфигурации: " + string.Join(" ", errors));
            EnsureIdle(); document.ActiveProfile = profile.Id; Replace(Build(profile)); save = ForSave();
        }
        // The file is written after the lock is released. The journal name is read again through
        // Document, which clones under the lock.
        Persist(save); journal.Add(JournalLevel.Action, "Группы", $"Оператор: активирован профиль групп «{Document.FindProfile(profileId)?.Name}».");
        GroupsChanged?.Invoke();
    }

    /// <summary>
    /// Uses the same test as SaveProfile, so callers can see beforehand whether saving will rebuild
    /// the groups and fire GroupsChanged.
    /// </summary>
    public bool RebuildsGroups(GroupProfile profile)
    {
        lock (sync)
        {
            // Переименование/метод ошибки не пересобирают машину, но меняют файл и снимок настроек.
            return profile.Id.Equals(document.ActiveProfile, StringComparison.OrdinalIgnoreCase) &&
                (document.FindProfile(profile.Id) is not { } before || !SameStructure(before, profile));
        }
    }

    /// <summary>Сохраняет профиль; пересобирает группы только если это изменяет активную машину.</summary>
    public void SaveProfile(GroupProfile profile)
    {
        // Validates the caller's object outside the lock, then stores a clone, so later edits by
        // the caller do not reach the document.
        var errors = GroupRules.Validate(profile, model);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        var copy = Clone(profile);
        bool rebuild;
        (GroupsDocument Document, long Version) save;
        lock (sync)
        {
            bool active = copy.Id.Equals(document.ActiveProfile, StringComparison.OrdinalIgnoreCase);
            var before = document.FindProfile(copy.Id);
            // A rebuild happens only for the active profile, when it is new or its group structure
            // differs; a settings-only change keeps the running controllers.
            rebuild = active && (before is null || !SameStructure(before, copy));
            if (rebuild) EnsureIdle();
            else if (active)
            {
                foreach (var definition in copy.Groups)
                {
                    var group = Find(definition.Id);
                    // This check runs before the document is touched, so refusing a locked group
                    // leaves the stored profile unchanged.
                    if (group?.ExternalLock is not null && !SameSettings(group.Settings, definition.Settings))
                        throw new InvalidOperationException($"Настройки группы «{group.Name}» изменить нельзя: {group.ExternalLock}.");
                }
            }
            int index = document.Profiles.FindIndex(item => item.Id.Equals(copy.Id, StringComparison.OrdinalIgnoreCase));
            // Replaces the profile with the same id (case ignored), or appends it as a new
            // profile.
            if (index >= 0) document.Profiles[index] = copy; else document.Profiles.Add(copy);
            if (rebuild) Replace(Build(copy));
            else if (active)
            {
                // Изменённые настройки применяются к работающим группам без пересборки.
                foreach (var definition in copy.Groups)
                {
                    var group = Find(definition.Id);
                    if (group is not null && !SameSettings(group.Settings, definition.Settings))
                        group.UpdateSettings(Clone(definition.Settings));
                }
            }
            save = ForSave();
        }
        Persist(save); journal.Add(JournalLevel.Action, "Группы", $"Оператор: сохранён профиль групп «{copy.Name}».");
        // Only a rebuild fires GroupsChanged; a settings-only save keeps the same controller
        // objects.
        if (rebuild) GroupsChanged?.Invoke();
    }

    /// <summary>Сравнивает группы профилей без учёта их настроек.</summary>
    private static bool SameStructure(GroupProfile before, GroupProfile after)
        => before.Groups.Count == after.Groups.Count &&
            before.Groups.Zip(after.Groups).All(pair => Structure(pair.First) == Structure(pair.Second));
    private static string Structure(GroupDefinition definition)
    {
        // Blanking Settings on a clone leaves the caller's definition intact and drops settings
        // from the JSON comparison.
        var copy = Clone(definition); copy.Settings = new();
        return JsonSerializer.Serialize(copy, ConfigJson.WriteOptions);
    }
    private static bool SameSettings(GroupSettings before, GroupSettings after)
        => JsonSerializer.Serialize(before, ConfigJson.WriteOptions) == JsonSerializer.Serialize(after, ConfigJson.WriteOptions);

    /// <summary>Удаляет только сохранённый профиль; активный профиль удалению не подлежит.</summary>
    public void DeleteProfile(string profileId)
    {
        string name; (GroupsDocument Document, long Version) save;
        lock (sync)
        {
            // The active profile cannot be deleted, so the active id always points to a stored
            // profile.
            if (profileId.Equals(document.ActiveProfile, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Нельзя удалить активный профиль. Сначала активируйте другой.");
            var profile = document.FindProfile(profileId) ?? throw new InvalidOperationException("Профиль не найден.");
            name = profile.Name; document.Profiles.Remove(profile); save = ForSave();
        }
        Persist(save); journal.Add(JournalLevel.Action, "Группы", $"Оператор: удалён профиль групп «{name}».");
    }

    /// <summary>Применяет настройки отдельной группы в активном профиле.</summary>
    public void UpdateGroupSettings(string groupId, GroupSettings settings)
    {
        // The lock check reads the group snapshot before sync is taken.
        if (Find(groupId)?.ExternalLock is { } reason) throw new InvalidOperationException($"Настройки группы изменить нельзя: {reason}.");
        (GroupsDocument Document, long Version) save;
        lock (sync)
        {
            var profile = document.FindProfile(document.ActiveProfile) ?? throw new InvalidOperationException("Активный профиль не найден.");
            var definition = profile.Groups.FirstOrDefault(group => group.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Группа не найдена.");
            // The new settings are applied on a trial basis, and the whole profile is validated,
            // because some rules may depend on several groups.
            var old = definition.Settings; definition.Settings = Clone(settings);
            var errors = GroupRules.Validate(profile, model);
            // Restores the previous settings, so a rejected change leaves the document as it was.
            if (errors.Count > 0) { definition.Settings = old; throw new InvalidOperationException(string.Join(Environment.NewLine, errors)); }
            Find(groupId)?.UpdateSettings(definition.Settings); save = ForSave();
        }
        // Unlike profile operations, no journal entry is written here.
        Persist(save); // Параметры являются частью сохранённого активного профиля.
    }

    public void Dispose()
    {
        lock (sync)
        {
            // After disposal the list is empty, so Find and FindByInput return null.
            foreach (var group in groups) group.Dispose();
            Volatile.Write(ref groups, Array.Empty<GroupController>());
        }
    }

    private void EnsureIdle()
    {
        // A group counts as busy while it applies a change or while an external lock holds it.
        var busy = groups.FirstOrDefault(group => group.IsApplying || group.ExternalLock is not null);
        if (busy is not null) throw new InvalidOperationException($"Группа «{busy.Name}» занята ({busy.ExternalLock ?? "идёт изменение нагрузки"}). Повторите позже.");
    }
    private void Replace(IReadOnlyList<GroupController> next)
    {
        // Old controllers are disposed before the new list is published; callers hold sync
        // throughout.
        foreach (var old in groups) old.Dispose(); Volatile.Write(ref groups, next);
    }
    private IReadOnlyList<GroupController> Build(GroupProfile profile)
    {
        var result = new List<GroupController>();
        foreach (var definition in profile.Groups)
        {
            // First throws if no input matches a reference. Profiles reach this point after
            // validation or from CreateDefaultProfile.
            var members = definition.Inputs.Select(reference => inputs.First(input => input.Device.Device.Id.Equals(reference.Device, StringComparison.OrdinalIgnoreCase) &&
                input.Input.Id.Equals(reference.Input, StringComparison.OrdinalIgnoreCase))).ToArray();
            // The TryParse result is not checked; on a string that cannot be parsed, mode keeps
            // its default value.
            MeasurementModes.TryParse(definition.Measurement.Mode, out var mode);
            MeterSource[] meters = definition.Measurement.Meters.Select(CreateMeter).ToArray();
            var referenceRef = definition.Measurement.Reference;
            // The reference meter is looked up only among this group's meters, so a reference that
            // is not listed there gives null.
            MeterSource? reference = referenceRef is null ? null : meters.FirstOrDefault(meter => meter.Device.Device.Id.Equals(referenceRef.Device, StringComparison.OrdinalIgnoreCase) &&
                meter.Meter.Id.Equals(referenceRef.Meter, StringComparison.OrdinalIgnoreCase));
            // The definition is cloned, so later changes to the document do not reach this
            // controller.
            result.Add(new GroupController(Clone(definition), members, new(mode, meters, reference), journal, logger, pipeline, clock));
        }
        return result;
    }

    private MeterSource CreateMeter(MeterRef reference)
    {
        var device = devices.First(item => item.Device.Id.Equals(reference.Device, StringComparison.OrdinalIgnoreCase));
        return new(device, device.Device.Type.FindMeter(reference.Meter));
    }

    private void Persist() => Persist(ForSave());
    /// <summary>
    /// Clone and increment happen together under sync in every caller, so a higher version always
    /// means a newer document.
    /// </summary>
    private (GroupsDocument Document, long Version) ForSave() => (Clone(document), Interlocked.Increment(ref saveVersion));
    /// <summary>
    /// Записывает только последний снимок профиля. Инкремент выполняется под <see cref="sync"/>,
    /// а запись — под отдельным lock, поэтому медленный writer не заменит более новый файл.
    /// </summary>
    private void Persist((GroupsDocument Document, long Version) save, bool rethrow = false)
    {
        if (filePath is null) return;
        lock (writeSync)
        {
            // A snapshot that is no newer than the last one written is skipped.
            if (save.Version <= writtenVersion) return;
            // writtenVersion moves only after a successful write, so a later snapshot can still
            // retry after a failure.
            try { JsonStore.Write(filePath, save.Document); writtenVersion = save.Version; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogError(exception, "Не удалось сохранить файл групп {Path}", filePath);
                journal.Add(JournalLevel.Warning, "Группы", $"Не удалось сохранить файл групп: {exception.Message}");
                // Without rethrow, a failed write is only logged and written to the journal; the
                // in-memory state is kept.
                if (rethrow) throw;
            }
        }
    }
    /// <summary>
    /// A deep copy made by a JSON round-trip; only what ConfigJson's options serialize is kept.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, ConfigJson.WriteOptions), ConfigJson.ReadOptions)!;
}

/// <summary>Захват группы с указанной причиной; освобождается однократно.</summary>
public sealed class GroupCapture : IDisposable
{
    private readonly GroupController group;
    private int released;
    internal GroupCapture(GroupController group, string reason) { this.group = group; Reason = reason; }
    public string Reason { get; }
    /// <summary>
    /// Exchange returns 0 only for the first caller, so Release runs at most once even if Dispose
    /// is called concurrently.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref released, 1) == 0) group.Release(this); }
}

/// <summary>Измеритель устройства, используемый группой для измерений.</summary>
public sealed class MeterSource
{
    internal MeterSource(IDeviceLink device, MeterModel meter) { Device = device; Meter = meter; }
    public IDeviceLink Device { get; }
    public MeterModel Meter { get; }
    /// <summary>
    /// Example: device "d1" and meter "m2" give "d1/m2".
    /// </summary>
    public string Key => $"{Device.Device.Id}/{Meter.Id}";
    public string Title => $"{Meter.Name} — {Device.Device.DisplayName}";
    public MeterReading? Reading => ReadingOf(Device.State);
    public PowerValues? Values => ValuesOf(Device.State);
    public string? Unavailability => UnavailabilityOf(Device.State);
    /// <summary>
    /// Gives null when the state has no data, and does not check connection or validity.
    /// </summary>
    public MeterReading? ReadingOf(DeviceRuntimeState state) => state.Data?.Meters[Meter.Index];
    public PowerValues? ValuesOf(DeviceRuntimeState state)
    {
        if (!state.IsConnected || !state.DataValid || state.Data is null) return null;
        // Only AC meters (Dc is null) are rejected for phase or staleness problems; DC meters
        // return Sec1 whenever the device is connected with valid data.
        if (Meter.Dc is null && UnavailabilityOf(state) is not null) return null;
        return state.Data.Meters[Meter.Index].Sec1;
    }
    public string? UnavailabilityOf(DeviceRuntimeState state)
    {
        // Checks run in a fixed order (connection, data validity, DC links, phase order,
        // staleness), and only the first reason found is reported.
        if (!state.IsConnected) return $"нет связи с устройством «{Device.Device.Name}»";
        if (!state.DataValid || state.Data is null) return "данные устройства недостоверны после ошибки чтения";
        var reading = state.Data.Meters[Meter.Index];
        // A DC meter whose reading has no Links falls through to the phase-order checks below.
        if (Meter.Dc is { } dc && reading.Links is { } links) return dc.Unavailability(links);
        return reading.PhaseOrder switch
        {
            PhaseOrder.Disconnected => "измеритель помечен как отключённый",
            PhaseOrder.UnknownCode => $"неизвестный код чередования фаз ({reading.PhaseCode})",
            _ when reading.Refresh is { IsStale: true } refresh => MeterRefreshText.Stale(refresh),
            _ => null
        };
    }
}
