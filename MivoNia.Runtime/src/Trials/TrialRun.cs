/*
 * Runs one load trial of a generator set, a DC source or a battery on its own task. It captures
 * the load group, walks the planned steps in order and commands setpoints for each one. It then
 * waits for PLC confirmation and for U and f to settle, holds the level while writing table rows,
 * and turns the recorded seconds and fast samples into indicators. Control passes from Start
 * through RunAsync and ExecuteStepAsync (transitions, engine start, hold, evaluation) to the final
 * unload and Complete. Every wait goes through TickAsync, which throws TrialInterruptException
 * once RequestInterrupt has stored a stop. Progress, results, events and the current target are
 * shared with HMI readers under one lock.
 */
using System.Collections.Concurrent;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Trials;

/// <summary>
/// Ход испытания на собственной задаче. Захват группы держит само испытание (<see cref="GroupCapture"/>). Оценка написана в
/// <see cref="TrialEvaluator"/> как чистые функции — здесь только то, что трогает время: задержки, команды, запись, архив.
/// </summary>
public sealed class TrialRun : ITrialEngine
{
    /// <summary>
    /// Tolerance for treating two level percentages as equal, or a level as zero. It is used when
    /// matching the last transition to the step level, when skipping settling at 0 % and when
    /// deciding whether any load is left to remove.
    /// </summary>
    const double LevelEpsilon = 1e-6;
    /// <summary>
    /// Event text written when setpoint 0 was sent but the group's installed watts and var never
    /// matched the apply result within ConfirmTimeoutS. Both StepUnloadAsync and SafeUnloadAsync
    /// use it.
    /// </summary>
    internal const string UnconfirmedUnloadText = "Уставка 0 передана; ПЛК не подтвердил снятие нагрузки.";

    // Начало выдержки, которое в оценку ограничения тока не входит, с.
    const double LimitSkipS = 2;

    const double LevelTolerancePercent = 1;

    /// <summary>
    /// Guards every field the HMI reads through the public properties: status, progress, results,
    /// events, target and percent, last apply, unloading, outcome, file path and checksum.
    /// RaiseChanged is always called after the lock is released, so handlers never run while it is
    /// held.
    /// </summary>
    readonly object sync = new();
    /// <summary>
    /// Copied into an array at construction. Its distinct devices are the modules that CheckLinks,
    /// CheckSessions and OfflineModules inspect.
    /// </summary>
    readonly InputControl[] inputs;
    readonly EventJournal journal;
    readonly ArchiveService? archive;
    readonly ILogger logger;
    readonly TimeProvider clock;
    readonly TrialTiming timing;
    readonly TrialFileWriter writer;
    readonly NormSet norms;
    readonly GensetPassport passport;
    readonly TrialAccuracy accuracy;
    readonly TrialInterruption interruption;
    readonly TrialGuards guards;
    /// <summary>
    /// Taken from the interruption settings, or from the group setting when those leave it null.
    /// When true, HandleLossAsync restores lost load even if dropouts are not set to Repeat.
    /// </summary>
    readonly bool compensate;
    /// <summary>
    /// Text shown on the group while this trial holds its capture; it is passed to Group.Capture in
    /// Start.
    /// </summary>
    readonly string lockText;
    /// <summary>
    /// Set in Start and passed to every ApplyTargetAsync call so the group accepts this trial's
    /// setpoints. It is disposed in RunAsync's finally block.
    /// </summary>
    GroupCapture? capture;
    /// <summary>
    /// Cancelled by the first RequestInterrupt. This ends the pending delay in TickAsync or the
    /// pending ApplyTargetAsync in ApplyAsync, so the run task leaves the step loop through
    /// TrialInterruptException.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// One-shot "drop now" signal, never reset. The stepped unload loop and UnloadDelayAsync watch
    /// it, and StopUnloadAsync checks it to skip stepped unloading and send setpoint 0 directly.
    /// </summary>
    readonly CancellationTokenSource dropNow = new();
    /// <summary>
    /// Events added from any thread wait here until FlushEvents writes them on the run task. The
    /// events list keeps its own copy for the screen.
    /// </summary>
    readonly ConcurrentQueue<TrialEvent> pendingEvents = new();
    /// <summary>
    /// Filled by OnStepsLost from the group's event and drained by TickAsync, so dropouts are
    /// always handled on the run task, between waits.
    /// </summary>
    readonly ConcurrentQueue<StepLoss> losses = new();

    // Записанное отдаётся окну истории с собственной задачи ЧМИ. Под замком копируется только список — сами объекты
    // ход продолжает дополнять.
    readonly List<TrialStepResult> results = new();
    /// <summary>
    /// Every event in order, including those written directly by AppendEventNow; Events returns a
    /// copy.
    /// </summary>
    readonly List<TrialEvent> events = new();
    /// <summary>
    /// Steady points from steps that passed the full steady evaluation (not short windows).
    /// Complete feeds them to TrialEvaluator.Cross.
    /// </summary>
    readonly List<SteadyPoint> steadyPoints = new();
    /// <summary>
    /// Settling-timeout notes from SettleAsync; Complete appends them after the description's own
    /// warnings.
    /// </summary>
    readonly List<string> warnings = new();
    /// <summary>
    /// Replaced as a whole under the lock by ReportUnreachable, so readers always get a complete
    /// list.
    /// </summary>
    IReadOnlyList<string> unreachable = [];
    /// <summary>
    /// Last session value seen per module. A change while the module is usable means the link was
    /// re-established, which schedules the load check in CheckSessions.
    /// </summary>
    readonly Dictionary<IDeviceLink, long> sessions = [];
    /// <summary>
    /// Load-off transients that were evaluated before any droop was measured. ReevaluateLoadOffs
    /// redoes their frequency recovery indicator in Complete.
    /// </summary>
    readonly List<LoadOff> loadOffs = new();

    /// <summary>
    /// Owns the trial timeline. Its Elapsed is the clock for every deadline, window and event time
    /// below.
    /// </summary>
    TrialRecorder recorder;
    /// <summary>
    /// The first stop request, stored by CompareExchange; later requests can only speed up
    /// unloading. Read with Volatile.Read from other threads.
    /// </summary>
    TrialStop? interrupt;
    /// <summary>
    /// Moment of the last setpoint command, moved forward to the PLC confirmation when one arrives.
    /// OnFastSample passes each sample's time since this moment to the guards.
    /// </summary>
    double lastCommandS;
    // Ход в прямом токе: уставка без реактива, оценка в амперах.
    readonly bool direct;
    /// <summary>
    /// Voltage used to convert between DC current and setpoint power: the description's DC step
    /// voltage, or the passport's setpoint voltage when that is null.
    /// </summary>
    readonly double dcStepVoltage;
    // Идёт профиль запуска двигателя — это отдаётся защитам.
    bool engineStarting;
    // Разряд батареи ведёт свою ветку: ход идёт сам, без общего цикла переходов и оценки установившегося режима.
    readonly bool battery;
    /// <summary>
    /// Non-null only for battery trials. ExecuteStepAsync, StopPlan, the battery properties and the
    /// fast-sample guard all branch on it.
    /// </summary>
    readonly TrialDischarge? discharge;
    /// <summary>
    /// Holds a TrialUnload value as int so it can be exchanged atomically. Once set to Fast it is
    /// never lowered again.
    /// </summary>
    int unloadMode;
    /// <summary>
    /// Result and time of the last setpoint sent. UnloadLevels uses them to judge whether the
    /// installed load is settled, and CheckSessions compares the installed watts against it.
    /// </summary>
    ApplyResult? lastApply;
    double lastApplyS;
    // Уровень шага, на который вернётся запуск двигателя: снятие нагрузки во время запуска начинается с него.
    double? engineStartLevel;
    /// <summary>
    /// 0 until the first file write fails, then 1, after which WriteFile refuses every further
    /// write.
    /// </summary>
    int fileFailed;
    // Конец смены уровня досрочно завершённого шага: установление ему оценят первым делом на следующем шаге.
    (double LevelPercent, double LimitS)? pendingSettle;
    // Момент сверки нагрузки после восстановления связи.
    double? sessionCheckAt;
    /// <summary>
    /// Count of recorded seconds already written to the file; FlushSeconds advances it only after a
    /// successful write.
    /// </summary>
    int secondsWritten;
    /// <summary>
    /// Time of the last FlushSeconds attempt, used to throttle writes to one per SecondsFlushS.
    /// </summary>
    double secondsFlushedAt;
    // Заданный процент уровня и уставка — меняются вместе, под замком.
    double currentPercent;
    LoadTarget currentTarget;
    /// <summary>
    /// The running transition or hold episode. HandleLossAsync spoils it, and the owner reads
    /// Spoiled afterwards.
    /// </summary>
    Episode? episode;
    /// <summary>
    /// Non-null while a step is in progress. CanFinishStep and FinishStep require it, and
    /// FinishInterruptedStep takes it over when the run is cut.
    /// </summary>
    TrialStepResult? currentResult;
    /// <summary>
    /// From and to levels of the transition in progress. FinishInterruptedStep uses it to record a
    /// no-trip indicator when voltage is lost during a load drop.
    /// </summary>
    TransitionInfo? currentTransition;
    /// <summary>
    /// 1-based number of the running step, written only on the run task and compared with
    /// finishStep.
    /// </summary>
    int stepNumber;
    /// <summary>
    /// Number of the step the operator asked to finish. The run task compares it with stepNumber,
    /// so a request for an earlier step is ignored by later steps.
    /// </summary>
    int finishStep;
    TrialTransitionInfo? lastTransition;
    /// <summary>
    /// Mean active power from the last full steady window of a power-correction step, used by
    /// PowerCorrection in Complete.
    /// </summary>
    double? powerMeasuredKw;
    /// <summary>
    /// Set after an AC step at about 100 % and cleared after any other step. It only counts for
    /// droop when the next step is at no load and has the directly following index.
    /// </summary>
    FullLoadPoint? lastFullLoad;
    /// <summary>
    /// Frequencies at full load and at no load from the first qualifying pair. Once set,
    /// MeasuredDroop prefers it over the declared droop.
    /// </summary>
    DroopMeasurement? droopMeasurement;
    // Проверка U и f при номинальной нагрузке (6.1.10–6.1.12).
    RatedLoadCheck? ratedLoad;
    /// <summary>
    /// Cloned copy from SetEndConditions, read under the lock by Complete.
    /// </summary>
    AmbientConditions? conditionsEnd;
    TrialProgress progress;
    TrialUnloadProgress? unloading;
    /// <summary>
    /// NaN while no hold is running, which makes HoldProgress return null.
    /// </summary>
    double holdWindowStart = double.NaN;
    double holdWindowPlanned;
    TrialRunStatus status;
    TrialOutcome? outcome;
    /// <summary>
    /// Starts as the writer's path so the history can show the file during the run. Complete
    /// replaces it only if completion returns a path.
    /// </summary>
    string? filePath;
    string? checksum;
    Task? task;

    /// <summary>
    /// Derives everything the run needs from the description and passport: guards, accuracy, DC and
    /// battery flags, step voltage, compensation and lock text. Nothing runs and no group is
    /// captured until Start.
    /// </summary>
    internal TrialRun(GroupController group, IReadOnlyList<InputControl> inputs, TrialDescription description,
        IReadOnlyList<PlannedStep> plan, TrialFileWriter writer, TrialTiming timing, EventJournal journal,
        ArchiveService? archive, ILogger logger, StatePipeline pipeline, TimeProvider? clock = null)
    {
        Group = group;
        this.inputs = [.. inputs];
        Description = description;
        Plan = plan;
        this.writer = writer;
        this.timing = timing;
        this.journal = journal;
        this.archive = archive;
        this.logger = logger;
        this.clock = clock ?? TimeProvider.System;
        norms = description.Norms;
        passport = description.Passport;
        interruption = description.Interruption;
        guards = new TrialGuards(passport, interruption, norms);
        accuracy = new TrialAccuracy(description.Equipment, passport);
        (direct, battery) = (passport.IsDcSource, passport.IsBattery);
        // For example, a description without a DC step voltage and a setpoint of 230 V gives
        // dcStepVoltage 230.
        dcStepVoltage = description.DcStepVoltageV ?? passport.SetpointVoltageV;
        compensate = interruption.Compensation ?? group.Settings.CompensateLostSteps;
        lockText = $"Идёт испытание «{description.Program.Name}»";
        filePath = writer.Path;
        Started = description.Started;
        // The recorder keeps FastHistoryS of fast samples, which bounds how far back FastBetween
        // can reach for transient windows.
        recorder = new TrialRecorder(group, timing.FastHistoryS, this.clock, pipeline);
        // The discharge branch gets this instance as its ITrialEngine and shares the same guards
        // and step voltage.
        discharge = battery ? new TrialDischarge(this, description, guards, dcStepVoltage) : null;
        // Step 0 of plan.Count with an empty caption marks the preparation phase until the first
        // step starts.
        progress = new TrialProgress(0, plan.Count, string.Empty, "подготовка", 0);
    }

    /// <summary>Исполняемое описание — то же, что в файле.</summary>
    public TrialDescription Description { get; }
    public IReadOnlyList<PlannedStep> Plan { get; }
    public GroupController Group { get; }
    public DateTimeOffset Started { get; }

    public TrialRunStatus Status { get { lock (sync) return status; } }

    /// <summary>Ход извне; пока испытание идёт, время берётся из текущей записи.</summary>
    public TrialProgress Progress
    {
        // While running, elapsed time is read live from the recorder. After the finish, the value
        // frozen in RunAsync's finally block is returned.
        get { lock (sync) return progress with { ElapsedS = status == TrialRunStatus.Running ? recorder.Elapsed : progress.ElapsedS }; }
    }
    /// <summary>Последний начатый переход.</summary>
    public TrialTransitionInfo? LastTransition { get { lock (sync) return lastTransition; } }
    /// <summary>Заданная активная нагрузка, кВт.</summary>
    public double TargetKw { get { lock (sync) return currentTarget.ActiveW / 1000.0; } }
    /// <summary>До завершения — начатый файл: в истории показывается на месте, запись продолжается.</summary>
    public string? FilePath { get { lock (sync) return filePath; } }
    public string? Checksum { get { lock (sync) return checksum; } }
    public TrialOutcome? Outcome { get { lock (sync) return outcome; } }
    /// <summary>
    /// Each call builds a new list under the lock, so readers can enumerate it while the run keeps
    /// adding to the original.
    /// </summary>
    public IReadOnlyList<TrialStepResult> Results { get { lock (sync) return [.. results]; } }
    public IReadOnlyList<TrialEvent> Events { get { lock (sync) return [.. events]; } }
    /// <summary>
    /// Reads the recorder directly without this class's lock.
    /// </summary>
    public IReadOnlyList<TrialSample> Seconds(double fromS = 0) => recorder.SecondsSince(fromS);
    /// <summary>
    /// Passing double.MaxValue as the upper bound returns every fast sample the recorder still
    /// keeps from fromS on.
    /// </summary>
    public IReadOnlyList<TrialSample> Fast(double fromS) => recorder.FastBetween(fromS, double.MaxValue);

    /// <summary>Задача прогона: завершится, когда испытание доведено до конца — файл записан, итог подведён.</summary>
    public Task Completion => task ?? Task.CompletedTask;

    /// <summary>Смена хода: события, фаза, результаты шагов, завершение. Вызывается на задаче испытания.</summary>
    public event Action<TrialRun>? Changed;

    /// <summary>
    /// Досрочная остановка. По умолчанию нагрузка снимается плавно, с <paramref name="immediate"/> — сбрасывается сразу.
    /// </summary>
    public void Stop(bool immediate = false, string reason = "остановлено оператором")
    {
        // Calls after the run has finished are ignored.
        if (Status != TrialRunStatus.Running) return;
        // Батарея в конце ждёт оператора с записанным итогом: кнопка довершает испытание, а не прерывает его.
        if (WaitingBatteryEnd) { FinishBatteryEnd(); return; }
        // Journal entry is written before the interrupt is requested, so it precedes the interrupt
        // event.
        journal.Add(JournalLevel.Action, Group.Name, $"Оператор: испытание остановлено — нагрузка {(immediate ? "сбрасывается сразу" : "снимается плавно")}.", SourceRef.Group(Group.Id).ToString());
        // Cancelling dropNow directly also covers an interrupt with stepped unloading that is
        // already under way: RequestInterrupt ignores new requests once dropNow is set, while the
        // stepped loop breaks on the token and sends setpoint 0.
        if (immediate) RequestDrop();
        // If an earlier interrupt exists, this request can only escalate its unload mode (see
        // RequestInterrupt).
        RequestInterrupt(new TrialStop(reason, immediate ? TrialUnload.Immediate : TrialUnload.Gradual, false, false));
    }

