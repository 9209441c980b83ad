/*
 * Routes archive bus items into ArchiveStream objects, one per device and one per group, creating
 * each stream on first need with its detail, summary and trend headers and a codec. Device items
 * are compared with the state remembered from the previous item to derive link, meter, clock and
 * module events. Meter and group values are checked against enabled triggers through the shared
 * ArchiveTriggerMonitor before the sample is offered to the stream; a group whose name or
 * composition changes has its stream closed, and later data opens a new one. Operator and command
 * items become events on the matching streams. Streams report back through IArchiveSink, which
 * keeps the byte counters, the per-minute rate ring, trend forwarding and throttled warnings;
 * nothing here locks the shared dictionaries.
 */
using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Core.Registers;
using MivoNia.Runtime.Devices;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// Архивный контур: потоки устройств и групп, события, условия и окна быстрой записи, счётчики записанного.
/// </summary>
internal sealed class ArchiveEngine : IArchiveSink, IDisposable
{
	/// <summary>
	/// Minimum interval between two warnings with the same key in Warn, for trigger chatter and
	/// field chatter alike.
	/// </summary>
	private static readonly TimeSpan ChatterRepeat = TimeSpan.FromHours(1);
	/// <summary>
	/// Read through the delegate on every use, so changed triggers and event options apply from the
	/// next item without rebuilding the engine.
	/// </summary>
	private readonly Func<ArchiveSettings> settings;
	private readonly TimeZoneInfo zone;
	private readonly string application;
	private readonly string configuration;
	private readonly string workplace;
	private readonly Action<ArchiveNoticeKind, string> notify;
	/// <summary>
	/// Last connection role per device id, either "observer" or "control"; a role event is written
	/// only when a stored role differs from the new one.
	/// </summary>
	private readonly Dictionary<string, string> roles = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Local day that WrittenToday belongs to; it starts as default(DateOnly), so the first Written
	/// call resets the counter to that day.
	/// </summary>
	private DateOnly writtenDay;
	private readonly Action<ArchiveTrendSample> trend;
	/// <summary>
	/// Every stream open now, keyed by DeviceKey or GroupKey; Close and Dispose empty it, so later
	/// items create fresh streams.
	/// </summary>
	private readonly Dictionary<string, ArchiveStream> streams = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// State from the latest item of each device; DetectEvents compares against it to see link loss
	/// and return.
	/// </summary>
	private readonly Dictionary<string, DeviceRuntimeState> previous = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, IReadOnlyList<string>> groupDevices = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, IReadOnlyList<string>> groupInputs = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, string> groupNames = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, string> groupCompositions = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Groups whose pause note is already written; the id is removed when data returns, so each
	/// pause gets exactly one note.
	/// </summary>
	private readonly HashSet<string> pausedGroups = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, DeviceModel> knownDevices = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Last data that was usable, kept across polls without data, so ModuleEvents.Detect compares
	/// against the latest real values.
	/// </summary>
	private readonly Dictionary<string, DeviceData> lastData = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, ModuleEvents> moduleEvents = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Refresh key mapped to the snapshot time of the first stale poll; an entry means MeterStale
	/// was written and MeterRefreshed is still due.
	/// </summary>
	private readonly Dictionary<string, DateTimeOffset> staleMeters = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Last clock value per device; removed whenever data is missing, so the first value after an
	/// outage only sets a new baseline.
	/// </summary>
	private readonly Dictionary<string, uint> clockCounters = new(StringComparer.OrdinalIgnoreCase);
	private readonly ArchiveTriggerMonitor triggers = new();
	/// <summary>
	/// Ring of 60 one-minute byte totals indexed by absolute minute mod 60; minuteStamp tells which
	/// minute a slot currently holds.
	/// </summary>
	private readonly long[] minuteBytes = new long[60];
	private readonly long[] minuteStamp = new long[60];
	/// <summary>
	/// Times of TriggerRaised events per trigger key, pruned to the last hour by CountRaises.
	/// </summary>
	private readonly Dictionary<string, Queue<DateTimeOffset>> triggerRaises = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keys are "trigger|" plus a trigger key or "fields|" plus a stream id, so both kinds of
	/// chatter are throttled independently.
	/// </summary>
	private readonly Dictionary<string, DateTimeOffset> chatterWarned = new(StringComparer.Ordinal);
	/// <summary>
	/// Block layout per device type, built once from its poll plan and shared by the header and
	/// codec of every stream of that type.
	/// </summary>
	private readonly Dictionary<DeviceTypeModel, ArchiveBlock[]> blocks = [];
	/// <summary>
	/// Clock time of the first Written call; BytesPerDay answers nothing until ten minutes after
	/// it.
	/// </summary>
	private DateTimeOffset? firstWrite;
	/// <summary>
	/// Increments for each command, so every command event gets its own key within this engine
	/// instance.
	/// </summary>
	private long commandSequence;

	/// <summary>
	/// Сколько раз за час условие может сработать без предупреждения: больше — предупредить пользователя.
	/// </summary>
	public const int TriggerChatterPerHour = 20;

	/// <summary>
	/// Пометка в потоке группы, когда ни одно её устройство не даёт данных.
	/// </summary>
	public const string PauseNote =
		"Нет данных ни от одного устройства группы — запись группы приостановлена.";

