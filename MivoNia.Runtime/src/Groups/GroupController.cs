/*
 * Turns a power setpoint for a group of switched load steps into step masks for each input and
 * watches the devices to restore load when steps drop out. An apply snapshots the device states,
 * builds StepOption candidates for every eligible member, gets one allocation for the whole group
 * from LoadAllocator.Find, and writes each input's mask under that input's control lease, with
 * applyGate admitting one apply at a time. Pipeline updates reach OnDeviceStateChanged, which
 * compares each member with its stored Baseline to find steps that were lost or switched off by
 * the operator, then republishes GroupState. Losses queue a compensation target that a single
 * background loop re-applies through ApplyTargetAsync. Generation counters let newer requests,
 * operator switch-offs and no-load resets supersede a queued compensation, and Capture/Release
 * give one external operation exclusive control.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Core.Steps;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Pipeline;

namespace MivoNia.Runtime.Groups;

/// <summary>
/// Controller shared by one or more inputs. A setpoint is distributed with a matrix found once for
/// the whole set of normal steps, then completed masks are sent to eligible inputs only.
/// </summary>
public sealed class GroupController : IDisposable
{
    /// <summary>
    /// Guards settings, baselines, recentApply, sequence and the publication of state;
    /// OnDeviceStateChanged holds it for the whole comparison, so baselines and the published state
    /// change together.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Separate lock for the compensation queue, applyingTarget and the generation counters, so
    /// compensation bookkeeping never has to wait for the device-update lock.
    /// </summary>
    private readonly object compensationSync = new();
    /// <summary>
    /// One-slot gate shared by ApplyTargetAsync and ResetForNoLoadAsync, so an apply and a no-load
    /// reset cannot interleave; IsApplying reads its free count.
    /// </summary>
    private readonly SemaphoreSlim applyGate = new(1, 1);
    private readonly EventJournal journal;
    private readonly ILogger logger;
    /// <summary>
    /// Cancelled by Dispose; it ends the compensation loop and abandons a no-load reset that is
    /// still waiting for the gate.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TimeProvider clock;
    // Parallel to Members: the last observed state of each input, with the device session it was taken in.
    private readonly Baseline?[] baselines;
    /// <summary>
    /// Distinct device links of the members; the pipeline callback ignores updates from any other
    /// device.
    /// </summary>
    private readonly IDeviceLink[] devices;
    private GroupState state;
    private GroupSettings settings;
    /// <summary>
    /// Outcome of the last apply; operator switch-offs and the no-load reset also replace it with a
    /// synthetic result so the UI shows the lowered setpoint.
    /// </summary>
    private ApplyResult? lastApply;
    /// <summary>
    /// Last apply that wrote at least one mask. It is kept until the observed step states match its
    /// masks, or until it is cleared, and it tells a loss handler what was actually requested.
    /// </summary>
    private RecentApply? recentApply;
    /// <summary>
    /// Target being written by ApplyTargetAsync, set after the leases are taken and cleared in its
    /// finally block; a loss seen in that window is compensated against it.
    /// </summary>
    private LoadTarget? applyingTarget;
    /// <summary>
    /// Reason of the current capture, published with Volatile so unlocked readers see a blocked
    /// group at once.
    /// </summary>
    private string? externalLock;
    /// <summary>
    /// Merged compensation target waiting for the background loop; null when nothing is queued.
    /// </summary>
    private LoadTarget? pendingCompensation;
    /// <summary>
    /// Lost power summed over every loss merged into the queue, reported in the journal when the
    /// compensation runs or is skipped.
    /// </summary>
    private long pendingLostW;
    private long pendingLostVar;
    /// <summary>
    /// True while a ProcessCompensationAsync loop is running, so OnStepsLost starts at most one
    /// loop.
    /// </summary>
    private bool compensationRunning;
    /// <summary>
    /// Raised for each non-compensation apply request, operator switch-off and no-load reset; a
    /// compensation whose generation no longer equals it is superseded.
    /// </summary>
    private long requestGeneration;
    /// <summary>
    /// Highest generation that has started or been abandoned; a loss not tied to a specific request
    /// is queued under this generation.
    /// </summary>
    private long startedGeneration;
    /// <summary>
    /// Generation of the apply in progress, paired with applyingTarget.
    /// </summary>
    private long applyingGeneration;
    /// <summary>
    /// Generation of pendingCompensation: losses with the same generation are merged, a newer one
    /// replaces the queued target, and an older one only adds its lost power.
    /// </summary>
    private long pendingGeneration;
    /// <summary>
    /// After this age an unconfirmed recent apply is no longer taken as the requested load.
    /// </summary>
    private static readonly TimeSpan RecentApplyWindow = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait for the PLC to switch AUTO off before unloading.</summary>
    public static readonly TimeSpan AutoOffWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Handed to every member so it can read the group's installed reactive character; Dispose
    /// removes it only from members that still hold this instance.
    /// </summary>
    private readonly Func<LoadKind?> characterProvider;
    /// <summary>
    /// Incremented under sync for each published state, giving every snapshot an increasing
    /// Sequence.
    /// </summary>
    private long sequence;
    private bool disposed;
    private readonly IDisposable subscription;
    /// <summary>
    /// Set and cleared with CompareExchange, so only one capture exists at a time and only its own
    /// object can release it.
    /// </summary>
    private GroupCapture? currentCapture;
    /// <summary>Setpoint kW values are rounded to 0.1 kW: more precise values cannot be dialed precisely.</summary>
    private const int SelectedDecimals = 1;
    /// <summary>
    /// Shared by the superseded check in the compensation loop and the journal entry for
    /// CompensationSupersededException.
    /// </summary>
    private const string SupersededReason = "после выбывания передана новая уставка";

    /// <summary>
    /// Nameplate totals are summed once from the members. Baselines and the first state are
    /// computed under sync before the subscription starts, so the first pipeline update has
    /// something to compare against. The TryParse result is discarded, so an unparseable policy
    /// name leaves Policy at whatever value TryParse produced.
    /// </summary>
    internal GroupController(
        GroupDefinition definition,
        IReadOnlyList<InputControl> members,
        GroupMeasurement measurement,
        EventJournal journal,
        ILogger logger,
        StatePipeline pipeline,
        TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        Id = definition.Id;
        Name = definition.Name;
        _ = SelectionPolicies.TryParse(definition.Policy, out var parsedPolicy);
        Policy = parsedPolicy;
        settings = definition.Settings;
        Members = members;
        Measurement = measurement;
        this.journal = journal;
        this.logger = logger;
        NominalW = members.Sum(static member => member.Input.NominalPowerW);
        MaxActiveW = members.Sum(static member => MaxActive(member.Input));
        NominalInductiveVar = members.Sum(static member => member.Input.NominalInductiveVar);
        NominalCapacitiveVar = members.Sum(static member => member.Input.NominalCapacitiveVar);
        // Keeps the order of LoadKinds.All, limited to the kinds that at least one member has.
        Kinds = LoadKinds.All.Where(kind => members.Any(member => member.Input.Has(kind))).ToArray();
        baselines = new Baseline?[members.Count];
        // Distinct because several inputs may share one device link.
        devices = members.Select(static member => member.Device).Distinct().ToArray();
        lock (sync)
        {
            for (var index = 0; index < members.Count; index++)
                baselines[index] = Capture(index, members[index].Device.State);
            state = Compute();
        }
        characterProvider = () => State.InstalledCharacter;
        foreach (var member in members)
            member.GroupCharacter = characterProvider;
        // A parsed immutable snapshot is enough. No device lock or protocol read happens here.
        subscription = pipeline.Subscribe(StatePipeline.GroupsOrder, $"группа «{Name}»", update =>
        {
            // The pipeline delivers an immutable state of the changed device plus a stateOf lookup
            // for the others, so Compute sees a consistent set of snapshots.
            if (devices.AsSpan().Contains(update.Device)) OnDeviceStateChanged(update.Device, update.State, update.StateOf);
        });
    }

    public string       Id        { get; }
    public string       Name      { get; }
    public SelectionPolicy Policy { get; }
    public IReadOnlyList<InputControl> Members { get; }
    /// <summary>Optional power, frequency, and information channel from a separate measuring unit.</summary>
    public GroupMeasurement Measurement { get; }
    public long         NominalW
    {
        get;
    }

    /// <summary>Largest possible active power of the group.</summary>
    public long MaxActiveW
    {
        // Sum of MaxActive for each member, computed in the constructor.
        get;
    }

    /// <summary>
    /// Active steps always add their active power, but of the inductive and capacitive sets only
    /// the larger active share is counted, because the apply path refuses to switch character while
    /// the other one is installed. Example: active steps 10 kW, inductive steps 3 kW of active
    /// power, capacitive 2 kW → 10 + max(3, 2) = 13 kW.
    /// </summary>
    private static long MaxActive(LoadInputModel input)
    {
        long Of(LoadKind kind)
        {
            var value = 0L;
            for (var step = 0; step < input.StepCount; step++)
                if (input.StepKinds[step] == kind) value += input.StepActiveW[step];
            return value;
        }
        return Of(LoadKind.Active) + Math.Max(Of(LoadKind.Inductive), Of(LoadKind.Capacitive));
    }

    /// <summary>Nameplate reactive power of the reactive steps (0 for active-only).</summary>
    public long NominalInductiveVar
    {
        // Summed from the members' nameplate values in the constructor.
        get;
    }

    public long NominalCapacitiveVar
    {
        get;
    }

    /// <summary>
    /// Fixed at construction from the members' step kinds.
    /// </summary>
    public IReadOnlyList<LoadKind> Kinds
    {
        get;
    }

    /// <summary>
    /// True when any member has inductive or capacitive steps; it switches the apply, unload and
    /// journal text between kW-only and kW-plus-kvar forms.
    /// </summary>
    public bool HasReactive => Kinds.Any(LoadKinds.IsReactive);
    public bool Has(LoadKind kind) => Kinds.Contains(kind);

    /// <summary>
    /// Active and any other kind give 0.
    /// </summary>
    public long NominalReactiveVar(LoadKind kind) => kind switch
    {
        LoadKind.Inductive => NominalInductiveVar,
        LoadKind.Capacitive => NominalCapacitiveVar,
        _ => 0,
    };

    public GroupSettings Settings
    {
        // Read under sync so a value replaced by UpdateSettings is seen as a whole.
        get { lock (sync) return settings; }
    }

    /// <summary>Atomic snapshot of the immutable group state for the UI.</summary>
    public GroupState State => Volatile.Read(ref state);
    /// <summary>
    /// Published with Volatile.Write by applies, operator switch-offs and the no-load reset, so a
    /// reader gets the latest result without locking.
    /// </summary>
    public ApplyResult? LastApply => Volatile.Read(ref lastApply);
    /// <summary>
    /// True only while an apply that wrote a mask is still kept; it is cleared by losses from
    /// operator switch-off, by the no-load reset and, in most cases, by Release.
    /// </summary>
    internal bool HasRecentApply { get { lock (sync) return recentApply is not null; } }
    /// <summary>
    /// True while an apply or a no-load reset holds applyGate; this is only a momentary reading.
    /// </summary>
    public bool IsApplying => applyGate.CurrentCount == 0;
    // A simulation hook that must complete after picking the latest queued state but before sampling it.
    internal Func<Task>? CompensationDelay { get; set; }

    /// <summary>AUTO controller of a single-input active-only group; null when not applicable.</summary>
    public AutoController?      Auto          => Members.Count == 1 && !HasReactive ? Members[0].Auto : null;
    /// <summary>
    /// First member with an AUTO controller, whatever the group size; Compute takes the group's
    /// single AUTO view from its data.
    /// </summary>
    public InputControl?        AutoInput     => Members.FirstOrDefault(member => member.Auto is not null);
    /// <summary>Single-input active-only group only: no reactive step set can change characteristics.</summary>
    public bool                 AllowAutoActivation => Auto is not null;
    /// <summary>
    /// Reads the capture reason without a lock.
    /// </summary>
    public string?              ExternalLock  => Volatile.Read(ref externalLock);

    public event Action<GroupController>? StateChanged;
    /// <summary>Raised when steps that were on drop out of availability.</summary>
    public event Action<GroupController, StepLoss>? StepsLost;

    // ------------------------------------------------------------------
    // Control
    // ------------------------------------------------------------------

    public LoadTarget? Preview(LoadTarget target)
    {
        // Runs the same candidate construction and allocation as ApplyTargetAsync, but on the
        // published state and without leases, writes or the generation counter. It returns null
        // when no member is both eligible and has an available step. Ineligible members contribute
        // empty option arrays, so the candidate array stays index-aligned with Members, as the
        // allocator's InputMasks require.
        var current = State;
        var eligible = Enumerable.Range(0, Members.Count)
            .Where(index => current.Members[index].Eligible && current.Members[index].Data?.AvailableCount > 0)
            .ToArray();
        if (eligible.Length == 0) return null;
        var candidates = Enumerable.Range(0, Members.Count).Select(index =>
        {
            if (!eligible.Contains(index)) return Array.Empty<StepOption>();
            var model = Members[index].Input;
            var data = current.Members[index].Data!;
            return data.Steps.Select((step, stepIndex) => new StepOption(
                stepIndex,
                model.StepKinds[stepIndex],
                model.StepActiveW[stepIndex],
                model.StepReactiveVar[stepIndex],
                step.IsOn,
                data.IsUsable(stepIndex),
                step.Counter ?? 0)).ToArray();
        }).ToArray();
        return LoadAllocator.Find(candidates, target, Policy, StepAllocationOptimizer.DefaultMaximumStates).Result;
    }

    /// <summary>Requested active power in kW (the setpoint provided by an external controller).</summary>
    public Task<ApplyResult> ApplySetpointAsync(double targetKw, CancellationToken cancellationToken = default)
    {
        // Rejects NaN, infinity, negatives and anything above the maximum beyond a 1e-9 kW
        // tolerance, then rounds to whole watts: 12.3456 kW becomes 12346 W. The request gets a
        // new generation inside ApplyTargetAsync, so it supersedes any queued compensation.
        var maximum = Settings.MaxSetpointKw;
        if (!double.IsFinite(targetKw) || targetKw < 0 || targetKw > maximum + 1e-9)
            throw new ArgumentOutOfRangeException(
                nameof(targetKw),
                $"Допустимый диапазон уставки: 0…{maximum:0.###} кВт.");
        return ApplyTargetAsync(
            LoadTarget.Active((long)Math.Round(targetKw * 1000.0)),
            "оператор", null, cancellationToken);
    }

    /// <summary>Applies a complete operator setpoint (kVA, active W, reactive power, or kVA+cos φ).</summary>
    public Task<ApplyResult> ApplySetpointAsync(
        LoadSetpoint setpoint,
        CancellationToken cancellationToken = default)
    {
        // The setpoint must pass its own Problem check and then the group limits in CheckTarget
        // before it is queued on the apply gate.
        ArgumentNullException.ThrowIfNull(setpoint);
        if (setpoint.Problem() is { } problem) throw new ArgumentOutOfRangeException(nameof(setpoint), problem);
        var target = setpoint.ToTarget();
        if (CheckTarget(target) is { } type)
            throw new ArgumentOutOfRangeException(nameof(setpoint), type);
        return ApplyTargetAsync(target, "оператор", setpoint, cancellationToken);
    }

    /// <summary>Disables AUTO when needed and requests zero active/reactive power through this controller.</summary>
    public async Task<ApplyResult> UnloadAsync(CancellationToken cancellationToken = default)
    {
        // Refuses under a capture. It switches AUTO off on each member where it is on, then polls
        // every 50 ms until every such member reports it off and a fresh Compute no longer shows
        // AUTO mode, and gives up after AutoOffWait. Missing AUTO data counts as still on. Only
        // after that is a zero setpoint applied.
        var blocked = ExternalLock;
        if (blocked is not null) throw new ControlBlockedException(blocked);
        var automatic = Members.Where(member => member.Auto?.Data?.IsOn == true).ToArray();
        foreach (var member in automatic)
            await member.Auto!.SetAutoAsync(false, cancellationToken).ConfigureAwait(false);
        if (automatic.Length > 0)
        {
            var started = clock.GetTimestamp();
            while (automatic.Any(member => member.Auto!.Data?.IsOn ?? true) || Compute().IsAutoMode)
            {
                if (clock.GetElapsedTime(started) > AutoOffWait)
                    throw new ControlBlockedException(
                        $"Режим АВТО не выключился за {AutoOffWait.TotalSeconds:0} с — нагрузка не снята.");
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }
        // Active-only groups take the plain kW path with 0 kW.
        if (!HasReactive)
            return await ApplySetpointAsync(0, cancellationToken).ConfigureAwait(false);
        // Reactive groups get a zero setpoint in the installed character, or in the group's first reactive one.
        var character = State.InstalledCharacter ?? (Has(LoadKind.Inductive) ? LoadKind.Inductive : LoadKind.Capacitive);
        return await ApplySetpointAsync(new LoadSetpoint(SetpointMode.ActiveReactive, 0, 0, character), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Validation of a setpoint against the group limits. It never adjusts the value: it returns the
    /// reason the setpoint is rejected, or null when it is acceptable.
    /// </summary>
    public string? CheckTarget(LoadTarget target)
    {
        // Checks run in order and the first failure is returned. Tolerance is 1e-6 in kW units:
        // with MaxSetpointKw 50, a target of 50000 W passes and 50001 W (50.001 kW) fails. The P
        // limit applies only when the group has active steps. For a character, the kind must
        // exist, |Q| must be within its limit, and the installed character must not differ. The
        // kVA limit applies only to reactive groups with a configured maximum.
        var current = Settings;
        string Number(double value) => value.ToString("0.###", TextFormat.Culture);
        if (target.ActiveW < 0) return "P должна быть неотрицательной.";
        if (Has(LoadKind.Active) && target.ActiveW / 1000.0 > current.MaxSetpointKw + 1e-6)
            return $"P {Number(target.ActiveW / 1000.0)} кВт больше максимальной уставки {Number(current.MaxSetpointKw)} кВт.";
        if (target.Character is { } kind)
        {
            if (!Has(kind))
                return "В группе нет " + (kind == LoadKind.Inductive ? "индуктивных" : "ёмкостных") + " ступеней.";
            var maxKvar = current.MaxReactiveKvar(kind);
            var kvar = Math.Abs(target.ReactiveVar) / 1000.0;
            if (kvar > maxKvar + 1e-6)
                return $"Q {Number(kvar)} {LoadKinds.UnitWithMark(kind)} больше максимальной уставки {Number(maxKvar)} {LoadKinds.UnitWithMark(kind)}.";
            if (State.InstalledCharacter is { } installed && installed != kind)
                return "Включена " + (installed == LoadKind.Inductive ? "индуктивная" : "ёмкостная") +
                       " нагрузка — сменить характер можно только при нулевой реактивной мощности: сначала задайте 0 квар.";
        }
        if (HasReactive && current.MaxSetpointKva is { } maxKva && target.ApparentVa / 1000.0 > maxKva + 1e-6)
            return $"S {Number(target.ApparentVa / 1000.0)} кВА больше максимальной уставки {Number(maxKva)} кВА.";
        return null;
    }

    /// <summary>
    /// Auto is null for groups with several members or with reactive steps, and the member count
    /// picks the message; a capture also blocks the change.
    /// </summary>
    public async Task SetAutoModeAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var auto = Auto ?? throw new ControlBlockedException(
            Members.Count > 1
                ? "Режим АВТО нельзя включить для ввода, входящего в группу с несколькими вводами."
                : "Ввод группы не поддерживает режим АВТО.");
        var blocked = ExternalLock;
        if (blocked is not null) throw new ControlBlockedException(blocked);
        await auto.SetAutoAsync(enabled, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same AUTO and capture checks as SetAutoModeAsync, with a single message when AUTO is
    /// unavailable.
    /// </summary>
    public async Task WriteAutoSetpointAsync(double kw, CancellationToken cancellationToken = default)
    {
        var auto = Auto ?? throw new ControlBlockedException("Группа не поддерживает режим АВТО.");
        var blocked = ExternalLock;
        if (blocked is not null) throw new ControlBlockedException(blocked);
        await auto.WriteSetpointAsync(kw, cancellationToken).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Lock, configuration and state updates
    // ------------------------------------------------------------------

    internal GroupCapture Capture(string reason)
    {
        // The capture is installed with CompareExchange from null, so a second caller throws with
        // the current lock reason. The reason is then pushed to the group and to each member
        // before recomputing, so the published state shows the group blocked. The returned object
        // is the key that Release needs.
        var capture = new GroupCapture(this, reason);
        if (Interlocked.CompareExchange(ref currentCapture, capture, null) is not null)
            throw new ControlBlockedException(ExternalLock ?? $"Группа «{Name}» уже захвачена.");
        Volatile.Write(ref externalLock, reason);
        foreach (var member in Members) member.SetExternalLock(reason);
        Recompute();
        return capture;
    }

    internal void Release(GroupCapture capture)
    {
        // Ignored unless this capture is the current one, so a stale or foreign capture cannot
        // unlock the group.
        if (Interlocked.CompareExchange(ref currentCapture, null, capture) != capture) return;
        foreach (var member in Members) member.SetExternalLock(null);
        Volatile.Write(ref externalLock, null);
        lock (sync)
        {
            // Keeps recentApply only when it is an unconfirmed request for 0 W and 0 var; any
            // other recent apply is dropped when the capture ends.
            if (recentApply is not { Confirmed: false, Result.Requested: { ActiveW: 0, ReactiveVar: 0 } })
                recentApply = null;
        }
        // Losses observed before the capture ended must not start a compensation afterwards.
        lock (compensationSync)
        {
            pendingCompensation = null;
            pendingLostW = 0;
            pendingLostVar = 0;
        }
        Recompute();
    }

    internal void UpdateSettings(GroupSettings value)
    {
        // Replaced under sync, then republished so derived state such as limits and blocking
        // follows the new settings.
        lock (sync) settings = value;
        Recompute();
    }

    /// <summary>
    /// Per-member snapshot compared across device updates: Eligible is false when the member is
    /// blocked or has no data, and Session lets a comparison skip states taken in different device
    /// sessions.
    /// </summary>
    private sealed record Baseline(
        bool Eligible,
        long Session,
        bool[] On,
        bool[] Available,
        bool[] HiddenByOperator,
        long OnActiveW,
        long OnReactiveVar);

    /// <summary>
    /// With compensationGeneration set, the compensation loop is re-applying under the generation
    /// it dequeued; any other caller gets a new generation. If waiting on the gate is cancelled for
    /// an ordinary request, startedGeneration is still raised. Later losses then queue under the
    /// newest generation and are not judged superseded by the abandoned request.
    /// </summary>
    internal async Task<ApplyResult> ApplyTargetAsync(
        LoadTarget target,
        string? origin,
        LoadSetpoint? setpoint = null,
        CancellationToken cancellationToken = default,
        long? compensationGeneration = default,
        GroupCapture? capture = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var generation = compensationGeneration
                         ?? Interlocked.Increment(ref requestGeneration);
        try
        {
            await applyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (compensationGeneration is null)
        {
            lock (compensationSync) startedGeneration = Math.Max(startedGeneration, generation);
            throw;
        }
        var leases = new ControlLock.Lease?[Members.Count];
        try
        {
            // Mode exit and abort can win while an operator command was blocked on this queue.
            // Recheck authority and live sessions before taking hardware locks or sending writes.
            if (compensationGeneration is not null &&
                Interlocked.Read(ref requestGeneration) != generation)
                throw new CompensationSupersededException();
            // Only the holder of the current capture may apply during a capture; any other caller
            // gets the lock reason.
            if (ExternalLock is { } blocked &&
                (capture is null || !ReferenceEquals(capture, Volatile.Read(ref currentCapture))))
                throw new ControlBlockedException(blocked);
            // Sessions are read before the state is computed and passed to each WriteMaskAsync,
            // tying every write to the device session observed here.
            var sessions = Members.Select(static member => member.Device.State.Session).ToArray();
            // A fresh Compute rather than the published State, so the checks and the allocation
            // use the device states as of now.
            var current = Compute();
            if (current.IsAutoMode)
                throw new ControlBlockedException(
                    "Включён режим АВТО: нагрузкой управляет ПЛК, нагрузку на источнике задаёт уставка АВТО.");
            if (target.Character is { } requested &&
                current.InstalledCharacter is { } installed && installed != requested)
                throw new ControlBlockedException(
                    "Включена " + (installed == LoadKind.Inductive ? "индуктивная" : "ёмкостная") +
                    " нагрузка — сменить характер можно только при нулевой реактивной мощности: сначала задайте 0 квар.");
            var eligible = Enumerable.Range(0, Members.Count)
                .Where(index => current.Members[index].Eligible && current.Members[index].Data?.AvailableCount > 0)
                .ToArray();
            if (eligible.Length == 0)
                throw new ControlBlockedException(current.BlockReason ?? "В группе нет доступных ступеней.");
            // Leases are taken in member order; the first busy member throws, and the finally
            // block disposes the leases already taken.
            foreach (var index in eligible)
            {
                var member = Members[index];
                leases[index] = member.Lock.TryAcquire($"изменение нагрузки группы «{Name}»");
                if (leases[index] is null)
                    throw new ControlBlockedException($"Ввод «{member.Title}» занят: {member.Lock.Reason}.");
            }
            // Publish the target being applied so a step loss during the write is compensated against it.
            lock (compensationSync)
            {
                // startedGeneration is raised as well, so a loss after this point is not queued
                // under an older generation.
                applyingTarget = target;
                applyingGeneration = generation;
                startedGeneration = Math.Max(startedGeneration, generation);
            }
            var allCandidates = Enumerable.Range(0, Members.Count).Select(index =>
            {
                if (!eligible.Contains(index)) return Array.Empty<StepOption>();
                var model = Members[index].Input;
                var data = current.Members[index].Data!;
                return data.Steps.Select((step, stepIndex) => new StepOption(
                    stepIndex,
                    model.StepKinds[stepIndex],
                    model.StepActiveW[stepIndex],
                    model.StepReactiveVar[stepIndex],
                    step.IsOn,
                    data.IsUsable(stepIndex),
                    step.Counter ?? 0)).ToArray();
            }).ToArray();
            // Allocation runs on the thread pool; the token only stops it from starting.
            var allocation = await Task.Run(
                () => LoadAllocator.Find(allCandidates, target, Policy, StepAllocationOptimizer.DefaultMaximumStates), cancellationToken).ConfigureAwait(false);
            foreach (var index in eligible)
                Members[index].ClearPendingToggles();
            // During a capture every write is a trial command, whatever the origin.
            var source = capture is not null ? CommandSource.Trial : origin switch
            {
                "компенсация" => CommandSource.Compensation,
                "испытание" => CommandSource.Trial,
                _ => CommandSource.Group,
            };
            // All mask writes start at once and are awaited in member order. A failure other than
            // cancellation is recorded for that member and the others carry on; cancellation
            // propagates.
            var writes = eligible.Select(index => (
                index,
                task: Members[index].WriteMaskAsync(
                    allocation.InputMasks[index],
                    leases[index]!,
                    source,
                    $"маски ступеней группы «{Name}» ({origin})",
                    cancellationToken,
                    sessions[index])))
                .ToArray();
            var failures = new List<string>();
            foreach (var (index, task) in writes)
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    failures.Add($"«{Members[index].Title}»: {exception.Message}");
                }
            }
            var result = new ApplyResult(
                target.ActiveW, allocation.ActiveW, clock.GetLocalNow(), origin!, failures)
            {
                RequestedVar = target.ReactiveVar,
                SelectedVar = allocation.ReactiveVar,
                Setpoint = setpoint,
            };
            Volatile.Write(ref lastApply, result);
            // Only members whose write succeeded go into recentApply, with the masks sent to them
            // and a snapshot of every member's manual command count, so a later manual command can
            // invalidate it.
            var written = writes.Where(static write => write.task.IsCompletedSuccessfully).Select(static write => write.index).ToArray();
            lock (sync)
            {
                recentApply = written.Length == 0 ? null : new RecentApply(
                    result,
                    written.ToDictionary(static index => index, index => allocation.InputMasks[index]),
                    Members.Select(static member => member.ManualCommands).ToArray(),
                    generation,
                    clock.GetTimestamp());
                // Confirmed at once in case the stored baselines already match the written masks.
                ConfirmRecentApplyLocked();
            }
            // Capitalizes the origin for the journal, e.g. "компенсация" becomes "Компенсация".
            string prefix = origin == "оператор" ? "Оператор" : char.ToUpperInvariant(origin![0]) + origin[1..];
            // When every write failed, the result is still published and journalled as a warning,
            // then the call throws; a partial failure is journalled and returned.
            if (failures.Count == writes.Length)
            {
                journal.Add(JournalLevel.Warning, Name, $"{prefix}: {Describe(result, HasReactive)} — не передано: {string.Join("; ", failures)}", SourceRef.Group(Id).ToString());
                throw new ControlBlockedException("Уставка не передана: " + string.Join("; ", failures));
            }
            journal.Add(origin == "оператор" ? JournalLevel.Action : JournalLevel.Info, Name,
                prefix + ": " + Describe(result, HasReactive) +
                (failures.Count > 0 ? ". Не переданы: " + string.Join("; ", failures) : "."),
                SourceRef.Group(Id).ToString(), null, SetpointFields(result));
            return result;
        }
        finally
        {
            // All service reads/writes are now complete; ordinary operator isolation applies again.
            lock (compensationSync)
            {
                // applyingTarget is cleared before the gate opens, so a later loss no longer
                // compensates against this target.
                applyingTarget = null;
                // A compensation run leaves startedGeneration alone, so it cannot lift the
                // baseline above a newer request.
                if (compensationGeneration is null)
                    startedGeneration = Math.Max(startedGeneration, generation);
            }
            foreach (var lease in leases) lease?.Dispose();
            applyGate.Release();
            // Recomputed after the leases and gate are released, so the published state no longer
            // shows the group as busy.
            Recompute();
        }
    }

    private Dictionary<string, string> SetpointFields(ApplyResult result)
    {
        // Invariant culture and up to three decimals in kW, e.g. 12346 W → "12.346".
        var culture = CultureInfo.InvariantCulture;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["requestedKw"] = (result.RequestedW / 1000.0).ToString("0.###", culture),
            ["selectedKw"] = (result.SelectedW / 1000.0).ToString("0.###", culture),
        };
        // Reactive fields are added only when the group can really operate in those units.
        if (HasReactive)
        {
            fields["requestedKvar"] = (result.RequestedVar / 1000.0).ToString("0.###", culture);
            fields["selectedKvar"] = (result.SelectedVar / 1000.0).ToString("0.###", culture);
        }
        if (result.Setpoint is { } value) fields["mode"] = value.Mode.ToString();
        return fields;
    }

    /// <summary>
    /// Signal change of any group device. The full state always comes here atomically from the state pipeline.
    /// </summary>
    private void OnDeviceStateChanged(IDeviceLink device, DeviceRuntimeState deviceState,
        Func<IDeviceLink, DeviceRuntimeState> stateOf)
    {
        // Under sync, each member on the changed device is compared with its previous Baseline;
        // the comparison is skipped when there was none, when either side is ineligible, or when
        // the session changed. For each step that was on: if it is now off or unusable and the
        // member reports an operator switch-off, it counts toward offW/offVar. Otherwise it is a
        // loss only if it was usable and no longer is, so a step that merely turns off while still
        // usable is ignored.
        var lostW = 0L;
        var lostVar = 0L;
        var offW = 0L;
        var offVar = 0L;
        var referenceTarget = new LoadTarget(0, 0);
        (LoadTarget Requested, long Generation)? recent = null;
        LoadTarget? configuredBeforeOffs = null;
        var lostSteps = new List<string>();
        var lostNames = new SortedSet<string>(StringComparer.CurrentCulture);
        // Stays true only when each lost step is now hidden by the operator; the loss is then
        // journalled as hidden rather than as a failure.
        var availableOnly = true;
        var noLoad = false;
        lock (sync)
        {
            if (disposed) return;
            for (var index = 0; index < Members.Count; index++)
            {
                if (!ReferenceEquals(Members[index].Device, device)) continue;
                var previous = baselines[index];
                var current = Capture(index, deviceState);
                if (previous is null || !previous.Eligible || !current.Eligible || previous.Session != current.Session) continue;
                var lost = new List<int>();
                var member = Members[index];
                var input = member.Input;
                for (var step = 0; step < current.Available.Length; step++)
                {
                    if (!previous.On[step]) continue;
                    // A step the operator switched off is not a loss.
                    if (!current.On[step] || !current.Available[step])
                    {
                        if (member.OperatorOff(step) is { } suppressedApparatus)
                        {
                            offW += input.StepActiveW[step];
                            offVar += Math.Abs(input.StepReactiveVar[step]);
                            lostNames.Add(suppressedApparatus);
                            continue;
                        }
                    }
                    if (!previous.Available[step] || current.Available[step]) continue;
                    lost.Add(step);
                    lostW += input.StepActiveW[step];
                    lostVar += Math.Abs(input.StepReactiveVar[step]);
                    if (!current.HiddenByOperator[step]) availableOnly = false;
                }
                if (lost.Count > 0) lostSteps.Add($"{member.Title}, {input.StepsCaption(lost)}");
            }
            if (lostSteps.Count > 0 || lostNames.Count > 0)
            {
                // The reference load is summed from the eligible baselines before they are
                // updated, i.e. the load as it was just before this change.
                var eligible = baselines.Where(static baseline => baseline?.Eligible == true).Select(static baseline => baseline!).ToArray();
                referenceTarget = new LoadTarget(eligible.Sum(static baseline => baseline.OnActiveW), eligible.Sum(static baseline => baseline.OnReactiveVar));
                recent = RecentRequestedLocked();
            }
            if (lostNames.Count > 0)
            {
                // Lower the unconfirmed command if there is one; otherwise the last applied setpoint
                // when it still matches the observed load, else the observed load itself.
                var observedBeforeOffs = recent is { } pending
                    ? pending.Requested
                    : Volatile.Read(ref lastApply) is { } last && last.SelectedW == referenceTarget.ActiveW &&
                      last.SelectedVar == referenceTarget.ReactiveVar
                        ? last.Requested
                        : referenceTarget;
                configuredBeforeOffs = observedBeforeOffs;
                // The operator-off amounts are subtracted from the magnitudes and the reactive
                // sign is restored: reference 20 kW, −8 kvar with 5 kW and 3 kvar switched off →
                // 15 kW, −5 kvar.
                var sign = Math.Sign(referenceTarget.ReactiveVar);
                referenceTarget = new LoadTarget(
                    Math.Max(0, referenceTarget.ActiveW - offW),
                    sign * Math.Max(0, Math.Abs(referenceTarget.ReactiveVar) - offVar));
                // With an operator switch-off, any loss in the same update is compensated against
                // the lowered reference rather than the earlier request, and the recent apply is
                // dropped.
                recent = null;
                recentApply = null;
            }
            // Baselines are replaced only after the comparison, so the next update compares
            // against this state.
            for (var index = 0; index < Members.Count; index++)
            {
                if (ReferenceEquals(Members[index].Device, device))
                    baselines[index] = Capture(index, deviceState);
            }
            // Confirmation and publication use the new baselines and the pipeline's stateOf lookup
            // before the lock is released.
            ConfirmRecentApplyLocked();
            noLoad = PublishComputedLocked(stateOf);
        }
        // Handlers run outside sync because they journal, raise events and may start the
        // compensation task.
        if (configuredBeforeOffs is { } beforeOffs)
            OnOperatorOff(beforeOffs, offW, offVar, lostNames);
        if (lostSteps.Count > 0)
            OnStepsLost(referenceTarget, recent, lostW, lostVar, lostSteps, availableOnly);
        if (noLoad) OnNoAvailableLoad();
        RaiseStateChanged();
    }

    private void OnOperatorOff(LoadTarget reference, long offW, long offVar,
        IReadOnlyCollection<string> apparatus)
    {
        // Same subtraction as in OnDeviceStateChanged, but from the setpoint in force before the
        // switch-off rather than from the observed load.
        var sign = Math.Sign(reference.ReactiveVar);
        var decreased = new LoadTarget(
            Math.Max(0, reference.ActiveW - offW), sign * Math.Max(0, Math.Abs(reference.ReactiveVar) - offVar));
        var state = State;
        // Publish the lowered setpoint right away so the UI shows it.
        Volatile.Write(ref lastApply, new ApplyResult(
            decreased.ActiveW, state.InstalledW, clock.GetLocalNow(),
            "оператор: отключение " + string.Join(", ", apparatus), Array.Empty<string>())
        { RequestedVar = decreased.ReactiveVar, SelectedVar = state.InstalledVar });
        // Supersede any queued compensation against the old setpoint.
        lock (compensationSync) startedGeneration = Interlocked.Increment(ref requestGeneration);
        journal.Add(JournalLevel.Info, Name,
            $"Отключено оператором ({string.Join(", ", apparatus)}): {Lost(offW, offVar)} — уставка группы уменьшена: {Power(reference, HasReactive)} → {Power(decreased, HasReactive)}.",
            SourceRef.Group(Id).ToString());
    }

    private (LoadTarget Requested, long Generation)? RecentRequestedLocked()
    {
        // Returns null when there is no recent apply, it is already confirmed, or it is older than
        // RecentApplyWindow.
        var recent = recentApply;
        if (recent is null || recent.Confirmed ||
            clock.GetElapsedTime(recent.Stamp) >= RecentApplyWindow) return null;
        // A manual command since the apply means the requested setpoint no longer holds.
        for (var index = 0; index < Members.Count; index++)
            if (Members[index].ManualCommands != recent.ManualCommands[index]) return null;
        return (recent.Result.Requested, recent.Generation);
    }

    /// <summary>
    /// Sets Confirmed only when, for each member that was written, the baseline is eligible and
    /// every step's on state equals the mask bit; any mismatch leaves the apply unconfirmed for a
    /// later update.
    /// </summary>
    private void ConfirmRecentApplyLocked()
    {
        var recent = recentApply;
        if (recent is null || recent.Confirmed) return;
        foreach (var (index, masks) in recent.Masks)
        {
            var baseline = baselines[index];
            if (baseline is null || !baseline.Eligible) return;
            for (var step = 0; step < baseline.On.Length; step++)
                if (baseline.On[step] != StepMask.IsSet(masks, step)) return;
        }
        recent.Confirmed = true;
    }

    private void OnStepsLost(LoadTarget previous, (LoadTarget Requested, long Generation)? requested,
        long lostW, long lostVar, IReadOnlyList<string> steps, bool hiddenByOperator = false)
    {
        // The skip reasons are checked in order. While the group is captured, only the observer
        // and phone roles yield a skip text, but the method still returns before queueing, so a
        // captured group is journalled and notified without being compensated.
        var message = hiddenByOperator
            ? $"Скрыто оператором {Lost(lostW, lostVar)}: {string.Join("; ", steps)}."
            : $"Аварийно выбыло {Lost(lostW, lostVar)}: {string.Join("; ", steps)}.";
        var current = State;
        var blocked = ExternalLock;
        string? skip = null;
        if (blocked is null && !Settings.CompensateLostSteps)
            skip = "компенсация отключена в настройках группы";
        else if (blocked is null && current.IsAutoMode) skip = "группа в режиме АВТО";
        else if (Members.Any(member => member.Device.State.Role == ConnectionRole.Observer))
            skip = "модулем группы управляет другая программа (наблюдение)";
        else if (Members.Any(member => member.Device.State.Role == ConnectionRole.Phone))
            skip = "управление с телефона — компенсации нет";
        else if (blocked is null && current.BlockingAlarm is { } alarm) skip = "активна " + alarm;
        else if (blocked is null && current.NoAvailableLoad) skip = "в группе нет доступной нагрузки";
        journal.Add(hiddenByOperator ? JournalLevel.Info : JournalLevel.Warning, Name,
            skip is null ? message : message + " Не компенсируется: " + skip + ".",
            SourceRef.Group(Id).ToString());
        // The event gets the unconfirmed requested target when there is one, otherwise the
        // reference load; a handler exception is logged and does not stop the queueing.
        try { StepsLost?.Invoke(this, new StepLoss(clock.GetLocalNow(), requested?.Requested ?? previous, lostW, lostVar, steps, message)); }
        catch (Exception exception) { logger.LogError(exception, "Ошибка обработчика выбывания ступеней группы {Group}", Id); }
        if (skip is not null || blocked is not null) return;
        var compensationTarget = previous;
        // Compensate against the target being applied right now, else the unconfirmed command, else the
        // observed load. Losses against the same generation are merged into one queued compensation.
        lock (compensationSync)
        {
            var baselineGeneration = startedGeneration;
            if (applyingTarget is { } active)
            {
                compensationTarget = active;
                baselineGeneration = applyingGeneration;
            }
            else if (requested is not null)
                (compensationTarget, baselineGeneration) = requested.Value;
            // Losses under the same generation merge into the larger active value and the reactive
            // value with the larger magnitude: queued 10 kW/−4 kvar plus 12 kW/3 kvar → 12 kW/−4
            // kvar.
            if (pendingCompensation is { } collating && pendingGeneration == baselineGeneration)
                pendingCompensation = new LoadTarget(
                    Math.Max(collating.ActiveW, compensationTarget.ActiveW),
                    Math.Abs(collating.ReactiveVar) >= Math.Abs(compensationTarget.ReactiveVar)
                        ? collating.ReactiveVar
                        : compensationTarget.ReactiveVar);
            else if (pendingCompensation is null || baselineGeneration > pendingGeneration)
            {
                pendingCompensation = compensationTarget;
                pendingGeneration = baselineGeneration;
            }
            // Lost power is added even when the target from an older generation is not taken, so
            // the journal reports the total.
            pendingLostW += lostW;
            pendingLostVar += lostVar;
            if (compensationRunning) return;
            compensationRunning = true;
        }
        // Started only by the caller that switched compensationRunning from false to true, so one
        // loop drains the queue.
        _ = Task.Run(ProcessCompensationAsync);
    }

    private async Task ProcessCompensationAsync()
    {
        // Tells the finally block that compensationRunning was already cleared inside the lock.
        var exitedNormally = false;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                long lostW, lostVar, generation;
                LoadTarget target;
                // Take the queued target together with the losses collected so far.
                lock (compensationSync)
                {
                    // A missing target, or one with no active and no reactive power, ends the
                    // loop. The running flag is cleared inside the same lock that checks the
                    // queue, so a loss queued at that moment starts a new loop instead of being
                    // missed.
                    if (pendingCompensation is not { } queued ||
                        queued.ActiveW <= 0 && queued.ReactiveVar == 0)
                    {
                        pendingCompensation = null;
                        compensationRunning = false;
                        exitedNormally = true;
                        return;
                    }
                    target = queued;
                    generation = pendingGeneration;
                    lostW = pendingLostW;
                    lostVar = pendingLostVar;
                    pendingCompensation = null;
                    pendingLostW = 0;
                    pendingLostVar = 0;
                }

                if (CompensationDelay is { } delay)
                    await delay().ConfigureAwait(false);
                var snapshot = State;
                // Conditions are checked again when the compensation runs, because AUTO, a
                // capture, an alarm, controllability or a newer request may have changed since it
                // was queued; a skipped target is journalled and the loop moves on.
                var skip = Settings.CompensateLostSteps
                    ? snapshot.IsAutoMode
                        ? "группа перешла в режим АВТО"
                        : ExternalLock is { } blocked
                            ? blocked
                            : snapshot.BlockingAlarm is { } alarm
                                ? "активна " + alarm
                                : snapshot.CanControl
                                    ? Interlocked.Read(ref requestGeneration) != generation ? SupersededReason : null
                                    : snapshot.BlockReason ?? "группа неуправляема"
                    : "компенсация отключена в настройках группы";
                if (skip is not null)
                {
                    journal.Add(JournalLevel.Warning, Name,
                        $"Выбывшие {Lost(lostW, lostVar)} не компенсированы: {AsClause(skip)}.",
                        SourceRef.Group(Id).ToString());
                    continue;
                }
                var current = Settings;
                var maxKvar = target.Character is { } kind ? current.MaxReactiveKvar(kind) : 0;
                // Clamped to the current limits rather than rejected: a 60 kW target with
                // MaxSetpointKw 50 restores 50000 W. Without a character maxKvar is 0, so the
                // reactive part becomes 0.
                var restore = new LoadTarget(
                    Math.Min(target.ActiveW, (long)Math.Round(current.MaxSetpointKw * 1000)),
                    Math.Sign(target.ReactiveVar) * Math.Min(Math.Abs(target.ReactiveVar), (long)Math.Round(maxKvar * 1000)));
                try
                {
                    // Passing the generation lets ApplyTargetAsync drop the apply if a newer
                    // request arrives while it waits for the gate.
                    var result = await ApplyTargetAsync(restore, "компенсация", null, lifetime.Token, generation)
                        .ConfigureAwait(false);
                    journal.Add(JournalLevel.Info, Name,
                        result.IsExact
                            ? $"Выбывшие {Lost(lostW, lostVar)} компенсированы: нагрузка восстановлена до {Power(result.Selected, HasReactive, 1)}."
                            : $"Выбывшие {Lost(lostW, lostVar)} компенсированы частично: запрошено {Power(result.Requested, HasReactive)}, " +
                              $"подобрано {Power(result.Selected, HasReactive, 1)}.", SourceRef.Group(Id).ToString());
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    // Only cancellation from Dispose ends the loop; any other cancellation falls
                    // through to the general failure branch.
                    return;
                }
                catch (CompensationSupersededException)
                {
                    journal.Add(JournalLevel.Warning, Name,
                        $"Выбывшие {Lost(lostW, lostVar)} не компенсированы: {SupersededReason}.",
                        SourceRef.Group(Id).ToString());
                    continue;
                }
                catch (Exception exception)
                {
                    // A failed apply is journalled as an alarm and the loop continues with
                    // whatever has been queued since.
                    journal.Add(JournalLevel.Alarm, Name, "Не удалось компенсировать выбывшую нагрузку: " + exception.Message,
                        SourceRef.Group(Id).ToString());
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Ошибка компенсации группы {Group}", Id);
        }
        finally
        {
            // After an exception or a Dispose cancellation the flag is cleared here, so a later
            // loss can start a new loop.
            if (!exitedNormally)
                lock (compensationSync) compensationRunning = false;
        }
    }

    /// <summary>Recomputes and publishes the group state from the current device states.</summary>
    private void Recompute()
    {
        // Publication happens under sync and the no-load handler and StateChanged run after it is
        // released.
        bool noLoad;
        lock (sync) noLoad = PublishComputedLocked();
        if (noLoad) OnNoAvailableLoad();
        RaiseStateChanged();
    }

    private bool PublishComputedLocked(Func<IDeviceLink, DeviceRuntimeState>? stateOf = null)
    {
        var next = Compute(stateOf);
        // True only on the change from some available load to none, so the reset starts once per
        // change rather than on every update.
        var noLoad = next.NoAvailableLoad && !state.NoAvailableLoad;
        PublishLocked(next);
        return noLoad;
    }

    private void PublishLocked(GroupState next) =>
        Volatile.Write(ref state, next with { Sequence = ++sequence });

    private void RaiseStateChanged()
    {
        // A handler exception is logged so it cannot break publication or the device-update path.
        try { StateChanged?.Invoke(this); }
        catch (Exception exception) { logger.LogError(exception, "Ошибка обработчика состояния группы {Group}", Id); }
    }

    private GroupState Compute(Func<IDeviceLink, DeviceRuntimeState>? stateOf = null)
    {
        // With stateOf, each member's state comes from the same pipeline delivery; otherwise from
        // the device's current state. A member is blocked by the device control guard or, in
        // groups with several members, by AUTO.
        var members = Members.Select(member =>
        {
            var memberState = stateOf?.Invoke(member.Device) ?? member.Device.State;
            var data = memberState.Data?.Inputs[member.Input.Index];
            var block = ControlGuards.LoadControlBlock(member.Device.Device, memberState) ??
                        AutoBlock(member, data);
            return new MemberState(member, memberState.IsConnected, block is null, block,
                ControlGuards.LoadControlTone(memberState), data, memberState.Data?.ControlMode ?? ControlMode.NoData);
        }).ToArray();

        var installed = 0L; var installedVar = 0L;
        var availableActive = 0L;
        var availableInductive = 0L; var availableCapacitive = 0L;
        var hasInductive = false;
        var hasCapacitive = false;
        foreach (var member in members)
        {
            // A single-member group counts its installed load even when ineligible, while larger
            // groups count only eligible members.
            if (member.Connected && member.Data is not null && (Members.Count == 1 || member.Eligible))
            {
                installed += member.Data.OnActiveW;
                installedVar += member.Data.OnReactiveVar;
            }
            if (member.Connected && member.Data is not null)
            {
                // Character comes from any connected member with reactive steps on; if both kinds
                // are on, inductive is reported.
                hasInductive |= member.Data.OnInductiveVar > 0;
                hasCapacitive |= member.Data.OnCapacitiveVar > 0;
            }
            if (member.Eligible && member.Data is not null)
            {
                availableActive += member.Data.AvailableActiveW;
                availableInductive += member.Data.AvailableInductiveVar;
                availableCapacitive += member.Data.AvailableCapacitiveVar;
            }
        }
        LoadKind? installedCharacter = hasInductive ? LoadKind.Inductive : hasCapacitive ? LoadKind.Capacitive : null;
        // Connected members that are not under remote control.
        var automatic = members.Where(member => member.Connected && member.Data is not null &&
            !StateTexts.IsRemote(member.Mode)).ToArray();
        // Groups with several members list their ineligible members as excluded; a single-member
        // group lists the member only when its mode is not remote.
        var excluded = Members.Count > 1 ? members.Where(member => !member.Eligible).ToArray() : automatic;
        string? participation = excluded.Length == 0 ? null :
            "Не учитываются при расчёте нагрузки: " + string.Join(", ", excluded.Select(member =>
                $"«{member.Input.Title}» ({ExcludedReason(member)})")) + ".";
        var hasEligible = members.Any(member => member.Eligible);
        var solo = members.Length == 1 ? members[0] : null;
        var singleAuto = AutoInput?.Data?.Auto;
        // A single eligible member with AUTO on counts as live AUTO, which stops the no-load case
        // from being raised while the PLC controls the load.
        var liveAuto = solo is { Eligible: true, Data.Auto.IsOn: true };
        // The first blocking alarm of any member is reported with the group state.
        var blockingAlarm = Members
            .Select(member => ControlGuards.BlockingAlarmText(member.Device.Device, member.Device.State))
            .FirstOrDefault(static alarm => alarm is not null);
        string? blocked = null;
        var tone = Tone.Success;
        var noLoad = false;
        // Precedence: a capture blocks first, then no eligible member, then no available step;
        // only the last sets NoAvailableLoad.
        if (ExternalLock is { } operation)
        {
            hasEligible = false;
            blocked = operation; tone = Tone.Info;
        }
        else if (!hasEligible)
        {
            blocked = automatic.Length == 0
                ? members.FirstOrDefault(member => member.Connected)?.BlockReason ?? "Нет связи ни с одним устройством группы."
                : "В группе нет вводов под дистанционным управлением. " + participation;
            tone = members.Any(static member => member.BlockTone == Tone.Danger) ? Tone.Danger : Tone.Info;
        }
        else if (!liveAuto && !members.Any(member => member.Eligible && member.Data?.AvailableCount > 0))
        {
            hasEligible = false;
            noLoad = true;
            blocked = "В группе нет доступной нагрузки — ступени недоступны или скрыты." +
                      (blockingAlarm is null ? string.Empty : $" Активна {blockingAlarm}.");
            tone = blockingAlarm is null ? Tone.Info : Tone.Danger;
        }
        return new GroupState(
            installed, availableActive, hasEligible, blocked, tone, participation, liveAuto, singleAuto, members, 0)
        {
            InstalledVar = installedVar,
            AvailableInductiveVar = availableInductive,
            AvailableCapacitiveVar = availableCapacitive,
            InstalledCharacter = installedCharacter,
            BlockingAlarm = blockingAlarm,
            NoAvailableLoad = noLoad,
        };
    }

    /// <summary>
    /// The group has no available load left: the setpoint is reset to zero and has to be given again
    /// once steps become available.
    /// </summary>
    private void OnNoAvailableLoad() =>
        _ = ResetForNoLoadAsync();

    /// <summary>
    /// Waits for the gate so it cannot interleave with an apply, then checks again because load may
    /// have come back meanwhile. It clears the recent apply and the compensation queue, supersedes
    /// any waiting compensation and publishes a zero result; the journal entry is written only if
    /// the previous request was not zero.
    /// </summary>
    private async Task ResetForNoLoadAsync()
    {
        try { await applyGate.WaitAsync(lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            if (!State.NoAvailableLoad) return;
            lock (sync) recentApply = null;
            lock (compensationSync)
            {
                pendingCompensation = null;
                pendingLostW = 0;
                pendingLostVar = 0;
                // Supersede any compensation that is already waiting.
                startedGeneration = Interlocked.Increment(ref requestGeneration);
            }
            var previous = Volatile.Read(ref lastApply);
            Volatile.Write(ref lastApply, new ApplyResult(0, 0, clock.GetLocalNow(), "нет доступной нагрузки", Array.Empty<string>()));
            if (previous?.Requested is { ActiveW: not 0 } or { ReactiveVar: not 0 })
                journal.Add(JournalLevel.Info, Name,
                    $"Уставка группы {Power(previous.Requested, HasReactive)} сброшена в 0: в группе нет доступной нагрузки. Когда ступени станут доступны, нагрузку нужно задать заново.",
                    SourceRef.Group(Id).ToString());
        }
        catch (Exception exception) { logger.LogError(exception, "Ошибка сброса уставки группы {Group}", Id); }
        finally { applyGate.Release(); }
        // Reached only when the reset ran or failed, not after the early return.
        RaiseStateChanged();
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private string? AutoBlock(InputControl member, InputData? data) =>
        Members.Count > 1 && data?.Auto?.IsOn == true
            ? $"Ввод «{member.Title}» в режиме АВТО — его нагрузкой управляет ПЛК."
            : null;

    /// <summary>Why an input does not take part in load calculation (shown in group information).</summary>
    private static string ExcludedReason(MemberState member)
    {
        // The first matching reason wins: no link, no data, AUTO, then remote mode with or without
        // a block reason, else the mode text.
        if (!member.Connected) return "нет связи";
        if (member.Data is null) return "нет данных";
        if (member.Data.Auto?.IsOn == true) return "режим АВТО";
        if (StateTexts.IsRemote(member.Mode))
            return member.BlockReason is null ? "неуправляем" : AsClause(member.BlockReason);
        return StateTexts.ToText(member.Mode);
    }

    /// <summary>
    /// Lower-cases the first letter only when the second is lower-case, so text that starts with an
    /// abbreviation such as ПЛК keeps its capitals; a trailing full stop is removed.
    /// </summary>
    private static string AsClause(string text)
    {
        // "Нет данных от ПЛК (таймаут 3 с)." -> "нет данных от ПЛК (таймаут 3 с)"
        var clause = text.Trim().TrimEnd('.');
        return clause.Length > 1 && char.IsUpper(clause[0]) && char.IsLower(clause[1])
            ? char.ToLower(clause[0], TextFormat.Culture) + clause[1..]
            : clause;
    }

    /// <summary>
    /// Eligibility matches Compute's member block. Without data every array stays false and the
    /// loads are 0, and Eligible is false, so such a baseline never produces a loss.
    /// </summary>
    private Baseline Capture(int index, DeviceRuntimeState deviceState)
    {
        var member = Members[index];
        var data = deviceState.Data?.Inputs[member.Input.Index];
        var eligible = ControlGuards.LoadControlBlock(member.Device.Device, deviceState) is null &&
                       AutoBlock(member, data) is null;
        var count = member.Input.StepCount;
        var on = new bool[count];
        var available = new bool[count];
        var hidden = new bool[count];
        if (data is not null)
        {
            for (var step = 0; step < count; step++)
            {
                on[step] = data.Steps[step].IsOn;
                available[step] = data.IsUsable(step);
                hidden[step] = data.HiddenByOperator[step];
            }
        }
        return new Baseline(
            eligible && data is not null, deviceState.Session, on, available, hidden,
            data?.OnActiveW ?? 0, data?.OnReactiveVar ?? 0);
    }

    /// <summary>
    /// Watts are shown in kW with three decimals unless stated otherwise.
    /// </summary>
    private static string Kw(long watts, int decimals = 3) =>
        TextFormat.Number(watts / 1000.0, decimals, null);

    /// <summary>
    /// Reactive power is shown as a magnitude followed by the character mark, so the sign appears
    /// only through the mark.
    /// </summary>
    public static string Power(LoadTarget value, bool reactive, int decimals = 3) =>
        !reactive
            ? Kw(value.ActiveW, decimals) + " кВт"
            : $"{Kw(value.ActiveW, decimals)} кВт, {Kw(Math.Abs(value.ReactiveVar), decimals)} квар{(value.Character is { } kind ? LoadKinds.ToMark(kind) : string.Empty)}";

    /// <summary>One-line description of an applied setpoint: exact or "requested … selected …".</summary>
    public static string Describe(ApplyResult result, bool reactive)
    {
        // The setpoint's own description is preferred when one was given. An inexact result also
        // shows the selected power to 0.1 kW and, for reactive groups, cos φ when the selection
        // has one.
        var prefix = result.Setpoint?.Describe() ?? Power(result.Requested, reactive, 3);
        if (result.IsExact) return "уставка " + prefix;
        // ± 0.1 kW: what the device reports and what the user enters is rounded to 0.1.
        var selected = Power(result.Selected, reactive, SelectedDecimals);
        if (reactive && result.Selected.PowerFactor is { } factor)
            selected += ", cos φ " + factor.ToString("0.000", TextFormat.Culture);
        return "запрошено " + prefix + ", подобрано " + selected;
    }

    /// <summary>
    /// The kvar part is left out when no reactive power was lost.
    /// </summary>
    private static string Lost(long watts, long vars) =>
        vars == 0 ? Kw(watts) + " кВт" : Kw(watts) + " кВт и " + Kw(vars) + " квар";

    public void Dispose()
    {
        // Repeated calls return at once. The provider is removed only from members that still hold
        // this instance, then updates stop and lifetime cancels the compensation loop and any
        // waiting no-load reset.
        if (disposed) return;
        disposed = true;
        foreach (var member in Members)
            if (member.GroupCharacter == characterProvider)
                member.GroupCharacter = null;
        subscription.Dispose();
        lifetime.Cancel();
    }

    /// <summary>
    /// Confirmed is the only mutable member and is changed under sync by ConfirmRecentApplyLocked.
    /// </summary>
    private sealed class RecentApply(
        ApplyResult result,
        IReadOnlyDictionary<int, uint[]> masks,
        long[] manualCommands,
        long generation,
        long stamp)
    {
        public ApplyResult Result { get; } = result;
        public IReadOnlyDictionary<int, uint[]> Masks { get; } = masks;
        public long[] ManualCommands { get; } = manualCommands;
        public long Generation { get; } = generation;
        public long Stamp { get; } = stamp;
        public bool Confirmed { get; set; }
    }

    /// <summary>
    /// Thrown by ApplyTargetAsync when a compensation's generation is stale; the compensation loop
    /// catches it and journals the loss as not compensated.
    /// </summary>
    private sealed class CompensationSupersededException() :
        Exception("после выбывания передана новая уставка");
}