    /// <summary>
    /// Кнопка «Сбросить сразу»: нагрузка снимается уставкой 0 минуя ступени. Повторное нажатие ничего не меняет.
    /// </summary>
    public void DropNow()
    {
        // A second press finds dropNow already cancelled and returns, so the journal and event are
        // written once.
        if (Status != TrialRunStatus.Running || dropNow.IsCancellationRequested) return;
        journal.Add(JournalLevel.Action, Group.Name, "Оператор: нагрузка испытания сброшена сразу.", SourceRef.Group(Group.Id).ToString());
        AddEvent("operator", "Оператор: «Сбросить сразу» — нагрузка снимается уставкой 0.");
        // Only cancels dropNow. The stepped unload and its delays stop on that token, and
        // StopUnloadAsync then sends setpoint 0 without steps.
        RequestDrop();
    }

    /// <summary>Ход ступенчатого снятия нагрузки; null, пока оно не идёт.</summary>
    public TrialUnloadProgress? Unloading { get { lock (sync) return unloading; } }

    /// <summary>План снятия нагрузки — тот же, по которому её снимает остановка.</summary>
    public TrialStopPlan StopPlan()
    {
        // Battery trials have their own stop plan.
        if (discharge != null) return discharge.StopPlan();
        // StopDropPercent gives the largest allowed drop per step; fromSetting tells whether the
        // passport set it or a default applies, and appears in the plan and the unload event.
        var drop = TrialMath.StopDropPercent(passport, out var fromSetting);
        var (start, levels) = UnloadLevels(drop);
        // With nothing loaded the plan carries no levels.
        if (start <= LevelEpsilon) levels = [];
        // Levels are converted to load units by LoadOf. For example, an AC set of 200 kW at 37.5 %
        // gives 75 kW.
        return new TrialStopPlan(LoadOf(start), [.. levels.Select(LoadOf)], drop, fromSetting, direct, false);
    }

    /// <summary>Нагрузка в единицах хода: кВт, а в прямом токе — амперы.</summary>
    double LoadOf(double percent) => direct ? DcLoad.LevelCurrentA(passport, percent) : passport.RatedPowerKw * percent / 100.0;

    /// <summary>
    /// Becomes false as soon as FinishStep has stored the current step number, so the control
    /// disables after one press per step.
    /// </summary>
    public bool CanFinishStep
    {
        get { lock (sync) return status == TrialRunStatus.Running && currentResult != null && Volatile.Read(ref finishStep) != progress.StepNumber; }
    }

    /// <summary>
    /// Досрочное завершение текущего шага: выдержка или ожидание установления обрываются, показатели подводятся за уже сделанное.
    /// </summary>
    public bool FinishStep()
    {
        // Step and caption are taken from progress under the lock, so they belong to the same
        // step.
        int step;
        string caption;
        lock (sync)
        {
            if (status != TrialRunStatus.Running || currentResult == null) return false;
            step = progress.StepNumber;
            caption = progress.StepCaption;
        }
        // Exchange both records the request and detects a repeat: if the same step was already
        // stored, nothing is logged and false is returned.
        if (Interlocked.Exchange(ref finishStep, step) == step) return false;
        journal.Add(JournalLevel.Action, Group.Name, $"Оператор: шаг {step} «{caption}» испытания завершён досрочно.", SourceRef.Group(Group.Id).ToString());
        AddEvent("operator", $"Оператор: шаг {step} «{caption}» завершён досрочно.");
        // The run task sees the request at its next check of StepFinishRequested. Waits marked
        // finishable then return early, and holds break out.
        return true;
    }

    /// <summary>Выдержка уже началась — прошедшее и плановое время, для шкалы на экране; иначе null.</summary>
    public TrialHoldWindow? HoldProgress
    {
        get
        {
            double start, planned;
            lock (sync) (start, planned) = (holdWindowStart, holdWindowPlanned);
            // Elapsed time in the hold is clamped at 0, and the planned length is passed unchanged
            // for the bar.
            return double.IsNaN(start) ? null : new TrialHoldWindow(Math.Max(0, recorder.Elapsed - start), planned);
        }
    }

    /// <summary>Минимальное окно установившегося режима: при более коротком показатели недостоверны.</summary>
    public double MinEarlyWindowS => timing.MinEarlyWindowS;

    /// <summary>
    /// Passing NaN as the start clears the bar; HoldAsync does this after each episode.
    /// </summary>
    void SetHoldWindow(double start, double planned)
    { lock (sync) (holdWindowStart, holdWindowPlanned) = (start, planned); }

    /// <summary>Попросили конца текущего шага.</summary>
    bool StepFinishRequested => stepNumber > 0 && Volatile.Read(ref finishStep) == stepNumber;

    /// <summary>Условия в конце испытания.</summary>
    public void SetEndConditions(AmbientConditions conditions)
    {
        // Null is rejected before the lock is taken.
        ArgumentNullException.ThrowIfNull(conditions);
        // A clone is stored, so later edits by the caller do not change what Complete writes.
        lock (sync) conditionsEnd = conditions.Clone();
    }

    /// <summary>Разряд батареи: ход для экрана; null — не батарея.</summary>
    public TrialDischargeProgress? Discharge => discharge?.Progress;

    /// <summary>Разряд завершён, и испытание ждёт от оператора записи итога.</summary>
    public bool WaitingBatteryEnd => discharge?.WaitingEnd ?? false;

    /// <summary>После осмотра записать температуру, напряжения элементов и плотности.</summary>
    public void SetBatteryEnd(double? temperatureC, IReadOnlyList<double?> cells,
        IReadOnlyList<double?>? densities = null) => discharge?.SetEnd(temperatureC, cells, densities);

    /// <summary>Плотности электролита в конце; null, когда их не снимали.</summary>
    public IReadOnlyList<double?>? BatteryEndDensities => discharge?.EndDensities;

    /// <summary>Замер температуры во время разряда.</summary>
    public void AddBatteryTemperature(double temperatureC) => discharge?.AddTemperature(temperatureC);

    /// <summary>Снятые замеры температуры — в сведения протокола.</summary>
    public IReadOnlyList<BatteryTemperatureReading> BatteryReadings => discharge?.Readings ?? [];

    /// <summary>Что записано в конце: температура и напряжения элементов.</summary>
    public (double? TemperatureC, IReadOnlyList<double?> Cells) BatteryEnd => discharge?.End ?? (null, null);

    /// <summary>Довершить испытание батареи с записью итога.</summary>
    public void FinishBatteryEnd() => discharge?.FinishEnd();

    /// <summary>Граничное напряжение элемента для конца разряда; null — не батарея.</summary>
    public CellLimit? BatteryCellLimit => discharge?.CellLimit;

    /// <summary>Оператор подтвердил конец разряда по напряжению элемента.</summary>
    public bool EndDischargeByCell(int cell, double voltageV)
    {
        // True only for a battery trial whose discharge accepted the end; only then is the
        // operator action journaled.
        var did = discharge?.EndByCell(cell, voltageV) == true;
        if (did) journal.Add(JournalLevel.Action, Group.Name, $"Оператор: конец разряда по элементу № {cell} ({TextFormat.Fixed(voltageV, 2)} В).", SourceRef.Group(Group.Id).ToString());
        return did;
    }

    // Прогон испытания
    internal void Start()
    {
        // The group is captured before the run task starts, so the first setpoint already carries
        // the capture. Both handlers subscribed here are removed in RunAsync's finally block.
        capture = Group.Capture(lockText);
        Group.StepsLost += OnStepsLost;
        recorder.FastSample += OnFastSample;
        // The whole run executes on a thread-pool task; Completion exposes it.
        task = Task.Run(RunAsync);
    }

    /// <summary>
    /// Runs the plan, then the final unload and the battery end wait. Interrupts and unexpected
    /// errors are turned into a reason and an unload mode. The interrupted step is finished and
    /// load removed before Complete writes the file. The finally block always releases the group
    /// and marks the run Finished.
    /// </summary>
    async Task RunAsync()
    {
        // Null reason means the plan ran to its end; any reason makes the run count as
        // interrupted.
        string? reason = null;
        var unload = TrialUnload.Immediate;
        try
        {
            AddEvent("start", $"Испытание начато: программа «{Description.Program.Name}», набор норм «{norms.Name}», {(battery ? "батарея" : "установка")} «{passport.Name}».");
            // Steps run strictly in plan order, numbered from 1 for the progress display.
            for (var index = 0; index < Plan.Count; index++)
                await ExecuteStepAsync(Plan[index], index + 1);
            // Normal end: load is stepped down with settling at each level, using the
            // interrupt-free path.
            await UnloadAsync();
            // Конец разряда: ждётся осмотр, и лишь затем записывается итог.
            if (discharge != null) await discharge.WaitEndAsync();
        }
        catch (TrialInterruptException interrupted)
        {
            // The reason and unload mode come from the TrialStop carried by the exception, which
            // is the first stop requested.
            reason = interrupted.Stop.Reason;
            unload = interrupted.Stop.Unload;
        }
        catch (Exception error)
        {
            // Unexpected errors are logged and treated as an interrupt with gradual unloading.
            logger.LogError(error, "Ошибка движка испытания");
            reason = "ошибка программы: " + error.Message;
            RequestInterrupt(new TrialStop(reason, TrialUnload.Gradual, false, false));
            // If another stop was requested earlier it wins: a gradual request stays gradual,
            // while Fast, Immediate or None become Immediate. For example, an earlier Fast request
            // plus a crash gives Immediate.
            unload = (Volatile.Read(ref interrupt)?.Unload ?? TrialUnload.Gradual) == TrialUnload.Gradual
                ? TrialUnload.Gradual : TrialUnload.Immediate;
        }

        try
        {
            if (reason != null)
            {
                // The current step is recorded as interrupted before unloading, so its result is
                // in the list when Complete builds the outcome.
                FinishInterruptedStep(reason);
                await StopUnloadAsync(unload);
            }
            // Complete runs on both paths, normal and interrupted.
            Complete(reason);
        }
        catch (Exception error)
        {
            logger.LogError(error, "Ошибка завершения испытания");
            journal.Add(JournalLevel.Alarm, Group.Name, "Не удалось завершить файл испытания: " + error.Message, SourceRef.Group(Group.Id).ToString());
            // If completion fails, the writer is disposed so the file handle is released.
            writer.Dispose();
        }
        finally
        {
            // Handlers are detached before the recorder is disposed, so no fast sample reaches the
            // guards after this point.
            recorder.FastSample -= OnFastSample;
            Group.StepsLost -= OnStepsLost;
            recorder.Dispose();
            // Releasing the capture returns control of the group.
            capture?.Dispose();
            lock (sync)
            {
                status = TrialRunStatus.Finished;
                // The phase text distinguishes a normal finish from an interruption, and elapsed
                // time is frozen here for Progress.
                progress = progress with { Phase = reason == null ? "завершено" : "прервано", ElapsedS = recorder.Elapsed };
            }
            // Changed is raised last, after status is Finished.
            RaiseChanged();
        }
    }

    // Выполнить шаг
    async Task ExecuteStepAsync(PlannedStep planned, int number)
    {
        var step = planned.Step;
        // TargetA is filled only for DC trials. StartS is the recorder time when the step begins,
        // before any setpoint.
        var result = new TrialStepResult { StepIndex = planned.Index, Caption = step.Caption, LevelPercent = planned.LevelPercent, TargetKw = planned.LevelKw, TargetA = direct ? DcLoad.LevelCurrentA(passport, planned.LevelPercent) : null, StartS = recorder.Elapsed };
        // A new step number makes StepFinishRequested false again, because finishStep still holds
        // the previous step's number.
        stepNumber = number;
        lock (sync)
        {
            currentResult = result;
            progress = new TrialProgress(number, Plan.Count, step.Caption, "переход", recorder.Elapsed);
        }
        // A non-empty section heading becomes its own event before the step event.
        if (!string.IsNullOrWhiteSpace(step.Section))
            AddEvent("section", step.Section);
        AddEvent("step", $"Шаг {number} из {Plan.Count}: {step.Caption}.");
        journal.Add(JournalLevel.Info, Group.Name, $"Испытание: шаг {number} из {Plan.Count} — {step.Caption}.", SourceRef.Group(Group.Id).ToString());

        // Батарея ведёт свою ветку.
        if (discharge != null)
        {
            // The battery branch runs its own loop inside TrialDischarge and skips transitions,
            // holds and evaluation. Only the result is stored here.
            await discharge.RunAsync(planned, result);
            FinishStepResult(result);
            return;
        }

        // Отложенный конец смены уровня: прошлый шаг завершён досрочно — установление оценивается первым делом.
        if (pendingSettle is { } pending)
        {
            // The pending settle is consumed once. It is not finishable, so an operator finish of
            // this new step does not cut it short.
            pendingSettle = null;
            SetPhase("установление перед шагом (прошлый завершён досрочно)");
            await SettleAsync(pending.LevelPercent, recorder.Elapsed, pending.LimitS, "установление перед шагом", finishable: false);
        }

        // Переходы: с уровня шага на следующий ступень за ступенью
        var captures = new List<TransientCapture>();
        var from = planned.FromPercent;
        var lastWaypoint = planned.Waypoints.Count - 1;
        for (var index = 0; index < planned.Waypoints.Count; index++)
        {
            var to = planned.Waypoints[index];
            // Промежуточная ступень оценивается, только если шаг просит оценку каждой ступени.
            var last = index == lastWaypoint;
            var evaluate = step.Checks.HasFlag(StepChecks.Transient) && (last || step.EvaluateEachStep);
            var transient = await TransitionAsync(planned, result, from, to, evaluate, last);
            if (transient != null) captures.Add(transient);
            // Each transition starts from the previous waypoint, so the list describes one
            // continuous path.
            from = to;
        }
        // The engine start profile runs only for DC trials whose step requests it, after the level
        // has been reached.
        EngineStartCapture? start = direct && step.Checks.HasFlag(StepChecks.EngineStart) ? await EngineStartAsync(planned, result) : null;

        // Выдержка: установившийся режим и строки таблицы.
        var hold = await HoldAsync(planned, result, captures);
        // An early finish is recorded on the result together with how far the hold got.
        if (StepFinishRequested)
        {
            result.FinishedEarly = true;
            result.Notes.Add($"Шаг завершён оператором досрочно{(hold.Early is { } how ? $": {how}" : string.Empty)}.");
            // Уровень не установился — установление оценят в начале следующего шага.
            if (hold.Unsettled || (captures.Any(capture => capture.CutByOperator) || start?.CutByOperator == true))
                pendingSettle = (planned.LevelPercent, step.SettleLimitS);
        }
        // Evaluation runs even after an early finish; short or empty windows are marked inside it.
        Evaluate(planned, result, hold, captures);
        if (start != null) EvaluateStart(planned, result, start);
        FinishStepResult(result);
    }

    void FinishStepResult(TrialStepResult result)
    {
        // Clearing currentResult under the same lock as the add means no reader sees the step both
        // in progress and finished.
        lock (sync) { currentResult = null; results.Add(result); }
        WriteFile(() =>
        {
            // The result is written and flushed immediately, so a crash later keeps the finished
            // step in the file.
            writer.AppendStepResult(result);
            writer.Flush();
        });
        RaiseChanged();
    }

