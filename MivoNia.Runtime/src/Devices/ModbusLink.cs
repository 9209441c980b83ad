/*
 * Keeps one Modbus connection to a PLC alive on a background loop and publishes each change as an
 * immutable DeviceRuntimeState through StateChanged. Callers only record what they want (Connect,
 * Observe, TakeControl, Disconnect, RetryNow, UpdateSettings) and release the wake semaphore. The
 * loop started by Start then runs sessions through RunSessionAsync, sorts each ending into a
 * deliberate disconnect, a role switch, a busy control port or an error, and waits with backoff
 * before trying again. Reads and command writes from other threads go into a single-reader channel
 * as PendingRequest objects tagged with a session number, and they are failed when their session
 * ends or no longer matches. A command is written only while data is valid, at most MaxDataAge
 * old, and all of its conditions hold on the last register snapshot. Publish updates the state
 * under the sync lock and also keeps the last usable data for LoadText and HasLoad.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Journal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MivoNia.Runtime.Devices;

/// <summary>
/// <para>Связь с одним ПЛК. Свойства можно трогать из любого потока.</para>
/// </summary>
public sealed partial class ModbusLink : IDeviceLink, IAsyncDisposable
{
    private const int InitialExchangeAttempts = 3;

    /// <summary>
    /// Set from 0 to 1 by the first DisposeAsync through Interlocked.Exchange; Start checks it so
    /// that no loop is started once disposal has begun.
    /// </summary>
    private int disposeStarted;
    private readonly EventJournal? _journal;
    private readonly ILogger logger;
    private readonly TimeProvider _clock;
    private readonly ModbusConnector _connector;
    /// <summary>
    /// Normalized settings, replaced under sync by UpdateSettings; the Settings property hands out
    /// a clone taken under the same lock.
    /// </summary>
    private DeviceNetworkSettings settings;
    /// <summary>
    /// Whether the loop should hold a connection; volatile because caller threads write it and the
    /// loop reads it between steps without a lock.
    /// </summary>
    private volatile bool desired;
    private volatile ConnectionRole desiredRole;
    /// <summary>
    /// Text of the last identity problem that was journaled, so the same mismatch is not journaled
    /// again on every failed reconnect.
    /// </summary>
    private string? _lastIdentityText;
    /// <summary>
    /// Set once the busy-port warning has been journaled, so repeated busy sessions do not add the
    /// same warning again.
    /// </summary>
    private bool _busyReported;
    /// <summary>
    /// 1 when Connect cancelled a live session to change role; RunAsync swaps it back to 0 and
    /// reconnects at once instead of treating the ended session as an error.
    /// </summary>
    private int switchingRole;
    /// <summary>
    /// Token source of the running session, or null between sessions; Connect and Disconnect cancel
    /// it under sync to end only that session.
    /// </summary>
    private CancellationTokenSource? session;
    private Task? loop;
    /// <summary>
    /// Sequence number stamped on each RegisterSnapshot by Decode through Interlocked.Increment.
    /// </summary>
    private long _snapshotSequence;
    /// <summary>
    /// The counters below are changed only with Interlocked and read one by one by Statistics.
    /// </summary>
    private long polls;
    private long failedPolls;
    private long reads;
    private long writes;
    private long timeouts;
    private long ioErrors;
    private long exceptions;
    private long lastRoundTripTicks;
    private long pollPeriodTicks;
    private int _failedAttempts;
    private DeviceFailure? lastFailure;
    private readonly MeterRefreshMonitor _refreshMonitor;
    private bool _heartbeatRejected;
    private readonly object sync = new();
    /// <summary>
    /// Released to cut short any wait in RunAsync; the maximum of int.MaxValue lets releases pile
    /// up, so an extra release makes a later wait return at once.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, int.MaxValue);
    /// <summary>
    /// Only the loop reads from it, hence SingleReader; writers are Submit and FailStaleRequests.
    /// </summary>
    private readonly Channel<PendingRequest> requests =
        Channel.CreateUnbounded<PendingRequest>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Cancelled by DisposeAsync; its token is the one passed to RunAsync and linked into every
    /// session.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completed when the first DisposeAsync finishes, so a second call waits for that one instead
    /// of returning early.
    /// </summary>
    private readonly TaskCompletionSource disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private DeviceRuntimeState state = new();
    /// <summary>
    /// UTC moment until which a busy control port is treated as briefly held; set after a connected
    /// control session ends.
    /// </summary>
    private DateTimeOffset _controlRetryUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Volatile because the setter runs on caller threads while command conditions are built from
    /// it.
    /// </summary>
    private volatile int phoneOwnConnections = 1;

    public ModbusLink(
        MivoNia.Core.Model.DeviceModel device,
        DeviceNetworkSettings settings,
        EventJournal? journal = null,
        ILogger? logger = null,
        TimeProvider? clock = null,
        ModbusConnector? connector = null)
    {
        Device = device;
        _clock = clock ?? TimeProvider.System;
        this._connector = connector ?? ModbusConnector.Tcp;
        // Stored normalized, so every later read of settings sees the normalized form.
        this.settings = settings.Normalized();
        _journal = journal;
        this.logger = logger ?? NullLogger.Instance;
        _refreshMonitor = new MeterRefreshMonitor(device.Type);
    }

    public MivoNia.Core.Model.DeviceModel Device { get; }
    public IReadOnlyList<MeterRefreshInfo> MeterRefresh => _refreshMonitor.Snapshot();

    public DeviceFailure LastFailure => Volatile.Read(ref lastFailure);

    /// <summary>Число проваленных попыток установить связь.</summary>
    public int FailedAttempts => Volatile.Read(ref _failedAttempts);

    /// <summary>Снимок связи, опроса, переподключения, управления и конфигурации.
    /// Неизменяемое значение можно безопасно передавать бэкендам и интерфейсу.</summary>
    public DeviceRuntimeState State => Volatile.Read(ref state);

    public DeviceNetworkSettings Settings
    {
        // A clone, so a caller cannot change the instance the loop reads under the lock.
        get { lock (sync) return settings.Clone(); }
    }

    public event Action<IDeviceLink, DeviceRuntimeState>? StateChanged;

    private LastValid? _lastValid;

    /// <summary>Последние известные значения — если данные сейчас недостоверны (нет
    /// связи), Наблюдение продолжает показывать долю и подпись «по данным на…».
    /// <c>null</c> — готовой строки нагрузки нет (ещё не было успешного опроса).</summary>
    public string? LoadText()
    {
        // Uses fresh data when it can be used; otherwise it falls back to the saved copy and adds
        // its poll time and whether the link is up but stale or down.
        var current = State;
        if (current.CanUseData && current.Data is { } fresh)
            return LoadText(fresh);
        // Null when nothing was ever saved or the saved data gives no load text.
        if (Volatile.Read(ref _lastValid) is not { } saved || LoadText(saved.Data) is not { } text)
            return null;
        return $"{text} (по данным на {saved.Data.Snapshot.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}, "
             + $"{(current.IsConnected ? "данные не обновляются" : "связи нет")})";
    }

    /// <summary>Хотя бы на одном входе включены ступени (по последним известным данным).</summary>
    public bool HasLoad => State is var current
        && (current.CanUseData ? current.Data : Volatile.Read(ref _lastValid)?.Data) is { } data
        && data.Inputs.Any(input => input.OnCount > 0);

    /// <summary>
    /// Builds one text per input from SwitchLoad.Text over its sections and drops inputs with no
    /// text; the input name is prefixed only when there are several inputs. For inputs A and B with
    /// texts t1 and null, the result is "A: t1"; with no texts at all it is null.
    /// </summary>
    private string? LoadText(MivoNia.Core.Model.DeviceData data)
    {
        var parts = Device.Type.Inputs
            .Select(input => SwitchLoad.Text(data, input.Sections) is { } text
                ? Device.Type.Inputs.Count > 1 ? $"{input.Name}: {text}" : text
                : null)
            .OfType<string>().ToArray();
        return parts.Length > 0 ? string.Join("; ", parts) : null;
    }

    /// <summary>
    /// Each counter is read on its own, so the values can come from slightly different moments.
    /// </summary>
    public DeviceStatistics Statistics => new(
        Interlocked.Read(ref polls),
        Interlocked.Read(ref failedPolls),
        Interlocked.Read(ref reads),
        Interlocked.Read(ref writes),
        Interlocked.Read(ref timeouts),
        Interlocked.Read(ref ioErrors),
        Interlocked.Read(ref exceptions),
        TimeSpan.FromTicks(Interlocked.Read(ref lastRoundTripTicks)),
        TimeSpan.FromTicks(Interlocked.Read(ref pollPeriodTicks)),
        Device.Type.PollPlan.Count);

    public void Start()
    {
        // Under sync, so two concurrent Start calls cannot both create a loop.
        lock (sync)
        {
            if (loop is not null || Volatile.Read(ref disposeStarted) != 0)
                return;
            // With AutoConnect, desired is set before the loop starts, so its first pass connects
            // instead of waiting for a wake.
            if (settings.AutoConnect)
                desired = true;
            loop = Task.Run(() => RunAsync(lifetime.Token));
        }
    }

    /// <summary>Как поступить, если порт управления оказался занят: <c>true</c> —
    /// продолжить наблюдателем, иначе — отключиться.</summary>
    public bool? ObserveWhenBusy { get; set; }

    public void Connect() => Connect(ConnectionRole.Control);
    /// <summary>
    /// Observer and phone roles need the shared port described in the firmware's Ports, so they are
    /// refused before anything changes.
    /// </summary>
    public void Connect(ConnectionRole role)
    {
        if (role != ConnectionRole.Control && Device.Type.Ports is null)
            throw new ControlBlockedException(
                $"У прошивки модуля «{Device.Name}» нет общего порта — наблюдение недоступно.");
        // A role change on a live link needs a new session; if the link is down, the next session
        // simply starts in the new role.
        var switching = State.IsConnected && State.Role != role;
        // desiredRole and desired are written before the session is cancelled, so the loop sees
        // the new wish when it handles the cancelled session.
        desiredRole = role;
        desired = true;
        if (switching)
        {
            // Tells RunAsync that the coming cancellation is a switch, not a fault.
            Interlocked.Exchange(ref switchingRole, 1);
            lock (sync)
            {
                session?.Cancel();
            }
        }
        // Ends any idle or backoff wait in RunAsync.
        wake.Release();
    }
    public void Observe() => Connect(ConnectionRole.Observer);

    /// <summary>Постоянные соединения телефона, учитываемые в счётчике подключений ПЛК
    /// при проверке, что других клиентов нет. Не меньше 1.</summary>
    public int PhoneOwnConnections
    {
        get => phoneOwnConnections;
        // Clamped, so 0 or a negative value becomes 1.
        set => phoneOwnConnections = Math.Max(1, value);
    }

    /// <summary>Писать heartbeat от имени телефона (см. <see cref="PhoneHeartbeatAllowed"/>).</summary>
    public bool PhoneHeartbeat { get; set; }

    /// <summary>
    /// True only with PhoneHeartbeat on, a connected link and valid data, and only when the
    /// firmware can report connection counts; every RegisterIn condition from NobodyElse must hold
    /// on the last snapshot, and the remote-mode condition too when one is defined. Conditions of
    /// other kinds do not count here.
    /// </summary>
    private bool PhoneHeartbeatAllowed(DeviceRuntimeState current)
    {
        if (!PhoneHeartbeat || !current.IsConnected || !current.DataValid || current.Data is null)
            return false;
        var conditions = CommandConditions.NobodyElse(Device.Type, PhoneOwnConnections);
        if (conditions is null)
            return false;
        var snapshot = current.Data.Snapshot.Words;
        foreach (var condition in conditions)
            if (condition is RegisterIn hold && !hold.Holds(snapshot))
                return false;
        return CommandConditions.RemoteMode(Device.Type) is not RegisterIn remote || remote.Holds(snapshot);
    }

    private static string RoleStatus(ConnectionRole role) => role switch
    {
        ConnectionRole.Observer => "Наблюдение",
        ConnectionRole.Phone => "Телефон",
        _ => "Подключено",
    };

    /// <summary>Захватить роль управления устройства; если порт уже занят —
    /// остаться наблюдателем.</summary>
    public void TakeControl()
    {
        // Set before Connect, so if the control port turns out busy the loop keeps the link as an
        // observer instead of stopping.
        ObserveWhenBusy = true;
        Connect(ConnectionRole.Control);
    }
    public void Disconnect()
    {
        // Cleared before the session is cancelled, so the loop takes the cancellation as a
        // deliberate disconnect rather than an error.
        desired = false;
        lock (sync) session?.Cancel();
        wake.Release();
    }

    /// <summary>Не ждать выбранный интервал повторной попытки — оператор знает, что
    /// устройство поднялось. Подключённую или выбранную вручную последнюю роль рабочий
    /// цикл сам возьмёт из <see cref="desiredRole"/>.</summary>
    public void RetryNow()
    {
        // A connected link has nothing to retry.
        if (State.IsConnected)
            return;
        // After a stop (desired false), it reconnects in the last wanted role; during a backoff
        // countdown, the release ends the countdown early.
        if (!desired)
            Connect(desiredRole);
        else if (State.Connection == ConnectionState.Waiting)
            wake.Release();
    }

    /// <summary>Запомнить последний провал ДО публикации состояния: UI и верхняя
    /// система могут читать <see cref="FailedAttempts"/> сразу после события, и им
    /// нельзя показывать старый статус за уже обновлённой причиной.</summary>
    private void NoteFailure(string text, bool failedAttempt)
    {
        // The second argument is false for busy ports and map read errors, so FailedAttempts
        // counts only sessions that never got connected.
        Volatile.Write(ref lastFailure, new DeviceFailure(_clock.GetLocalNow(), text));
        if (failedAttempt)
            Interlocked.Increment(ref _failedAttempts);
    }

    /// <summary>
    /// Indexed by the number of retries in a row, capped at the last entry: failures give waits of
    /// 1, 2, 5, 15, 15… seconds.
    /// </summary>
    private static readonly int[] ReconnectDelaysS = [1, 2, 5, 15];

    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Сколько после обрыва управляющей сессии занятый порт считается
    /// занятым временно.</summary>
    private static readonly TimeSpan ControlRetryWindow = TimeSpan.FromSeconds(20);

    /// <summary>Данные старше этого возраста не допускают отправку команды.</summary>
    public static readonly TimeSpan MaxDataAge = TimeSpan.FromSeconds(1);

    /// <summary>Изменить сетевые настройки.</summary>
    public void UpdateSettings(DeviceNetworkSettings value)
    {
        // Normalized outside the lock; only the swap needs sync.
        var next = value.Normalized();
        bool wasAuto;
        // Reads the old AutoConnect value and stores the new settings in one locked step, so the
        // comparison below uses the value that was actually replaced.
        lock (sync) (wasAuto, settings) = (settings.AutoConnect, next);
        // Оператор включил опрос у устройства, уже стоявшего на паузе после отказа —
        // повторное включение должно будить ожидание немедленно.
        if (next.AutoConnect && !wasAuto && !State.IsConnected && !desired)
            Connect();
        // Автоподключение выключено во время ожидания повтора — как обычное отключение.
        if (!next.AutoConnect && State.Connection == ConnectionState.Waiting)
        {
            desired = false;
            wake.Release();
        }
    }

    public event Action<IDeviceLink, CommandRecord>? CommandCompleted;

    /// <summary>
    /// Runs on the caller's thread; the loop does the actual write, and this method waits for it
    /// and reports the outcome.
    /// </summary>
    public async Task ExecuteAsync(DeviceCommand command, CancellationToken cancellationToken = default)
    {
        // An empty word array is refused, because SendAsync would send nothing yet report success.
        ArgumentNullException.ThrowIfNull(command);
        if (command.Words.Length == 0)
            throw new ArgumentException("Нет данных для записи.", nameof(command));
        // С телефона команда оператора получает срок жизни и условие «других подключений нет».
        if (State.Role == ConnectionRole.Phone && command.Source == CommandSource.Operator)
            command = command with
            {
                Source = CommandSource.Phone,
                Expires = command.Expires ?? _clock.GetUtcNow() + PhoneTexts.Lifetime,
                Conditions = [
                    ..(CommandConditions.NobodyElse(Device.Type, PhoneOwnConnections)
                        ?? [new LocalCondition(() =>
                            "Прошивка модуля не сообщает число подключений — с телефона только просмотр.")]),
                    ..command.Conditions,
                ],
            };
        try
        {
            // Observers are refused before anything is queued; the refusal still goes to Report
            // below.
            if (State.Role == ConnectionRole.Observer)
                throw new ControlBlockedException(ControlGuards.ObserverBlock(Device));
            // Enqueue binds the request to the current session and throws when the link is down.
            var pending = new PendingWrite(command, Enqueue(cancellationToken));
            await Submit(pending, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // CommandOutcomes.Of turns the exception into an outcome kind; the same exception is
            // then rethrown to the caller.
            Report(command, CommandOutcomes.Of(ex), ex.Message);
            throw;
        }
        Report(command, CommandOutcome.Done, null);
    }

    /// <summary>Записать исход команды оператора или телефона в журнал и сообщить
    /// подписчикам об исходе любой команды, кроме heartbeat.</summary>
    private void Report(DeviceCommand command, CommandOutcome outcome, string? reason)
    {
        // Only operator and phone commands are journaled; heartbeats and other sources reach at
        // most CommandCompleted.
        if ((command.Source == CommandSource.Operator
             || command.Source == CommandSource.Phone)
            && _journal is not null)
        {
            var source = command.Title ?? Device.Name;
            var remote = command.Source == CommandSource.Phone;
            if (outcome == CommandOutcome.Done)
            {
                var phrase = command.DoneText ?? $"Оператор: {command.Action}.";
                _journal.Add(JournalLevel.Action, source,
                    remote ? PhoneTexts.Action(phrase) : phrase, command.Target, fields: command.Fields);
            }
            else
            {
                // On failure the reason is trimmed and any trailing dots removed before one final
                // dot is added, so "Timeout." and "Timeout" both read "…: Timeout.".
                var by = remote ? "Телефон (Wi-Fi модема)" : "Оператор";
                _journal.Add(JournalLevel.Warning, source,
                    $"{by}: {command.Action} — {CommandOutcomes.Text(outcome)}: "
                    + $"{(reason ?? string.Empty).Trim().TrimEnd('.')}.", command.Target);
            }
        }
        if (command.Source != CommandSource.Heartbeat && CommandCompleted is { } handlers)
        {
            var record = new CommandRecord(command, outcome, reason, _clock.GetLocalNow());
            // Each handler is called on its own, so one that throws is logged and the rest still
            // run.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<IDeviceLink, CommandRecord>>())
            {
                try { handler(this, record); }
                catch (Exception ex) { logger.LogError(ex, "Ошибка обработчика исхода команды устройства {Device}", Device.Id); }
            }
        }
    }

    public async Task<ushort[]> ReadAsync(int start, int count, CancellationToken cancellationToken = default)
    {
        // 125 is the largest register count a single Modbus read-holding-registers request may ask
        // for.
        if (count is < 1 or > 125)
            throw new ArgumentOutOfRangeException(nameof(count));
        var session = Enqueue(cancellationToken);
        var pending = new PendingRead(start, count, session);
        await Submit(pending, cancellationToken).ConfigureAwait(false);
        // Submit awaits the same task, so this second await only takes out the words.
        return await pending.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Every block is a separate queued read; if the session changes partway through, a later block
    /// fails and the partial array is never returned.
    /// </summary>
    public async Task<ushort[]> ReadFullMapAsync(CancellationToken cancellationToken = default)
    {
        var words = new ushort[Device.Type.RegisterCount];
        foreach (var block in ReadPlanner.Full(Device.Type.RegisterCount, 125))
            (await ReadAsync(block.Start, block.Count, cancellationToken)
                .ConfigureAwait(false)).CopyTo(words, block.Start);
        return words;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller does the work; later callers wait for it to finish.
        if (Interlocked.Exchange(ref disposeStarted, 1) != 0)
        {
            await disposed.Task.ConfigureAwait(false);
            return;
        }
        try
        {
            desired = false;
            // Cancels the loop token and releases wake, so an idle or backoff wait ends without
            // delay.
            lifetime.Cancel();
            wake.Release();
            Task? task;
            lock (sync) task = loop;
            if (task is not null)
            {
                // Waiting for the loop before FailPending means nothing can take a request out of
                // the channel while the leftovers are failed.
                try { await task.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            FailPending("Приложение завершает работу.");
            // Disposed last, because the loop token comes from it and is used until the loop ends.
            lifetime.Dispose();
        }
        finally { disposed.TrySetResult(); }
    }

    /// <summary>
    /// Returns the session number the new request is tied to; the loop refuses to run a request
    /// whose number no longer matches.
    /// </summary>
    private long Enqueue(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var current = State;
        if (!current.IsConnected)
            throw new ControlBlockedException($"Нет связи с устройством «{Device.Name}».");
        return current.Session;
    }

    private async Task Submit(PendingRequest pending, CancellationToken cancellationToken)
    {
        // Регистрация отмены встаёт до записи запроса в очередь и живёт, пока запрос не завершён.
        using var registration = cancellationToken.Register(() => pending.Cancel(cancellationToken));
        if (!requests.Writer.TryWrite(pending))
            throw new ControlBlockedException($"Нет связи с устройством «{Device.Name}».");
        var state = State;
        // Сессия могла смениться, пока запрос вставал в очередь.
        if (!state.IsConnected || pending.Session != state.Session)
            pending.Fail(new ControlBlockedException($"Нет связи с устройством «{Device.Name}»."));
        await pending.Task.ConfigureAwait(false);
    }

    private void FailPending(string reason)
    {
        // Drains the whole channel; each waiting caller gets a ControlBlockedException with this
        // reason.
        while (requests.Reader.TryRead(out var pending))
            pending.Fail(new ControlBlockedException(reason));
    }

    private async Task RunAsync(CancellationToken token)
    {
        // Number of failed sessions in a row, used to choose the backoff delay.
        var retries = 0;
        while (!token.IsCancellationRequested)
        {
            if (!desired)
            {
                var current = State;
                // An Error state is left as it is, so the last failure stays visible while the
                // link is stopped.
                if (current.Connection is not (ConnectionState.Disconnected or ConnectionState.Error))
                    Publish(current => current with { Connection = ConnectionState.Disconnected, StatusText = "Отключено", Data = null, DataValid = false });
                FailPending($"Нет связи с устройством «{Device.Name}».");
                // Waits with no timeout; only wake.Release or disposal moves the loop on.
                await WaitWakeAsync(Timeout.InfiniteTimeSpan, token).ConfigureAwait(false);
                continue;
            }

            // Linked to the lifetime token, so Connect and Disconnect can cancel one session while
            // disposal cancels every session.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            lock (sync) session = linked;
            SessionResult result;
            try
            {
                result = await RunSessionAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                result = new SessionResult(null, State.IsConnected);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Внутренняя ошибка цикла связи с устройством {Device}", Device.Id);
                // Any other failure is logged and handled as a failed session, so the loop keeps
                // running.
                result = new SessionResult($"Внутренняя ошибка: {ex.Message}", State.IsConnected);
            }
            finally { lock (sync) session = null; }

            // Read before the state changes below, for the log line about the lost session.
            var sessionNumber = State.Session;
            if (token.IsCancellationRequested)
                break;
            // Only a connected control session on firmware with a shared port arms the window. For
            // example, a session lost at 10:00:00 makes busy results until 10:00:20 count as
            // brief.
            if (result.WasConnected && State.Role == ConnectionRole.Control
                && Device.Type.Ports is not null)
                // Управляющая сессия оборвалась: порт ещё какое-то время может числиться занятым.
                _controlRetryUntil = _clock.GetUtcNow() + ControlRetryWindow;
            if (!desired)
            {
                // Осознанное отключение не превращаем в ошибку и не запускаем
                // автоматическое переподключение.
                Interlocked.Exchange(ref switchingRole, 0);
                Publish(current => current with
                {
                    Connection = ConnectionState.Disconnected,
                    StatusText = "Отключено",
                    Data = null,
                    DataValid = false,
                    LastError = null,
                    ControlBusy = false,
                });
                FailPending($"Нет связи с устройством «{Device.Name}».");
                if (result.WasConnected)
                    _journal?.Add(JournalLevel.Info, Device.Name, "Связь закрыта.", Target());
                continue;
            }

            // The flag is swapped back to 0 in any case; an immediate reconnect happens only when
            // the session ended without an error.
            if (Interlocked.Exchange(ref switchingRole, 0) == 1
                && result.Error is null)
            {
                Publish(current => current with
                {
                    Connection = ConnectionState.Connecting,
                    StatusText = "Переподключение…",
                    Data = null,
                    DataValid = false,
                });
                FailPending($"Связь с устройством «{Device.Name}» переподключается.");
                continue;
            }

            if (result.Busy)
            {
                // Порт управления занят: в окне ControlRetryWindow — короткие повторы,
                // затем — наблюдение или отключение.
                var transient = _clock.GetUtcNow() < _controlRetryUntil;
                // Not counted as a failed attempt.
                NoteFailure(result.Error ?? "Порт управления занят другим клиентом.", false);
                Publish(current => current with
                {
                    Connection = ConnectionState.Error,
                    StatusText = transient ? "Переподключение…" : "Порт управления занят",
                    Data = null,
                    DataValid = false,
                    LastError = result.Error,
                    ControlBusy = !transient,
                    Identity = null,
                });
                FailPending($"Нет связи с устройством «{Device.Name}».");
                if (transient)
                {
                    // Short 2 s retries inside the window; a wake ends the wait early.
                    await WaitWakeAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                    continue;
                }
                if (!_busyReported)
                {
                    _busyReported = true;
                    _journal?.Add(JournalLevel.Warning, Device.Name, result.Error
                        + " Подключиться можно наблюдателем.", Target());
                }
                // With ObserveWhenBusy true the next pass connects as an observer; with false or
                // null the loop stops and waits for a new Connect.
                if (ObserveWhenBusy == true) desiredRole = ConnectionRole.Observer;
                else desired = false;
                continue;
            }

            var error = result.Error ?? "Связь прервана.";
            // Counted as a failed attempt only when the session never connected; a lost live
            // session is journaled below instead.
            NoteFailure(error, !result.WasConnected);
            Publish(current => current with
            {
                Connection = ConnectionState.Error,
                StatusText = result.Identity is { } check ? IdentityStatus(check.Problem) : "Ошибка связи",
                Data = null,
                DataValid = false,
                LastError = error,
                Identity = result.Identity,
                ControlBusy = false,
            });
            FailPending($"Связь с устройством «{Device.Name}» потеряна.");
            // Journaled only when the text differs from the last one, so repeated reconnects to
            // the same wrong module add one alarm.
            if (result.Identity is { } found && found.Text != _lastIdentityText)
            {
                _lastIdentityText = found.Text;
                _journal?.Add(JournalLevel.Alarm, Device.Name, found.Text, Target());
            }
            if (result.WasConnected)
            {
                // After a live session, the next wait starts again at the first delay of 1 s.
                retries = 0;
                _journal?.Add(JournalLevel.Alarm, Device.Name, $"Связь потеряна: {error}", Target());
                logger.LogWarning(
                    "Связь с {Device} (сеанс {Session}) потеряна: {Error}",
                    Device.Id, sessionNumber, error);
            }

            // Settings are read through the cloning property; without AutoConnect a single failure
            // stops the loop.
            if (!Settings.AutoConnect)
            {
                desired = false;
                continue;
            }
            var backoffs = ReconnectDelaysS;
            // With retries 0, 1, 2, 3, 4 this gives 1, 2, 5, 15 and 15 seconds.
            var delay = backoffs[Math.Min(retries, backoffs.Length - 1)];
            retries++;
            // Counts down one second at a time and publishes the seconds left; a wake, a
            // Disconnect or disposal ends it early.
            for (var left = delay; left > 0 && desired && !token.IsCancellationRequested; left--)
            {
                var seconds = left;
                Publish(current => current with
                {
                    Connection = ConnectionState.Waiting,
                    StatusText = $"Переподключение через {seconds} с",
                });
                if (await WaitWakeAsync(TimeSpan.FromSeconds(1), token).ConfigureAwait(false))
                    break;
            }
        }
    }

    private async Task<bool> WaitWakeAsync(TimeSpan timeout, CancellationToken token)
    {
        // True when woken by a release; false on timeout or cancellation, which is swallowed so
        // the callers simply check the token on their next pass.
        try { return await wake.WaitAsync(timeout, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }

    private static string IdentityStatus(IdentityProblem problem) => problem switch
    {
        IdentityProblem.WrongProfile => "Профиль не подходит",
        IdentityProblem.NoSerial => "Нет заводского номера",
        _ => "Чужой модуль",
    };

    /// <summary>
    /// This returns when the delay elapses or a request is queued, whichever is first, then cancels
    /// the other wait. It throws only if the outer token was canceled. The delay is measured on the
    /// link's clock, as the poll period it is taken from.
    /// </summary>
    private async Task WaitForRequestAsync(TimeSpan delay, CancellationToken token)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        var timer = Task.Delay(delay, _clock, wait.Token);
        // WaitToReadAsync only reports that an item exists; the request itself stays in the
        // channel for DrainRequestsAsync.
        var request = requests.Reader.WaitToReadAsync(wait.Token).AsTask();
        await Task.WhenAny(timer, request).ConfigureAwait(false);
        wait.Cancel();
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Takes every queued request out, fails those from another session, and writes the rest back
    /// in their old order.
    /// </summary>
    private void FailStaleRequests()
    {
        var current = State.Session;
        var kept = new List<PendingRequest>();
        while (requests.Reader.TryRead(out var pending))
        {
            if (pending.Session == current)
                kept.Add(pending);
            else
                pending.Fail(new ControlBlockedException("Связь с устройством была перезапущена; команда не выполнена."));
        }
        foreach (var pending in kept)
            requests.Writer.TryWrite(pending);
    }

    /// <summary>
    /// Runs queued requests on the session's client until the channel is empty or a heartbeat is
    /// due, so queued work never delays the heartbeat. Returns true when at least one write other
    /// than a heartbeat was sent.
    /// </summary>
    private async Task<bool> DrainRequestsAsync(ModbusClient client, Func<bool> heartbeatDue, CancellationToken token)
    {
        var wroteControl = false;
        while (!heartbeatDue() && requests.Reader.TryRead(out var pending))
        {
            // A request that was cancelled, or already failed by Submit, cannot start and is
            // skipped.
            if (!pending.TryStart())
                continue;
            if (pending.Session != State.Session)
            {
                pending.Fail(new ControlBlockedException("Связь с устройством была перезапущена; команда не выполнена."));
                continue;
            }
            try
            {
                if (pending is PendingWrite write)
                {
                    if (await ExecuteWriteAsync(client, write, token).ConfigureAwait(false)
                        && write.Command.Kind != WriteKind.Heartbeat)
                        wroteControl = true;
                }
                else if (pending is PendingRead read)
                {
                    try
                    {
                        // A ModbusException is the device's own refusal and fails only this read;
                        // exchange errors fail it and end the session by rethrowing.
                        var words = await client.ReadHoldingRegistersAsync(read.Start, read.Count, token).ConfigureAwait(false);
                        Interlocked.Increment(ref reads);
                        read.Completion.TrySetResult(words);
                    }
                    catch (ModbusException ex)
                    {
                        Interlocked.Increment(ref exceptions);
                        read.Fail(ex);
                    }
                    catch (Exception ex) when (IsExchangeError(ex))
                    {
                        read.Fail(ex);
                        throw;
                    }
                }
            }
            finally
            {
                // Any request left open by a throw, including cancellation, is failed, so no
                // caller waits forever.
                if (!pending.IsCompleted)
                    pending.Fail(Interrupted(pending));
            }
        }
        return wroteControl;
    }

    /// <summary>
    /// A write cut off before the reply may still have reached the PLC, and the message says so.
    /// </summary>
    private IOException Interrupted(PendingRequest pending) => pending is PendingWrite
        ? new IOException($"Связь с устройством «{Device.Name}» закрыта до ответа на запись: ПЛК мог принять команду.")
        : new IOException($"Связь с устройством «{Device.Name}» закрыта до ответа на чтение.");

    private async Task<bool> ExecuteWriteAsync(ModbusClient client, PendingWrite pending, CancellationToken token)
    {
        var command = pending.Command;
        // Stale data is refreshed by a poll on the same client before the command, since Block
        // would reject it otherwise.
        if (command.Kind != WriteKind.Heartbeat && IsStale(State))
        {
            try
            {
                await PollAsync(client, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException || IsExchangeError(ex))
            {
                // Data is marked unusable before the request is failed, so whoever hears of the
                // failure already sees invalid data.
                LoseData();
                pending.Fail(new ControlBlockedException(
                    $"Связь с устройством «{Device.Name}» прервалась при обновлении данных перед командой — команда не отправлена."));
                throw;
            }
        }
        // Checked against the state after the poll; a poll that failed with a Modbus error left
        // DataValid false, so the command is rejected here.
        if (Block(command, State) is { } reason)
        {
            pending.Fail(new ControlBlockedException(reason));
            return false;
        }
        try
        {
            await SendAsync(client, command, token).ConfigureAwait(false);
            pending.Complete();
            return true;
        }
        catch (ModbusException ex)
        {
            // A device refusal fails only this command; the session goes on.
            Interlocked.Increment(ref exceptions);
            pending.Fail(ex);
            return false;
        }
        catch (Exception ex) when (IsExchangeError(ex))
        {
            LoseData();
            pending.Fail(new IOException($"Связь с устройством «{Device.Name}» прервалась при записи: {Describe(ex)}", ex));
            throw;
        }
    }

    /// <summary>The session ends on this exchange error: whoever hears of the failed command must
    /// already see the module's data as unusable, before the session publishes its error.</summary>
    private void LoseData() => Publish(current => current with { DataValid = false });

    /// <summary>
    /// Returns null when the command may be sent, otherwise the reason text. Heartbeats pass after
    /// the connection and role checks alone, skipping expiry, data validity, session, age and
    /// conditions; for other commands each check runs in turn and the first failure wins.
    /// </summary>
    private string? Block(DeviceCommand command, DeviceRuntimeState current)
    {
        if (!current.IsConnected)
            return $"Нет связи с устройством «{Device.Name}».";
        if (current.Role == ConnectionRole.Observer)
            return ControlGuards.ObserverBlock(Device);
        if (command.Kind == WriteKind.Heartbeat)
            return null;
        if (command.Expires is { } expires && _clock.GetUtcNow() > expires)
            return "Срок команды истёк — не отправлена.";
        if (!current.DataValid || current.Data is null)
            return $"Данные устройства «{Device.Name}» недостоверны. Команда отклонена до полного успешного опроса.";
        // A command bound to a session number is refused after any reconnect, even when the link
        // is back up.
        if (command.Session is { } commandSession && commandSession != current.Session)
            return "Связь с устройством была перезапущена; команда не выполнена.";
        var age = DataAge(current.Data.Snapshot);
        // For example, a read that took 0.3 s and ended 0.8 s ago gives an age of 1.1 s, above
        // MaxDataAge, so the command is refused.
        if (age > MaxDataAge)
            return $"Данные устройства «{Device.Name}» устарели (последний опрос {age.TotalSeconds:0.0} с назад) — команда не отправлена.";
        var words = current.Data.Snapshot.Words;
        foreach (var condition in command.Conditions)
        {
            switch (condition)
            {
                case RegisterIn registerIn when !registerIn.Holds(words):
                    return Explain(registerIn.Kind, registerIn.Reason, current);
                case RegistersEqual equal when !equal.Holds(words):
                    return Explain(equal.Kind, equal.Reason, current);
                case LocalCondition local when local.Check() is { } reason:
                    return reason;
            }
        }
        return null;

        // A failed remote-mode condition is explained by ControlGuards.LoadControlBlock when it
        // has a text; any other failed condition keeps its own reason.
        string Explain(ConditionKind kind, string reason, DeviceRuntimeState state) =>
            kind != ConditionKind.RemoteMode ? reason : ControlGuards.LoadControlBlock(Device, state) ?? reason;
    }

    private bool IsStale(DeviceRuntimeState state) =>
        state.Data is not { } data || DataAge(data.Snapshot) > MaxDataAge;

    /// <summary>
    /// Time since the snapshot's monotonic mark, taken after the read, plus the read's duration, so
    /// the age is counted from when the read began.
    /// </summary>
    private TimeSpan DataAge(RegisterSnapshot snapshot) =>
        _clock.GetElapsedTime(snapshot.Monotonic) + snapshot.ReadDuration;

    private async Task SendAsync(ModbusClient client, DeviceCommand command, CancellationToken token)
    {
        // Writes in chunks of at most 123 registers, the Modbus limit for one
        // write-multiple-registers request. 300 words go out as 123, 123 and 54 at Address,
        // Address+123 and Address+246.
        for (var offset = 0; offset < command.Words.Length; offset += 123)
        {
            var count = Math.Min(123, command.Words.Length - offset);
            await client.WriteRegistersAsync(command.Address + offset, command.Words.AsMemory(offset, count), token)
                .ConfigureAwait(false);
            Interlocked.Increment(ref writes);
        }
        // Round-trip time of the last chunk only.
        Interlocked.Exchange(ref lastRoundTripTicks, client.Statistics.LastRoundTrip.Ticks);
    }

    /// <summary>Отказ модуля принять heartbeat журналируется один раз до следующего успеха.</summary>
    private async Task WriteHeartbeatAsync(ModbusClient client, HeartbeatModel heartbeat, CancellationToken token)
    {
        // Only a device refusal is caught; transport errors propagate to the caller.
        try
        {
            await SendAsync(client, new DeviceCommand
            {
                Address = heartbeat.Address,
                Words = [heartbeat.Value],
                Kind = WriteKind.Heartbeat,
                Source = CommandSource.Heartbeat,
                Action = "heartbeat",
            }, token)
                .ConfigureAwait(false);
            if (_heartbeatRejected)
            {
                _heartbeatRejected = false;
                _journal?.Add(JournalLevel.Info, Device.Name, "Модуль снова принимает heartbeat.", Target());
            }
        }
        catch (ModbusException ex)
        {
            Interlocked.Increment(ref exceptions);
            logger.LogWarning("Heartbeat устройства {Device} отклонён: {Error}", Device.Id, ex.Message);
            if (!_heartbeatRejected)
            {
                _heartbeatRejected = true;
                _journal?.Add(JournalLevel.Warning, Device.Name,
                    $"Модуль не принял heartbeat ({ex.Message}): ПЛК может счесть, что программа не на связи, и снять нагрузку. Проверьте адрес heartbeat в профиле.",
                    Target());
            }
        }
    }

    private async Task PollAsync(ModbusClient client, CancellationToken token)
    {
        // The stopwatch covers the whole poll plan and becomes the snapshot's ReadDuration.
        var watch = Stopwatch.StartNew();
        ushort[] words;
        try
        {
            words = await ReadPlanAsync(client, token).ConfigureAwait(false);
        }
        catch (ModbusException ex)
        {
            Interlocked.Increment(ref exceptions);
            Interlocked.Increment(ref failedPolls);
            // Read before Publish, so the warning below is journaled only when data goes from
            // valid to invalid, not on every failed poll.
            var wasValid = State.DataValid;
            NoteFailure($"Ошибка чтения карты: {ex.Message}", false);
            Publish(current => current with
            {
                DataValid = false,
                LastError = ex.Message,
                StatusText = "Подключено, ошибка чтения",
            });
            if (wasValid)
                _journal?.Add(JournalLevel.Warning, Device.Name,
                    $"Ошибка чтения карты: {ex.Message} Управление заблокировано до успешного опроса.", Target());
            // The old Data is kept but marked invalid, and Connection is not changed, so the
            // session stays up and control is blocked until a poll succeeds.
            return;
        }
        // The previous data is passed to Decode, which may use it when building the new values.
        var data = Decode(words, watch.Elapsed, State.Data);
        // A failed read keeps the data and marks it invalid; a session's first poll has none.
        var restored = !State.DataValid && State.Data is not null;
        Publish(current => current with
        {
            Connection = ConnectionState.Connected,
            StatusText = RoleStatus(current.Role),
            Data = data,
            DataValid = true,
            LastError = null,
            LastPoll = data.Snapshot.Timestamp,
            LastReadDuration = data.Snapshot.ReadDuration,
        });
        if (restored)
            _journal?.Add(JournalLevel.Info, Device.Name, "Чтение карты восстановлено.", Target());
        // Called after Publish, so journal notes follow the new state.
        ObserveRefresh(data);
    }

    private void ObserveRefresh(DeviceData data)
    {
        // Profiles with nothing to watch skip the monitor entirely.
        if (_refreshMonitor.IsEmpty)
            return;
        foreach (var note in _refreshMonitor.Observe(data))
            _journal?.Add(note.Level, Device.Name, note.Text, Target());
    }

    /// <summary>
    /// Returns null when the module matches, otherwise the first problem found. First the two words
    /// at register 0 give the project id, then the serial register is read and compared with the
    /// serial recorded for the device.
    /// </summary>
    private async Task<IdentityCheck?> CheckIdentityAsync(ModbusClient client, CancellationToken token)
    {
        var type = Device.Type;
        var head = await client.ReadHoldingRegistersAsync(0, 2, token).ConfigureAwait(false);
        var ide = ModuleIdentity.ReadIde(head, type.ByteOrder);
        Interlocked.Increment(ref reads);
        if (ide != type.Ide)
            return new IdentityCheck(IdentityProblem.WrongProfile, ide, null,
                $"Профиль не подходит: модуль сообщает проект {ModuleIdentity.FormatIde(ide)}, а профиль «{type.Name}» выпущен для {ModuleIdentity.FormatIde(type.Ide)}. Проверьте адрес. Если модуль заменён — примите новый модуль в «Составе объекта».");
        var register = type.Serial;
        if (register is null)
            return new IdentityCheck(IdentityProblem.NoSerial, ide, null, "В профиле не описан регистр заводского номера.");
        var noSerial = $"Модуль не сообщает заводской номер (регистр {register.Address}). Прошивка ПЛК без регистра номера — обратитесь к производителю.";
        uint serial;
        try
        {
            var words = await client.ReadHoldingRegistersAsync(register.Address, register.Width, token).ConfigureAwait(false);
            Interlocked.Increment(ref reads);
            // The words array starts at the serial register, so its address is set to 0 for
            // decoding; a missing value becomes 0.
            serial = ModuleIdentity.ReadSerial(words, register with { Address = 0 }, type.ByteOrder).GetValueOrDefault();
        }
        catch (ModbusException)
        {
            Interlocked.Increment(ref exceptions);
            return new IdentityCheck(IdentityProblem.NoSerial, ide, null, noSerial);
        }
        // A serial of 0 is taken to mean no serial, the same as a refused read.
        if (serial == 0)
            return new IdentityCheck(IdentityProblem.NoSerial, ide, null, noSerial);
        if (!ModuleIdentity.SameSerial(Device.Serial, serial))
            return new IdentityCheck(IdentityProblem.WrongSerial, ide, serial,
                $"Чужой модуль: подключён №{register.Format(serial)}, а в составе на этом месте — №{Device.Serial}. Проверьте адрес. "
                + "Если модуль заменён — примите новый модуль в «Составе объекта».");
        return null;
    }

    /// <summary>
    /// Opens a separate short-lived client on the shared port and reads the control port's
    /// connection count; any value above 0 means busy. With no shared port, or on any exchange
    /// error, the port counts as free.
    /// </summary>
    private async Task<bool> IsControlBusyAsync(DeviceNetworkSettings config, CancellationToken token)
    {
        var ports = Device.Type.Ports;
        if (ports is null || config.SharedPort is not { } port)
            return false;
        try
        {
            await using var probe = _connector.Create(config.Host, port, (byte)config.UnitId,
                TimeSpan.FromMilliseconds(config.ConnectTimeoutMs), TimeSpan.FromMilliseconds(config.RequestTimeoutMs));
            await probe.ConnectAsync(token).ConfigureAwait(false);
            var words = await probe.ReadHoldingRegistersAsync(ports.Control.ConnectionsAddress, 1, token).ConfigureAwait(false);
            return words[0] > 0;
        }
        catch (Exception ex) when (IsExchangeError(ex))
        {
            return false;
        }
    }

    private async Task<ushort[]> ReadPlanAsync(ModbusClient client, CancellationToken token)
    {
        // Registers outside the poll plan stay 0; the PolledMask in Decode records which words
        // were actually read.
        var words = new ushort[Device.Type.RegisterCount];
        foreach (var block in Device.Type.PollPlan)
        {
            var part = await client.ReadHoldingRegistersAsync(block.Start, block.Count, token).ConfigureAwait(false);
            Interlocked.Increment(ref reads);
            // Each block is copied at its own start address, so words line up with register
            // numbers.
            part.CopyTo(words, block.Start);
        }
        Interlocked.Exchange(ref lastRoundTripTicks, client.Statistics.LastRoundTrip.Ticks);
        return words;
    }

    private DeviceData Decode(ushort[] words, TimeSpan readDuration, DeviceData? previous)
    {
        // The monotonic timestamp is taken after the read, which DataAge depends on.
        var snapshot = new RegisterSnapshot(
            words,
            _clock.GetLocalNow(),
            readDuration,
            Interlocked.Increment(ref _snapshotSequence),
            Device.Type.PolledMask)
        {
            Monotonic = _clock.GetTimestamp(),
            MonotonicFrequency = _clock.TimestampFrequency,
        };
        // polls counts successful decodes only; failed reads go to failedPolls in PollAsync.
        Interlocked.Increment(ref polls);
        return Device.Type.Decode(snapshot, previous);
    }

    /// <summary>
    /// Applies the update under sync, bumps Sequence by one, and clears Endpoint and ConnectedSince
    /// whenever the new state is not connected. Handlers are then called outside the lock on the
    /// publishing thread, so a handler may call back into the link without blocking on sync.
    /// </summary>
    private void Publish(Func<DeviceRuntimeState, DeviceRuntimeState> update)
    {
        DeviceRuntimeState next;
        Action<IDeviceLink, DeviceRuntimeState>? handlers;
        lock (sync)
        {
            var previous = state;
            next = update(previous) with { Sequence = previous.Sequence + 1 };
            if (!next.IsConnected && (next.Endpoint is not null || next.ConnectedSince is not null))
                next = next with { Endpoint = null, ConnectedSince = null };
            // Последние известные значения: пока связи нет, Наблюдение показывает долю и подпись «по данным на…».
            if (next.CanUseData && !ReferenceEquals(next.Data, previous.Data))
                Volatile.Write(ref _lastValid, new LastValid(next.Data!));
            // До публикации другому потоку гарантируется, что новое состояние завершено.
            Volatile.Write(ref state, next);
        }
        handlers = StateChanged;
        if (handlers is null)
            return;
        // One failing handler is logged and does not stop the others.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<IDeviceLink, DeviceRuntimeState>>())
        {
            try { handler(this, next); }
            catch (Exception ex) { logger.LogError(ex, "Ошибка обработчика состояния устройства {Device}", Device.Id); }
        }
    }

    /// <summary>
    /// A record around the data, so the whole saved value can be swapped with one Volatile.Write.
    /// </summary>
    private sealed record LastValid(MivoNia.Core.Model.DeviceData Data);

    /// <summary>
    /// The first case that matches wins, so a ModbusTimeoutException counts as a timeout even if it
    /// is also a ModbusException; anything else counts as an I/O error.
    /// </summary>
    private void CountError(Exception ex)
    {
        switch (ex)
        {
            case ModbusTimeoutException:
            case TimeoutException:
                Interlocked.Increment(ref timeouts);
                break;
            case ModbusException:
                Interlocked.Increment(ref exceptions);
                break;
            default:
                Interlocked.Increment(ref ioErrors);
                break;
        }
    }

    private string Target() => SourceRef.Device(Device.Id).ToString();

    /// <summary>
    /// Error is null when the session ended without a fault, for example by cancellation;
    /// WasConnected tells whether it had reached the connected state. Busy and Identity mark the
    /// busy-port and wrong-module endings.
    /// </summary>
    private sealed record SessionResult(
        string? Error,
        bool WasConnected)
    {
        public bool Busy { get; init; }
        public IdentityCheck? Identity { get; init; }
    }

    /// <summary>
    /// Exceptions that end an exchange and count as link failures; anything else reaching RunAsync
    /// is logged as an internal error.
    /// </summary>
    private static bool IsExchangeError(Exception ex) => ex switch
    {
        IOException or TimeoutException or System.Net.Sockets.SocketException
            or ModbusException or ObjectDisposedException => true,
        _ => false,
    };

    /// <summary>
    /// Modbus protocol errors get a hint about the register map; other errors are described by
    /// NetworkErrors.
    /// </summary>
    private static string Describe(Exception? ex) => ex switch
    {
        null => "Связь не установлена.",
        ModbusException protocol => $"{protocol.Message} Проверьте соответствие карты регистров конфигурации.",
        _ => MivoNia.Modbus.NetworkErrors.Describe(ex),
    };

    /// <summary>
    /// A queued request moves from Queued to either Started or Canceled exactly once by
    /// compare-and-exchange. A request cancelled while queued is never run, and one already running
    /// can only end by Complete or Fail.
    /// </summary>
    private abstract class PendingRequest(long session)
    {
        private const int Queued = 0, Started = 1, Canceled = 2;
        private int stage;
        public long Session { get; } = session;
        public abstract Task Task { get; }
        public bool IsCompleted => Task.IsCompleted;
        /// <summary>
        /// Also false for a request already failed, for example by the session check in Submit.
        /// </summary>
        public bool TryStart() => !IsCompleted && Interlocked.CompareExchange(ref stage, Started, Queued) == Queued;
        public void Cancel(CancellationToken token)
        {
            if (Interlocked.CompareExchange(ref stage, Canceled, Queued) == Queued)
                SetCanceled(token);
        }
        public abstract void Fail(Exception exception);
        protected abstract void SetCanceled(CancellationToken token);
    }

    private sealed class PendingWrite : PendingRequest
    {
        private readonly TaskCompletionSource completion;
        public PendingWrite(DeviceCommand command, long session) : base(session)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation off the loop thread
            // when the write completes.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Command = command;
        }
        public DeviceCommand Command { get; }
        public override Task Task => completion.Task;
        public void Complete() => completion.TrySetResult();
        public override void Fail(Exception exception) => completion.TrySetException(exception);
        protected override void SetCanceled(CancellationToken token) => completion.TrySetCanceled(token);
    }

    private sealed class PendingRead : PendingRequest
    {
        public PendingRead(int start, int count, long session) : base(session)
        {
            Start = start;
            Count = count;
            // Same setting, so completing a read does not run the caller's code inside the loop.
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public int Start { get; }
        public int Count { get; }
        public TaskCompletionSource<ushort[]> Completion { get; }
        public override Task Task => Completion.Task;
        public override void Fail(Exception exception) => Completion.TrySetException(exception);
        protected override void SetCanceled(CancellationToken token) => Completion.TrySetCanceled(token);
    }
}
