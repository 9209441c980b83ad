/*
 * Controls the steps of one load input by writing its mask register with DeviceCommand objects
 * that carry the conditions to check before the write. The Hide and Off parts of the class add
 * hide masks and full switch-off. Four pieces of short-lived state are shared under pendingSync:
 * unconfirmed manual toggles, unconfirmed hides, the last group mask sent, and marks for steps
 * switched off by an apparatus. Each is timed with Clock and expires by timeout, by session
 * change, or once the poll confirms it. A manual toggle checks ControlBlock, takes the lease,
 * reads the snapshot, and checks availability, hidden state, a group mask still in progress, and
 * the L/C interlock. It then writes, and records the toggle as pending.
 */
using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Steps;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Control;

/// <summary>
/// Управление одним вводом: переключение ступеней командой маски с проверкой условий перед записью.
/// </summary>
public sealed partial class InputControl
{
    internal InputControl(IDeviceLink device, LoadInputModel input, TimeProvider? clock = null)
    {
        Device = device;
        Input = input;
        Lock = new ControlLock();
        // Every timeout in the class is measured with this clock, which is the system clock unless
        // another one is passed.
        Clock = clock ?? TimeProvider.System;
    }

    internal TimeProvider Clock { get; }

    /// <summary>Устройство ввода.</summary>
    public IDeviceLink Device { get; }

    /// <summary>Ввод.</summary>
    public LoadInputModel Input { get; }

    /// <summary>Межпроцессная блокировка этого ввода.</summary>
    public ControlLock Lock { get; }

    /// <summary>Авторегулирование ступеней: единственный путь записи масок, когда режим АВТО оператором включён.</summary>
    public AutoController? Auto { get; private set; }

    /// <summary>
    /// Auto is created only if the input has an auto register; otherwise it stays null.
    /// </summary>
    internal void Attach(ParameterController parameters)
    {
        if (Input.Auto is { } register)
            Auto = new AutoController(this, register, parameters);
    }

    /// <summary>Стабильный ключ ввода в состоянии приложения: <c>"{устройство}/{ввод}"</c>.</summary>
    public string Key => Device.Device.Id + '/' + Input.Id;

    /// <summary>Ссылка источника данных этого ввода — он же цель команд.</summary>
    public SourceRef Reference => SourceRef.Input(Device.Device.Id, Input.Id);

    /// <summary>Заголовок: прибор и ввод.</summary>
    public string Title => Device.Device.Name + " · " + Input.Name;

    /// <summary>Данные ввода последнего цикла опроса.</summary>
    public InputData? Data => Device.State.Data?.Inputs[Input.Index];

    /// <summary>Причина, по которой управление этим вводом сейчас запрещено (<c>null</c> — разрешено).</summary>
    public string? ControlBlock => ControlGuards.LoadControlBlock(Device.Device, Device.State) ?? ExternalLock;

    /// <summary>Устанавливается руководителем при записи параметра устройства: пока идёт запись параметра, управление нагрузкой заблокировано.</summary>
    private string? externalLock;

    /// <summary>Причина блокировки по записи параметров (<c>null</c> — не заблокирован).</summary>
    public string? ExternalLock => Volatile.Read(in externalLock);

    /// <summary>
    /// The volatile write makes the new reason visible to ControlBlock, HideBlock and the condition
    /// lambdas that read ExternalLock on other threads.
    /// </summary>
    internal void SetExternalLock(string? reason) => Volatile.Write(ref externalLock, reason);

    /// <summary>Режим АВТО ввода включён по данным последнего опроса.</summary>
    public bool IsAutoActive => Device.State.CanUseData && (Data?.Auto?.IsOn ?? false);

    /// <summary>Ручные команды, отправленные с последнего полного опроса; авторегулятор видит их и не обгоняет.</summary>
    private long manualCommands;

    /// <summary>
    /// Interlocked keeps reads and increments of the 64-bit counter atomic between threads.
    /// </summary>
    internal long ManualCommands => Interlocked.Read(ref manualCommands);

    internal void MarkManualCommand() => Interlocked.Increment(ref manualCommands);

    /// <summary>
    /// When set, it returns the group's current load kind for the L/C interlock in ToggleStepAsync.
    /// When null, that group check is skipped.
    /// </summary>
    internal Func<LoadKind?>? GroupCharacter { get; set; }

    /// <summary>
    /// Guards pendingToggles, pendingHides, operatorOff and lastGroupMask.
    /// </summary>
    private readonly object pendingSync = new();