    // Переход
    async Task<TransientCapture?> TransitionAsync(PlannedStep planned, TrialStepResult result, double from, double to, bool evaluate, bool last)
    {
        // Loops at most twice: a spoiled first attempt may be repeated once, and the second
        // attempt always returns.
        var step = planned.Step;
        for (var attempt = 0; ; attempt++)
        {
            var caption = TrialRunText.TransitionCaption(from, to);
            SetPhase(evaluate ? caption : $"ступень {TrialRunText.Percent(from)} → {TrialRunText.Percent(to)} %");
            // Command time is taken before the setpoint is sent. Settling, the minimum window and
            // the pre-command samples are all measured from it.
            var command = recorder.Elapsed;
            lock (sync)
            {
                currentTransition = new TransitionInfo(from, to);
                // lastTransition stays set after the transition for the HMI, while
                // currentTransition is cleared when it ends.
                lastTransition = new TrialTransitionInfo(stepNumber, from, to, command, evaluate);
            }
            // The episode starts before the setpoint, so a dropout during the apply or confirm
            // already spoils it.
            var episode = BeginEpisode(EpisodeKind.Transient);
            var apply = await SetLoadAsync(planned, to, evaluate ? $"шаг «{step.Caption}»: {caption}" : null);
            // Null means the PLC did not confirm within ConfirmTimeoutS. A warning event is
            // written and the transition is still evaluated, with a null ConfirmedS.
            var confirmed = await WaitConfirmAsync(apply);

            // Промежуточная ступень не оценивается, а выводится на установление перед следующим переходом
            if (!evaluate)
            {
                // A non-evaluated last waypoint skips settling because HoldAsync waits on that
                // level next.
                if (!last)
                {
                    SetPhase($"установление на {TrialRunText.Percent(to)} %");
                    await SettleAsync(to, command, step.SettleLimitS, "промежуточная ступень", finishable: false);
                }
                EndEpisode(episode);
                lock (sync) { currentTransition = null; }
                // Returning null keeps non-evaluated moves out of the captures list.
                return null;
            }

            SetPhase(caption + " — ожидание установления");
            // Finishable, so an operator finish ends the wait with null instead of waiting up to
            // SettleLimitS.
            var settled = await SettleAsync(to, command, step.SettleLimitS, caption, finishable: true);
            // Минимальное время записи перехода идёт от команды
            while (!StepFinishRequested && recorder.Elapsed < command + timing.MinTransientWindowS) await TickAsync();
            EndEpisode(episode);
            lock (sync) { currentTransition = null; }

            // Samples start PreCommandS before the command to include the level before the step.
            // CutByOperator is set only when settling did not happen because the operator
            // finished.
            var capture = new TransientCapture(from, to, command, confirmed,
                recorder.FastBetween(command - timing.PreCommandS, recorder.Elapsed), settled) { CutByOperator = settled is null && StepFinishRequested };

            // A clean episode is accepted as is.
            if (!episode.Spoiled) return capture;

            // Во время перехода выбыла ступень: один повтор, если это разрешено
            if (interruption.Dropout == DropoutEpisode.Repeat && attempt == 0 && !StepFinishRequested)
            {
                result.Repeats++;
                AddEvent("repeat", $"Переход {caption} повторяется: во время перехода выбыла ступень.");
                // Возврат на исходный уровень перед повтором.
                foreach (var level in TrialMath.SplitTransition(to, from, passport.EffectiveMaxStepUp, passport.MaxStepDownPercent, passport.SortedSteps()))
                {
                    SetPhase($"возврат на {TrialRunText.Percent(level)} % перед повтором");
                    var back = recorder.Elapsed;
                    var returned = await SetLoadAsync(planned, level, null);
                    await WaitConfirmAsync(returned);
                    await SettleAsync(level, back, step.SettleLimitS, "перед повтором перехода", finishable: true);
                }
                // Restarts the loop with attempt 1 and the same from and to.
                continue;
            }

            // A spoiled transition that may not be repeated is kept, but flagged so Evaluate marks
            // all its indicators unreliable.
            capture.Unreliable = true;
            result.Notes.Add($"Переход {caption}: недостоверно — выбывание ступени.");
            AddEvent("skip", $"Переход {caption} пропущен: выбывание ступени{(attempt > 0 ? " и при повторе" : "")}.");
            return capture;
        }
    }

    // Запуск двигателя
    async Task<EngineStartCapture?> EngineStartAsync(PlannedStep planned, TrialStepResult result)
    {
        var step = planned.Step;
        SetPhase("запуск двигателя: установление перед запуском");
        // The level must settle before the profile starts, so the start current is measured from a
        // steady state.
        await SettleAsync(planned.LevelPercent, recorder.Elapsed, step.SettleLimitS, "перед запуском двигателя", finishable: true);
        // No capture is returned if the operator finished during that wait, so no start indicators
        // are produced.
        if (StepFinishRequested) return null;

        // Stages are cloned, so the run does not change the passport's profile.
        var profile = passport.StartProfile.Select(stage => stage.Clone()).ToList();
        var profileS = profile.Sum(stage => stage.DurationS);
        var start = recorder.Elapsed;
        AddEvent("step", $"Запуск двигателя: профиль тока — {ProfileText(profile)}.");
        // The archive window is the larger of ArchiveWindowS and profile plus recovery plus 5 s.
        // For example, a 5 s profile with AfterRecoveryS 10 gives 20 s, and ArchiveWindowS 30
        // wins.
        archive?.TrialEvent(Group, $"шаг «{step.Caption}»: запуск двигателя", TimeSpan.FromSeconds(Math.Max(timing.ArchiveWindowS, profileS + timing.AfterRecoveryS + 5)));

        var cut = false;
        // Guards read this flag in OnFastSample to apply engine-start rules while the profile
        // runs.
        Volatile.Write(ref engineStarting, true);
        // While this level is set, an interrupt unloads starting from the step level rather than
        // from the higher start current (see UnloadLevels).
        lock (sync) engineStartLevel = planned.LevelPercent;
        double profileEnd;
        try
        {
            // An operator finish during any stage stops the remaining stages.
            for (var index = 0; index < profile.Count && !cut; index++)
            {
                var stage = profile[index];
                SetPhase($"запуск двигателя: ступень {index + 1} из {profile.Count} — {TrialRunText.Amps(stage.CurrentA)} А, {TrialRunText.Duration(stage.DurationS)}");
                var target = CurrentTarget(stage.CurrentA);
                var commanded = recorder.Elapsed;
                // Уставка передаётся как обычная ступень, но оценки переходного процесса нет — смотрится ток запуска
                await ApplyAsync(target);
                // Target and percent are updated after the apply, so a stop plan made during a
                // stage starts from the stage current.
                lock (sync) { currentTarget = target; currentPercent = DcLoad.LevelPercent(passport, stage.CurrentA); }
                while (recorder.Elapsed < commanded + stage.DurationS)
                {
                    if (StepFinishRequested) { cut = true; break; }
                    await TickAsync();
                }
            }
            profileEnd = recorder.Elapsed;
            // Возврат на уровень шага
            SetPhase("запуск двигателя: возврат на уровень шага");
            // After the profile, the step level is commanded again and confirmed before the
            // recovery recording starts.
            var applied = await SetLoadAsync(planned, planned.LevelPercent, null);
            await WaitConfirmAsync(applied);
            // Cleared only after the return succeeded. If an interrupt escapes first, the level
            // stays set and the stop unload starts from it.
            lock (sync) engineStartLevel = null;
        }
        finally
        {
            // The flag is cleared on every exit, including interrupts, so guards stop treating
            // samples as engine start.
            Volatile.Write(ref engineStarting, false);
        }

        SetPhase("запуск двигателя: запись восстановления");
        var end = recorder.Elapsed + timing.AfterRecoveryS;
        while (recorder.Elapsed < end && !StepFinishRequested) await TickAsync();
        // Recovery is recorded for AfterRecoveryS, or less if the operator finishes.
        end = recorder.Elapsed;
        if (cut) result.Notes.Add("Запуск двигателя прерван оператором до конца профиля — оценка запуска недостоверна.");
        // Samples run from PreCommandS before the start to the end of recovery; the peak is the
        // largest stage current.
        return new EngineStartCapture(start, profileEnd, end, recorder.FastBetween(start - timing.PreCommandS, end),
            cut, profile.Max(stage => stage.CurrentA));
    }

    void EvaluateStart(PlannedStep planned, TrialStepResult result, EngineStartCapture capture)
    {
        // Statistics split the samples at profile end to separate the start and the recovery.
        var stats = DcMath.EngineStart(capture.Samples, capture.StartS, capture.ProfileEndS, capture.EndS);
        result.Start = stats;
        var indicators = TrialEvaluator.EngineStart(norms, passport, capture.Samples, stats);
        // After an operator cut, only Conforms and NotConforms verdicts become Unreliable; all
        // other verdicts are kept.
        if (capture.CutByOperator)
            indicators = indicators.Select(indicator => indicator.Verdict == TrialVerdict.Conforms || indicator.Verdict == TrialVerdict.NotConforms
                ? indicator with { Verdict = TrialVerdict.Unreliable, Note = "Недостоверно: запуск прерван оператором до конца профиля." }
                : indicator).ToList();
        result.Indicators.AddRange(WithDelta(indicators, new DeltaContext(norms) { StartStepS = stats.StepS }));
        result.EndS = recorder.Elapsed;
        // The window's end power is the peak current at rated voltage. For example, 300 A at 220 V
        // gives 66 kW.
        var startWindow = new TrialFastWindow { StepIndex = planned.Index, Caption = "запуск двигателя", CommandS = capture.StartS, FromKw = planned.LevelKw, ToKw = capture.PeakA * passport.RatedVoltageV / 1000, Samples = capture.Samples };
        WriteFile(() => writer.AppendFastWindow(startWindow));
    }

    /// <summary>
    /// DC setpoints carry only active watts, converted from current through the setpoint and step
    /// voltages and rounded to whole watts; reactive is always 0.
    /// </summary>
    LoadTarget CurrentTarget(double currentA) => new((long)Math.Round(DcLoad.SetpointKw(currentA, passport.SetpointVoltageV, dcStepVoltage) * 1000), 0);

    static string ProfileText(IEnumerable<StartStage> profile)
        => string.Join(", ", profile.Select(stage => $"{TrialRunText.Amps(stage.CurrentA)} А × {TrialText.Number(stage.DurationS, 1)} с"));

    // Выдержка шага: установившийся режим, строки таблицы
    async Task<HoldWindow> HoldAsync(PlannedStep planned, TrialStepResult result, IReadOnlyList<TransientCapture> captures)
    {
        // Waits for or holds the step level according to the hold mode and returns the evaluation
        // window. It repeats the hold once when a dropout spoils it and the settings allow. It
        // also excludes spans between a dropout and resettling from later evaluation.
        var step = planned.Step;
        var level = planned.LevelPercent;
        var reached = recorder.Elapsed;
        // Последний переход на уровень шага уже дождался установления — оно берётся из него.
        var last = captures.LastOrDefault();
        // Settling is reused only from a reliable capture whose target equals the step level
        // within LevelEpsilon.
        double? settledBefore = last is { Unreliable: false, SettledS: { } settledAt } && Math.Abs(last.ToPercent - level) < LevelEpsilon ? settledAt : null;
        var attempt = 0;

        // The loop runs again only through the repeat branch below, so at most two attempts are
        // made.
        for (; ; attempt++)
        {
            var episode = BeginEpisode(EpisodeKind.Hold);
            string? early = null;
            var unsettled = false;
            double windowStart, windowEnd;
            switch (step.Hold)
            {
                case HoldMode.UntilSettled:
                {
                    SetPhase("ожидание установления");
                    // Only the first attempt reuses the earlier settle; a repeat waits again from
                    // the new reached time.
                    var settled = attempt == 0 && settledBefore is { } already ? (double?)already
                        : await SettleAsync(level, reached, step.SettleLimitS, step.Caption, finishable: true);
                    // The window is the SettleWindowS before the settle moment. For example,
                    // settling at 42 s with a 10 s window gives 32–42 s. Without a settle, the
                    // window ends now.
                    windowEnd = settled ?? recorder.Elapsed;
                    windowStart = windowEnd - timing.SettleWindowS;
                    if (settled is null && StepFinishRequested)
                    {
                        unsettled = true;
                        early = "до установления";
                        // An unsettled early finish gives an empty window, and Evaluate then skips
                        // steady evaluation.
                        windowStart = windowEnd;
                    }
                    break;
                }
                case HoldMode.TimeAfterSettled:
                {
                    SetPhase("ожидание установления");
                    var settled = attempt == 0 && settledBefore is { } already ? (double?)already
                        : await SettleAsync(level, reached, step.SettleLimitS, step.Caption, finishable: true);
                    // Without a settle and without a finish request the limit ran out, and the
                    // hold starts from now.
                    windowStart = settled ?? recorder.Elapsed;
                    // TimeAfterSettled holds for HoldS counted from settling, not from reaching the
                    // level.
                    windowEnd = windowStart + step.HoldS;
                    if (settled is null && StepFinishRequested)
                    {
                        unsettled = true;
                        early = "до установления";
                        // Finished before settling: the window collapses and no hold is run.
                        windowEnd = windowStart;
                    }
                    else
                    {
                        // Шкала на экране отмеряет выдержку от установления.
                        SetHoldWindow(windowStart, step.HoldS);
                        if (await HoldUntilAsync(planned, episode, windowStart, windowEnd, attempt))
                        {
                            // An early finish ends the window at the current time, never before
                            // its start.
                            windowEnd = Math.Max(windowStart, recorder.Elapsed);
                            early = $"выдержка {TrialRunText.Duration(windowEnd - windowStart)} из {TrialRunText.Duration(step.HoldS)}";
                        }
                    }
                    break;
                }
                default: // выдержка от выхода на уровень
                {
                    // The window end counts from reaching the level. For example, reached at 100 s
                    // with HoldS 60 gives 160 s.
                    windowEnd = reached + step.HoldS;
                    // The on-screen bar starts at the latest settle, or command when a capture
                    // never settled, of this step's transitions.
                    var holdStart = captures.Count > 0 ? captures.Max(capture => capture.SettledS ?? capture.CommandS) : reached;
                    SetHoldWindow(holdStart, Math.Max(0, windowEnd - holdStart));
                    if (await HoldUntilAsync(planned, episode, reached, windowEnd, attempt))
                    {
                        windowEnd = Math.Max(reached, recorder.Elapsed);
                        early = $"выдержка {TrialRunText.Duration(windowEnd - reached)} из {TrialRunText.Duration(step.HoldS)}";
                    }
                    // The evaluation window starts at the same point, but never later than its
                    // end.
                    windowStart = captures.Count > 0 ? Math.Min(windowEnd, captures.Max(capture => capture.SettledS ?? capture.CommandS)) : reached;
                    // Без оценённых переходов окно начинается с установления, если его видно в записи.
                    if (captures.Count == 0 && planned.Waypoints.Count > 0 && TrialMath.SettledAt(recorder.SecondsSince(reached), reached, RatedU, passport.RatedFrequencyHz, VoltageBand(level), FrequencyBand(level), timing.SettleWindowS) is { } settled)
                        windowStart = Math.Min(windowEnd, settled);
                    // Any transition cut by the operator means the level may never have settled,
                    // so no steady window is used.
                    if (captures.Any(capture => capture.CutByOperator))
                    {
                        unsettled = true;
                        early = "до установления";
                        windowStart = windowEnd;
                    }
                    break;
                }
            }
            EndEpisode(episode);
            // The bar is cleared before any repeat or return.
            SetHoldWindow(double.NaN, 0);

            // A spoiled hold restarts once from now, under the same conditions as a repeated
            // transition.
            if (episode.Spoiled && interruption.Dropout == DropoutEpisode.Repeat && attempt == 0 && !StepFinishRequested)
            {
                result.Repeats++;
                AddEvent("repeat", $"Выдержка шага «{step.Caption}» начинается заново: во время выдержки выбыла ступень.");
                reached = recorder.Elapsed;
                continue;
            }

            // Отрезки от выбывания ступени до нового установления в оценку не входят.
            var excluded = episode.SpoiledAt.Select(at =>
            {
                var settled = TrialMath.SettledAt(recorder.SecondsSince(at), at, RatedU, passport.RatedFrequencyHz, VoltageBand(level), FrequencyBand(level), timing.SettleWindowS);
                return (at, settled ?? windowEnd);
            }).ToList();
            // Exclusions are noted on the result and reported as an event.
            if (episode.Spoiled)
            {
                result.Notes.Add("Выдержка: данные от выбывания ступени до нового установления в оценку не входят.");
                AddEvent("skip", $"Шаг «{step.Caption}»: данные от выбывания ступени до нового установления исключены из оценки.");
            }
            return new HoldWindow(windowStart, windowEnd, excluded, early, unsettled);
        }
    }

