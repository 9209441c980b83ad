#nullable enable

using System.Diagnostics;
using System.Threading.Channels;
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MivoNia.Runtime.Pipeline;

/// <summary>
/// Конвейер обработки состояний устройств — единственный поток, который обновляет наблюдаемые состояния приложения
/// (Правило 12). Устройство не обновляет переменные приложения из своего потока: оно отдаёт состояние в очередь, а
/// конвейер в <b>фиксированном порядке</b> разносит его по наблюдаемым состояниям — сначала аварии, затем группы, затем
/// испытание, затем здоровье, — и только потом всплывает факт «изменено». Тогда потребитель, получив событие, уже видит и
/// аварии, и группы, и испытание (Правила 19 и 24; кейc «испытание не оборвалось», когда нагрузчик ушёл в «ошибка связи»).
/// </summary>
public sealed class StatePipeline : IAsyncDisposable
{
    public const int QueueLimit = 20_000;
    public const int LagLimit = 1_000;
    /// <summary>Порядок разноски. Меньший — раньше. Совпадает с порядком обработчиков, которые мы подключаем сами.</summary>
    public const int AlarmsOrder = 100;
    public const int GroupsOrder = 200;
    public const int TrialsOrder = 300;
    public const int HealthOrder = 400;

    /// <summary>Через такое время обработки одного снимка считаем, что конвейер «песочит» без конца (небезопасный код подписчика).</summary>
    public static readonly TimeSpan DefaultStuckAfter = TimeSpan.FromSeconds(10);

    /// <summary>Не чаще одного сообщения об одном событии.</summary>
    public static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(10);

    /// <summary>Глубина журнала снимков прибора по умолчанию — две минуты.</summary>
    public static readonly TimeSpan DefaultRingSpan = TimeSpan.FromSeconds(120);

    private readonly object sync = new();
    private readonly IReadOnlyList<IDeviceLink> devices;
    private readonly ILogger logger;
    private readonly Channel<(IDeviceLink Device, DeviceRuntimeState State)> queue;
    private readonly Task loop;
    private readonly Action<string>? report;
    private readonly Timer watchdog;
    private readonly Dictionary<IDeviceLink, Track> tracks = [];
    private readonly Dictionary<IDeviceLink, SnapshotRing> rings = [];
    private readonly Dictionary<IDeviceLink, DeviceRuntimeState> processedStates = [];
    private readonly Dictionary<string, StageErrors> errors = new(StringComparer.Ordinal);
    private long posted, processed, dropped;
    private int disposed;
    private string? currentStage;
    private long currentStarted;
    private Stage[] stages = [];
    private bool stuckReported;
    private long droppedReported;
    private long lagReported = long.MinValue;
    private long stageNumber;
    private long outsideErrors;
    private long outsideReported;

