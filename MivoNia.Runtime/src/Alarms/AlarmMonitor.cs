/*
 * Tracks the active alarms of every device link and publishes them as an immutable AlarmState
 * snapshot. Each pipeline update for one device compares the alarm codes it reports with that
 * device's current set under a single lock. Appeared and cleared alarms are then written to the
 * event journal outside the lock, and Changed is raised. While a device has no usable data, its
 * alarms are parked rather than dropped. Once data returns they are either restored silently or
 * reported as cleared. ResetAsync separately sends the configured reset command to each device
 * that has one.
 */
using System.Collections.Concurrent;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Modbus;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;

namespace MivoNia.Runtime.Alarms;

public sealed record DeviceAlarmIssue(string DeviceId, string DeviceName, string Text, Tone Tone);
/// <summary>
/// Sequence rises by one on every rebuild so readers can tell snapshots apart. The initial snapshot
/// uses 0, and the constructor's first rebuild gives 1.
/// </summary>
public sealed record AlarmState(IReadOnlyList<ActiveAlarm> Alarms, IReadOnlyList<DeviceAlarmIssue> Issues, long Sequence)
{
    public int Count => Alarms.Count;
}

public sealed class AlarmMonitor : IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// Alarms currently shown, keyed by device id (case-insensitive) and then by alarm code
    /// (ordinal).
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ActiveAlarm>> byDevice = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Alarms parked when a device lost usable data. They are emptied as soon as usable data
    /// arrives again.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ActiveAlarm>> lastKnown = new(StringComparer.OrdinalIgnoreCase);
    private AlarmState state = new(Array.Empty<ActiveAlarm>(), Array.Empty<DeviceAlarmIssue>(), 0);
    private long sequence;
    private readonly IReadOnlyList<IDeviceLink> devices;
    private readonly EventJournal journal;
    private readonly IDisposable subscription;
    /// <summary>
    /// Readable without the lock, because Rebuild replaces the whole snapshot with a volatile write
    /// instead of changing it.
    /// </summary>
    public AlarmState State => Volatile.Read(ref state);
    public bool CanReset => devices.Any(device => device.Device.Type.AlarmReset is not null);
    public event Action? Changed;

    internal AlarmMonitor(IReadOnlyList<IDeviceLink> devices, EventJournal journal, StatePipeline pipeline)
    {
        this.devices = devices;
        this.journal = journal;
        foreach (IDeviceLink device in devices)
        {
            // Both maps get an entry for every device up front. OnDeviceStateChanged indexes them
            // directly, so an update for a device not in this list would throw
            // KeyNotFoundException.
            byDevice[device.Device.Id] = new Dictionary<string, ActiveAlarm>(StringComparer.Ordinal);
            lastKnown[device.Device.Id] = new Dictionary<string, ActiveAlarm>(StringComparer.Ordinal);
        }
        lock (sync)
        {
            // Builds the first snapshot before any update arrives, including issues for devices
            // that have no usable data yet.
            Rebuild();
        }
        subscription = pipeline.Subscribe(StatePipeline.AlarmsOrder, "аварии", update => OnDeviceStateChanged(update.Device, update.State));
    }

    private void OnDeviceStateChanged(IDeviceLink device, DeviceRuntimeState deviceState)
    {
        List<ActiveAlarm> appeared = [];
        List<ActiveAlarm> cleared = [];
        List<ActiveAlarm> expired = [];
        lock (sync)
        {
            Dictionary<string, ActiveAlarm> current = byDevice[device.Device.Id];
            Dictionary<string, ActiveAlarm> memory = lastKnown[device.Device.Id];
            if (deviceState.CanUseData)
            {
                IReadOnlyList<AlarmBitModel> active = deviceState.Data.ActiveAlarms;
                HashSet<string> codes = active.Select(alarm => alarm.Code).ToHashSet(StringComparer.Ordinal);
                foreach (string code in current.Keys.Where(code => !codes.Contains(code)).ToArray())
                {
                    cleared.Add(current[code]);
                    current.Remove(code);
                }
                // Parked alarms whose code is not reported now went away during the outage and are
                // journalled as such. Example: parked {A,B} and now reported {B,C} means A
                // expires, B is restored and C appears.
                expired.AddRange(memory.Where(pair => !codes.Contains(pair.Key)).Select(pair => pair.Value));
                foreach (AlarmBitModel alarm in active.Where(alarm => !current.ContainsKey(alarm.Code)))
                {
                    // A restored alarm keeps its original start time and is not journalled again.
                    if (memory.TryGetValue(alarm.Code, out ActiveAlarm? restored))
                    {
                        current[alarm.Code] = restored;
                        continue;
                    }
                    ActiveAlarm activeAlarm = new(device.Device.Id, device.Device.DisplayName, alarm.Code,
                        alarm.DisplayCode, alarm.Position, alarm.Text, alarm.BlocksControl, alarm.IsDescribed, journal.Clock.GetLocalNow());
                    current[alarm.Code] = activeAlarm;
                    appeared.Add(activeAlarm);
                }
                memory.Clear();
            }
            else if (current.Count > 0)
            {
                // Losing data moves alarms to memory without journalling them. An existing memory
                // entry with the same code is overwritten.
                foreach ((string code, ActiveAlarm alarm) in current)
                {
                    memory[code] = alarm;
                }
                current.Clear();
            }
            // Rebuild also runs when no alarm changed, so Issues follows connection changes.
            Rebuild();
        }
        // Journal writes and the Changed event happen only after the lock is released.
        foreach (ActiveAlarm alarm in appeared)
        {
            journal.Add(JournalLevel.Warning, device.Device.Name, $"Авария {alarm.DisplayCode}: {alarm.Text}{(alarm.Blocking ? " (блокирующая)" : string.Empty)}.", SourceRef.Alarms.ToString());
        }
        foreach (ActiveAlarm alarm in cleared)
        {
            journal.Add(JournalLevel.Info, device.Device.Name, $"Авария снята {alarm.DisplayCode}: {alarm.Text}.", SourceRef.Alarms.ToString());
        }
        foreach (ActiveAlarm alarm in expired)
        {
            journal.Add(JournalLevel.Info, device.Device.Name, $"Авария снята за время без данных {alarm.DisplayCode}: {alarm.Text}.", SourceRef.Alarms.ToString());
        }
        Changed?.Invoke();
    }

    /// <summary>Сбрасывает аварии на всех устройствах, где задан сброс. Отказ на
    /// одном из устройств не отменяет сброса на других и сообщается вызывающей стороне.</summary>
    public async Task<string> ResetAsync(CancellationToken cancellationToken = default)
    {
        // Only devices whose type defines a reset command are targeted. An empty list returns a
        // message without sending anything.
        IDeviceLink[] targets = devices.Where(device => device.Device.Type.AlarmReset is not null).ToArray();
        if (targets.Length == 0)
        {
            return "Команда сброса аварий не задана ни для одного устройства.";
        }
        List<string> problems = new();
        int sent = 0;
        foreach (IDeviceLink link in targets)
        {
            AlarmResetModel command = link.Device.Type.AlarmReset!;
            try
            {
                await link.ExecuteAsync(new DeviceCommand
                {
                    Action = "сброс аварий",
                    Title = link.Device.Name,
                    Target = SourceRef.Alarms.ToString(),
                    Kind = WriteKind.AlarmReset,
                    Source = CommandSource.Operator,
                    Address = command.Address,
                    Words = [command.Value]
                }, cancellationToken).ConfigureAwait(false);
                sent++;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Any failure other than cancellation is recorded and the loop moves on.
                // Cancellation propagates and skips the remaining devices. Example: with three
                // targets where one throws, the result reads 2 of 3 followed by that device's
                // error.
                problems.Add($"{link.Device.Name}: {error.Message}");
            }
        }
        // Квитанция сброса не сообщается контроллером отдельно — итог фиксируется в журнале
        // при следующем обновлении аварий, когда контроллер отдаёт данные без них. Здесь нужна
        // только причина отказа, если она была.
        return problems.Count == 0
            ? $"Команда сброса аварий отправлена ({sent} из {targets.Length})."
            : $"Сброс аварий выполнен для {sent} из {targets.Length}. {string.Join(" ", problems)}";
    }

    private void Rebuild()
    {
        // Alarms are ordered by the device's position in the devices list, then by alarm position
        // within the device.
        ActiveAlarm[] ordered = byDevice.Values
            .SelectMany(items => items.Values)
            .OrderBy(alarm => DeviceIndex(alarm.DeviceId))
            .ThenBy(alarm => alarm.Position)
            .ToArray();
        List<DeviceAlarmIssue> issues = [];
        foreach (IDeviceLink device in devices)
        {
            DeviceRuntimeState link = device.State;
            if (link.CanUseData)
            {
                continue;
            }
            // Disconnected gets a warning tone. Connected without usable data, and every other
            // state, get a danger tone; LastError is appended only in the last case.
            string reason =
                link.Connection == ConnectionState.Disconnected ? "Устройство не подключено — сведения об авариях недоступны."
                : link.Connection == ConnectionState.Connected ? "Нет достоверных данных после ошибки чтения — сведения об авариях недоступны."
                : "Нет связи" + (link.LastError is null ? string.Empty : $" ({link.LastError})") + " — сведения об авариях недоступны.";
            issues.Add(new DeviceAlarmIssue(device.Device.Id, device.Device.DisplayName,
                reason, link.Connection == ConnectionState.Disconnected ? Tone.Warning : Tone.Danger));
        }
        Volatile.Write(ref state, new AlarmState(ordered, issues, ++sequence));
    }

    private int DeviceIndex(string id)
    {
        for (int i = 0; i < devices.Count; i++)
        {
            if (devices[i].Device.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        // Unknown ids sort after all listed devices.
        return int.MaxValue;
    }

    /// <summary>
    /// Stops pipeline updates only; handlers attached to Changed stay attached.
    /// </summary>
    public void Dispose() => subscription.Dispose();
}