    /// <summary>Выдержка до заданного момента: пишет строки таблицы и следит за выбыванием; true — оператор завершил шаг.</summary>
    async Task<bool> HoldUntilAsync(PlannedStep planned, Episode episode, double start, double end, int attempt)
    {
        // Holds until end while writing table rows every TableIntervalMin, at least once per
        // second. It returns true when the operator finished the step, and returns early when a
        // spoiled first attempt may be repeated.
        var step = planned.Step;
        var table = step.Checks.HasFlag(StepChecks.Table);
        // Minutes are converted to seconds with a floor of 1 s. For example, 0.5 min gives a row
        // every 30 s.
        var interval = Math.Max(1, step.TableIntervalMin * 60.0);
        var nextRow = start;
        var finished = false;
        SetPhase($"выдержка {TrialRunText.Duration(end - start)}");
        // The small margin keeps the loop from running one more tick because of rounding at the
        // end time.
        while (recorder.Elapsed < end - 1e-9)
        {
            // The first row is written once the recorder reaches start, then every interval after
            // that.
            if (table && recorder.Elapsed >= nextRow)
            {
                AppendTableRow(planned);
                nextRow += interval;
            }
            if (StepFinishRequested) { finished = true; break; }
            // Выбыла ступень, и выдержку можно повторить — эта обрывается.
            if (episode.Spoiled && interruption.Dropout == DropoutEpisode.Repeat && attempt == 0)
                return finished;
            SetPhase($"выдержка, осталось {TrialRunText.Duration(end - recorder.Elapsed)}");
            await TickAsync();
        }
        // A closing row is written after a normal end or an operator finish.
        if (table) AppendTableRow(planned);
        return finished;
    }

    /// <summary>Строка таблицы из последней записанной секунды.</summary>
    void AppendTableRow(PlannedStep planned)
    {
        // No row is written until the recorder has at least one second.
        if (recorder.LastSecond is not { } sample) return;
        // The row keeps both wall-clock time and trial time, with the whole second as its values.
        var row = new TrialTableRow { StepIndex = planned.Index, Time = clock.GetLocalNow(), TimeS = sample.TimeS, Values = sample };
        WriteFile(() => writer.AppendTableRow(row));
    }

    // Оценка шага по собранному
    void Evaluate(PlannedStep planned, TrialStepResult result, HoldWindow hold, IReadOnlyList<TransientCapture> captures)
    {
        // Turns one step's hold window and transition captures into indicators. It evaluates the
        // steady state, current limit, droop, rated-load check and each transient with envelopes
        // and deviations. It then applies accuracy deltas, and writes fast windows and the
        // measured power for correction.
        var step = planned.Step;
        var level = planned.LevelPercent;
        // Seconds are taken from hold start to hold end, minus every excluded range; an unsettled
        // hold gives an empty window.
        List<TrialSample> window = hold.Unsettled ? [] : recorder.SecondsSince(hold.Start).Where(sample => sample.TimeS <= hold.End + 1e-9
            && !hold.Excluded.Any(range => sample.TimeS >= range.Start && sample.TimeS <= range.End)).ToList();
        // Values are referred to the generator through the passport's reduction line before any
        // statistics.
        var samples = TrialMath.ReduceToGenerator(window, passport.ReductionLine);
        var stats = samples.Count > 0 ? TrialMath.Steady(samples, passport.RatedVoltageV, passport.RatedFrequencyHz) : null;
        // Отклонения по ГОСТ — отдельным расчётом по тому же окну; нечисловые значения оставляют прежние.
        if (stats != null && norms.Method == TransientMethod.Gost31540)
        {
            var gost = TrialMath.GostReadings(samples, passport.RatedVoltageV, passport.RatedFrequencyHz);
            if (gost != null)
                stats = stats with { VoltageDeviation = double.IsFinite(gost.Value.UPercent) ? gost.Value.UPercent : stats.VoltageDeviation, FrequencyDeviation = double.IsFinite(gost.Value.FPercent) ? gost.Value.FPercent : stats.FrequencyDeviation, GostWindows = gost.Value.Count };
        }
        var holdS = hold.End - hold.Start;
        // Short means an operator finish left a settled window below MinEarlyWindowS. For example,
        // 4 s against 10 s.
        var shortWindow = hold.Early != null && !hold.Unsettled && holdS < timing.MinEarlyWindowS - 1e-9;
        if (hold.Unsettled)
        {
            if (step.Checks.HasFlag(StepChecks.Steady))
                result.Notes.Add("Установившийся режим не оценён: шаг завершён до установления.");
        }
        else if (stats == null)
            result.Notes.Add("Нет посекундных значений за окно оценки.");

        // Отклонение нагрузки от уровня шага: показатели режима при нём оговариваются.
        LoadDeviation? levelDeviation = null;
        if (step.Checks.HasFlag(StepChecks.Steady) && stats != null)
        {
            result.Steady = stats;
            var indicators = TrialEvaluator.Steady(norms, level, stats, ThdAvailable, passport).ToList();
            // В прямом токе нагрузка сравнивается в амперах, приведённых к уставке напряжения.
            var applied = direct ? DcLoad.CurrentAtSetpoint(stats.MeanIdc ?? double.NaN, stats.MeanUdc ?? double.NaN, passport.SetpointVoltageV) : stats.MeanP;
            var target = direct ? result.TargetA ?? 0 : planned.LevelKw;
            // The load-held indicator compares applied and target load.
            var held = TrialEvaluator.LoadHeld(norms, applied, target, TrialEvaluator.LevelCaption(level, direct));
            if (held != null)
            {
                // An out-of-tolerance load records the deviation, with 5 % as tolerance when the
                // norm row has no value.
                if (held.Verdict == TrialVerdict.OutOfTolerance)
                    levelDeviation = new LoadDeviation(target, applied, held.Value ?? 0, Math.Abs(held.Norm?.Value ?? 5), false, direct ? "А" : "кВт", TrialText.LoadToleranceClause(passport.Kind));
                indicators.Add(held);
            }
            // Short windows make every conforming or non-conforming steady verdict unreliable,
            // instead of going through the window rules below.
            if (shortWindow)
            {
                // Окно короче минимального: показатели установившегося режима недостоверны.
                var windowS = stats.WindowS;
                var note = $"Недостоверно: установившийся режим оценён по {TrialText.Duration(windowS)} — меньше {TrialText.Duration(timing.MinEarlyWindowS)} " +
                    $"(шаг завершён досрочно).";
                indicators = indicators.Select(indicator => indicator.Verdict == TrialVerdict.Conforms || indicator.Verdict == TrialVerdict.NotConforms
                    ? indicator with { Verdict = TrialVerdict.Unreliable, Note = note }
                    : indicator).ToList();
                result.Notes.Add($"Окно оценки {TrialText.Duration(windowS)} — меньше {TrialText.Duration(timing.MinEarlyWindowS)}: показатели установившегося режима " +
                    $"недостоверны.");
            }
            else
                indicators = TrialEvaluator.ApplySteadyWindow(norms, TrialEvaluator.ApplyShortWindow(indicators, holdS, timing.MinSteadyWindowS), stats).ToList();
            if (levelDeviation != null)
            {
                // A load deviation is applied to every steady indicator and explained in a note.
                indicators = indicators.Select(indicator => TrialEvaluator.WithLoadDeviation(indicator, levelDeviation)).ToList();
                result.Notes.Add(LoadDeviationNote(levelDeviation, "Режим"));
            }
            result.Indicators.AddRange(WithDelta(indicators, new DeltaContext(norms) { Steady = stats }));
        }

        // Missing or non-finite recovery becomes infinity, so the Max below yields infinity when
        // either recovery was not found.
        static double Until(double? recovery) => recovery is { } time && double.IsFinite(time) ? time : double.PositiveInfinity;

        // Only for DC steps with the current limit check; it uses the same window.
        if (direct && step.Checks.HasFlag(StepChecks.CurrentLimit)) EvaluateCurrentLimit(result, hold, window);

        // Холостой ход сразу после полной нагрузки: статизм по частоте измеряется на этом переходе.
        double? transitionDroop = null;
        // Droop needs a no-load step directly after a full-load step. For example, the full-load
        // point at step index 4 counts only for step index 5 at under 1 %.
        if (!direct && stats != null && level < 1 && lastFullLoad is { } prior && prior.StepIndex == planned.Index - 1)
        {
            transitionDroop = TrialMath.Droop(stats.MeanF, prior.MeanF, passport.RatedFrequencyHz);
            // Short windows give the droop for this transition only, not the trial-wide
            // measurement.
            if (step.Checks.HasFlag(StepChecks.Steady) && !shortWindow)
                droopMeasurement = new DroopMeasurement(prior.MeanF, stats.MeanF, prior.StepIndex, prior.Caption, prior.LoadOff);
        }
        // Points taken while the load was out of tolerance are flagged, so Cross can treat them as
        // such.
        if (step.Checks.HasFlag(StepChecks.Steady) && stats != null && !shortWindow)
            steadyPoints.Add(new SteadyPoint(level, hold.Start, stats) { LoadOff = levelDeviation != null });
        // Точка полной нагрузки — для статизма на следующем шаге.
        lastFullLoad = !direct && Math.Abs(level - 100) < 1 && (stats ?? FinalStats()) is { } rated
            ? new FullLoadPoint(planned.Index, step.Caption, rated.MeanF, levelDeviation != null) : null;

        // Номинальные U и f при номинальной нагрузке (6.1.10–6.1.12).
        if (ratedLoad == null && passport.Kind == TrialObjectKind.Genset && Math.Abs(level - 100) < 1
            && (stats ?? FinalStats()) is { MeanU.Length: > 0 } loaded)
        {
            // Only the first genset step at about 100 % is checked. Voltage is the mean of the
            // finite phase means, and NaN if none is finite.
            ratedLoad = new RatedLoadCheck { StepIndex = planned.Index, StepCaption = step.Caption,
                VoltageV = loaded.MeanU.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Average(),
                FrequencyHz = loaded.MeanF, PowerFactor = loaded.MeanPowerFactor };
            // A problem does not change verdicts here; it is reported as a warning event.
            if (ratedLoad.Problem(passport) is { } problem)
                AddEvent("warning", $"При номинальной нагрузке (шаг «{step.Caption}») {problem} — номинальные U и f не установлены (ГОСТ 31540, 6.1.10–6.1.12): результаты испытаний 110–112 — с этой оговоркой в протоколе.");
        }
        // Transients compare against the steady statistics, or against the last SettleWindowS
        // seconds when the step had none.
        var settled = stats ?? FinalStats();
        // Final is stored only when transients needed it and no steady statistics exist.
        if (stats == null && captures.Count > 0) result.Final = settled;

        foreach (var capture in captures)
        {
            var caption = TrialRunText.TransitionCaption(capture.FromPercent, capture.ToPercent);
            // Without final values, or after a spoiled episode, every indicator the norms method
            // would give is listed as unreliable with the reason.
            if (capture.Unreliable || settled == null)
            {
                var why = capture.Unreliable ? "Недостоверно: во время перехода выбыла ступень."
                    : capture.CutByOperator ? "Недостоверно: шаг завершён оператором до восстановления."
                    : $"Недостоверно: нет посекундных значений для установившихся {(direct ? "U" : "U и f")} после перехода.";
                foreach (var indicator in TransientIndicators(step.Transient, norms))
                    result.Indicators.Add(new IndicatorResult { Indicator = indicator, Caption = $"{TrialIndicators.Caption(indicator)} — {caption}", Verdict = TrialVerdict.Unreliable, Note = why });
                continue;
            }

            // Powers come from passport ratings, and the recovery bands are taken at the target
            // level.
            var input = new TransientInput
            {
                Samples = TrialMath.ReduceToGenerator(capture.Samples, passport.ReductionLine),
                CommandS = capture.CommandS, ConfirmedS = capture.ConfirmedS,
                FromKw = passport.RatedPowerKw * capture.FromPercent / 100,
                ToKw = passport.RatedPowerKw * capture.ToPercent / 100,
                RatedKw = passport.RatedPowerKw, RatedU = RatedU, RatedF = passport.RatedFrequencyHz,
                FinalU = settled.MeanU, FinalF = settled.MeanF,
                VoltageHalfBandPercent = VoltageBand(capture.ToPercent),
                FrequencyHalfBandPercent = FrequencyBand(capture.ToPercent),
                FinalUdc = settled.MeanUdc ?? double.NaN,
                // В прямом токе коридор восстановления может задаваться нормами в вольтах.
                VoltageBandV = direct ? DirectRecoveryBand() : null,
            };
            // First pass finds recovery times to size the window.
            var transient = TrialMath.Transient(input);
            var recovery = Math.Max(Until(transient.VoltageRecoveryS), Until(transient.FrequencyRecoveryS));
            // Окно перехода — до восстановления и ещё AfterRecoveryS, в пределах от MinTransientWindowS до MaxTransientWindowS после команды.
            var end = Math.Clamp(transient.StartS + recovery + timing.AfterRecoveryS, capture.CommandS + timing.MinTransientWindowS,
                capture.CommandS + timing.MaxTransientWindowS);
            var windowSamples = capture.Samples.Where(sample => sample.TimeS <= end + 1e-9).ToList();
            // Second pass repeats the analysis on the trimmed samples, so the window end does not
            // change the results.
            transient = TrialMath.Transient(input with { Samples = TrialMath.ReduceToGenerator(windowSamples, passport.ReductionLine) });

            result.Transients.Add(transient);
            EnvelopeCheck? voltageEnvelope = null, frequencyEnvelope = null;
            // Envelope checks depend on the norms method: phase voltage and frequency for this
            // method, and DC voltage for the direct current method.
            if (norms.Method == TransientMethod.Gost54073)
            {
                var reduced = TrialMath.ReduceToGenerator(windowSamples, passport.ReductionLine);
                if (norms.Envelope(EnvelopeQuantity.Voltage, abnormal: false) is { } lowerU)
                    voltageEnvelope = EnvelopeMath.Check(lowerU, reduced, transient.StartS, EnvelopeMath.PhaseVoltage, 3, false);
                if (norms.Envelope(EnvelopeQuantity.Frequency, abnormal: false) is { } lowerF)
                    frequencyEnvelope = EnvelopeMath.Check(lowerF, reduced, transient.StartS, EnvelopeMath.Frequency, 1, false);
            }
            else if (norms.Method == TransientMethod.DirectCurrent)
            {
                if (norms.Envelope(EnvelopeQuantity.Voltage, abnormal: false) is { } lower)
                    voltageEnvelope = EnvelopeMath.Check(lower, windowSamples, transient.StartS, EnvelopeMath.DirectVoltage, 1, true);
            }

            // Статизм: измеренный на этом переходе, иначе ранее измеренный или заявленный.
            double? measuredDroop;
            string? droopSource;
            // Droop measured on this transition wins. Otherwise MeasuredDroop returns the trial's
            // measurement or the declared value with its source.
            if (transitionDroop is { } measured) (measuredDroop, droopSource) = (measured, null);
            else (measuredDroop, droopSource) = MeasuredDroop();
            var context = new TransientContext
            {
                Caption = caption, FromPercent = capture.FromPercent, ToPercent = capture.ToPercent,
                Stats = transient, Quantities = step.Transient, MeasuredDroopPercent = measuredDroop, DroopSource = droopSource,
                VoltageEnvelope = voltageEnvelope, FrequencyEnvelope = frequencyEnvelope,
            };
            var deviation = TransientDeviation(capture, windowSamples);
            if (deviation != null) result.Notes.Add(LoadDeviationNote(deviation, $"Переход {caption}"));
            // The gap between new meter readings is checked only when refreshes are counted;
            // otherwise 0 skips that rule.
            var gapS = Description.RefreshCounted == true ? TrialMath.LargestGapS(windowSamples, capture.CommandS) : 0;
            // Verdicts pass through operator cut, load deviation and reading gap in that order,
            // then get accuracy deltas.
            result.Indicators.AddRange(WithDelta(Transforms(TrialEvaluator.Transient(norms, passport, context), capture.CutByOperator, transient, deviation, gapS), new DeltaContext(norms) { Transient = context }));
            // Сброс нагрузки без измеренного статизма переоценивается в конце, когда статизм станет известен.
            if (norms.Method == TransientMethod.Gost31540 && capture.ToPercent < capture.FromPercent
                && transitionDroop == null && droopMeasurement == null)
                loadOffs.Add(new LoadOff(result, context, capture.CutByOperator, deviation, gapS));
            // Each evaluated transition's trimmed samples are written as a fast window.
            var fastWindow = new TrialFastWindow { StepIndex = planned.Index, Caption = caption, CommandS = capture.CommandS,
                ConfirmedS = capture.ConfirmedS, FromKw = input.FromKw, ToKw = input.ToKw, Samples = windowSamples };
            WriteFile(() => writer.AppendFastWindow(fastWindow));
        }

        // Turbine stability is assessed on the same steady window, when it has samples.
        if (step.Checks.HasFlag(StepChecks.TurbineStability) && window.Count > 0)
            result.Indicators.AddRange(WithDelta(TrialEvaluator.Stability(norms, TrialMath.Stability(window)), new DeltaContext(norms)));

        if (step.Checks.HasFlag(StepChecks.PowerCorrection) || step.LevelUnit == LevelUnit.RatedCorrected)
        {
            // Only full windows update the measured power; a later qualifying step overwrites an
            // earlier one.
            if (stats != null && !shortWindow) powerMeasuredKw = stats.MeanP;
        }
        // The end time is set after all work, so it includes the evaluation time.
        result.EndS = recorder.Elapsed;
    }