	/// <summary>
	/// Root is normalised to a full path; omitted arguments fall back to the system time provider,
	/// the local time zone and Workstation.Subject for the workplace.
	/// </summary>
	public ArchiveEngine(string root, Func<ArchiveSettings> settings,
		string application = null, string configuration = null,
		Action<ArchiveNoticeKind, string> notify = null, Action<ArchiveTrendSample> trend = null,
		TimeZoneInfo zone = null, TimeProvider clock = null, string workplace = null)
	{
		Clock = clock ?? TimeProvider.System;
		Root = Path.GetFullPath(root);
		this.settings = settings;
		this.application = application;
		this.configuration = configuration;
		this.workplace = workplace ?? Workstation.Subject;
		this.notify = notify;
		this.trend = trend;
		this.zone = zone ?? TimeZoneInfo.Local;
	}

	public string Root { get; }
	public ArchiveSettings Settings => settings();
	public TimeZoneInfo Zone => zone;
	public TimeProvider Clock { get; }
	public long WrittenToday { get; private set; }
	public long WrittenTotal { get; private set; }
	public DateTimeOffset? LastWrite { get; private set; }

	/// <summary>Суммарный беклог по потокам — записи, которые архив ещё не удалось вписать на диск.</summary>
	public int PendingRecords => streams.Values.Sum(stream => stream.PendingCount);

	/// <summary>Есть ли поток с невписанными записями.</summary>
	public bool HasFailures => streams.Values.Any(stream => stream.PendingCount > 0);

	/// <summary>Все открытые сейчас файлы.</summary>
	public IReadOnlyCollection<string> OpenFiles => streams.Values.SelectMany(stream => stream.OpenFiles).ToArray();

	/// <summary>
	/// Скорость роста архива, байт в сутки. <c>null</c> — данных меньше десяти минут.
	/// Считается по числу записанных байт: размер файлов обновляется только при закрытии файла.
	/// </summary>
	public double? BytesPerDay(DateTimeOffset now)
	{
		// Sums the minute slots of the last hour and scales to a day: 20 minutes after the first
		// write with 600 000 bytes counted, 600000 / 1200 s × 86400 gives 43 200 000 bytes per
		// day.
		if (firstWrite is not { } since)
			return null;
		var span = now - since;
		if (span < TimeSpan.FromMinutes(10))
			return null;
		// The ring covers only 60 minutes, so the divisor is capped at one hour to match the bytes
		// it can hold.
		if (span > TimeSpan.FromHours(1))
			span = TimeSpan.FromHours(1);

		var current = now.UtcTicks / TimeSpan.TicksPerMinute;
		long total = 0;
		for (var index = 0; index < minuteBytes.Length; index++)
		{
			// A slot counts only if its minute lies within the last 60: at minute 1000 a slot
			// stamped 941 counts, one stamped 940 is dropped as left over from an older hour.
			if (current - minuteStamp[index] < minuteBytes.Length)
				total += minuteBytes[index];
		}

		return total / span.TotalSeconds * 86400d;
	}

	/// <summary>Обработать событие шины данных.</summary>
	public void Process(ArchiveItem item)
	{
		// Item types not listed here are ignored.
		switch (item)
		{
			case DeviceArchiveItem device: ProcessDevice(device); break;
			case GroupArchiveItem group: ProcessGroup(group); break;
			case GroupsChangedItem changed:
				// Closes every known group missing from the new list; ToArray is needed because
				// CloseGroup removes ids from groupNames during the loop.
				foreach (var id in groupNames.Keys.Where(id => !changed.GroupIds.Contains(id)).ToArray())
					CloseGroup(id, changed.Time);
				break;
			case OperatorArchiveItem operatorItem: ProcessOperator(operatorItem); break;
			case CommandArchiveItem commandItem: ProcessCommand(commandItem); break;
		}
	}

	private void ProcessCommand(CommandArchiveItem item)
	{
		// Creates the device stream if it does not exist yet; the event key carries the running
		// sequence and does not open a fast window.
		var (subject, fields) = CommandEvents.Command(item.Record, Workstation.Subject);
		var stream = DeviceStream(item.Device);
		stream.OnEvent(item.Record.Time, ArchiveEventKind.Command,
			$"command:{++commandSequence}", subject, false, fields);
	}

	/// <summary>
	/// Передать потокам текущее время.
	/// </summary>
	public void Tick(DateTimeOffset now)
	{
		foreach (var stream in streams.Values)
		{
			stream.Tick(now);
		}
	}

	/// <summary>Сбросить буферы всех потоков.</summary>
	/// <param name="toDisk"><c>true</c> — ещё и вытолкнуть данные на диск.</param>
	public void Flush(bool toDisk)
	{
		foreach (var stream in streams.Values)
			stream.Flush(toDisk);
	}

	/// <summary>Закрыть всё: работа заканчивается.</summary>
	public void Close(DateTimeOffset now, string note = "Запись завершена.")
	{
		// Trigger windows are closed first, while the streams are still in the dictionary, because
		// WriteTriggerEvents finds their targets there.
		WriteTriggerEvents(triggers.Close(null, now, "запись завершена"), now);
		foreach (var stream in streams.Values)
			stream.Close(now, note);
		streams.Clear();
	}