    /// <summary>Ступень, отключённая аппаратом: <c>Apparatus</c> — отключивший аппарат (коротко), <c>At</c> — метка времени отключения.</summary>
    private sealed record OperatorOffMark(string Apparatus, long At);

    private readonly Dictionary<int, OperatorOffMark> operatorOff = [];

    /// <summary>Сколько держится запрет после отключения ступени аппаратом.</summary>
    internal static readonly TimeSpan OperatorOffWindow = TimeSpan.FromSeconds(20);

    /// <summary>Фиксирует, кем отключены ступени, и начинает отсчёт окна запрета.</summary>
    internal void MarkOperatorOff(int firstStep, int count, string apparatus)
    {
        // A single timestamp is shared by every step in the range, so all of them expire together.
        long now = Clock.GetTimestamp();
        lock (pendingSync)
            for (int index = firstStep; index < firstStep + count; index++)
                operatorOff[index] = new OperatorOffMark(apparatus, now);
    }

    /// <summary>
    /// A mark is cleared only if the same apparatus set it, so one apparatus cannot lift another's
    /// ban. A count of 0 clears nothing.
    /// </summary>
    internal void ClearOperatorOff(int firstStep, int count, string apparatus)
    {
        lock (pendingSync)
            for (int index = firstStep; index < firstStep + count; index++)
                if (operatorOff.TryGetValue(index, out OperatorOffMark? mark) && mark.Apparatus == apparatus)
                    operatorOff.Remove(index);
    }

    /// <summary>Аппарат, отключивший ступень прямо сей миг (<c>null</c> — запрета нет).</summary>
    internal string? OperatorOff(int step)
    {
        lock (pendingSync)
        {
            if (operatorOff.TryGetValue(step, out OperatorOffMark? mark))
            {
                // A mark is active for up to OperatorOffWindow after it was set. For example, a
                // mark made 21 s ago is removed here and the result is null.
                if (Clock.GetElapsedTime(mark.At) <= OperatorOffWindow)
                    return mark.Apparatus;
                operatorOff.Remove(step);
            }
            return null;
        }
    }

    /// <summary>
    /// Combines the base load-control conditions with a lease check, which fails once Lock is no
    /// longer held by this lease. An AutoOff condition is added only if the input has an auto
    /// register.
    /// </summary>
    internal List<CommandCondition> MaskConditions(ControlLock.Lease lease)
    {
        DeviceTypeModel type = Device.Device.Type;
        List<CommandCondition> conditions = [.. CommandConditions.LoadControl(type),
            new LocalCondition(() => !Lock.IsHeldBy(lease) ? $"Ввод «{Title}» занят: {Lock.Reason ?? "другой процесс управления"}." : null)];
        if (Input.Auto is { } auto)
            conditions.Add(CommandConditions.AutoOff(auto, type.ByteOrder, $"Ввод «{Title}»: включён режим АВТО — ступенями управляет ПЛК."));
        return conditions;
    }

    /// <summary>
    /// The logical mask is converted by StepMask.ToCommand, then encoded in the device's byte order
    /// into the mask register.
    /// </summary>
    internal DeviceCommand MaskCommand(IReadOnlyList<uint> logicalMask, ControlLock.Lease lease, CommandSource source, string action, long? session = null) => new()
    {
        Address = Input.Mask.Address,
        Words = StepMask.Encode(StepMask.ToCommand(logicalMask, Input), Input.Mask, Device.Device.Type.ByteOrder),
        Kind = WriteKind.Control,
        Source = source,
        Action = action,
        Title = Title,
        Target = Reference.ToString(),
        Session = session,
        Conditions = MaskConditions(lease)
    };

    /// <summary>
    /// A copy of the mask is stored, and only after the write succeeds, so later changes by the
    /// caller do not affect the group-mask wait.
    /// </summary>
    internal async Task WriteMaskAsync(IReadOnlyList<uint> logicalMask, ControlLock.Lease lease, CommandSource source, string action, CancellationToken cancellationToken, long? session = null)
    {
        await Device.ExecuteAsync(MaskCommand(logicalMask, lease, source, action, session), cancellationToken).ConfigureAwait(false);
        lock (pendingSync)
            lastGroupMask = (logicalMask.ToArray(), Clock.GetTimestamp());
    }

    /// <summary>Маска, которую отправили прибору: ПЛК переключает ступени по ней не мгновенно,
    /// поэтому пока прибор не дошёл до неё, этот ввод переключать нельзя.</summary>
    internal static readonly TimeSpan GroupMaskWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Null once a manual toggle has replaced the group mask.
    /// </summary>
    private (uint[] Mask, long At)? lastGroupMask;