    /// <summary>
    /// Lazily applies measurement accuracy to each indicator; callers materialize the sequence by
    /// adding it to a list.
    /// </summary>
    IEnumerable<IndicatorResult> WithDelta(IEnumerable<IndicatorResult> indicators, DeltaContext context) => indicators.Select(indicator => accuracy.Apply(indicator, context));

    /// <summary>
    /// Поправки показателей перехода: досрочный конец шага, отклонение нагрузки, пропуск показаний измерителя.
    /// </summary>
    static List<IndicatorResult> Transforms(IEnumerable<IndicatorResult> indicators, bool cutByOperator, TransientStats stats, LoadDeviation? deviation, double gapS = 0)
    {
        // Operator cut is applied first, then load deviation, then the reading gap, which can
        // override both.
        IEnumerable<IndicatorResult> transformed = cutByOperator ? indicators.Select(indicator=> CutByOperator(indicator, stats)) : indicators;
        if (deviation != null) transformed = transformed.Select(indicator => TrialEvaluator.WithLoadDeviation(indicator, deviation));
        // A gap over 0.5 s turns every verdict except NoNorm (measured, reference only) and Unreliable into Unreliable.
        return gapS > 0.5 + 1e-9 ? transformed.Select(indicator => ReadingGap(indicator, gapS)).ToList() : transformed.ToList();
    }

    /// <summary>Пропуск новых показаний измерителя в окне перехода: оценённый показатель становится недостоверным.</summary>
    static IndicatorResult ReadingGap(IndicatorResult indicator, double gapS) => indicator.Verdict is TrialVerdict.NoNorm or TrialVerdict.Unreliable
        ? indicator : indicator with
        {
            Verdict = TrialVerdict.Unreliable,
            Note = $"Недостоверно: пропуск новых показаний измерителя {TrialText.Number(gapS, 1)} с в окне перехода " +
                $"(больше {TrialText.Number(0.5, 1)} с).",
        };

    /// <summary>
    /// Отклонение набросанной или сброшенной нагрузки от заданной на переходе: в прямом токе — по току, иначе по активной мощности.
    /// </summary>
    LoadDeviation? TransientDeviation(TransientCapture capture, IReadOnlyList<TrialSample> samples)
    {
        // Without a load-held norm row, no deviation is computed.
        var row = norms.Find(TrialIndicator.LoadHeld, NormDirection.Any, StepSizeClass.Other);
        if (row == null) return null;
        // The expected change is the level difference times the rating. For example, 25 % to 75 %
        // of 200 kW gives 100 kW; DC trials use rated current instead.
        var ratedApparent = direct ? passport.RatedCurrentA : passport.RatedPowerKw;
        return TrialMath.StepDeviation(samples, capture.CommandS, (capture.ToPercent - capture.FromPercent) * ratedApparent / 100,
            Math.Abs(row.Value), direct ? sample => DcLoad.CurrentAtSetpoint(sample.Idc, sample.Udc, passport.SetpointVoltageV) : sample => sample.P,
            direct ? "А" : "кВт", TrialText.LoadToleranceClause(passport.Kind));
    }

    /// <summary>Примечание об отклонении нагрузки: до 10 % показатели в норме засчитываются, больше — только справочно.</summary>
    static string LoadDeviationNote(LoadDeviation deviation, string what) =>
        !(Math.Abs(deviation.Percent) > 10 + 1e-9)
            ? $"{what}: {deviation.Text} — вне допуска ±{TrialText.Number(deviation.TolerancePercent, 1)} % ({deviation.Clause}): показатели в норме засчитаны{(deviation.Transient && deviation.Easier ? ", не в норме — не соответствуют и при облегчённом испытании." : ", не в норме — справочно.")}"
            : $"{what}: {deviation.Text} — больше {TrialText.Number(10, 3)} %: показатели справочно ({deviation.Clause}).";

    /// <summary>Статизм по частоте: измеренный в этом испытании, иначе заявленный заранее с источником.</summary>
    (double? Percent, string? Source) MeasuredDroop() => droopMeasurement is { } measured
        ? ((double?)TrialMath.Droop(measured.NoLoadF, measured.FullLoadF, passport.RatedFrequencyHz), null)
        : Description.PriorDroop is { } prior ? (prior.Percent, prior.Source) : (null, null);

    /// <summary>Статизм, по которому считаются пределы.</summary>
    public double? DroopForLimits => MeasuredDroop().Percent;

    /// <summary>
    /// Runs in Complete once droop has been measured. It replaces only the frequency recovery
    /// indicator of each stored load drop, matched by caption, and then clears the list so it runs
    /// at most once.
    /// </summary>
    void ReevaluateLoadOffs()
    {
        if (droopMeasurement == null || loadOffs.Count == 0) return;
        var percent = MeasuredDroop().Percent;
        // Grouping by result rebuilds each step's indicator list once, even when it holds several
        // load drops.
        foreach (var group in loadOffs.GroupBy(item => item.Result))
        {
            var indicators = group.Key.Indicators.ToList();
            foreach (var item in group)
            {
                var context = item.Context with { MeasuredDroopPercent = percent, DroopSource = null };
                var updated = Transforms(TrialEvaluator.Transient(norms, passport, context), item.CutByOperator, item.Context.Stats, item.Deviation, item.GapS).FirstOrDefault(indicator=> indicator.Indicator == TrialIndicator.FrequencyRecovery);
                // Transitions whose new evaluation has no frequency recovery indicator keep the
                // old one.
                if (updated == null) continue;
                updated = accuracy.Apply(updated, new DeltaContext(norms) { Transient = context });
                var position = indicators.FindIndex(indicator => indicator.Indicator == TrialIndicator.FrequencyRecovery && indicator.Caption == updated.Caption);
                if (position >= 0) indicators[position] = updated;
            }
            // The whole list is replaced, so readers holding the old list are not changed under
            // them.
            group.Key.Indicators = indicators;
        }
        loadOffs.Clear();
    }

    /// <summary>Показатель перехода, оценённый по отсчёту без восстановления, недостоверен.</summary>
    static IndicatorResult CutByOperator(IndicatorResult indicator, TransientStats stats) => indicator.Indicator switch
    {
        TrialIndicator.VoltageRecovery or TrialIndicator.TransientVoltage or TrialIndicator.VoltageEnvelope
            when stats.VoltageRecoveryS == null => indicator with { Verdict = TrialVerdict.Unreliable, Note = "Недостоверно: шаг завершён оператором до восстановления." },
        TrialIndicator.FrequencyRecovery or TrialIndicator.TransientFrequency or TrialIndicator.FrequencyEnvelope
            when stats.FrequencyRecoveryS == null => indicator with { Verdict = TrialVerdict.Unreliable, Note = "Недостоверно: шаг завершён оператором до восстановления." },
        _ => indicator,
    };

    /// <summary>Показатели перехода, которые оценивает метод норм.</summary>
    static IEnumerable<TrialIndicator> TransientIndicators(TransientQuantities quantities, NormSet norms)
    {
        // Lists the indicators each method evaluates, for the unreliable placeholders in Evaluate.
        // Envelope methods return only envelopes, and the DC method returns voltage indicators
        // only when voltage is requested.
        if (norms.Method == TransientMethod.Gost54073)
        {
            if (quantities.HasFlag(TransientQuantities.Voltage)) yield return TrialIndicator.VoltageEnvelope;
            if (quantities.HasFlag(TransientQuantities.Frequency)) yield return TrialIndicator.FrequencyEnvelope;
            yield break;
        }
        if (norms.Method == TransientMethod.DirectCurrent)
        {
            if (!quantities.HasFlag(TransientQuantities.Voltage)) yield break;
            yield return TrialIndicator.VoltageRecovery;
            yield return TrialIndicator.TransientVoltage;
            if (norms.Envelope(EnvelopeQuantity.Voltage, abnormal: false) != null) yield return TrialIndicator.VoltageEnvelope;
            yield break;
        }
        if (quantities.HasFlag(TransientQuantities.Voltage))
        {
            yield return TrialIndicator.VoltageRecovery;
            yield return TrialIndicator.TransientVoltage;
        }
        if (quantities.HasFlag(TransientQuantities.Frequency))
        {
            yield return TrialIndicator.FrequencyRecovery;
            yield return TrialIndicator.TransientFrequency;
        }
    }

    /// <summary>Коридор восстановления напряжения в прямом токе из норм; null — если нормы задают время восстановления или коридора нет.</summary>
    (double Low, double High)? DirectRecoveryBand()
    {
        // A recovery-time norm takes precedence, so no voltage band is used.
        if (norms.Find(TrialIndicator.VoltageRecovery, NormDirection.Any, StepSizeClass.Other) != null) return null;
        // A range norm on DC voltage gives the band. For example, a range 210–240 gives (210,
        // 240), and a missing upper bound repeats the lower.
        if (norms.Find(TrialIndicator.DcVoltage, NormDirection.Any, StepSizeClass.Other) is { Limit: NormLimit.Range } band)
            return (band.Value, band.High ?? band.Value);
        return null;
    }

    void EvaluateCurrentLimit(TrialStepResult result, HoldWindow hold, IReadOnlyList<TrialSample> window)
    {
        // An unsettled hold gives no current-limit evaluation.
        if (hold.Unsettled)
        {
            result.Notes.Add("Ограничение тока не оценено: шаг завершён до выхода на уровень.");
            return;
        }
        // The first LimitSkipS of the hold are skipped. For example, a hold starting at 100 s uses
        // samples from 102 s.
        var body = window.Where(sample => sample.TimeS >= hold.Start + LimitSkipS - 1e-9).ToList();
        // Выдержка короче отбрасываемого начала — оценивается вся.
        if (body.Count == 0) body = [.. window];
        var stats = body.Count > 0 ? TrialMath.Steady(body, RatedU, passport.RatedFrequencyHz) : (SteadyStats?)null;
        // No statistics, or no limit result from DcMath, means no indicator and a note.
        if (stats == null || DcMath.CurrentLimit(stats, result.TargetA ?? 0, passport.SetpointVoltageV) is not { } limit)
        {
            result.Notes.Add("Ограничение тока не оценено: нет значений напряжения и тока за окно выдержки.");
            return;
        }
        // Steady statistics from the main evaluation are kept when present.
        result.Steady ??= stats;
        result.CurrentLimit = limit;
        result.Indicators.Add(accuracy.Apply(TrialEvaluator.CurrentLimit(norms, passport, limit), new DeltaContext(norms) { Steady = stats }));
    }

    SteadyStats? FinalStats()
    {
        // Takes the last SettleWindowS seconds before now.
        var seconds = recorder.SecondsSince(recorder.Elapsed - timing.SettleWindowS);
        return seconds.Count > 0 ? TrialMath.Steady(TrialMath.ReduceToGenerator(seconds, passport.ReductionLine), passport.RatedVoltageV, passport.RatedFrequencyHz) : null;
    }

    /// <summary>
    /// THD is available when the reference meter, or the first meter if there is no reference,
    /// supports it.
    /// </summary>
    bool ThdAvailable { get { var meter = Group.Measurement.Compute().Reference ?? Group.Measurement.Meters.FirstOrDefault(); return meter != null && meter.Meter.HasThd; } }

    /// <summary>Снятие нагрузки в конце программы — ступенями, с установлением на каждой.</summary>
    async Task UnloadAsync()
    {
        // Nothing to do when both the level and the setpoint are zero.
        if (currentPercent < LevelEpsilon && currentTarget.ActiveW == 0 && currentTarget.ReactiveVar == 0) return;
        lock (sync) progress = progress with { StepCaption = "Снятие нагрузки", Phase = "снятие нагрузки" };
        AddEvent("step", "Снятие нагрузки.");
        // SplitTransition down to 0 gives the stepping; an empty result still sends 0.
        var levels = TrialMath.SplitTransition(currentPercent, 0, passport.EffectiveMaxStepUp, passport.MaxStepDownPercent, []);
        if (levels.Count == 0) levels = [0];
        var last = Plan.Count > 0 ? Plan[^1] : null;
        // A synthetic step with index -1 carries the last planned step's power factor and load
        // character, or 1 and inductive when the plan is empty.
        var planned = new PlannedStep(-1, new TrialStep { Caption = "Снятие нагрузки" }, currentPercent, 0, 0, last?.PowerFactor ?? 1, last?.Character ?? LoadKind.Inductive, levels);
        foreach (var level in levels)
        {
            var command = recorder.Elapsed;
            var apply = await SetLoadAsync(planned, level, null);
            await WaitConfirmAsync(apply);
            // Level 0 is not settled; load is only commanded and confirmed.
            if (level > LevelEpsilon) await SettleAsync(level, command, timing.UnloadSettleLimitS, "снятие нагрузки");
        }
    }

    /// <summary>
    /// Снятие нагрузки при обрыве испытания: плавное или быстрое — ступенями, сразу — уставкой 0.
    /// </summary>
    async Task StopUnloadAsync(TrialUnload mode)
    {
        // Picks the unload path for an interrupted run. None sends nothing and returns before
        // reporting unreachable modules. Gradual and Fast are stepped only for non-battery trials
        // without a drop request. Every other case, and any failure, ends in SafeUnloadAsync.
        try
        {
            switch (mode)
            {
                case TrialUnload.None:
                    AddEvent("unload", "Команда снятия нагрузки не посылалась.");
                    return;
                case TrialUnload.Gradual or TrialUnload.Fast when !battery && !dropNow.IsCancellationRequested:
                    await StepUnloadAsync(mode);
                    break;
                default:
                    await SafeUnloadAsync();
                    break;
            }
        }
        catch (Exception error)
        {
            logger.LogError(error, "Ошибка снятия нагрузки испытания");
            // A failed stepped unload falls back to setpoint 0.
            AddEvent("unload", "Ошибка при снятии нагрузки: " + error.Message.TrimEnd('.') + " — нагрузка сбрасывается сразу.");
            await SafeUnloadAsync();
        }
        // Модули без связи нагрузку могли не снять — об этом сообщается отдельно.
        ReportUnreachable();
    }