	/// <summary>Условия, сработавшие и пока держащие быстрое окно (независимо от источника).</summary>
	public int ActiveTriggers => triggers.ActiveCount;

	/// <summary>Что сейчас пишется быстро и почему — для панели архива (снимок).</summary>
	public IReadOnlyList<ArchiveFastWindow> FastWindows(DateTimeOffset now) => streams.Values
		.Where(stream => stream.FastUntil > now)
		.Select(stream => new ArchiveFastWindow(
			stream.Id.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
				? stream.Title + " (группа)" : stream.Title,
			stream.FastReason, stream.FastUntil))
		.OrderBy(window => window.Source, StringComparer.CurrentCulture)
		.ToArray();

	/// <summary>Закрыть всё, если работа прервалась: файлы бывает ещё и не дописаны.</summary>
	public void Dispose()
	{
		// Unlike Close, writes no trigger closing events and no note; each stream is only
		// disposed.
		foreach (var stream in streams.Values)
			stream.Dispose();
		streams.Clear();
	}

	private void ProcessDevice(DeviceArchiveItem item)
	{
		var device = item.Device;
		var state = item.State;
		// Remembered so that an operator item aimed at this device can create its stream later.
		knownDevices[device.Id] = device;
		// The old state is read before being replaced; it becomes the before that DetectEvents
		// compares with.
		previous.TryGetValue(device.Id, out var before);
		previous[device.Id] = state;

		// Файла архива ещё нет, а данных нет ни разу — писать незачем.
		if (!state.CanUseData && !streams.ContainsKey(DeviceKey(device.Id)))
			return;

		var stream = DeviceStream(device);
		var time = item.Time;
		var label = ArchiveLayout.DeviceLabel(device);

		if (state.IsConnected)
		{
			var role = state.Role == ConnectionRole.Observer ? "observer" : "control";
			// The first role seen for a device writes no event; only a change from a stored role
			// does.
			if (roles.TryGetValue(device.Id, out var known) && known != role)
			{
				var fields = ModuleFields(device);
				fields["role"] = role;
				WriteDeviceEvent(device.Id, stream, time, ArchiveEventKind.ConnectionRoleChanged,
					ModuleEventTexts.RoleKey(device.Serial), ModuleEventTexts.Role(label, role), false, fields);
			}

			roles[device.Id] = role;
			stream.SetRole(role);
		}

		lastData.TryGetValue(device.Id, out var lastUsable);
		foreach (var (reason, key, text, enabled, fields) in DetectEvents(device, label, before, lastUsable, state))
			WriteDeviceEvent(device.Id, stream, time, reason, key, text, enabled, fields);

		WriteClockMark(device, stream, label, time, state);

		// Stored after DetectEvents, which still receives the previous usable data as known.
		if (state.CanUseData)
			lastData[device.Id] = state.Data;

		foreach (var meter in device.Type.Meters)
		{
			// Without data, or when the meter index lies beyond the readings, power is null and
			// the monitor checks triggers with no value.
			var reading = state.CanUseData && meter.Index < state.Data.Meters.Count
				? state.Data.Meters[meter.Index] : null;
			var power = reading?.Usable;
			var sourceKey = ArchiveTrigger.MeterSource(device.Id, meter.Id);
			// Only enabled triggers whose source is this exact meter, compared without case.
			var enabledTriggers = EnabledTriggers().Where(trigger => trigger.Source.Equals(sourceKey, StringComparison.OrdinalIgnoreCase));
			foreach (var trigger in CountRaises(
				triggers.Check(enabledTriggers, sourceKey, $"{label} · {meter.Name}", power, time), time))
				WriteDeviceEvent(device.Id, stream, time, trigger.Reason, trigger.Key, trigger.Text,
					fields: TriggerFields(trigger, device));
		}

		if (!state.CanUseData)
		{
			// A gap is marked only on the change from usable to unusable data, so a long outage
			// gives one gap, not one per poll.
			if (before?.CanUseData == true)
				stream.MarkGap();
			return;
		}

		var data = state.Data;
		// The register words are copied into a new array for the sample.
		var detail = new DetailSample(time, data.Snapshot.ReadDuration, data.Snapshot.Words.ToArray());
		stream.Offer(detail, ArchiveLayout.DeviceTrendValues(device.Type, data));
	}

	/// <summary>
	/// Записать событие в поток устройства и в потоки групп, в которые оно входит.
	/// </summary>
	private void WriteDeviceEvent(string deviceId, ArchiveStream stream, DateTimeOffset time,
		ArchiveEventKind reason, string key, string text, bool fastWindow = true,
		IReadOnlyDictionary<string, string> fields = null)
	{
		// Also copies the event into the stream of every group listing this device, if that
		// group's stream exists; groups without a stream yet miss it.
		stream.OnEvent(time, reason, key, text, fastWindow, fields);
		foreach (var (groupId, members) in groupDevices)
		{
			if (members.Contains(deviceId, StringComparer.OrdinalIgnoreCase) &&
				streams.TryGetValue(GroupKey(groupId), out var groupStream))
			{
				groupStream.OnEvent(time, reason, key, text, fastWindow, fields);
			}
		}
	}

