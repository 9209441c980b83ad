/*
 * Keeps a long-term archive fed from live events: device state changes, finished device commands,
 * group state changes, group list changes and operator-level journal entries each become an
 * ArchiveItem on an unbounded single-reader channel. The loop started by Start first repairs files
 * left by the last run. It then drains the channel into the engine, ticks and flushes it on a
 * schedule, checks disk space, prunes old trend files and publishes an ArchiveStatus. Settings and
 * status are whole objects swapped with Volatile, so other threads read them without locks.
 * DisposeAsync detaches every handler and completes the channel, and the loop closes the engine on
 * its way out.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// Долговременный архив: снимки модулей и групп, события оператора и секундные тренды.
/// Запись ведёт отдельный поток, запускаемый <see cref="Start"/>.
/// </summary>
public sealed class ArchiveService : IAsyncDisposable
{
    /// <summary>
    /// Used three ways: as the longest wait for new items, as the time budget for one drain pass,
    /// and as the flush cadence, so changing it shifts all three.
    /// </summary>
    static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Every flush that falls due at or after this mark also goes to disk, so data reaches the disk
    /// about every 10 s, not every second.
    /// </summary>
    static readonly TimeSpan DiskFlushInterval = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DiskCheckInterval = TimeSpan.FromMinutes(1);
    static readonly TimeSpan WarningRepeat = TimeSpan.FromHours(24);
    /// <summary>
    /// The Detail text in Status states this interval as 10 s, so change both together.
    /// </summary>
    static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Throttles both the loop-error and the per-item error journal notes. The logger still records
    /// every occurrence of a loop error.
    /// </summary>
    static readonly TimeSpan InternalErrorRepeat = TimeSpan.FromMinutes(10);
    /// <summary>
    /// CleanupTrends subtracts this from today's UTC date to find the oldest folder date that is
    /// kept.
    /// </summary>
    public static readonly TimeSpan TrendRetention = TimeSpan.FromDays(1);

    /// <summary>
    /// Lag at or above this makes PublishStatus report lag. At or above LagCritical it turns to
    /// Error and is journaled once.
    /// </summary>
    internal static readonly TimeSpan LagWarning = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan LagCritical = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Bounds, in seconds, that StartFastRecording clamps the requested duration to.
    /// </summary>
    public const int FastRecordingMinS = 2;

    public const int FastRecordingMaxS = 15;
    static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// The "*.trend.*" enumeration pattern is broader, so each candidate must also match this:
    /// ".trend.", six digits, an optional "-number", then ".archive" or ".writing" at the end, in
    /// any case.
    /// </summary>
    static readonly Regex TrendFileName = new(@"\.trend\.\d{6}(-\d+)?\.(archive|writing)$", RegexOptions.IgnoreCase |
                                                                                           RegexOptions.CultureInvariant);

    readonly MivoNiaRuntime runtime;
    readonly ArchiveOptions options;
    readonly ILogger logger;
    readonly ArchiveEngine engine;
    /// <summary>
    /// Unbounded, so TryWrite from the handlers does not block or drop while the channel is open;
    /// after DisposeAsync completes it, TryWrite returns false and the item is ignored. RunAsync is
    /// the only reader.
    /// </summary>
    readonly Channel<ArchiveItem> queue = Channel.CreateUnbounded<ArchiveItem>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Guards subscribedGroups, because SubscribeGroups and DisposeAsync can run on different
    /// threads.
    /// </summary>
    readonly object groupSync = new();
    readonly List<GroupController> subscribedGroups = [];
    /// <summary>
    /// Group id to the active fast-recording window in local time, matched without regard to case.
    /// </summary>
    readonly ConcurrentDictionary<string, (DateTimeOffset Start, DateTimeOffset End)> fastRecordings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced whole, never mutated in place; the engine reads it through a delegate, so a new
    /// value takes effect on its next read.
    /// </summary>
    ArchiveSettings settings;
    ArchiveStatus status;
    Task? loop;
    /// <summary>
    /// 0 before Start, 1 after; Interlocked.Exchange lets only the first Start call subscribe and
    /// launch the loop.
    /// </summary>
    int started;
    bool disposed;
    bool inWarning;
    /// <summary>
    /// Id source for trial events, incremented atomically because TrialEvent may be called from any
    /// thread.
    /// </summary>
    long trialEvents;
    /// <summary>
    /// Time of the last device item processed; the fields from here down are read and written only
    /// by the loop thread.
    /// </summary>
    DateTimeOffset? lastDeviceTime;
    DateTimeOffset lastWarning = DateTimeOffset.MinValue;
    TimeSpan lag;
    bool lagNoted;
    /// <summary>
    /// Set by a failed loop iteration and cleared by the next successful one, so the status leaves
    /// Error on its own.
    /// </summary>
    string? internalError;
    DateTimeOffset lastInternalErrorNote = DateTimeOffset.MinValue;
    long processErrors;
    DateTimeOffset lastProcessErrorNote = DateTimeOffset.MinValue;
    long? freeBytes;
    double? daysLeft;
    string? diskError;
    /// <summary>
    /// Link presence at the previous CheckLink call; with pausedNoted it limits the pause and
    /// resume journal notes to real transitions.
    /// </summary>
    bool hadLink;
    bool pausedNoted;

    /// <summary>
    /// runtime is assigned before LoadSettings because LoadSettings writes to runtime.Journal. The
    /// engine gets delegates, not values: settings are read on demand, and TrendAppended is looked
    /// up on each sample, so later subscribers still receive samples. The first status has Updated
    /// null, so Status cannot call it stale before the loop publishes.
    /// </summary>
    public ArchiveService(MivoNiaRuntime runtime, ArchiveOptions options, ILogger? logger = null)
    {
        this.runtime = runtime;
        this.options = options;
        this.logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        settings = LoadSettings(options.SettingsFile);
        engine = new(Path.GetFullPath(options.Directory), () => Volatile.Read(in settings), options.Application,
            runtime.Model.Title, OnNotice, sample => TrendAppended?.Invoke(sample), null, runtime.Clock,
            null);
        status = new ArchiveStatus(ArchiveHealth.Idle, "Архив: ожидание данных", engine.Root, 0, null, null, null, 0,
            null, null, null, null);
    }

    /// <summary>Часы программы: по ним же <see cref="Status"/> определяет, что запись не отвечает.</summary>
    TimeProvider Clock => runtime.Clock;

    /// <summary>Корневая папка архива — общий ресурс для архивных и отчётных функций, которым не
    /// нужен объект живого архива.</summary>
    public string Directory => engine.Root;

    /// <summary>
    /// A clone, so a caller that edits the result cannot change the instance the engine reads.
    /// </summary>
    public ArchiveSettings Settings => Volatile.Read(in settings).Clone();

    public ArchiveStatus Status
    {
        get
        {
            // The stale check covers a loop that hangs without throwing. It applies only when
            // Updated is set and health is not already Error. Example: last publish 12:00:00, read
            // at 12:00:11, gap 11 s > 10 s, so Error is returned; the stored status is left as it
            // is.
            var s = Volatile.Read(in status);
            if (s.Updated is { } updated && s.Health != ArchiveHealth.Error && Clock.GetUtcNow() - updated > StaleAfter)
            {
                return s with
                {
                    Health = ArchiveHealth.Error,
                    Text = "Архив: запись не отвечает",
                    Detail = "Поток записи архива не отвечает дольше 10 с: диск не принимает запись или программа зависла. Если папка данных на внешнем или сетевом диске — перенесите программу вместе с ней на внутренний диск, иначе перезапустите программу; подробности — в журнале программы."
                };
            }

            return s;
        }
    }

    public event Action? StatusChanged;
    public event Action<ArchiveTrendSample>? TrendAppended;

    /// <summary>Источники трендов для страницы и виджета «График»: группы и приборы.</summary>
    public IReadOnlyList<TrendSource> Sources
    {
        get
        {
            // Device sources are built first and the group sources are inserted at index 0, so
            // every group precedes every device in the list; the third argument is true for groups
            // and false for devices.
            var result = runtime.Devices.Select(device => new TrendSource(
                ArchiveIds.Device(device.Device),
                ArchiveLayout.DeviceLabel(device.Device),
                false,
                ArchiveLayout.DeviceTrend(device.Device.Type))).ToList();
            result.InsertRange(0, runtime.Groups.Groups.Select(group => new TrendSource(
                ArchiveIds.Group(group.Id), group.Name, true, ArchiveLayout.GroupTrend(group.Kinds,
                    group.Measurement.Kind))));
            return result;
        }
    }

    public static string DeviceLabel(DeviceModel device) => ArchiveLayout.DeviceLabel(device);

    /// <summary>Секундные тренды потока за интервал по архивным файлам.</summary>
    public IReadOnlyDictionary<string, List<TrendPoint>> ReadTrend(string streamId,
        IReadOnlyCollection<string> channelKeys, DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default) =>
        ArchiveTrendReader.Read(engine.Root, streamId, channelKeys, from, to, cancellationToken);

    /// <summary>Исходные значения потока за интервал из архива снимков.</summary>
    public IReadOnlyDictionary<string, List<TrendPoint>> ReadDetail(string streamId,
        IReadOnlyCollection<string> channelKeys, DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default) =>
        ArchiveDetailSeries.Read(engine.Root, streamId, channelKeys, from, to, cancellationToken, Clock);

    /// <summary>Быстрая запись стенда: снимки группы пишутся с точным периодом на указанный срок.</summary>
    public void StartFastRecording(GroupController group, TimeSpan duration)
    {
        // Rounds to whole seconds, using the default to-even midpoint rule, then clamps. Examples:
        // 1.4 s becomes 1 and is raised to 2; 2.5 s becomes 2; 20 s is cut to 15.
        var seconds = Math.Clamp((int)Math.Round(duration.TotalSeconds), FastRecordingMinS, FastRecordingMaxS);
        var period = TimeSpan.FromSeconds(seconds);
        var now = Clock.GetLocalNow();
        // A repeat request restarts the window at now but never shortens it. Example: current end
        // 10:00:12, now 10:00:05, period 5 s; now + period is 10:00:10, so the end stays at
        // 10:00:12.
        fastRecordings.AddOrUpdate(group.Id, _ => (now, now + period),
            (_, current) => (now, current.End > now + period ? current.End : now + period));
        runtime.Journal.Add(JournalLevel.Action, group.Name,
            $"Оператор: быстрая запись {seconds} с.", SourceRef.Group(group.Id).ToString(), period);
    }

    /// <summary>Событие испытания: пишется в архив отдельно от журнала, с привязкой к секундным
    /// трендам группы.</summary>
    public void TrialEvent(GroupController group, string text, TimeSpan? window = null)
    {
        // Trial events are numbered by their own counter, separate from journal ids, and are sent
        // straight to the channel without a journal entry; with no window the item carries
        // TimeSpan.Zero.
        ArgumentNullException.ThrowIfNull(group);
        queue.Writer.TryWrite(new OperatorArchiveItem(Interlocked.Increment(ref trialEvents), "Испытание", text,
            SourceRef.Group(group.Id).ToString(), Clock.GetLocalNow(), window ?? TimeSpan.Zero, "испытание",
            Workstation.Subject, null));
    }

    /// <summary>Интервал действия быстрой записи группы, null если ее нет.</summary>
    public (DateTimeOffset Start, DateTimeOffset End)? FastRecording(string groupId) =>
        fastRecordings.TryGetValue(groupId, out var item) && item.End > Clock.GetLocalNow() ? item : null;

    /// <summary>
    /// The normalized value is published before it is saved, so the writer uses it even when saving
    /// fails. Disk and permission errors are logged and journaled, not thrown; other exceptions
    /// reach the caller.
    /// </summary>
    public void UpdateSettings(ArchiveSettings value)
    {
        var normalized = value.Normalized();
        Volatile.Write(ref settings, normalized);
        if (options.SettingsFile is null)
            return;
        try
        {
            JsonStore.Write(options.SettingsFile, normalized);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Не удалось сохранить настройки архива");
            runtime.Journal.Add(MivoNia.Runtime.Journal.JournalLevel.Warning, "Архив",
                $"Не удалось сохранить настройки архива: {ex.Message}");
        }
    }

    /// <summary>
    /// Handlers are attached before the loop starts. Items raised in between wait in the channel,
    /// since it is unbounded, and are drained on the first pass.
    /// </summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref started, 1) != 0)
            return;
        foreach (var device in runtime.Devices)
        {
            device.StateChanged += OnDeviceState;
            device.CommandCompleted += OnCommandCompleted;
        }

        runtime.Groups.GroupsChanged += OnGroupsChanged;
        runtime.Journal.Added += OnJournalEntry;
        SubscribeGroups();
        loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Detaching handlers first stops new items. Completing the channel lets the loop drain what is
    /// left, return and close the engine in its finally block. Without a loop, meaning Start was
    /// never called, the engine is disposed here instead.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;
        disposed = true;
        foreach (var device in runtime.Devices)
        {
            device.StateChanged -= OnDeviceState;
            device.CommandCompleted -= OnCommandCompleted;
        }

        runtime.Groups.GroupsChanged -= OnGroupsChanged;
        runtime.Journal.Added -= OnJournalEntry;
        lock (groupSync)
        {
            foreach (var group in subscribedGroups)
                group.StateChanged -= OnGroupState;
            subscribedGroups.Clear();
        }

        queue.Writer.TryComplete();
        if (loop is not null)
            await loop.ConfigureAwait(false);
        else
            engine.Dispose();
    }

    /// <summary>
    /// When the data is usable, the item carries the snapshot's own time. That time later becomes
    /// lastDeviceTime and drives the lag figure, so lag shows how far behind the device data the
    /// writer is.
    /// </summary>
    void OnDeviceState(IDeviceLink device, DeviceRuntimeState state)
    {
        var time = state.CanUseData ? state.Data.Snapshot.Timestamp : Clock.GetLocalNow();
        queue.Writer.TryWrite(new DeviceArchiveItem(device.Device, state, time));
    }

    void OnCommandCompleted(IDeviceLink device, CommandRecord record) =>
        queue.Writer.TryWrite(new CommandArchiveItem(device.Device, record));

    /// <summary>
    /// Runs on the thread that raised the group event; every failure is caught and logged so it
    /// never reaches the group's raiser, and that group state is then not archived.
    /// </summary>
    void OnGroupState(GroupController group)
    {
        try
        {
            var value = ArchiveGroupLayout.GroupValues(group);
            // Named after the first meter's type, or "sec1" when the measurement has no meters.
            var signalSource = group.Measurement.Meters.Count > 0
                ? ArchiveLayout.SourceName(group.Measurement.Meters[0].Meter.Type) : "sec1";
            // True when any member device or meter device has usable data.
            var memberData = group.Members.Any(member => member.Device.State.CanUseData) ||
                             group.Measurement.Meters.Any(meter => meter.Device.State.CanUseData);
            var memberOwnCodes = group.Members.Select(member => $"{member.Device.Device.Id}/{member.Input.Id}")
                .ToArray();
            queue.Writer.TryWrite(new GroupArchiveItem(group.Id, group.Name, value.DeviceIds, value.Detail,
                value.Trend, signalSource, Clock.GetLocalNow(), memberData, value.Values, memberOwnCodes,
                value.MeterTitles, value.DeviceTitles, value.Kinds, value.Block, value.DeviceSerials));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Архив: не удалось получить значения группы {Group}", group.Id);
        }
    }

    void OnJournalEntry(JournalEntry entry)
    {
        // Only Action-level entries, meaning operator actions, are archived; every other level is
        // ignored.
        if (entry.Level != JournalLevel.Action)
            return;
        queue.Writer.TryWrite(new OperatorArchiveItem(entry.Id, entry.Source, entry.Text, entry.Target, entry.Time,
            entry.FastRecording, null, entry.Subject, entry.Fields));
    }

    /// <summary>
    /// Re-subscribes first, then sends the writer the full current set of group ids, compared
    /// without regard to case, with a local time stamp.
    /// </summary>
    void OnGroupsChanged()
    {
        SubscribeGroups();
        var ids = runtime.Groups.Groups.Select(group => group.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        queue.Writer.TryWrite(new GroupsChangedItem(ids, Clock.GetLocalNow()));
    }

    /// <summary>
    /// Detaches from every previously subscribed group before attaching to the current list, so a
    /// group that is still present never ends up with two handlers. The lock keeps this from
    /// interleaving with another call or with DisposeAsync.
    /// </summary>
    void SubscribeGroups()
    {
        lock (groupSync)
        {
            foreach (var group in subscribedGroups)
                group.StateChanged -= OnGroupState;
            subscribedGroups.Clear();
            foreach (var group in runtime.Groups.Groups)
            {
                group.StateChanged += OnGroupState;
                subscribedGroups.Add(group);
            }
        }
    }

    /// <summary>
    /// Order matters: old-format folders are reported and unfinished files recovered before
    /// anything new is written. Disk check and cleanup fall due at once, so both run on the first
    /// pass.
    /// </summary>
    async Task RunAsync()
    {
        try
        {
            ReportForeignArchives();
            Recover();
            runtime.Journal.Add(JournalLevel.Service, "Архив", $"Запись архива: {engine.Root}");
            var reader = queue.Reader;
            var nextFlush = Clock.GetUtcNow() + FlushInterval;
            var nextDiskFlush = Clock.GetUtcNow() + DiskFlushInterval;
            var nextDiskCheck = Clock.GetUtcNow();
            var nextCleanup = Clock.GetUtcNow();
            while (true)
            {
                // A fresh timeout every pass. When no item arrives within FlushInterval, the
                // cancellation is swallowed and the pass still ticks, flushes and publishes
                // status. WaitToReadAsync returns false only when the channel is completed and
                // empty, which ends the loop.
                using var timeout = new CancellationTokenSource(FlushInterval);
                try
                {
                    if (!await reader.WaitToReadAsync(timeout.Token).ConfigureAwait(false))
                        return;
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                }

                // Выбираем всё уже доступное, но не дольше FlushInterval; если за это время очередь
                // не опустела, запись отстаёт.
                var drainUntil = Clock.GetUtcNow() + FlushInterval;
                // Becomes true only when the time budget runs out while items are still being
                // read. If the channel empties first the loop breaks with false. Example: 3000
                // items queued, budget gone after 2000, so drained is true and lag is measured.
                var drained = false;
                do
                {
                    if (!reader.TryRead(out var drainedItem))
                        break;
                    Process(drainedItem);
                    // Taken even when Process failed on the item, because Process swallows errors.
                    if (drainedItem is DeviceArchiveItem drainedDevice)
                        lastDeviceTime = drainedDevice.Time;
                    drained = Clock.GetUtcNow() >= drainUntil;
                } while (!drained);

                var now = Clock.GetUtcNow();
                // DateTimeOffset subtraction compares instants, so a UTC now against a local
                // device time still gives the true gap.
                lag = Lag(now, lastDeviceTime, drained);
                NoteLag();
                try
                {
                    engine.Tick(Clock.GetLocalNow());
                    if (now >= nextFlush)
                    {
                        // Flushes once FlushInterval has passed; only when DiskFlushInterval has
                        // also passed is the flush asked to reach disk, and only then is that
                        // deadline moved.
                        var toDisk = now >= nextDiskFlush;
                        engine.Flush(toDisk);
                        if (toDisk)
                            nextDiskFlush = now + DiskFlushInterval;
                        nextFlush = now + FlushInterval;
                    }

                    if (now >= nextDiskCheck)
                    {
                        CheckDisk();
                        nextDiskCheck = now + DiskCheckInterval;
                    }

                    if (now >= nextCleanup)
                    {
                        CleanupTrends();
                        nextCleanup = now + CleanupInterval;
                    }

                    internalError = null;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Архив: внутренняя ошибка итерации записи");
                    internalError = ex.Message;
                    // Every occurrence is logged; the journal alarm is written at most once per
                    // InternalErrorRepeat.
                    if (now - lastInternalErrorNote >= InternalErrorRepeat)
                    {
                        lastInternalErrorNote = now;
                        runtime.Journal.Add(JournalLevel.Alarm, "Архив",
                            $"Внутренняя ошибка архива: {ex.Message} Запись продолжается; если ошибка повторяется — перезапустите программу.");
                    }
                }

                try
                {
                    // In its own try, so a failure while building the status does not count as an
                    // internal error and does not stop the loop.
                    PublishStatus();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Архив: ошибка публикации состояния");
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only when something outside the guarded steps throws, for example an
            // unexpected exception in Recover. The loop is over, so the status is set to Error
            // with Updated null, which keeps the stale check in Status from replacing this text.
            logger.LogError(ex, "Архив: внутренняя ошибка потока записи");
            runtime.Journal.Add(JournalLevel.Alarm, "Архив", $"Запись архива остановлена: {ex.Message} Перезапустите программу.");
            var current = Volatile.Read(in status);
            Volatile.Write(ref status,
                current with
                {
                    Health = ArchiveHealth.Error, Text = "Архив остановлен", Detail = $"Запись архива остановлена: {ex.Message}",
                    Updated = null
                });
            StatusChanged?.Invoke();
        }
        finally
        {
            try
            {
                // Runs both on normal completion after DisposeAsync and after a crash, so files
                // are closed either way.
                engine.Close(Clock.GetLocalNow(), "Запись завершена.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Архив: ошибка при закрытии файлов");
            }
        }
    }

    /// <summary>
    /// The failing item is skipped and counted. The count keeps rising and appears in every later
    /// status detail, while the log and journal notes are throttled by InternalErrorRepeat.
    /// </summary>
    void Process(ArchiveItem item)
    {
        try
        {
            engine.Process(item);
        }
        catch (Exception ex)
        {
            // Одна запись с устройства либо с изменившейся группы не должна останавливать поток
            // записи: остальной архив продолжается, ошибку показывает журнал.
            processErrors++;
            var now = Clock.GetUtcNow();
            if (now - lastProcessErrorNote >= InternalErrorRepeat)
            {
                lastProcessErrorNote = now;
                logger.LogError(ex, "Архив: не удалось обработать данные {Item} (ошибок с запуска: {Count})",
                    item.GetType().Name, processErrors);
                runtime.Journal.Add(JournalLevel.Warning, "Архив",
                    $"Не удалось записать в архив часть данных ({processErrors} с запуска): {ex.Message} Запись продолжается.");
            }
        }
    }

    /// <summary>Отставание записи архива: время от метки последнего записанного снимка устройства,
    /// если очередь не удалось выбрать за такт; иначе ноль.</summary>
    internal static TimeSpan Lag(DateTimeOffset now, DateTimeOffset? lastWritten, bool behind) =>
        behind && lastWritten is { } written && now > written ? now - written : TimeSpan.Zero;

    /// <summary>Текст об отставании записи для журнала и строки состояния.</summary>
    internal static string LagText(TimeSpan lag, string folder) =>
        $"Запись архива не успевает за опросом (отставание {LagSpan(lag)}): диск слишком медленный. Перенесите программу вместе " +
        $"с папкой данных на внутренний диск компьютера (архив сейчас: {folder}).";

    /// <summary>
    /// Under 120 s lag is shown in whole seconds, otherwise in whole minutes: 90 s gives "90 с" and
    /// 150 s gives "2 мин".
    /// </summary>
    static string LagSpan(TimeSpan lag) =>
        lag.TotalSeconds < 120 ? $"{(int)lag.TotalSeconds} с" : $"{(int)lag.TotalMinutes} мин";

    /// <summary>
    /// Journals once when lag first reaches LagCritical and once when it drops back to exactly
    /// zero. Values in between leave the flag unchanged, so lag hovering near the threshold does
    /// not flood the journal.
    /// </summary>
    void NoteLag()
    {
        if (lag >= LagCritical && !lagNoted)
        {
            lagNoted = true;
            runtime.Journal.Add(JournalLevel.Warning, "Архив", LagText(lag, engine.Root));
        }
        else if (lag == TimeSpan.Zero && lagNoted)
        {
            lagNoted = false;
            runtime.Journal.Add(JournalLevel.Service, "Архив", "Запись архива догнала опрос.");
        }
    }

    /// <summary>Папки прежнего формата в папке архива программа не читает; о них сообщается в
    /// журнале до начала записи.</summary>
    void ReportForeignArchives()
    {
        // Only the first three folder names are listed. Example: five foreign folders give three
        // names followed by "и ещё 2".
        var foreign = ArchiveAreas.Foreign(engine.Root);
        if (foreign.Count == 0)
            return;
        var list = string.Join(", ", foreign.Take(3).Select(folder => $"«{Path.GetFileName(folder)}»")) +
                   (foreign.Count > 3 ? $" и ещё {foreign.Count - 3}" : string.Empty);
        runtime.Journal.Add(JournalLevel.Service, "Архив",
            $"В папке архива есть папки прежнего формата ({list}) — программа их не читает, их можно удалить. Архив модулей ведётся по заводским номерам в папке «Модули», групп — в «Объект».");
    }

    /// <summary>Перезапуск достраивает файлы прошлого запуска: обрезает недописанный хвост и
    /// открывает его продолжение. То, что не лечится (потеря схемы, обрыв в заголовке),
    /// переименовывается в «.damaged».</summary>
    void Recover()
    {
        // Disk and permission errors are journaled and recording goes on. Any other exception
        // escapes to RunAsync's outer catch and stops the loop.
        try
        {
            // Открытые сейчас файлы не трогаем.
            var recovered = ArchiveRecovery.FinalizeIncomplete(engine.Root,
                engine.OpenFiles.ToHashSet(StringComparer.OrdinalIgnoreCase));
            if (recovered.Count == 0)
                return;
            // recovered.Count - damaged counts only the repaired files; any damaged file raises
            // the journal level to Warning.
            var dropped = recovered.Sum(result => result.DroppedBytes);
            var damaged = recovered.Count(result => result.Damaged);
            var text = $"После аварийного завершения восстановлено файлов архива: {recovered.Count - damaged}";
            if (dropped > 0)
                text += $", отброшено недописанных данных: {FormatBytes(dropped)}";
            if (damaged > 0)
                text += $". С повреждённым заголовком (переименованы в .damaged): {damaged}";
            runtime.Journal.Add(damaged > 0 ? JournalLevel.Warning : JournalLevel.Service, "Архив", $"{text}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            runtime.Journal.Add(JournalLevel.Warning, "Архив",
                $"Не удалось проверить незавершённые файлы архива: {ex.Message}");
        }
    }

    /// <summary>Файлы секундных трендов старше суток удаляются; снимки это не трогает.</summary>
    void CleanupTrends()
    {
        // Open files are compared by full path so they match the full paths RemoveOldTrends
        // builds. Example: with today's UTC date D, keepFrom is D minus one day, so folders dated
        // D and D-1 stay and D-2 and older are pruned. Failures are only logged, never journaled.
        try
        {
            var open = engine.OpenFiles.Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var (removed, freed) = RemoveOldTrends(engine.Root, DateOnly.FromDateTime(Clock.GetUtcNow().UtcDateTime.Date - TrendRetention), open);
            if (removed > 0)
                logger.LogInformation("Архив: удалены секундные тренды старше суток — файлов {Count}, {Size}", removed, FormatBytes(freed));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Архив: не удалось проверить старые файлы секундного тренда");
        }
    }

    /// <summary>Удаляет файлы секундных трендов из папок с датой раньше <paramref name="keepFrom"/>,
    /// кроме открытых; папки без даты в имени не трогаются.</summary>
    internal static (int Removed, long Freed) RemoveOldTrends(string baseDirectory, DateOnly keepFrom, IReadOnlySet<string> open)
    {
        // Age comes from the parent folder name, parsed exactly as dd-MM-yyyy, not from file
        // times. Files in folders without such a name, files dated on or after keepFrom and open
        // files are skipped.
        var removed = 0;
        long freed = 0;
        if (!System.IO.Directory.Exists(baseDirectory))
            return (0, 0);
        foreach (var file in System.IO.Directory.EnumerateFiles(baseDirectory, "*.trend.*", SearchOption.AllDirectories))
        {
            if (!TrendFileName.IsMatch(Path.GetFileName(file)))
                continue;
            if (!DateOnly.TryParseExact(Path.GetFileName(Path.GetDirectoryName(file)), "dd-MM-yyyy", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) || date >= keepFrom || open.Contains(Path.GetFullPath(file)))
                continue;
            try
            {
                // The size is read before deleting and added only after a successful delete. A
                // file that cannot be deleted is skipped silently and is not counted.
                var size = new FileInfo(file).Length;
                File.Delete(file);
                removed++;
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return (removed, freed);
    }

    /// <summary>
    /// Ensures the root exists so its drive can be found, then estimates days left as free space
    /// over the engine's daily write rate, for example 50 GB free at 5 GB a day gives about 10
    /// days. On error all three figures are cleared, which also clears the warning condition.
    /// </summary>
    void CheckDisk()
    {
        try
        {
            System.IO.Directory.CreateDirectory(engine.Root);
            var drive = new DriveInfo(Path.GetPathRoot(engine.Root)!);
            freeBytes = drive.AvailableFreeSpace;
            var rate = engine.BytesPerDay(Clock.GetUtcNow());
            daysLeft = rate is > 0 ? freeBytes / rate : null;
            diskError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            diskError = ex.Message;
            freeBytes = null;
            daysLeft = null;
        }

        var current = Settings;
        // The threshold is stored in GB and converted with 1024³ bytes per GB.
        var low = freeBytes is { } free && free < current.WarnFreeSpaceGb * 1024d * 1024d * 1024d;
        var fewDaysLeft = daysLeft is { } days && days < current.WarnDaysLeft;
        var condition = low || fewDaysLeft;
        var now = Clock.GetLocalNow();
        // Journals when the condition first appears, then at most once per WarningRepeat while it
        // lasts; inWarning follows the condition on every check, so the next occurrence after a
        // recovery is journaled at once.
        if (condition && (!inWarning || now - lastWarning >= WarningRepeat))
        {
            lastWarning = now;
            var reasons = new List<string>();
            if (low)
                reasons.Add($"свободно {FreeText(freeBytes!.Value)} при пороге {current.WarnFreeSpaceGb:0.#} ГБ");
            if (fewDaysLeft)
                reasons.Add($"при текущем темпе записи места хватит примерно на {daysLeft:0} сут");
            runtime.Journal.Add(JournalLevel.Warning, "Архив",
                $"Мало места на диске архива: {string.Join("; ", reasons)}. Запись продолжается. Освободите место на диске или перенесите старые файлы архива: Настройки → Запись архива → «Открыть папку архива».");
        }

        inWarning = condition;
    }

    /// <summary>
    /// Callback handed to the engine: write failures become alarms, recovery becomes info, and any
    /// other kind becomes a warning.
    /// </summary>
    void OnNotice(ArchiveNoticeKind kind, string text)
    {
        switch (kind)
        {
            case ArchiveNoticeKind.WriteFailed:
                runtime.Journal.Add(JournalLevel.Alarm, "Архив",
                    $"Ошибка записи архива {text} Данные копятся в памяти (до 10 минут) и будут дописаны, когда запись станет возможной.");
                break;
            case ArchiveNoticeKind.WriteRecovered:
                runtime.Journal.Add(JournalLevel.Info, "Архив", $"Запись архива восстановлена. {text}");
                break;
            default:
                runtime.Journal.Add(JournalLevel.Warning, "Архив", text);
                break;
        }
    }

    /// <summary>Связь считается есть, пока хотя бы одно устройство может отдавать данные. Переход
    /// «была есть → стала нет» и обратно фиксируется в журнале как пауза/возобновление записи.</summary>
    bool CheckLink()
    {
        // hadLink starts false, so a run that starts without any link writes no pause note; a
        // resume note is written only after a pause note.
        var present = runtime.Devices.Any(device => device.State.CanUseData);
        if (hadLink && !present)
        {
            pausedNoted = true;
            runtime.Journal.Add(JournalLevel.Service, "Архив",
                "Нет связи ни с одним устройством — запись архива приостановлена до восстановления связи.");
        }
        else if (present && pausedNoted)
        {
            pausedNoted = false;
            runtime.Journal.Add(JournalLevel.Service, "Архив", "Связь восстановлена — запись архива возобновлена.");
        }

        hadLink = present;
        return present;
    }

    void PublishStatus()
    {
        var link = CheckLink();
        var pending = engine.PendingRecords;
        ArchiveHealth health;
        string text;
        string? detail = null;
        // Branch order sets priority: internal error, then unwritten records or a disk error, then
        // lag, then low space, then no link, then no writes yet, then normal writing.
        if (internalError is not null)
        {
            health = ArchiveHealth.Error;
            text = "Архив: внутренняя ошибка";
            detail = $"{internalError} Запись продолжается; если ошибка повторяется — перезапустите программу.";
        }
        else if (pending > 0 || diskError is not null)
        {
            health = ArchiveHealth.Error;
            text = "Архив: ошибка записи";
            detail = diskError ?? $"Не записано и хранится в памяти: {pending} записей.";
        }
        else if (lag >= LagWarning)
        {
            health = lag >= LagCritical ? ArchiveHealth.Error : ArchiveHealth.Warning;
            text = "Архив: запись отстаёт на " + LagSpan(lag);
            detail = LagText(lag, engine.Root);
        }
        else if (inWarning)
        {
            health = ArchiveHealth.Warning;
            // The day estimate is shown only when under 3650 days.
            text = $"Архив: мало места{(daysLeft is { } d && d < 3650 ? $" (≈{d:0} сут)" : string.Empty)}";
            detail = freeBytes is { } free
                ? $"Свободно {FreeText(free)} при пороге {Settings.WarnFreeSpaceGb:0.#} ГБ" +
                  $"{(daysLeft is { } days && days < 3650 ? $", хватит на ≈{days:0} сут" : string.Empty)}. Освободите место: Настройки → Запись архива → «Открыть папку архива»."
                : null;
        }
        else if (!link)
        {
            health = ArchiveHealth.NoLink;
            text = "Архив: ждёт связи";
            detail = "Нет связи ни с одним устройством — писать нечего; запись возобновится сама.";
        }
        else if (engine.LastWrite is null)
        {
            health = ArchiveHealth.Idle;
            text = "Архив: ожидание данных";
        }
        else
        {
            health = ArchiveHealth.Writing;
            text = "Архив пишет";
        }

        // Appended whatever the health, so repeated item failures stay visible in the detail even
        // while the archive reports it is writing.
        if (processErrors > 0)
            detail = $"{detail}{(detail is null ? string.Empty : " ")}Не удалось записать часть данных: {processErrors} раз с запуска.";
        var fast = engine.FastWindows(Clock.GetLocalNow());
        var previous = Volatile.Read(in status);
        // The Updated field gets the current UTC time, which the stale check in Status reads. Lag
        // is carried only at or above LagWarning.
        var current = new ArchiveStatus(health, text, engine.Root, engine.WrittenToday, freeBytes, daysLeft,
            engine.LastWrite, pending, detail, fast, Clock.GetUtcNow(), lag >= LagWarning ? lag : null);
        Volatile.Write(ref status, current);
        // Subscribers are notified only when health, text, today's written count or the number of
        // fast windows changes. Changes in detail, free space or days left are visible through
        // Status but raise no event.
        if (previous.Health != current.Health || previous.Text != current.Text ||
            previous.WrittenToday != current.WrittenToday || (previous.Fast?.Count ?? 0) != fast.Count)
            StatusChanged?.Invoke();
    }

    /// <summary>
    /// No path means defaults without touching the disk. A file read without error is used only if
    /// it has the expected Format marker. Invalid data is backed up before defaults are used. Other
    /// exceptions leave the constructor.
    /// </summary>
    ArchiveSettings LoadSettings(string? path)
    {
        if (path is null)
            return new();
        try
        {
            var loaded = JsonStore.Read<ArchiveSettings>(path, out var preserved, out var preservedError);
            if (preservedError is not null)
                runtime.Journal.Add(JournalLevel.Warning, "Архив", preservedError);
            if (loaded is { Format: "mivonia-archive-settings" })
                return loaded.Normalized();
        }
        catch (InvalidDataException ex)
        {
            var backup = JsonStore.Backup(path);
            runtime.Journal.Add(JournalLevel.Warning, "Архив",
                $"{ex.Message} Копия сохранена: {backup}. Используются настройки по умолчанию.");
        }
        catch (IOException ex)
        {
            runtime.Journal.Add(JournalLevel.Warning, "Архив",
                $"{ex.Message} На этот сеанс — настройки архива по умолчанию.");
        }

        return new();
    }

    /// <summary>
    /// Between 1 GB and 10 GB two decimals are shown, so a small free space still shows movement;
    /// other sizes go through FormatBytes.
    /// </summary>
    internal static string FreeText(long bytes) =>
        bytes >= 1024L * 1024 * 1024 && bytes < 10L * 1024 * 1024 * 1024
            ? $"{bytes / (1024d * 1024 * 1024):0.00} ГБ"
            : FormatBytes(bytes);

    /// <summary>
    /// One optional decimal for GB and MB, whole KB, raw bytes below 1 KB. Example: 3,145,728 bytes
    /// is exactly 3 MB and prints as "3 МБ".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        return bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024d * 1024 * 1024):0.#} ГБ" :
            bytes >= 1024L * 1024 ? $"{bytes / (1024d * 1024):0.#} МБ" :
            bytes >= 1024L ? $"{bytes / 1024d:0} КБ" : $"{bytes} Б";
    }
}