    public StatePipeline(IReadOnlyList<IDeviceLink> devices, ILogger? logger = null, TimeSpan? ringSpan = null,
        Action<string>? report = null, TimeSpan? watchdogPeriod = null, TimeSpan? stuckAfter = null)
    {
        this.devices = devices;
        StuckAfter = stuckAfter ?? DefaultStuckAfter;
        this.logger = logger ?? NullLogger.Instance;
        this.report = report;

        queue = Channel.CreateBounded<(IDeviceLink, DeviceRuntimeState)>(
            new BoundedChannelOptions(QueueLimit)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.DropOldest
            },
            _ =>
            {
                // Очередь переполнилась и выбросила устаревший снимок: считаем его потерянным и обработанным.
                Interlocked.Increment(ref dropped);
                // The dropped snapshot counts as processed as well, so that Lag and WhenIdleAsync
                // still converge. This callback runs inside TryWrite, before Post increments
                // posted, so processed can briefly exceed posted.
                Interlocked.Increment(ref processed);
            });
        // Tracks and rings are created before the loop starts, so Process finds an entry for every
        // device passed in.
        foreach (var device in devices)
        {
            tracks[device] = new Track();
            rings[device] = new SnapshotRing(ringSpan ?? DefaultRingSpan);
            device.StateChanged += Post;
        }
        loop = Task.Run(RunAsync);
        var period = watchdogPeriod ?? TimeSpan.FromSeconds(5);
        watchdog = new Timer(_ => Watch(), null, period, period);
    }

    /// <summary>Снимков в очереди и в обработке: сколько снимков состояния устройств уже пришло, но наблюдаемые состояния
    /// ещё не разнесены ими. Когда очередь длинная, а этот счётчик долго не сходится, конвейер не успевает — это видно и
    /// журналу и на экране, а не только во время диагностики.</summary>
    public long Lag => Math.Max(0, Interlocked.Read(in posted) - Interlocked.Read(in processed));

    /// <summary>Этап, который выполняется дольше, чем допустимо, и как долго. <c>null</c> — обработка идёт вовремя.</summary>
    public (string Stage, TimeSpan Elapsed)? Stuck
    {
        get
        {
            var started = Interlocked.Read(in currentStarted);
            if (started == 0) return null;
            var elapsed = Stopwatch.GetElapsedTime(started);
            return elapsed >= StuckAfter ? (Volatile.Read(in currentStage) ?? "изменения устройства", elapsed) : null;
        }
    }

    /// <summary>Как долго одна обработка остаётся «выполняется» до сообщения.</summary>
    public TimeSpan StuckAfter { get; }

    /// <summary>Журнал последних снимков состояния прибора.</summary>
    public SnapshotRing Ring(IDeviceLink device) => rings[device];

    /// <summary>Сколько снимков уже разнесено обработчиками.</summary>
    public long Processed => Interlocked.Read(in processed);

    /// <summary>Подключает обработчик этапа. Этапы идут по возрастанию <paramref name="order"/>, равные — в порядке подписки.</summary>
    public IDisposable Subscribe(int order, string name, Action<StateUpdate> handler)
    {
        var stage = new Stage(order, name, handler, Interlocked.Increment(ref stageNumber));
        lock (sync)
            stages = stages.Append(stage).OrderBy(item => item.Order).ThenBy(item => item.Number).ToArray();
        return new Subscription(this, stage);
    }

    /// <summary>Ждём, пока конвейер разнесёт всё, что уже пришло.</summary>
    public async Task WhenIdleAsync(CancellationToken cancellationToken = default)
    {
        // Only updates posted before this call are waited for.
        var target = Interlocked.Read(in posted);
        // Stops waiting once disposal starts.
        while (Interlocked.Read(in processed) < target && Volatile.Read(in disposed) == 0)
            await Task.Delay(5, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Makes disposal run once. Devices are unsubscribed first so nothing new is posted, then
        // the watchdog stops. Completing the writer lets the loop drain what is already queued
        // before the await returns.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        foreach (var device in devices)
            device.StateChanged -= Post;
        await watchdog.DisposeAsync().ConfigureAwait(false);
        queue.Writer.TryComplete();
        await loop.ConfigureAwait(false);
    }

    /// <summary>Фоновый надзор (Правило 23): конвейер остановился, не успевает обработать присланное или потерял
    /// устаревшие снимки.</summary>
    private void Watch()
    {
        try
        {
            if (Stuck is { } stuck)
            {
                // Reported on the edge, not per tick: one error per stall and one notice when it
                // clears.
                if (!stuckReported)
                {
                    stuckReported = true;
                    Report(LogLevel.Error,
                        $"Обработка состояний остановилась: этап «{stuck.Stage}» выполняется {(int)stuck.Elapsed.TotalSeconds} с — " +
                        "аварии, группы и испытание не обновляются. Сообщите разработчику (отчёт для поддержки).");
                }
            }
            else if (stuckReported)
            {
                stuckReported = false;
                Report(LogLevel.Information, "Обработка состояний возобновилась.");
            }

            var now = Stopwatch.GetTimestamp();
            var lag = Lag;
            // long.MinValue means lag was never reported, so the first excess is reported at once.
            if (lag > LagLimit && (lagReported == long.MinValue || Stopwatch.GetElapsedTime(lagReported, now) >= ReportInterval))
            {
                lagReported = now;
                Report(LogLevel.Warning, $"Обработка состояний отстаёт: в очереди {lag} снимков.");
            }

            var droppedNow = Interlocked.Read(in dropped);
            // Only drops since the last tick are reported. Ongoing drops are reported on every
            // tick, not throttled by ReportInterval.
            if (droppedNow > droppedReported)
            {
                Report(LogLevel.Warning, $"Обработка состояний не успевала: потеряно снимков — {droppedNow - droppedReported}.");
                droppedReported = droppedNow;
            }
        }
        catch (Exception error)
        {
            logger.LogError(error, "Ошибка сторожевого таймера конвейера состояний");
        }
    }

    private void Report(LogLevel level, string text)
    {
        logger.Log(level, "{Text}", text);
        // A failing report callback must not stop the watchdog or a stage.
        try { report?.Invoke(text); }
        catch (Exception exception) { logger.LogError(exception, "Ошибка сообщения конвейера состояний"); }
    }

    /// <summary>Ошибка обработчика этапа. Повторы собираем и сообщаем не чаще раза в 10 мин.</summary>
    private void StageFailed(Stage stage, IDeviceLink device, Exception error)
    {
        long repeated;
        lock (errors)
        {
            // Keyed by stage name, so stages that share a name share one throttle.
            if (!errors.TryGetValue(stage.Name, out var state)) errors[stage.Name] = state = new();
            state.Count++;
            var now = Stopwatch.GetTimestamp();
            // The first error is reported at once. Later ones are only counted until
            // ReportInterval has passed since that report; the next error then reports the whole
            // count. Example: errors at 0, 2, 4 and 12 min give one report at 0 min, then a report
            // at 12 min with Count 3.
            if (state.Reported != 0 && Stopwatch.GetElapsedTime(state.Reported, now) < ReportInterval) return;
            repeated = state.Count;
            state.Count = 0;
            state.Reported = now;
        }

        // Only a single error is logged with its exception. A repeat summary carries just the
        // latest message.
        if (repeated <= 1)
            logger.LogError(error, "Ошибка этапа «{Stage}» конвейера состояний (устройство {Device})", stage.Name, device.Device.Id);
        else
            logger.LogError(
                "Ошибка этапа «{Stage}» конвейера состояний повторялась {Count} раз за 10 мин: {Message}",
                stage.Name, repeated, error.Message);
        try
        {
            report?.Invoke(repeated <= 1
                ? $"Ошибка обработки состояний (этап «{stage.Name}»): {error.Message}"
                : $"Ошибка обработки состояний (этап «{stage.Name}») повторялась {repeated} раз за 10 мин: {error.Message}");
        }
        catch (Exception exception) { logger.LogError(exception, "Ошибка сообщения конвейера состояний"); }
    }

    /// <summary>Обработчик события устройства: не разносим состояние здесь, а кладём его в очередь конвейера.</summary>
    private void Post(IDeviceLink device, DeviceRuntimeState state)
    {
        // With DropOldest, TryWrite fails only after the writer is completed. In that case posted
        // is not raised, so WhenIdleAsync does not wait for it.
        if (queue.Writer.TryWrite((device, state)))
            Interlocked.Increment(ref posted);
    }

    private async Task RunAsync()
    {
        await foreach (var (device, state) in queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                Process(device, state);
            }
            catch (Exception error)
            {
                // Ошибка вне этапов: журналируем не чаще раза в ReportInterval вместе с числом повторов.
                var now = Stopwatch.GetTimestamp();
                // Touched only by the single loop, so no locking. The count includes the current
                // error.
                outsideErrors++;
                if (outsideReported == 0 || Stopwatch.GetElapsedTime(outsideReported, now) >= ReportInterval)
                {
                    logger.LogError(error, "Ошибка конвейера состояний устройства {Device} (повторов: {Count})",
                        device.Device.Id, outsideErrors);
                    outsideReported = now;
                    outsideErrors = 0;
                }
            }
            finally
            {
                // Считаем обработанным и при ошибке: иначе WhenIdleAsync ждёт вечно.
                Interlocked.Increment(ref processed);
            }
        }
    }

    /// <summary>
    /// Разноска одного состояния устройства по этапам в порядке <c>Order</c>. Вызывается из цикла конвейера, куда
    /// состояние попадает через <see cref="Post"/> (Правило 12: устройство не обновляет переменные приложения из своего потока).
    /// </summary>
    internal void Process(IDeviceLink device, DeviceRuntimeState state)
    {
        var track = tracks[device];
        var before = track.LastData;
        DeviceChanges? changes = null;
        // Decided before the track is updated. A new Session while earlier data exists means the
        // link was reopened, so this snapshot cannot be compared with the last one.
        var gap = track.Gap || before is not null && state.Session != track.LastSession;
        // Comparing Sequence stops the same snapshot from being detected and added to the ring
        // twice when the state is re-posted without new data.
        if (state.CanUseData && state.Data is { } snapshot && snapshot.Snapshot.Sequence != track.LastSnapshot)
        {
            changes = DeviceChanges.Detect(device.Device.Type, before, snapshot);
            rings[device].Add(new SnapshotSample(snapshot.Snapshot.Timestamp.ToUniversalTime(), snapshot.Snapshot.Sequence, state));
            track.LastData = snapshot;
            track.LastSnapshot = snapshot.Snapshot.Sequence;
            track.LastSession = state.Session;
            track.Gap = false;
        }
        else if (!state.CanUseData && before is not null)
        {
            // Состояние кончилось или изменилась его связь: когда устройство снова отдаст данные, снимок пойдёт через ту
            // же обработку быстрее или медленнее, чем был, — и пробивка сравнит два снимка, разделённых секундами длинного
            // промежутка. Помечаем стык: со следующего снимка обработчик разносит его без пробивки и журнала восстановления.
            track.Gap = true;
        }

        processedStates[device] = state;
        var update = new StateUpdate(device, state, before, changes, gap && changes is not null)
        {
            Processed = processedStates
        };
        // Subscribe and Remove replace the array under lock and never change it in place. A
        // subscription change during a pass takes effect from the next update.
        foreach (var stage in Volatile.Read(in stages))
        {
            Volatile.Write(ref currentStage, stage.Name);
            // A value of 0 means no stage is running, and Stuck returns null for it. The finally
            // block restores 0 even when the handler throws.
            Interlocked.Exchange(ref currentStarted, Stopwatch.GetTimestamp());
            try
            {
                stage.Handler(update);
            }
            catch (Exception error)
            {
                StageFailed(stage, device, error);
            }
            finally
            {
                Interlocked.Exchange(ref currentStarted, 0);
            }
        }
    }

    private void Remove(Stage stage)
    {
        lock (sync)
            stages = stages.Where(item => !ReferenceEquals(item, stage)).ToArray();
    }

    /// <param name="Number">Номер подписки. Равные приоритеты разносятся в порядке подписки.</param>
    private sealed record Stage(int Order, string Name, Action<StateUpdate> Handler, long Number);

    /// <summary>Предыдущий обработанный снимок устройства. Нужен, чтобы не отдавать подписчикам одно состояние дважды и верно
    /// считать, заново ли открыт канал обмена: после переоткрытия устройство начинает счёт снимков сначала.</summary>
    private sealed class Track
    {
        /// <summary>
        /// -1 so that the first snapshot is treated as new unless its Sequence is -1.
        /// </summary>
        public long LastSnapshot = -1;
        public DeviceData? LastData;
        public long LastSession;

        /// <summary>Между снимками был разрыв данных — пробивка через него не строится. Снимок помечается один раз и
        /// обрабатывается без неё.</summary>
        public bool Gap;
    }

    /// <summary>Число ошибок этапа с последнего сообщения и время этого сообщения.</summary>
    private sealed class StageErrors
    {
        public long Count;
        public long Reported;
    }

    private sealed class Subscription : IDisposable
    {
        private StatePipeline? owner;
        private Stage? stage;
        private int disposed;

        public Subscription(StatePipeline owner, Stage stage)
        {
            this.owner = owner;
            this.stage = stage;
        }

        public void Dispose()
        {
            // Removes the stage once. Remove matches by reference, not by record equality.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                owner!.Remove(stage!);
        }
    }
}