	/// <summary>
	/// Смена значения счётчика часов модуля на отметку — маркер в журнал потока устройства.
	/// Значение берётся из прочитанных регистров; без данных счётчик забывается.
	/// </summary>
	private void WriteClockMark(DeviceModel device, ArchiveStream stream, string label,
		DateTimeOffset time, DeviceRuntimeState state)
	{
		// Device types without a clock description write no marks.
		if (device.Type.Clock is not { } clock )
			return;

		uint value;
		if (state.CanUseData && ModuleIdentity.ReadClock(state.Data.Snapshot.Words, clock, device.Type.ByteOrder) is { } fresh)
			value = fresh;
		else
		{
			clockCounters.Remove(device.Id);
			return;
		}

		// A mark needs a stored baseline, a changed value and clock.IsMark on the new value; a
		// first reading only stores the baseline.
		if (clockCounters.TryGetValue(device.Id, out var previous) && previous != value && clock.IsMark(value))
		{
			var fields = ModuleFields(device);
			var counter = value.ToString(CultureInfo.InvariantCulture);
			fields["counter"] = counter;
			stream.OnEvent(time, ArchiveEventKind.ClockMark, ModuleEventTexts.ClockKey(device.Serial),
				ModuleEventTexts.ClockMark(label, counter), false, fields);
		}
		clockCounters[device.Id] = value;
	}

	private static Dictionary<string, string> ModuleFields(DeviceModel device)
		=> ModuleEvents.Fields(device.Serial);

	/// <summary>
	/// Поля операционного события условия: имя условия и источники, к которым оно относится,
	/// — ровно столько, сколько можно выписать фильтром без чтения журнала.
	/// </summary>
	private Dictionary<string, string> TriggerFields(TriggerEvent trigger,
		DeviceModel device = null, string groupId = null)
	{
		var fields = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["trigger"] = trigger.Key,
		};