    /// <summary>
    /// Returns a reason while the last group mask is at most GroupMaskWait old and some available
    /// step's polled state differs from it. For example, if the mask turns step 2 on and 2 s later
    /// the poll still shows it off, the toggle is refused. After 5 s the result is null either way.
    /// </summary>
    private string? GroupMaskPending(InputData data)
    {
        (uint[] Mask, long At)? sent;
        lock (pendingSync)
            sent = lastGroupMask;
        if (sent is null || Clock.GetElapsedTime(sent.Value.At) > GroupMaskWait)
            return null;
        for (int i = 0; i < Input.StepCount; i++)
        {
            StepData step = data.Steps[i];
            // Unavailable steps are skipped, so a step the device cannot switch never holds up the
            // input.
            if (step.IsAvailable && StepMask.IsSet(sent.Value.Mask, i) != step.IsOn)
                return "ПЛК ещё переключает ступени по уставке группы — повторите через секунду.";
        }
        return null;
    }

    /// <summary>Переключает ступень противоположным текущему состоянию: отключённая включается, включённая — отключается; остальные остаются как есть.</summary>
    public async Task ToggleStepAsync(int stepIndex, CancellationToken cancellationToken = default)
    {
        if ((uint)stepIndex >= Input.StepCount)
            throw new ArgumentOutOfRangeException(nameof(stepIndex));

        string? blocked = ControlBlock;
        if (blocked is not null)
            throw new ControlBlockedException(blocked);
        // The lease is held through the write and released when the using block ends.
        ControlLock.Lease lease = Lock.TryAcquire("ручное переключение ступени")
            ?? throw new ControlBlockedException($"Ввод «{Title}» занят: {Lock.Reason}.");
        using (lease)
        {
            DeviceRuntimeState state = Device.State;
            InputData data = state.Data?.Inputs[Input.Index]
                ?? throw new ControlBlockedException($"Нет данных ввода «{Title}».");
            StepData target = data.Steps[stepIndex];
            if (!target.IsAvailable)
                throw new ControlBlockedException($"{Capitalize(Input.StepCaption(stepIndex))} недоступна для управления ({StateTexts.ToText(target.State)}).");
            if (IsHidden(stepIndex))
                throw new ControlBlockedException($"{Capitalize(Input.StepCaption(stepIndex))} скрыта оператором — сначала верните её.");

            // This check runs before the expected state is built, so a toggle never races a group
            // mask that the controller is still applying.
            string? pending = GroupMaskPending(data);
            if (pending is not null)
                throw new ControlBlockedException(pending);

            bool[] states = data.Steps.Select(item => item.IsOn).ToArray();
            // The polled states are copied, then overlaid with unconfirmed toggles.
            bool[] on = (bool[])states.Clone();
            int[] cleared;
            lock (pendingSync)
            {
                PrunePending(data, state.Session);
                foreach ((int index, ManualToggle toggle) in pendingToggles)
                    on[index] = toggle.On;
                // The steps that still have a pending toggle after pruning; they are passed to
                // StepsUnchanged.
                cleared = [.. pendingToggles.Keys];
            }
            // The new state is the inverse of the expected state, not the polled one. Two quick
            // clicks therefore switch the step on and then off, even if the poll still shows off.
            bool targetOn = !on[stepIndex];
            LoadKind kind = Input.StepKinds[stepIndex];
            // The interlock applies only to switching a reactive step on; switching a step off is
            // always allowed.
            if (targetOn && LoadKinds.IsReactive(kind))
            {
                LoadKind opposite = kind == LoadKind.Inductive ? LoadKind.Capacitive : LoadKind.Inductive;
                // The on array includes pending toggles, so a just-sent switch-on of a capacitive
                // step already blocks an inductive one.
                int[] blockedSteps = Enumerable.Range(0, on.Length)
                    .Where(index => on[index] && Input.StepKinds[index] == opposite)
                    .ToArray();
                if (blockedSteps.Length != 0)
                    throw new ControlBlockedException(
                        $"Нельзя включить {(kind == LoadKind.Inductive ? "индуктивную" : "ёмкостную")} ступень, пока включены {(opposite == LoadKind.Inductive ? "индуктивные" : "ёмкостные")} ({Input.StepsCaption(blockedSteps)}): " +
                        "одновременно L и C не включаются.");
                if (GroupCharacter?.Invoke() == opposite)
                    throw new ControlBlockedException(
                        $"Нельзя включить {(kind == LoadKind.Inductive ? "индуктивную" : "ёмкостную")} ступень: " +
                        $"в группе включена {(opposite == LoadKind.Inductive ? "индуктивная" : "ёмкостная")} нагрузка — одновременно L и C не включаются.");
            }
            on[stepIndex] = targetOn;
            string action = targetOn ? "включение" : "отключение";
            // The length of the "ступень " prefix is cut from the caption to name the step in the
            // action text.
            string nameAccusative = Input.StepCaption(stepIndex)["ступень ".Length..];
            // The counter goes up before ExecuteAsync, so a command counts even if the write then
            // fails.
            MarkManualCommand();
            List<CommandCondition> conditions = MaskConditions(lease);
            // Команда собрана по прочитанному состоянию ступеней: перед записью оно сверяется свежим чтением,
            // и устаревшая маска не пишется.
            conditions.Add(new LocalCondition(() => ExternalLock));
            // The polled snapshot words are captured now; the message is what is reported if the
            // steps have changed since.
            conditions.Add(CommandConditions.StepsUnchanged(Input, state.Data!.Snapshot.Words, cleared, "Состояние ступеней ввода изменилось после чтения (сработала уставка или компенсация) — команда не отправлена, повторите."));
            // The command is built inline instead of through MaskCommand so it can carry Fields
            // and the session. The mask comes from the on array through FromStates and ToCommand.
            DeviceCommand command = new()
            {
                Address = Input.Mask.Address,
                Words = StepMask.Encode(StepMask.ToCommand(StepMask.FromStates(on), Input), Input.Mask, Device.Device.Type.ByteOrder),
                Kind = WriteKind.Control,
                Source = CommandSource.Operator,
                Action = $"{action} ступени {nameAccusative} ({Input.NominalText(stepIndex)})",
                Title = Title,
                Target = Reference.ToString(),
                Fields = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["step"] = Input.StepNumber(stepIndex).ToString(CultureInfo.InvariantCulture),
                    ["state"] = targetOn ? "on" : "off"
                },
                Session = state.Session,
                Conditions = conditions
            };
            await Device.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
            lock (pendingSync)
            {
                // Recorded only after a successful write. A second toggle of the same step
                // replaces the earlier entry.
                pendingToggles[stepIndex] = new ManualToggle(targetOn, state.Session, Clock.GetTimestamp());
                // A manual toggle replaces the group's mask: once it is sent, that mask no longer stands.
                lastGroupMask = null;
            }
        }
    }

    /// <summary>Ручное переключение оператора, ещё не подтверждённое опросом прибора: ступень считается переключённой
    /// сразу, чтобы следующая команда собиралась не из устаревшего состояния.</summary>
    private sealed record ManualToggle(bool On, long Session, long At);

    private readonly Dictionary<int, ManualToggle> pendingToggles = [];

    /// <summary>
    /// Shared by pending toggles and pending hides.
    /// </summary>
    private static readonly TimeSpan PendingTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Ожидаемое состояние ступени по ещё не подтверждённому опросом ручному переключению: <c>true</c> — включена,
    /// <c>false</c> — отключена, <c>null</c> — ожидания нет.</summary>
    public bool? PendingToggle(int stepIndex)
    {
        DeviceRuntimeState state = Device.State;
        InputData? data = state.Data?.Inputs[Input.Index];
        if (data is null)
            return null;
        lock (pendingSync)
        {
            // Pruning on read means that an expired or confirmed toggle returns null.
            PrunePending(data, state.Session);
            return pendingToggles.TryGetValue(stepIndex, out ManualToggle? pending) ? pending.On : null;
        }
    }

    /// <summary>Снимает ручные ожидания (разрыв линии/опроса).</summary>
    internal void ClearPendingToggles()
    {
        // Clears only manual toggles; pending hides and the group mask stay.
        lock (pendingSync)
            pendingToggles.Clear();
    }

    private void PrunePending(InputData data, long session)
    {
        foreach ((int index, ManualToggle pending) in pendingToggles.ToArray())
        {
            StepData step = data.Steps[index];
            // A toggle is dropped when the session changed, when it is older than 5 s, when the
            // poll already shows the requested state, or when the step became unavailable.
            if (pending.Session != session || Clock.GetElapsedTime(pending.At) > PendingTimeout ||
                step.IsOn == pending.On || !step.IsAvailable)
                pendingToggles.Remove(index);
        }
    }

    /// <summary>
    /// An empty string is returned unchanged; otherwise only the first character is uppercased,
    /// using invariant culture.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// For example, 1500 W gives 1.5 kW; floating division keeps the fraction.
    /// </summary>
    internal static double ToKw(long watts) => watts / 1000.0;

    internal static ByteOrder Order(InputControl input) => input.Device.Device.Type.ByteOrder;
}