    /// <summary>
    /// Ступенчатое снятие нагрузки по плану остановки. Быстрое снятие выдерживает ступени коротко, плавное — ждёт подтверждения
    /// и паузы после каждой; «Сбросить сразу» обрывает ступени, и нагрузка снимается уставкой 0.
    /// </summary>
    async Task StepUnloadAsync(TrialUnload mode)
    {
        // Steps the load down along the stop plan. Each level sends a setpoint with its own
        // timeout linked to dropNow, because ApplyAsync uses the stop token, which is already
        // cancelled when an interrupt exists. Any break leads to setpoint 0 at the end.
        var drop = TrialMath.StopDropPercent(passport, out var fromSetting);
        var (start, levels) = UnloadLevels(drop);
        // One level or none means only the final 0, sent directly.
        if (levels.Count <= 1) { await SafeUnloadAsync(); return; }
        // An earlier escalation to Fast is kept; otherwise the requested mode is stored.
        if (Volatile.Read(ref unloadMode) != (int)TrialUnload.Fast) Volatile.Write(ref unloadMode, (int)mode);

        var fast = Volatile.Read(ref unloadMode) == (int)TrialUnload.Fast;
        LoadTarget start0;
        // The target at the start of unloading sets the reactive-to-active ratio for every step.
        lock (sync) start0 = currentTarget;
        var plan = new TrialStopPlan(LoadOf(start), [.. levels.Select(LoadOf)], drop, fromSetting, direct, false);
        lock (sync)
        {
            unloading = new TrialUnloadProgress(plan.LevelsKw, 0);
            progress = progress with { StepCaption = "Снятие нагрузки", Phase = fast ? "быстрое снятие нагрузки" : "плавное снятие нагрузки" };
        }
        AddEvent("unload", $"{(fast ? "Быстрое" : "Плавное")} снятие нагрузки: {TrialRunText.Number(plan.LoadKw)} → {plan.PathText} — ступенями не больше {TrialRunText.Number(drop)} % {plan.Base}{(fast ? ", не дольше " + TrialRunText.Number(timing.FastUnloadS) + " с" : string.Empty)}"
            + (fromSetting ? "." : " (наибольший сброс в паспорте не задан)."));
        try
        {
            for (var index = 0; index < levels.Count; index++)
            {
                if (dropNow.IsCancellationRequested) break;
                // Плавное снятие может перейти в быстрое на ходу.
                fast = Volatile.Read(ref unloadMode) == (int)TrialUnload.Fast;
                var level = levels[index];
                SetPhase($"{(fast ? "быстрое" : "плавное")} снятие нагрузки: ступень {index + 1} из {levels.Count} — {TrialRunText.Number(plan.LevelsKw[index])} {plan.Unit}");
                var target = StopTarget(start0, level);
                ApplyResult apply;
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(dropNow.Token);
                    // Each step waits at most ConfirmTimeoutS plus 5 s for the group to accept the
                    // setpoint.
                    timeout.CancelAfter(TimeSpan.FromSeconds(timing.ConfirmTimeoutS + 5));
                    apply = await Group.ApplyTargetAsync(target, "испытание", capture: capture, cancellationToken: timeout.Token);
                }
                catch (OperationCanceledException) when (dropNow.IsCancellationRequested)
                {
                    // A drop request during the apply ends the steps, and setpoint 0 follows.
                    break;
                }
                catch (Exception ex)
                {
                    AddEvent("unload", "Ступень снятия нагрузки не передана: " + ex.Message.TrimEnd('.') + " — нагрузка сбрасывается сразу.");
                    // Any other failure to send a step is reported and also ends in setpoint 0.
                    break;
                }
                // Percent, target, unload progress and last apply change together, so the HMI
                // never sees them out of step.
                lock (sync) { currentPercent = level; currentTarget = target; unloading = new TrialUnloadProgress(plan.LevelsKw, index + 1); lastApply = apply; lastApplyS = recorder.Elapsed; }
                RaiseChanged();
                // The final level 0 is confirmed. Confirmed or not, the result is reported and the
                // method returns without sending 0 again, unless the wait was dropped.
                if (level <= LevelEpsilon)
                {
                    var confirmed = await WaitUnloadConfirmAsync(apply);
                    if (confirmed == UnloadConfirm.Dropped) break;
                    AddEvent("unload", confirmed == UnloadConfirm.Confirmed ? RemovedText(fast ? " быстро" : " плавно") : UnconfirmedUnloadText);
                    return;
                }
                // Быстрое снятие: короткая пауза без ожидания подтверждения.
                if (fast)
                {
                    // Fast steps pause for FastUnloadS divided by the level count, at most 1 s.
                    // For example, 2 s over 4 levels gives 0.5 s.
                    if (!await UnloadPauseAsync(Math.Min(1, timing.FastUnloadS / levels.Count))) break;
                    continue;
                }
                // Gradual steps wait for confirmation, then for the pause with settling.
                if (await WaitUnloadConfirmAsync(apply) == UnloadConfirm.Dropped) break;
                if (!await PauseAfterUnloadStepAsync(level)) break;
            }
        }
        finally { lock (sync) unloading = null; }
        // Reached after any break, so the load always ends with setpoint 0.
        await SafeUnloadAsync();
    }

    /// <summary>
    /// Уровни снятия нагрузки: от большего из заданного и включённого уровня (или с уровня шага, пока идёт запуск двигателя)
    /// ступенями не больше допустимого сброса, в конце — 0.
    /// </summary>
    (double Start, List<double> Levels) UnloadLevels(double drop)
    {
        // Computes the unload path from the higher of the commanded and installed levels, in steps
        // no larger than the drop. It starts at the engine-start level when that is lower, skips
        // levels above what is really installed, and always ends with 0.
        double current;
        ApplyResult? last;
        double lastS;
        double? engineStart;
        // The fields are read together under the lock because the HMI thread calls this through
        // StopPlan.
        lock (sync) { current = currentPercent; last = lastApply; lastS = lastApplyS; engineStart = engineStartLevel; }
        var installed = InstalledPercent();
        var top = Math.Max(current, installed);
        var levels = new List<double>();
        var from = top;
        // During an engine start the path begins at the step level, so the first step does not
        // drop the whole start current at once.
        if (engineStart is { } startLevel && startLevel < top - LevelEpsilon) { levels.Add(startLevel); from = startLevel; }
        levels.AddRange(TrialMath.StopLevels(from, drop));
        // If the last apply is confirmed, absent, or older than ConfirmTimeoutS, installed load is
        // trusted. Levels above it are dropped. For example, from 80 with installed 40 and levels
        // [60, 40, 20, 0] gives [40, 20, 0].
        if ((last == null || IsInstalled(last) || recorder.Elapsed - lastS > timing.ConfirmTimeoutS) && installed < from - 1)
            levels = levels.Where(level => level <= installed + 1).ToList();
        // A trailing 0 is added when the list is empty or does not end at zero.
        if (levels.Count == 0 || levels[^1] > LevelEpsilon) levels.Add(0);
        return (top, levels);
    }

    double InstalledPercent()
    {
        // For example, 150 kW installed on a 200 kW set gives 75 %. A zero rating gives 0, and DC
        // trials convert through current.
        var activeKw = Group.State.InstalledW / 1000.0;
        return direct ? DcLoad.LevelPercent(passport, DcLoad.CurrentA(activeKw, passport.SetpointVoltageV, dcStepVoltage)) : passport.RatedPowerKw > 0 ? activeKw / passport.RatedPowerKw * 100 : 0;
    }

    // Уставка ступени снятия: реактив уменьшается в той же доле, что и активная мощность.
    LoadTarget StopTarget(LoadTarget start, double levelPercent)
    {
        // DC steps are pure current setpoints.
        if (direct) return CurrentTarget(DcLoad.LevelCurrentA(passport, levelPercent));
        var active = (long)Math.Round(passport.RatedPowerKw * levelPercent / 100 * 1000);
        // Reactive scales with active. For example, 100 kW and 75 kvar at the start and a 50 kW
        // step give 37.5 kvar. A zero active start gives 0.
        var reactive = start.ActiveW > 0 ? (long)Math.Round((double)start.ReactiveVar * active / start.ActiveW) : 0;
        return new LoadTarget(active, reactive);
    }

    bool IsInstalled(ApplyResult apply)
    {
        var state = Group.State;
        // Confirmation requires exact equality of installed watts and var with the selected
        // values.
        return state.InstalledW == apply.SelectedW && state.InstalledVar == apply.SelectedVar;
    }

    async Task<UnloadConfirm> WaitUnloadConfirmAsync(ApplyResult apply)
    {
        // Returns Confirmed, Dropped when a drop request cancels the wait, or NotConfirmed with a
        // warning after ConfirmTimeoutS.
        var deadline = recorder.Elapsed + timing.ConfirmTimeoutS;
        while (recorder.Elapsed < deadline)
        {
            if (IsInstalled(apply)) return UnloadConfirm.Confirmed;
            if (!await UnloadDelayAsync()) return UnloadConfirm.Dropped;
        }
        if (IsInstalled(apply)) return UnloadConfirm.Confirmed;
        AddEvent("warning", "ПЛК не подтвердил ступень снятия нагрузки за " + TrialRunText.Number(timing.ConfirmTimeoutS) + " с.");
        return UnloadConfirm.NotConfirmed;
    }

    /// <summary>
    /// Пауза после ступени плавного снятия: не меньше StopPauseMinS, затем до установления по быстрым отсчётам, не дольше
    /// StopPauseMaxS; переход на быстрое снятие её обрывает. false — нагрузку сбрасывают сразу.
    /// </summary>
    async Task<bool> PauseAfterUnloadStepAsync(double levelPercent)
    {
        // Holds at least StopPauseMinS, then until the fast samples settle, at most StopPauseMaxS.
        // An escalation to Fast ends the pause at once and returns true.
        var start = recorder.Elapsed;
        var voltageBand = VoltageBand(levelPercent);
        var frequencyBand = FrequencyBand(levelPercent);
        for (; ; )
        {
            var now = recorder.Elapsed;
            if (now >= start + timing.StopPauseMaxS || Volatile.Read(ref unloadMode) == (int)TrialUnload.Fast) return true;
            if (now >= start + timing.StopPauseMinS)
            {
                // The 0.5 s margin makes the sample slice a little longer than the settle window.
                var from = now - timing.StopSettleWindowS - 0.5;
                var recent = TrialMath.ReduceToGenerator(recorder.FastBetween(from, now), passport.ReductionLine);
                if (TrialMath.SettledAt(recent, from, RatedU, passport.RatedFrequencyHz, voltageBand, frequencyBand, timing.StopSettleWindowS) != null) return true;
            }
            if (!await UnloadDelayAsync()) return false;
        }
    }

    /// <summary>Пауза на заданное время; false — нагрузку сбрасывают сразу.</summary>
    async Task<bool> UnloadPauseAsync(double seconds)
    {
        // Returns false as soon as a drop request cancels a delay.
        var end = recorder.Elapsed + seconds;
        while (recorder.Elapsed < end)
            if (!await UnloadDelayAsync()) return false;
        return true;
    }

    /// <summary>Один такт снятия нагрузки с записью накопленного; false — нагрузку сбрасывают сразу.</summary>
    async Task<bool> UnloadDelayAsync()
    {
        try
        {
            // The delay listens to dropNow, not stop, because stop is already cancelled while an
            // interrupt unloads.
            await Task.Delay(timing.Tick, clock, dropNow.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        // Events and seconds keep reaching the file during unloading.
        FlushEvents();
        FlushSeconds(false);
        // A drop request that arrives after the delay completed also counts as a drop.
        return !dropNow.IsCancellationRequested;
    }

    /// <summary>Отдаёт уставку 0 и пишет итог; «Нагрузка снята» — только по подтверждению ПЛК.</summary>
    async Task SafeUnloadAsync()
    {
        try
        {
            // Own timeout, not linked to stop or dropNow, so setpoint 0 is still sent after both
            // are cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timing.ConfirmTimeoutS + 5));
            var target = new LoadTarget(0, 0);
            var apply = await Group.ApplyTargetAsync(target, "испытание", capture: capture, cancellationToken: timeout.Token);
            lock (sync) { currentPercent = 0; currentTarget = target; lastApply = apply; lastApplyS = recorder.Elapsed; }
            // "Load removed" is reported only when the installed state matches within
            // ConfirmTimeoutS.
            if (await WaitInstalledAsync(apply)) AddEvent("unload", RemovedText(string.Empty));
            else
            {
                AddEvent("warning", "ПЛК не подтвердил снятие нагрузки за " + TrialRunText.Number(timing.ConfirmTimeoutS) + " с.");
                AddEvent("unload", UnconfirmedUnloadText);
            }
        }
        catch (Exception error)
        {
            // Errors are reported as an event and an alarm and not rethrown, so RunAsync still
            // completes the file.
            AddEvent("unload", "Нагрузку снять не удалось: " + error.Message);
            journal.Add(JournalLevel.Alarm, Group.Name, "Испытание прервано, нагрузку снять не удалось: " + error.Message, SourceRef.Group(Group.Id).ToString());
        }
    }


    /// <summary>Текст «Нагрузка снята» с оговоркой, если часть модулей без связи.</summary>
    string RemovedText(string how)
    {
        // The text is qualified when any module is offline, since those may still carry load.
        var offline = OfflineModules();
        return offline.Count > 0 ? $"Нагрузка снята{how} с модулей на связи." : $"Нагрузка снята{how}.";
    }

    /// <summary>Модули нагрузки без связи.</summary>
    List<IDeviceLink> OfflineModules() => inputs.Select(input => input.Device).Distinct().Where(device => !device.State.CanUseData).ToList();

    /// <summary>Модули без связи могли не снять нагрузку: событие, запись в журнал и список для экрана.</summary>
    void ReportUnreachable()
    {
        // Nothing is reported when every module is online.
        var offlines = OfflineModules();
        if (offlines.Count == 0) return;
        var names = string.Join(", ", offlines.Select(device => $"«{device.Device.DisplayName}»"));
        var text = $"Нагрузка не снята с {(offlines.Count == 1 ? "модуля" : "модулей")} {names}: нет связи. " +
            (passport.IsDirectCurrent ? "Когда связь вернётся, программа снимет её сама." : "Когда связь вернётся, снимите нагрузку кнопкой «Снять нагрузку» в разделе «Испытания» или на месте.");
        AddEvent("unload", text);
        journal.Add(JournalLevel.Alarm, Group.Name, "Испытание: " + text, SourceRef.Group(Group.Id).ToString());
        // Device ids are stored for UnreachableModules.
        lock (sync) unreachable = offlines.Select(device => device.Device.Id).ToList();
    }

    /// <summary>Модули, с которых нагрузка при завершении могла быть не снята из-за потери связи.</summary>
    public IReadOnlyList<string> UnreachableModules { get { lock (sync) return unreachable; } }

    /// <summary>
    /// Polls without a cancellation token, so a drop request does not shorten it. Returns false
    /// after ConfirmTimeoutS.
    /// </summary>
    async Task<bool> WaitInstalledAsync(ApplyResult apply)
    {
        var deadline = recorder.Elapsed + timing.ConfirmTimeoutS;
        while (!IsInstalled(apply))
        {
            if (recorder.Elapsed >= deadline) return false;
            await Task.Delay(timing.Tick, clock);
            FlushEvents();
            FlushSeconds(false);
        }
        return true;
    }

    /// <summary>
    /// Takes the running step and transition and clears currentResult in one locked swap, so
    /// FinishStep cannot act on it meanwhile. Nothing is done when no step was running.
    /// </summary>
    void FinishInterruptedStep(string reason)
    {
        TrialStepResult? result;
        TransitionInfo? transition;
        lock (sync) (result, transition, currentResult) = (currentResult, currentTransition, null);
        if (result == null) return;
        result.Notes.Add($"Шаг прерван: {reason}.");
        result.EndS = recorder.Elapsed;
        // Пропадание напряжения на сбросе нагрузки записывается показателем.
        if ((Volatile.Read(ref interrupt)?.VoltageLoss ?? false) && transition != null && transition.ToPercent < transition.FromPercent && norms.Has(TrialIndicator.NoTrip))
        {
            var caption = TrialRunText.TransitionCaption(transition.FromPercent, transition.ToPercent);
            result.Indicators.Add(TrialEvaluator.Evaluate(TrialIndicator.NoTrip, $"{TrialIndicators.Caption(TrialIndicator.NoTrip)} — {caption}", 0, norms.Find(TrialIndicator.NoTrip, NormDirection.Down, NormRow.Classify(transition.ToPercent - transition.FromPercent), null, passport.NormDrive), null));
        }
        // The interrupted step joins the results before Complete builds the outcome.
        lock (sync) results.Add(result);
        WriteFile(() => writer.AppendStepResult(result));
    }

    /// <summary>
    /// Builds the outcome, flushes pending data, writes the final event and the completion record,
    /// then publishes the outcome, path and checksum. Load drops are re-evaluated and discharge
    /// results recomputed first, because the outcome takes the step results as they are at that
    /// moment.
    /// </summary>
    void Complete(string? reason)
    {
        AmbientConditions? conditionsEnd;
        lock (sync) conditionsEnd = this.conditionsEnd;
        discharge?.Recompute(Results);
        ReevaluateLoadOffs();
        var (temperature, cells) = discharge?.End ?? (null, null);
        var readings = discharge?.Readings ?? [];
        var outcome = new TrialOutcome
        {
            InterruptReason = reason,
            DurationS = recorder.Elapsed,
            Steps = [.. Results],
            Cross = WithDelta(TrialEvaluator.Cross(norms, passport, steadyPoints, droopMeasurement), new DeltaContext(norms)).ToList(),
            RatedLoad = ratedLoad,
        };
        // Description warnings come first, then those raised during the run.
        outcome.Warnings = [.. Description.Warnings, .. warnings];
        // Power correction runs only when some step asks for it and the passport has a correction
        // method.
        if (Description.Program.Steps.Any(step => step.Checks.HasFlag(StepChecks.PowerCorrection) || step.LevelUnit == LevelUnit.RatedCorrected)
            && passport.PowerCorrection is { Method: not PowerCorrectionMethod.None })
        {
            outcome.Power = PowerCorrection.Compute(passport, Description.ConditionsStart, conditionsEnd, powerMeasuredKw ?? double.NaN, out var problem);
            if (problem != null) outcome.Warnings.Add("Пересчёт мощности не выполнен: " + problem);
        }
        // The outcome kind is decided once all indicators and warnings are in place.
        outcome.Kind = outcome.Decide(norms.HasObjectNorms);
        // Накопленные события и секунды уходят в файл до итога.
        FlushEvents();
        // Seconds are flushed with force, ignoring the SecondsFlushS throttle, so the last seconds
        // reach the file.
        FlushSeconds(true);
        var stopped = reason == null ? $"Испытание завершено: {OutcomeText(outcome)}." : $"Испытание прервано: {reason}.";
        // Written directly rather than queued, so it lands after the flushed events and before the
        // completion record.
        AppendEventNow(reason == null ? "end" : "interrupt", stopped);
        var completion = new TrialCompletion
        {
            Finished = clock.GetLocalNow(),
            Outcome = outcome,
            ConditionsEnd = conditionsEnd?.Clone(),
            BatteryTemperatureEndC = battery ? temperature : null,
            BatteryTemperatureReadings = battery && readings.Count > 0 ? [.. readings] : null,
            CellVoltagesAfter = battery ? cells is not null ? [.. cells] : null : null,
            ElectrolyteDensityAfter = battery ? discharge?.EndDensities is { } after ? [.. after] : null : null,
        };
        string? path = null;
        string? sum = null;
        // If completion cannot be written, the writer is disposed; filePath then keeps its earlier
        // value.
        if (!WriteFile(() => path = writer.Complete(completion, out sum)))
            writer.Dispose();
        lock (sync) { this.outcome = outcome; filePath = path ?? filePath; checksum = sum; }
        journal.Add(reason == null ? JournalLevel.Info : JournalLevel.Alarm, Group.Name, stopped, SourceRef.Group(Group.Id).ToString());
        archive?.TrialEvent(Group, reason == null ? $"завершено — {OutcomeText(outcome)}." : $"прервано — {reason}.");
    }

    /// <summary>
    /// Any kind not listed, including an interrupted outcome, is shown as interrupted.
    /// </summary>
    static string OutcomeText(TrialOutcome result) => result.Kind switch
    {
        TrialOutcomeKind.Conforms => result.HasReservations() ? "соответствует требованиям, с оговорками" : "соответствует требованиям",
        TrialOutcomeKind.NotConforms => "не соответствует требованиям",
        TrialOutcomeKind.Measured => "измерения выполнены, без оценки",
        TrialOutcomeKind.Undetermined => "соответствие не установлено",
        _ => "прервано",
    };

    // Управление и связь
    /// <summary>Уставка уровня шага; при смене характера реактива сначала снимается прежний реактив.</summary>
    async Task<ApplyResult> SetLoadAsync(PlannedStep planned, double percent, string? archiveText)
    {
        // Sends the step setpoint for a level. If the installed reactive has a different
        // character, it first sends active power without reactive and waits until the PLC reports
        // none. It warns when the selected active power differs from the target by more than 5 %.
        var target = Target(planned, percent);
        // Реактив другого характера: сначала уставка без реактива, затем ожидание его отключения.
        if (target.Character is { } wanted && Group.State.InstalledCharacter is { } installed && installed != wanted)
        {
            var intermediate = new LoadTarget(target.ActiveW, 0);
            await ApplyAsync(intermediate);
            lock (sync) currentTarget = intermediate;
            await WaitReactiveClearedAsync();
        }
        var apply = await ApplyAsync(target);
        lock (sync) { currentPercent = percent; currentTarget = target; }
        if (archiveText != null) archive?.TrialEvent(Group, archiveText, TimeSpan.FromSeconds(timing.ArchiveWindowS));
        // For example, a 100 kW target with 94 kW selected differs by 6 kW, more than 5 kW, and
        // raises a warning.
        if (target.ActiveW > 0 && Math.Abs(apply.SelectedW - target.ActiveW) > target.ActiveW * 0.05)
            AddEvent("warning", $"Подобрано {LoadText(apply.SelectedW)} вместо {LoadText(target.ActiveW)} — отклонение больше 5 % ({TrialText.LoadToleranceClause(passport.Kind)}).");
        return apply;
    }

    async Task<ApplyResult> ApplyAsync(LoadTarget target)
    {
        // The command moment is stored before sending, so guards count from the command even while
        // the apply is pending.
        Volatile.Write(ref lastCommandS, recorder.Elapsed);
        try
        {
            var apply = await Group.ApplyTargetAsync(target, "испытание", capture: capture, cancellationToken: stop.Token);
            lock (sync) { lastApply = apply; lastApplyS = recorder.Elapsed; }
            return apply;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Cancellation by an interrupt becomes TrialInterruptException carrying the stored
            // stop.
            throw Interrupted();
        }
        catch (ControlBlockedException error)
        {
            // A group that refuses control interrupts the run with the guards' alarm unload mode.
            var request = new TrialStop("уставка не передана: " + error.Message.TrimEnd('.'), guards.AlarmUnload, false, false);
            throw Interrupt(request);
        }
    }

    LoadTarget Target(PlannedStep planned, double percent)
    {
        if (direct) return CurrentTarget(DcLoad.LevelCurrentA(passport, percent));
        var activeKw = passport.RatedPowerKw * percent / 100;
        var powerFactor = planned.PowerFactor;
        // Reactive is P·tanφ. For example, 100 kW at power factor 0.8 gives 75 kvar. Power factor
        // 1, or any value outside (0, 1), gives 0.
        var reactiveKvar = powerFactor < 0.999999999 && powerFactor > 0 ? activeKw * Math.Sqrt(1 - powerFactor * powerFactor) / powerFactor : 0;
        // Capacitive load is sent as negative reactive.
        if (planned.Character == LoadKind.Capacitive) reactiveKvar = -reactiveKvar;
        return new LoadTarget((long)Math.Round(activeKw * 1000), (long)Math.Round(reactiveKvar * 1000));
    }

    async Task WaitReactiveClearedAsync()
    {
        var deadline = recorder.Elapsed + timing.ConfirmTimeoutS;
        while (Group.State.InstalledCharacter != null)
        {
            // If the PLC keeps reactive of the old character past ConfirmTimeoutS, the run is
            // interrupted with gradual unloading.
            if (recorder.Elapsed > deadline)
                throw Interrupt(new TrialStop($"ПЛК не отключил реактивную нагрузку прежнего характера за {TrialRunText.Number(timing.ConfirmTimeoutS)} с", TrialUnload.Gradual, false, false));
            // Polls at most every 20 ms, or faster if the tick is shorter; each poll runs the full
            // tick checks.
            await TickAsync(TimeSpan.FromMilliseconds(Math.Min(20, timing.Tick.TotalMilliseconds)));
        }
    }

    /// <summary>Ожидание подтверждения уставки ПЛК; возвращает момент подтверждения, null — не подтвердил за таймаут.</summary>
    async Task<double?> WaitConfirmAsync(ApplyResult apply)
    {
        var deadline = recorder.Elapsed + timing.ConfirmTimeoutS;
        for (; ; )
        {
            if (IsInstalled(apply))
            {
                var confirmed = recorder.Elapsed;
                // Confirmation also moves lastCommandS, so the guards count time from when the
                // load really changed.
                Volatile.Write(ref lastCommandS, confirmed);
                return confirmed;
            }
            if (recorder.Elapsed > deadline)
            {
                // A missing confirmation is a warning only; callers decide how to continue.
                AddEvent("warning", "ПЛК не подтвердил переключение ступеней за " + TrialRunText.Number(timing.ConfirmTimeoutS) + " с.");
                return null;
            }
            await TickAsync(TimeSpan.FromMilliseconds(Math.Min(20, timing.Tick.TotalMilliseconds)));
        }
    }

    /// <summary>
    /// Ожидание установления: U и f в коридоре уровня непрерывно SettleWindowS. Возвращает момент установления;
    /// null — не установилось за отведённое время или оператор завершил шаг.
    /// </summary>
    async Task<double?> SettleAsync(double levelPercent, double fromS, double limitS, string what, bool finishable = false)
    {
        var voltageBand = VoltageBand(levelPercent);
        var frequencyBand = FrequencyBand(levelPercent);
        var deadline = fromS + limitS;
        string phase;
        // The phase is read once, so the settle suffix does not pile up on repeated updates.
        lock (sync) phase = progress.Phase;
        var criterion = direct ? $"U в ±{TrialRunText.Number(voltageBand)} % {TrialRunText.Duration(timing.SettleWindowS)} подряд"
            : $"U в ±{TrialRunText.Number(voltageBand)} % и f в ±{TrialRunText.Number(frequencyBand)} % {TrialRunText.Duration(timing.SettleWindowS)} подряд";
        for (; ; )
        {
            SetPhase($"{phase} ({criterion}; {TrialRunText.Duration(Math.Max(0, recorder.Elapsed - fromS))} из {TrialRunText.Duration(limitS)})");
            // A settle is checked before the finish request and the deadline, so a level that
            // settles on the last tick still counts.
            if (TrialMath.SettledAt(recorder.SecondsSince(fromS), fromS, RatedU, passport.RatedFrequencyHz, voltageBand, frequencyBand, timing.SettleWindowS) is { } settled)
                return settled;
            // Only finishable waits end on an operator finish; others ignore it.
            if (finishable && StepFinishRequested) return null;
            if (recorder.Elapsed > deadline)
            {
                var note = $"{TrialRunText.Capitalize(what)}: не установилось за {TrialRunText.Duration(limitS)}.";
                // The note goes to the running step's result and to the trial warnings under the
                // same lock.
                lock (sync) { currentResult?.Notes.Add(note); warnings.Add(note); }
                AddEvent("warning", note);
                return null;
            }
            await TickAsync();
        }
    }

    /// <summary>Полуширина коридора напряжения на уровне, %; по умолчанию ±1,0 %.</summary>
    double VoltageBand(double levelPercent) => norms.RecoveryHalfBand(voltage: true, levelPercent) ?? 1.0;

    /// <summary>Полуширина коридора частоты на уровне, %; по умолчанию ±0,5 %.</summary>
    double FrequencyBand(double levelPercent) => norms.RecoveryHalfBand(voltage: false, levelPercent) ?? 0.5;

    /// <summary>
    /// Такт хода: задержка, проверки связи и управления, обработка выбывших ступеней, запись накопленного.
    /// Запрошенный обрыв прерывает ход исключением.
    /// </summary>
    async Task TickAsync(TimeSpan? delay = null)
    {
        // Waits one tick, then checks the interrupt, links and control, rechecks the interrupt,
        // checks sessions, handles queued dropouts and flushes data. A requested stop turns into
        // TrialInterruptException here.
        try
        {
            await Task.Delay(delay ?? timing.Tick, clock, stop.Token);
        }
        catch (OperationCanceledException)
        {
            throw Interrupted();
        }

        // Checked again after the delay because a guard may have requested a stop without the
        // delay being cancelled yet.
        if (Volatile.Read(ref interrupt) != null) throw Interrupted();
        CheckLinks();
        CheckControl();
        // Link and control checks may request an interrupt, which is thrown before any session
        // check or dropout handling.
        if (Volatile.Read(ref interrupt) != null) throw Interrupted();
        CheckSessions();
        while (losses.TryDequeue(out var loss)) await HandleLossAsync(loss);
        FlushEvents();
        FlushSeconds(false);
    }

    // Защиты и обрывы
    TrialInterruptException Interrupted() => new(Volatile.Read(ref interrupt) ?? new TrialStop("испытание остановлено", TrialUnload.Immediate, false, false));

    /// <summary>
    /// Stores the request and returns the exception to throw, which carries the first stored stop,
    /// not necessarily this request.
    /// </summary>
    TrialInterruptException Interrupt(TrialStop request)
    {
        RequestInterrupt(request);
        return Interrupted();
    }

    void RequestInterrupt(TrialStop request)
    {
        // Only the first request is stored and cancels stop.
        var current = Interlocked.CompareExchange(ref interrupt, request, null);
        if (current != null)
        {
            // Обрыв уже запрошен: последующий запрос может только ускорить снятие нагрузки.
            if (current.Unload is not (TrialUnload.Gradual or TrialUnload.Fast) || dropNow.IsCancellationRequested) return;
            // An immediate request drops the load during a stepped unload.
            if (request.Unload == TrialUnload.Immediate)
            {
                AddEvent("unload", "Нагрузка сбрасывается сразу: " + request.Reason + ".");
                RequestDrop();
            }
            else if (request.Unload == TrialUnload.Fast && current.Unload == TrialUnload.Gradual && Interlocked.Exchange(ref unloadMode, (int)TrialUnload.Fast) != (int)TrialUnload.Fast)
                AddEvent("unload", "Нагрузка снимается быстро: " + request.Reason + ".");
            return;
        }
        // Cancelling stop ends the current TickAsync delay or apply on the run task.
        try { stop.CancelAsync(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Команда «сбросить нагрузку сразу»: ступенчатое снятие прекращается, отдаётся уставка 0.</summary>
    void RequestDrop()
    {
        // Cancelling again after the first call has no further effect.
        try { dropNow.CancelAsync(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Быстрый отсчёт — защитам. Во время разряда батареи защита, заканчивающая разряд, завершает его, а не обрывает испытание.
    /// </summary>
    void OnFastSample(TrialSample sample)
    {
        // Builds the guard input from each fast sample. During an active discharge it passes the
        // discharge voltages and time since the discharge start; otherwise it passes the
        // engine-start flag. A guard stop that ends a discharge cuts the discharge, and any other
        // stop interrupts the run.
        GuardSample window;
        var activeDischarge = discharge;
        if (activeDischarge != null && activeDischarge.Active)
            window = new GuardSample(sample.TimeS - Volatile.Read(ref lastCommandS), false, true, activeDischarge.LastSecondV, activeDischarge.OpenCircuitV, sample.TimeS - activeDischarge.StartS);
        else window = new GuardSample(sample.TimeS - Volatile.Read(ref lastCommandS), Volatile.Read(ref engineStarting), false, double.NaN, double.NaN, double.NaN);
        if (guards.Sample(sample, window) is { } stop)
            if (stop.EndsDischarge && discharge != null) discharge.Cut(stop.Reason, sample.TimeS);
            else RequestInterrupt(stop);
    }

    /// <summary>Проверка связи с модулями и измерителями, а также свежести показаний.</summary>
    void CheckLinks()
    {
        // Load modules and meters are checked together, each device once.
        var links = inputs.Select(input => input.Device).Concat(Group.Measurement.Meters.Select(meter => meter.Device))
            .Distinct().Select(device => new GuardLink(device.Device.Id, device.Device.Name, device.State.CanUseData)).ToList();
        // The first meter whose reading is stale is named to the guards.
        var stale = Group.Measurement.Meters.FirstOrDefault(meter => meter.ReadingOf(meter.Device.State) is { IsStale: true })?.Meter.Name;
        var fault = guards.Links(recorder.Elapsed, links, recorder.LastUsableS, Description.RefreshCounted == true, stale);
        if (fault != null) RequestInterrupt(fault);
    }

    /// <summary>Проверка управляемости модулей: связь, блокирующие аварии, режим, автоматика, роль соединения.</summary>
    void CheckControl()
    {
        // For each member the guards get: connected with data, blocking alarm text, remote mode,
        // block reason, automatic mode and whether the connection is only observing.
        var members = Group.State.Members.Select(member =>
        {
            var device = member.Input.Device;
            return new GuardMember(member.Connected && member.Data != null, ControlGuards.BlockingAlarmText(device.Device, device.State),
                StateTexts.IsRemote(member.Mode), member.BlockReason, member.Data?.Auto?.IsOn ?? false,
                device.State.Role == ConnectionRole.Observer, device.Device.DisplayName);
        });
        if (guards.Control(members) is { } stop) RequestInterrupt(stop);
    }

    /// <summary>
    /// Связь с модулем восстановилась — через SessionCheckS включённая нагрузка сверяется с последней уставкой.
    /// </summary>
    void CheckSessions()
    {
        // Only usable modules are checked. A module seen for the first time just records its
        // session.
        foreach (var device in inputs.Select(input => input.Device).Distinct())
        {
            var state = device.State;
            if (!state.CanUseData) continue;
            if (sessions.TryGetValue(device, out var session) && session != state.Session)
            {
                AddEvent("warning", "Связь с модулем «" + device.Device.DisplayName + "» восстановлена — нагрузка сверяется с заданной.");
                // A changed session schedules the load check SessionCheckS later.
                sessionCheckAt = recorder.Elapsed + timing.SessionCheckS;
            }
            sessions[device] = state.Session;
        }

        if (sessionCheckAt is not { } at || recorder.Elapsed < at) return;
        sessionCheckAt = null;
        ApplyResult? last;
        lock (sync) last = lastApply;
        // Nothing is checked if no setpoint was sent, or if the last one is still installed
        // exactly.
        if (last == null || IsInstalled(last)) return;
        var active = Group.State.InstalledW;
        // The tolerance is 5 % of the selected watts, at least 1000 W. For example, 10 kW allows 1
        // kW and 40 kW allows 2 kW; a larger difference interrupts.
        if (Math.Abs(active - last.SelectedW) > Math.Max(last.SelectedW * 0.05, 1000))
            throw Interrupt(new TrialStop($"после восстановления связи включено {LoadText(active)} вместо {LoadText(last.SelectedW)} — ПЛК мог снять нагрузку при потере связи", TrialUnload.Gradual, false, false));
    }

    /// <summary>Выбывшие ступени обрабатываются на задаче хода.</summary>
    void OnStepsLost(GroupController source, StepLoss loss) => losses.Enqueue(loss);

    /// <summary>
    /// Handles one dropout on the run task. It interrupts when dropouts are set to interrupt. With
    /// compensation or repeat it restores the target, stepping up from the installed level.
    /// Otherwise it accepts losses within 5 %. Finally it marks the episode that was running when
    /// handling started as spoiled.
    /// </summary>
    async Task HandleLossAsync(StepLoss loss)
    {
        AddEvent("dropout", loss.Text);
        // The episode is taken before any awaits, so the episode running at the dropout is the one
        // spoiled, even after restoring.
        var current = episode;
        if (interruption.Dropout == DropoutEpisode.Interrupt)
            throw Interrupt(new TrialStop("выбыли ступени: " + string.Join("; ", loss.Steps), TrialUnload.Gradual, false, false));
        LoadTarget target;
        double level;
        lock (sync) (target, level) = (currentTarget, currentPercent);
        if (compensate || interruption.Dropout == DropoutEpisode.Repeat)
        {
            if (level > LevelEpsilon)
            {
                // All waypoints but the last are applied as fractions of the target. For example,
                // a 100 kW target at 50 % with installed at 20 % and waypoints [35, 50] applies 70
                // kW first, then the full target.
                var levels = TrialMath.SplitTransition(InstalledPercent(), level, passport.EffectiveMaxStepUp, passport.MaxStepDownPercent, []);
                foreach (var waypoint in levels.Take(Math.Max(0, levels.Count - 1)))
                {
                    var fraction = waypoint / level;
                    var commanded = recorder.Elapsed;
                    var applied = await ApplyAsync(new LoadTarget((long)Math.Round(target.ActiveW * fraction), (long)Math.Round(target.ReactiveVar * fraction)));
                    await WaitConfirmAsync(applied);
                    await SettleAsync(waypoint, commanded, timing.UnloadSettleLimitS, "восстановление нагрузки");
                }
            }
            var apply = await ApplyAsync(target);
            // If the group cannot select within 5 % of the target, the run is interrupted.
            if (target.ActiveW > 0 && Math.Abs(apply.SelectedW - target.ActiveW) > target.ActiveW * 0.05)
                throw Interrupt(new TrialStop("выбыли ступени, нагрузку восстановить нельзя", TrialUnload.Gradual, false, false));
            AddEvent("compensation", "Нагрузка восстановлена: " + LoadText(apply.SelectedW) + ".");
        }
        else
        {
            // Без компенсации испытание продолжается, если нагрузка осталась в пределах 5 %.
            var active = Group.State.InstalledW;
            if (target.ActiveW > 0 && Math.Abs(active - target.ActiveW) > target.ActiveW * 0.05)
                throw Interrupt(new TrialStop("выбыли ступени, нагрузка отличается от заданной больше чем на 5 %, а компенсация отключена", TrialUnload.Gradual, false, false));
        }

        // Идущий эпизод помечается испорченным.
        current?.Spoil(recorder.Elapsed);
    }

    // События и запись
    Episode BeginEpisode(EpisodeKind kind) => episode = new Episode(kind);

    /// <summary>
    /// Clears the field only if it still holds the ended episode.
    /// </summary>
    void EndEpisode(Episode ended)
    { if (episode == ended) episode = null; }

    void AddEvent(string kind, string text)
    {
        // Each event has wall time and trial time; it goes to the list for the screen and to the
        // queue for the file.
        var item = new TrialEvent { Time = clock.GetLocalNow(), TimeS = recorder.Elapsed, Kind = kind, Text = text };
        lock (sync) events.Add(item);
        pendingEvents.Enqueue(item);
        RaiseChanged();
    }

    /// <summary>Событие, которое пишется в файл сразу, минуя очередь.</summary>
    void AppendEventNow(string kind, string text)
    {
        // Used for the final event in Complete, after the queue has been flushed.
        var item = new TrialEvent { Time = clock.GetLocalNow(), TimeS = recorder.Elapsed, Kind = kind, Text = text };
        lock (sync) events.Add(item);
        WriteFile(() => writer.AppendEvent(item));
    }

    /// <summary>
    /// Writes queued events in order and flushes once if any write succeeded.
    /// </summary>
    void FlushEvents()
    {
        var wrote = false;
        while (pendingEvents.TryDequeue(out var item))
            wrote |= WriteFile(() => writer.AppendEvent(item));
        if (wrote) WriteFile(writer.Flush);
    }

    void FlushSeconds(bool force)
    {
        var now = recorder.Elapsed;
        // Without force, writes happen at most once per SecondsFlushS.
        if (!force && now - secondsFlushedAt < timing.SecondsFlushS) return;
        secondsFlushedAt = now;
        // Fetches seconds from the cursor and gets the next cursor value back.
        var fresh = recorder.SecondsFrom(secondsWritten, out var nextWritten);
        if (fresh.Count == 0) return;
        if (WriteFile(() =>
        {
            writer.AppendSeconds(fresh);
            writer.Flush();
        }))
            secondsWritten = nextWritten;
    }

    /// <summary>Вызывается перед каждой записью в файл испытания.</summary>
    internal Action? FileFault { get; set; }

    /// <summary>
    /// Runs one file write. The first IO, access or disposed error stops all later writes, logs and
    /// journals the failure and interrupts the run with gradual unloading. It returns false for a
    /// skipped or failed write. FileFault runs inside the try, so its exceptions are handled the
    /// same way.
    /// </summary>
    bool WriteFile(Action write)
    {
        if (Volatile.Read(ref fileFailed) != 0) return false;
        try
        {
            FileFault?.Invoke();
            write();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            if (Interlocked.Exchange(ref fileFailed, 1) == 0)
            {
                logger.LogError(error, "Не удалось записать файл испытания");
                var reason = $"ошибка записи файла испытания: {error.Message.TrimEnd('.')}";
                journal.Add(JournalLevel.Alarm, Group.Name, $"Испытание: {reason}. Файл больше не пишется; итог — на экране.", SourceRef.Group(Group.Id).ToString());
                RequestInterrupt(new TrialStop(reason, TrialUnload.Gradual, false, false));
            }
            return false;
        }
    }

    void SetPhase(string phase)
    {
        lock (sync)
        {
            // An unchanged phase raises no event.
            if (progress.Phase == phase) return;
            progress = progress with { Phase = phase };
        }
        RaiseChanged();
    }

    void RaiseChanged()
    {
        // Исключение обработчика не должно валить ход испытания.
        try { Changed?.Invoke(this); } catch (Exception error) { logger.LogError(error, "Ошибка обработчика хода испытания"); }
    }

    /// <summary>
    /// DC trials show amps converted from watts at the setpoint and step voltages; AC trials show
    /// kW.
    /// </summary>
    string LoadText(long watts)
        => direct ? TrialRunText.Amps(DcLoad.CurrentA(watts / 1000.0, passport.SetpointVoltageV, dcStepVoltage)) + " А" : TrialRunText.Kw(watts) + " кВт";

    /// <summary>
    /// DC trials use the setpoint voltage as rated voltage for settling and statistics.
    /// </summary>
    double RatedU => direct ? passport.SetpointVoltageV : passport.RatedVoltageV;

    // ITrialEngine

    TrialRecorder ITrialEngine.Recorder => recorder;
    TrialTiming ITrialEngine.Timing => timing;
    GroupController ITrialEngine.Group => Group;
    ArchiveService? ITrialEngine.Archive => archive;
    bool ITrialEngine.StepFinishRequested => StepFinishRequested;

    void ITrialEngine.AddEvent(string kind, string text) => AddEvent(kind, text);
    void ITrialEngine.SetPhase(string phase) => SetPhase(phase);

    /// <summary>
    /// Lets the discharge branch retitle the step.
    /// </summary>
    void ITrialEngine.SetStepCaption(string caption)
    {
        lock (sync) progress = progress with { StepCaption = caption };
        RaiseChanged();
    }

    Task ITrialEngine.TickAsync() => TickAsync();

    /// <summary>
    /// A tick without link, control or session checks and without dropout handling. It returns
    /// false instead of throwing when stop is cancelled.
    /// </summary>
    async Task<bool> ITrialEngine.IdleTickAsync()
    {
        // Такт без проверок: false — испытание прерывается.
        try
        {
            await Task.Delay(timing.Tick, clock, stop.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        FlushEvents();
        FlushSeconds(false);
        return true;
    }

    Task<ApplyResult> ITrialEngine.ApplyAsync(LoadTarget target) => ApplyAsync(target);

    Task<double?> ITrialEngine.WaitConfirmAsync(ApplyResult apply) => WaitConfirmAsync(apply);

    /// <summary>
    /// Updates the remembered target without sending anything, for setpoints the discharge branch
    /// applied itself.
    /// </summary>
    void ITrialEngine.SetLoad(LoadTarget target, double percent)
    {
        lock (sync) { currentTarget = target; currentPercent = percent; }
    }

    void ITrialEngine.AppendTableRow(PlannedStep planned) => AppendTableRow(planned);

    /// <summary>
    /// Returns the exception for the caller to throw.
    /// </summary>
    Exception ITrialEngine.Interrupt(TrialStop stop) => Interrupt(stop);

    void ITrialEngine.RaiseChanged() => RaiseChanged();

    // Внутренние типы

    /// <summary>Эпизод хода — переход или выдержка; выбывание ступени внутри него портит эпизод.</summary>
    enum EpisodeKind { Transient, Hold }

    /// <summary>
    /// Dropped means a drop request cancelled the wait.
    /// </summary>
    enum UnloadConfirm { Confirmed, NotConfirmed, Dropped }

    /// <summary>
    /// A transition or hold during which dropouts happened. Its list is locked on itself because
    /// Spoiled is read between ticks while HandleLossAsync adds to it.
    /// </summary>
    sealed class Episode(EpisodeKind kind)
    {
        public EpisodeKind Kind { get; } = kind;
        readonly List<double> spoiledAt = [];
        public bool Spoiled { get { lock (spoiledAt) return spoiledAt.Count > 0; } }
        /// <summary>Моменты выбывания ступеней внутри эпизода.</summary>
        public IReadOnlyList<double> SpoiledAt { get { lock (spoiledAt) return [.. spoiledAt]; } }
        public void Spoil(double time) { lock (spoiledAt) spoiledAt.Add(time); }
    }

    sealed record TransitionInfo(double FromPercent, double ToPercent);

    /// <summary>Записанный переход: команда, подтверждение, быстрые отсчёты и момент установления.</summary>
    sealed class TransientCapture(double fromPercent, double toPercent, double commandS, double? confirmedS, List<TrialSample> samples, double? settledS)
    {
        public double FromPercent { get; } = fromPercent;
        public double ToPercent { get; } = toPercent;
        public double CommandS { get; } = commandS;
        public double? ConfirmedS { get; } = confirmedS;
        public List<TrialSample> Samples { get; } = samples;
        public double? SettledS { get; } = settledS;
        /// <summary>
        /// Set after construction when a spoiled transition may not be repeated.
        /// </summary>
        public bool Unreliable { get; set; }
        public bool CutByOperator { get; init; }
    }

    /// <summary>Окно оценки выдержки, исключённые отрезки и сведения о досрочном завершении.</summary>
    sealed record HoldWindow(double Start, double End, IReadOnlyList<(double Start, double End)> Excluded, string? Early = null, bool Unsettled = false);

    /// <summary>Сброс нагрузки, оценённый без измеренного статизма: переоценивается в конце испытания.</summary>
    sealed record LoadOff(TrialStepResult Result, TransientContext Context, bool CutByOperator, LoadDeviation? Deviation, double GapS);

    /// <summary>
    /// LoadOff marks a full-load point taken with load out of tolerance.
    /// </summary>
    sealed record FullLoadPoint(int StepIndex, string Caption, double MeanF, bool LoadOff);

    /// <summary>
    /// PeakA is the largest stage current, used for the start window's power.
    /// </summary>
    sealed record EngineStartCapture(double StartS, double ProfileEndS, double EndS, List<TrialSample> Samples, bool CutByOperator, double PeakA);

    /// <summary>Обрыв испытания с причиной и способом снятия нагрузки.</summary>
    internal sealed class TrialInterruptException(TrialStop stop) : Exception(stop.Reason)
    {
        /// <summary>
        /// The first stored stop, whose unload mode RunAsync uses to remove the load.
        /// </summary>
        public TrialStop Stop { get; } = stop;
    }
}