		var source = SourceRef.Parse(trigger.SourceKey);
		// When no device is passed, it is looked up by the device id parsed from the trigger's
		// source key among devices already seen.
		if (device is null && source is { DeviceId: { } deviceId } && knownDevices.TryGetValue(deviceId, out var found))
			device = found;
		if (device is not null)
			fields["module"] = device.Serial;
		// A group id passed in wins over one parsed from the source key.
		groupId ??= source?.GroupId;
		if (groupId is not null)
			fields["group"] = groupId;
		return fields;
	}

	/// <summary>
	/// A null trigger list counts as empty.
	/// </summary>
	private IEnumerable<ArchiveTrigger> EnabledTriggers()
		=> (Settings.Triggers ?? []).Where(trigger => trigger.Enabled);

	/// <summary>
	/// Учесть срабатывания условий за последний час.
	/// За час больше <see cref="TriggerChatterPerHour"/> срабатываний — предупреждение оператору
	/// (не чаще раза в час), не остановка записи.
	/// События возвращаются без изменений.
	/// </summary>
	private IEnumerable<TriggerEvent> CountRaises(IEnumerable<TriggerEvent> events, DateTimeOffset time)
	{
		// Lazy iterator: raises are counted only as the caller enumerates, and each caller runs it
		// to the end in a foreach.
		foreach (var trigger in events)
		{
			if (trigger.Reason is ArchiveEventKind.TriggerRaised)
			{
				if (!triggerRaises.TryGetValue(trigger.Key, out var raises))
					triggerRaises[trigger.Key] = raises = [];
				raises.Enqueue(time);
				// Entries more than one hour older than the current raise are dropped; the 21st
				// raise within the hour makes Count 21, which exceeds 20 and asks Warn.
				while (raises.TryPeek(out var first) && time - first > TimeSpan.FromHours(1))
					raises.Dequeue();
				if (raises.Count > TriggerChatterPerHour && Warn("trigger|" + trigger.Key, time))
				{
					var text = trigger.Text;
					// The text is cut before the " — сработало" marker to name the condition; if
					// the marker is missing or at the start, the full text is used.
					var cut = text.IndexOf(" — сработало", StringComparison.Ordinal);
					notify?.Invoke(ArchiveNoticeKind.TriggerChatter,
						$"Условие «{(cut > 0 ? text[..cut] : text)}» срабатывает слишком часто: {raises.Count} раз за час. Каждое срабатывание " +
						"открывает быстрое окно — архив растёт быстрее. Проверьте порог и выдержку условия («Настройки → Запись архива → Свои условия»).");
				}
			}

			yield return trigger;
		}
	}

	/// <summary>Первое предупреждение о причине и затем не чаще раза в час — не раздражать.</summary>
	private bool Warn(string reason, DateTimeOffset time)
	{
		// The first call for a key returns true; later calls within ChatterRepeat return false,
		// and only a true result moves the stored time.
		if (chatterWarned.TryGetValue(reason, out var last) && time - last < ChatterRepeat)
			return false;
		chatterWarned[reason] = time;
		return true;
	}

	/// <summary>
	/// Записать события условий в поток их источника: группы — в поток группы,
	/// устройства — в поток устройства и его групп.
	/// </summary>
	private void WriteTriggerEvents(IEnumerable<TriggerEvent> events, DateTimeOffset time)
	{
		foreach (var trigger in events)
		{
			// Group sources use the source key itself as the stream key; device sources go through
			// DeviceKey and reach the device's groups too; events for sources without a stream are
			// dropped.
			if (SourceRef.Parse(trigger.SourceKey) is { Kind: SourceKind.Group })
			{
				if (streams.TryGetValue(trigger.SourceKey, out var groupStream))
					groupStream.OnEvent(time, trigger.Reason, trigger.Key, trigger.Text, fields: TriggerFields(trigger));
			}
			else if (SourceRef.Parse(trigger.SourceKey) is { DeviceId: { } deviceId } && streams.TryGetValue(DeviceKey(deviceId), out var deviceStream))
				WriteDeviceEvent(deviceId, deviceStream, time, trigger.Reason, trigger.Key, trigger.Text, fields: TriggerFields(trigger));
		}
	}

	/// <summary>
	/// Какие события случились между двумя опросами устройства: связь, устаревание показаний
	/// счётчиков, события модуля.
	/// </summary>
	private IEnumerable<(ArchiveEventKind Reason, string Key, string Text, bool Enabled, IReadOnlyDictionary<string, string> Fields)>
		DetectEvents(DeviceModel device, string label, DeviceRuntimeState before, DeviceData known,
			DeviceRuntimeState state)
	{
		// Settings are read once, so one detection pass uses a single snapshot of the options.
		var options = Settings;
		var linkKey = ModuleEventTexts.LinkKey(device.Serial);

		// Потеря и возврат связи.
		if (before is not null)
		{
			// With no previous state, as on the first item of a device, no link events are
			// produced.
			if (before.CanUseData && !state.IsConnected)
				yield return (ArchiveEventKind.ConnectionLost, linkKey,
					ModuleEventTexts.LinkLost(label, state.LastError),
					options.TriggerOnConnectionLost, ModuleFields(device));
			if (!before.IsConnected && state.CanUseData)
				yield return (ArchiveEventKind.ConnectionRestored, linkKey, ModuleEventTexts.LinkRestored(label),
					options.TriggerOnConnectionRestored, ModuleFields(device));
		}

		if (!state.CanUseData)
			yield break;

		var now = state.Data;
		// Устаревание и обновление показаний счётчиков.
		foreach (var meter in device.Type.Meters)
		{
			// Meters without refresh tracking, or with no reading in this data, are skipped.
			if (!meter.HasRefresh || meter.Index >= now.Meters.Count)
				continue;
			var refresh = now.Meters[meter.Index].Refresh;
			if (refresh is null)
				continue;
			var key = ModuleEventTexts.RefreshKey(device.Serial, meter.Id);
			var fields = ModuleFields(device);
			fields["meter"] = meter.Id;
			var instant = now.Snapshot.Timestamp;
			// TryAdd lets each stale episode produce one MeterStale event and keeps the time of
			// its first stale poll.
			if (refresh.IsStale && staleMeters.TryAdd(key, instant))
			{
				yield return (ArchiveEventKind.MeterStale, key,
					ModuleEventTexts.MeterStale(label, meter.Name),
					options.TriggerOnMeterStale, fields);
			}
			else if (refresh.IsChanged && staleMeters.Remove(key, out var since))
			{
				// Сколько простаивал: с первого опроса без нового значения до этого — плюс одно
				// окно устаревания, оно входит.
				var stoodFor = instant - since + MeterRefresh.StaleAfter;
				// The larger of the reported gap and the computed time is shown: stale from
				// 10:00:00 to a change at 10:05:00, with StaleAfter at 30 s, gives 5 min 30 s
				// unless Gap is longer.
				var above = refresh.Gap is { } gap && gap > stoodFor ? gap : stoodFor;
				yield return (ArchiveEventKind.MeterRefreshed, key,
					ModuleEventTexts.MeterRefreshed(label, meter.Name, MeterRefreshText.Duration(above)),
					options.TriggerOnMeterStale, fields);
			}
		}

		// Each device keeps its own ModuleEvents, created on first use, which holds its memory
		// between polls.
		if (!moduleEvents.TryGetValue(device.Id, out var seen))
			moduleEvents[device.Id] = seen = new ModuleEvents();
		// После опроса без данных сверка идёт как при новом пуске.
		foreach (var moduleEvent in seen.Detect(device.Type, device.Serial, label, known, now,
			before is not null && !before.CanUseData))
			yield return (moduleEvent.Reason, moduleEvent.Key, moduleEvent.Text,
				ModuleEvents.OpensWindow(moduleEvent.Reason, options), moduleEvent.Fields);
	}

	private static string DeviceKey(string deviceId) => "device:" + deviceId;

	/// <summary>
	/// Returns the existing stream or builds one; the three headers share the identity fields, and
	/// a blank serial becomes null in all of them.
	/// </summary>
	private ArchiveStream DeviceStream(DeviceModel device)
	{
		var key = DeviceKey(device.Id);
		if (streams.TryGetValue(key, out var existing))
			return existing;

		var type = device.Type;
		var title = ArchiveLayout.DeviceLabel(device);
		var serial = device.Serial;
		var profile = device.Profile;
		var deviceArchiveId = ArchiveIds.Device(device);

		var header = new ArchiveHeader
		{
			Kind = ArchiveStreamKind.DeviceDetail, StreamId = deviceArchiveId, Title = title, Serial = string.IsNullOrWhiteSpace(serial) ? null : serial,
			Application = application, Workplace = workplace, Configuration = configuration, Place = device.Id,
			DeviceType = type.Id, Profile = ArchiveProfiles.ForHeader(profile), ProfileFormat = 2, ProfileIde = profile.IdeText, ProfileFingerprint = profile.Fingerprint,
			RegisterCount = type.RegisterCount, ByteOrder = type.ByteOrder.ToString(),
			Blocks = [.. Blocks(type)], Registers = ArchiveLayout.Registers(type),
			ValuesSource = type.Meters.Count == 0 ? null : ArchiveLayout.SourceName(type.Meters[0].Type),
		};

		var trendHeader = new ArchiveHeader
		{
			Kind = ArchiveStreamKind.DeviceTrend, StreamId = deviceArchiveId, Title = title, Serial = header.Serial,
			Application = application, Workplace = workplace, Configuration = configuration, Place = device.Id,
			DeviceType = type.Id, ProfileIde = profile.IdeText, ProfileFingerprint = profile.Fingerprint,
			Channels = ArchiveLayout.DeviceTrendChannels(type), ValuesSource = header.ValuesSource,
		};

		// The parameter tracker exists only for types that have parameters. The summary header then
		// lists their infos.
		var parameters = type.Parameters.Count > 0 ? new ParameterTracker(type) : null;
		var summaryHeader = new ArchiveHeader
		{
			Kind = ArchiveStreamKind.DeviceSummary, StreamId = deviceArchiveId, Title = trendHeader.Title, Serial = header.Serial,
			Application = application, Workplace = workplace, Configuration = configuration, Place = device.Id,
			DeviceType = type.Id, ProfileIde = profile.IdeText, ProfileFingerprint = profile.Fingerprint,
			Channels = trendHeader.Channels, ValuesSource = header.ValuesSource, Parameters = parameters?.Infos,
		};

		// The codec gets the same block array as the detail header, taken from the per-type cache.
		var detailCodec = new DeviceCodec(new DeviceFields(type, header.Blocks), header.Blocks, type.RegisterCount);
		var stream = new ArchiveStream(
			deviceArchiveId,
			ArchiveAreas.ModuleRoot(Root, device.Serial),
			FileNames.Clean(string.IsNullOrWhiteSpace(device.Serial) ? device.Name : device.Serial + " " + device.Name, "Модуль"),
			header, summaryHeader, trendHeader, detailCodec, this, parameters);
		streams[key] = stream;
		return stream;
	}

	private ArchiveBlock[] Blocks(DeviceTypeModel type)
	{
		// Cached by the type object used as dictionary key, from the start and count of each poll
		// plan range.
		if (!blocks.TryGetValue(type, out var value))
			blocks[type] = value = type.PollPlan.Select(range => new ArchiveBlock(range.Start, range.Count)).ToArray();
		return value;
	}

	private void ProcessGroup(GroupArchiveItem item)
	{
		// Смена имени или состава группы закрывает её поток: дальше пишется новый файл.
		var composition = string.Join("\n",
			(item.MeterTitles ?? []).Append("|").Concat(item.DeviceTitles ?? []).Append("|")
				.Concat((item.Kinds ?? []).Select(kind => LoadKinds.ToKey(kind)))
				.Append("|").Append(item.Measurement.ToString()).Append("|")
				.Concat(item.DeviceSerials ?? []));
		// A group seen for the first time only records its name and composition; a known group
		// with any difference is closed before the new values are stored.
		if (groupNames.TryGetValue(item.GroupId, out var name)
			&& (name != item.GroupName || groupCompositions.GetValueOrDefault(item.GroupId) != composition))
		{
			CloseGroup(item.GroupId, item.Time);
		}
		groupCompositions[item.GroupId] = composition;

		groupNames[item.GroupId] = item.GroupName;
		groupDevices[item.GroupId] = item.DeviceIds;
		groupInputs[item.GroupId] = item.InputKeys ?? [];
		var key = GroupKey(item.GroupId);
		var title = item.GroupName + " (группа)";

		// Условия на группу — по её потоку группы.
		var enabledTriggers = EnabledTriggers().Where(trigger => trigger.Source.Equals("groups", StringComparison.OrdinalIgnoreCase) ||
			trigger.Source.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();

		// Without a stream, a group without data creates nothing and its triggers are not checked.
		if (!item.HasData)
		{
			// Нет данных ни от одного устройства: условия проверяются без значений, в поток — пометка и разрыв.
			if (streams.TryGetValue(key, out var pausedStream))
			{
				foreach (var trigger in CountRaises(triggers.Check(enabledTriggers, key, title, null, item.Time), item.Time))
					pausedStream.OnEvent(item.Time, trigger.Reason, trigger.Key, trigger.Text, fields: TriggerFields(trigger, groupId: item.GroupId));
				// HashSet.Add is true only on the first empty item of a pause, so the note is
				// written once, while MarkGap runs on every empty item.
				if (pausedGroups.Add(item.GroupId))
					pausedStream.Note(item.Time, PauseNote);
				pausedStream.MarkGap();
			}
			return;
		}

		pausedGroups.Remove(item.GroupId);

		if (!streams.TryGetValue(key, out var detail))
		{
			var detailHeader = new ArchiveHeader
			{
				Kind = ArchiveStreamKind.GroupDetail, StreamId = key, Title = item.GroupName,
				Application = application, Workplace = workplace, Configuration = configuration,
				Channels = ArchiveLayout.GroupDetailChannels(item.Kinds, item.Measurement.Kind),
				ValuesSource = item.ValuesSource,
				Meters = [.. (item.MeterTitles ?? []).Take(24)],
				Devices = [.. (item.DeviceTitles ?? []).Take(24)],
				ModuleSerials = item.DeviceSerials?.ToList(),
			};
			var trendHeader = new ArchiveHeader
			{
				Kind = ArchiveStreamKind.GroupTrend, StreamId = key, Title = item.GroupName,
				Application = application, Workplace = workplace, Configuration = configuration,
				Channels = ArchiveLayout.GroupTrendChannels(item.Kinds, item.Measurement.Kind),
				ValuesSource = item.ValuesSource,
			};
			var summaryHeader = new ArchiveHeader
			{
				Kind = ArchiveStreamKind.GroupSummary, StreamId = key, Title = item.GroupName,
				Application = application, Workplace = workplace, Configuration = configuration,
				Channels = trendHeader.Channels, ValuesSource = item.ValuesSource,
				ModuleSerials = detailHeader.ModuleSerials,
			};
			var detailCodec = new GroupCodec(new GroupFields(detailHeader.Channels, item.Measurement.NominalVoltage), detailHeader.Channels.Count);
			// Group streams get no parameter tracker, unlike device streams of types with
			// parameters.
			streams[key] = detail = new ArchiveStream(key, ArchiveAreas.ObjectRoot(Root), FileNames.Clean("Группа " + item.GroupName, "Группа"), detailHeader, summaryHeader, trendHeader, detailCodec, this);
		}

		foreach (var trigger in CountRaises(triggers.Check(enabledTriggers, key, title, item.Values, item.Time), item.Time))
			detail.OnEvent(item.Time, trigger.Reason, trigger.Key, trigger.Text, fields: TriggerFields(trigger, groupId: item.GroupId));

		// A group sample has zero read duration and no raw words; its values come in item.Detail.
		var data = new DetailSample(item.Time, TimeSpan.Zero, null, item.Detail);
		detail.Offer(data, item.Trend);
	}

	private void CloseGroup(string groupId, DateTimeOffset time)
	{
		var key = GroupKey(groupId);
		// Removed from the dictionary first, so nothing else can write to the stream while its
		// trigger windows are closed and it is finished.
		if (streams.Remove(key, out var stream))
		{
			foreach (var trigger in triggers.Close(key, time, "группа изменена"))
				stream.OnEvent(time, trigger.Reason, trigger.Key, trigger.Text, fields: TriggerFields(trigger, groupId: groupId));
			stream.Close(time, "Группа изменена или удалена — запись группы завершена.");
		}
		// Group metadata is dropped even when the group never had a stream.
		groupNames.Remove(groupId);
		groupDevices.Remove(groupId);
		groupInputs.Remove(groupId);
		groupCompositions.Remove(groupId);
		pausedGroups.Remove(groupId);
	}

	private static string GroupKey(string groupId) => ArchiveIds.Group(groupId);

	private void ProcessOperator(OperatorArchiveItem item)
	{
		// Источник — в начале текста, приставка «Оператор: » отбрасывается.
		var text = item.Text.StartsWith("Оператор: ", StringComparison.Ordinal) ? item.Text["Оператор: ".Length..] : item.Text;
		text = item.Source + ": " + text;
		// A fast reason switches the event key prefix from "operator:" to "trial:".
		var fastReason = item.FastReason is not null;
		var reason = fastReason ? $"trial:{item.EntryId}" : $"operator:{item.EntryId}";
		var targets = new List<ArchiveStream>();
		// A device target creates the device stream if that device is known, plus the existing
		// streams of groups that contain it.
		if (SourceRef.Parse(item.Target) is { Kind: SourceKind.Device } device)
		{
			AddDevice(device.Id, true);
			AddMatching(pair => groupDevices.TryGetValue(pair, out var members) &&
				members.Contains(device.Id, StringComparer.OrdinalIgnoreCase));
		}
		else if (SourceRef.Parse(item.Target) is { Kind: SourceKind.Input } input)
		{
			// An input target takes the stream for the input's Id and the streams of groups whose
			// input keys include this input key.
			AddDevice(input.Id, true);
			AddMatching(pair => groupInputs.TryGetValue(pair, out var inputs) && inputs.Contains(input.InputKey,
				StringComparer.OrdinalIgnoreCase));
		}
		else if (SourceRef.Parse(item.Target) is { Kind: SourceKind.Group } group)
		{
			// A group target takes its own stream and existing device streams of the devices named
			// by its input keys, the part before the first '/'; members are added only when fast
			// recording is asked for, and no device stream is created here.
			var groupId = group.Id;
			AddMatching(id => id.Equals(groupId, StringComparison.OrdinalIgnoreCase));
			if (groupInputs.TryGetValue(groupId, out var inputs))
			{
				foreach (var deviceId in inputs.Select(input => input.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase))
					AddDevice(deviceId, false);
			}
			if (item.FastRecording is not null && groupDevices.TryGetValue(groupId, out var members))
				foreach (var deviceId in members)
					AddDevice(deviceId, false);
		}
		else
			targets.AddRange(streams.Values);

		var fields = new Dictionary<string, string>(StringComparer.Ordinal);
		if (item.Fields is not null)
			foreach (var (name, value) in item.Fields)
				fields[name] = value;
		if (!string.IsNullOrWhiteSpace(item.Subject))
			fields["who"] = item.Subject;
		if (!string.IsNullOrWhiteSpace(item.Target))
			fields["target"] = item.Target;
		// Distinct removes a stream that was added by two routes, such as directly and through a
		// group.
		foreach (var stream in targets.Distinct())
		{
			stream.OnEvent(item.Time, ArchiveEventKind.OperatorAction, reason, text,
				item.FastRecording is null || fastReason, fields);
			// Запрошенная быстрая запись держит окно потока.
			if (item.FastRecording is { } hold)
				stream.KeepFast(item.Time + hold, item.FastReason);
		}

		// Creates a missing stream only when create is true, which is the case only for the device
		// named by the target itself.
		void AddDevice(string deviceId, bool create)
		{
			if (streams.TryGetValue(DeviceKey(deviceId), out var stream))
				targets.Add(stream);
			else if (create && knownDevices.TryGetValue(deviceId, out var device))
				targets.Add(DeviceStream(device));
		}

		void AddMatching(Func<string, bool> match)
		{
			foreach (var id in groupNames.Keys.Where(match))
				if (streams.TryGetValue(GroupKey(id), out var stream))
					targets.Add(stream);
		}
	}

	// IArchiveSink — уведомления потоков; ошибки потока наружу не летят, счётчики здесь.

	void IArchiveSink.Written(DateTimeOffset time, long bytes)
	{
		// The day comes from the write time converted by ToLocalTime; a new day resets
		// WrittenToday before these bytes are added.
		var local = time.ToLocalTime();
		var today = DateOnly.FromDateTime(local.DateTime);
		if (today != writtenDay)
		{
			writtenDay = today;
			WrittenToday = 0;
		}
		WrittenToday += bytes;
		WrittenTotal += bytes;
		LastWrite = time;

		// The rate ring is keyed by the clock's current time, not by the write time passed in.
		var now = Clock.GetUtcNow();
		firstWrite ??= now;
		var current = now.UtcTicks / TimeSpan.TicksPerMinute;
		// At absolute minute 1000 the slot is 1000 mod 60 = 40; if its stamp holds another minute,
		// the old total is discarded before adding.
		var slot = (int)(current % minuteBytes.Length);
		if (minuteStamp[slot] != current)
		{
			minuteStamp[slot] = current;
			minuteBytes[slot] = 0;
		}
		minuteBytes[slot] += bytes;
	}

	void IArchiveSink.TrendEmitted(ArchiveStream stream, DateTimeOffset second, int samples,
		double[] min, double[] avg, double[] max)
	{
		// Min, avg and max arrays are narrowed to float for the trend callback; without a callback
		// nothing happens.
		trend?.Invoke(new ArchiveTrendSample(stream.Id, stream.TrendChannels, second, samples,
			Array.ConvertAll(min, value => (float)value),
			Array.ConvertAll(avg, value => (float)value),
			Array.ConvertAll(max, value => (float)value)));
	}

	/// <summary>
	/// A write failure only becomes a notice with the stream title and the exception message.
	/// </summary>
	void IArchiveSink.WriteFailed(ArchiveStream stream, Exception error)
		=> notify?.Invoke(ArchiveNoticeKind.WriteFailed, $"«{stream.Title}»: {error.Message}");

	void IArchiveSink.Chatter(ArchiveStream stream, DateTimeOffset time,
		IReadOnlyList<(ArchiveField Field, double Zone)> fields)
	{
		// Throttled per stream id through Warn, so a noisy stream warns at most once per
		// ChatterRepeat.
		if (!Warn("fields|" + stream.Id, time))
			return;

		var culture = TextFormat.Culture;
		// The five fields with the largest Zone are named, Zone shown as a percentage: 0.04
		// appears as "4 %".
		var which = fields.OrderByDescending(item => item.Zone).Take(5)
			.Select(item => $"«{item.Field.Title}» ({(item.Zone * 100).ToString("0", culture)} %)")
			.ToList();
		// With seven fields, five are named and " и ещё 2" is appended.
		var more = fields.Count > which.Count ? $" и ещё {fields.Count - which.Count}" : string.Empty;
		notify?.Invoke(ArchiveNoticeKind.FieldChatter,
			$"«{stream.Title}»: почти на каждом опросе записываются {string.Join(", ", which)}{more}. Зона нечувствительности мала для их " +
			"колебаний — архив растёт быстрее. Пороги величин — «Настройки → Запись архива»; коды и целые значения пишутся при любом изменении.");
	}

	/// <summary>
	/// Lost records are mentioned only when dropped is above zero.
	/// </summary>
	void IArchiveSink.WriteRecovered(ArchiveStream stream, int flushed, long dropped)
		=> notify?.Invoke(ArchiveNoticeKind.WriteRecovered, dropped > 0
			? $"«{stream.Title}»: дописано отложенных записей {flushed}, потеряно {dropped} (старше 10 минут)."
			: $"«{stream.Title}»: дописано отложенных записей {flushed}.");
}
