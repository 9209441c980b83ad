/*
 * Writes device parameters after a series of checks: writability, range, device state, the input
 * lock for load-setting parameters and a password window for service parameters. A command carries
 * conditions that are checked again later, separately from the checks at entry. ServiceGate counts
 * wrong service passwords and imposes a pause. ServiceAccess holds the time until which service
 * writes are open. A successful service write extends that time through Touch. InputOf links a
 * parameter to the input lock of its group's AUTO input, and AutoController writes its setpoints
 * through this class.
 */
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Control;

/// <summary>
/// Запись настроечных параметров устройства. Параметры, задающие нагрузку, дополнительно
/// защищены блокировкой ввода; сервисные параметры — сервисным замком.
/// </summary>
public sealed class ParameterController
{
    private readonly IReadOnlyList<InputControl> inputs;

    internal ParameterController(IDeviceLink device, IReadOnlyList<InputControl> inputs, ServiceAccess service)
    {
        Device = device;
        this.inputs = inputs;
        Service = service;
    }

    public IDeviceLink Device { get; }

    /// <summary>Параметры устройства, по типу.</summary>
    public IReadOnlyList<ParameterModel> Parameters => Device.Device.Type.Parameters;

    /// <summary>Группы параметров.</summary>
    public IReadOnlyList<ParameterGroupModel> Groups => Device.Device.Type.ParameterGroups;

    /// <summary>Замок сервисных параметров.</summary>
    public ServiceAccess Service { get; }

    /// <summary>Параметр сейчас недоступен для записи только из‑за сервисного замка.</summary>
    public bool IsLocked(ParameterModel parameter) => parameter.Service && parameter.ProgramWritable && Service.OpenUntil is null;

    /// <summary>Текущее значение; <c>null</c> — данных снимка нет.</summary>
    public double? Value(ParameterModel parameter)
    {
        var state = Device.State;
        // Returns null when the state does not allow using data, so callers show "no data" instead
        // of a stale value.
        return state.CanUseData
            ? parameter.Read(state.Data!.Snapshot.Words, Device.Device.Type.ByteOrder)
            : null;
    }

    /// <summary>
    /// Почему запись параметров сейчас нельзя; <c>null</c> — можно.
    /// </summary>
    public string? WriteBlock => ControlGuards.ParameterBlock(Device.Device, Device.State);

    /// <summary>
    /// Почему записать <em>именно этот</em> параметр нельзя; <c>null</c> — можно.
    /// </summary>
    public string? BlockOf(ParameterModel parameter) => Block(parameter, Device.State, lease: null);

    /// <summary>Записать значение параметра; диапазон проверяется по модели.</summary>
    public async Task WriteAsync(ParameterModel parameter, double value, CancellationToken cancellationToken = default)
    {
        // Checks run from the cheapest and most specific to device-wide ones, and each failure
        // throws with its own message.
        if (!parameter.Writable) throw new ControlBlockedException($"Параметр «{parameter.Name}» только для чтения.");

        // Fields that are not program-writable are accepted only over a phone-role connection.
        if (!parameter.ProgramWritable && Device.State.Role != ConnectionRole.Phone)
            throw new ControlBlockedException($"«{parameter.Name}» — поле задания нагрузки для телефона (через модем); " +
                                              "программа задаёт нагрузку ступенями.");

        // Check returns a range message for a bad value and null for an accepted one.
        if (parameter.Check(value) is { } range) throw new ControlBlockedException($"«{parameter.Name}»: {range}");
        // BlockOf passes no lease, so any current holder of the input lock, including another
        // operation, blocks the write here.
        if (BlockOf(parameter) is { } block) throw new ControlBlockedException(block);
        if (IsLocked(parameter)) throw new ControlBlockedException(ServiceAccess.LockedText(parameter.Name));

        // Only remote-written parameters whose group maps to a known input take an input lease.
        // For all others the lease stays null.
        var input = parameter.Write == ParameterWrite.Remote ? InputOf(parameter) : null;
        // The lease is held until the method returns, covering the awaited command.
        using var lease = input is null
            ? null
            : input.Lock.TryAcquire($"изменяется параметр «{parameter.Name}»")
              ?? throw new ControlBlockedException($"Ввод «{input.Title}» занят: {input.Lock.Reason}.");
        // The previous value is read before the write so the journal text and fields can show the
        // change from old to new.
        var before = Value(parameter);
        var place = parameter.Group is { } group ? $"{group.Name} · {parameter.Name}" : parameter.Name;
        // Code-type parameters and parameters without a unit get no unit suffix.
        var suffix = parameter.IsCode || parameter.Unit.Length == 0 ? string.Empty : " " + parameter.Unit;
        var wasText = before is { } old ? parameter.Format(old) : "нет данных";
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // "R" with the invariant culture gives a round-trippable value that does not depend on the
        // operator's locale.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["parameter"] = parameter.Key,
            ["value"] = value.ToString("R", invariant)
        };
        if (before is { } oldValue) fields["previous"] = oldValue.ToString("R", invariant);

        await Device.ExecuteAsync(new DeviceCommand
        {
            Address = parameter.Address,
            Words = parameter.Encode(value, Device.Device.Type.ByteOrder),
            Kind = WriteKind.Parameter,
            Source = CommandSource.Operator,
            Action = $"параметр «{place}» → {parameter.Format(value)}{suffix}",
            DoneText = $"Оператор: параметр «{place}»: {wasText} → {parameter.Format(value)}{suffix}.",
            Title = Device.Device.Name,
            Target = SourceRef.Device(Device.Device.Id).ToString(),
            Fields = fields,
            Conditions = Conditions(parameter, lease)
        }, cancellationToken).ConfigureAwait(false);

        // Продлить окно записи можно только записью, которую прибор действительно принял.
        if (parameter.Service) Service.Touch();
    }

    /// <summary>
    /// Builds the conditions attached to the command, to be checked again separately from the
    /// checks at entry.
    /// </summary>
    private IReadOnlyList<CommandCondition> Conditions(ParameterModel parameter, ControlLock.Lease? lease)
    {
        var conditions = new List<CommandCondition>();
        // The service window can expire between entry and execution, so the lock is checked again.
        if (parameter.Service)
            conditions.Add(new LocalCondition(() => IsLocked(parameter) ? ServiceAccess.LockedText(parameter.Name) : null));
        // Parameters that are not remote-written need no load-control or input conditions.
        if (parameter.Write != ParameterWrite.Remote) return conditions;
        conditions.AddRange(CommandConditions.LoadControl(Device.Device.Type));
        var input = InputOf(parameter);
        // When a lease was taken, the input must still be held by that same lease.
        if (input is not null)
            conditions.Add(new LocalCondition(() =>
                input.ExternalLock is { } external ? external
                : input.Lock.IsHeldBy(lease) ? null
                : $"Ввод «{input.Title}» занят: {input.Lock.Reason ?? "другой процесс управления"}."));
        return conditions;
    }

    /// <summary>
    /// With no lease, any holder of the lock blocks. With a lease, only a different holder blocks.
    /// </summary>
    private string? Block(ParameterModel parameter, DeviceRuntimeState state, ControlLock.Lease? lease)
    {
        switch (parameter.Write)
        {
            case ParameterWrite.None:
                return $"Параметр «{parameter.Name}» только для чтения.";
            // A parameter writable by any means needs only the general parameter guard.
            case ParameterWrite.Any:
                return ControlGuards.ParameterBlock(Device.Device, state);
            // All other write modes are treated as load control: the device guard first, then the
            // external lock, then the input lock.
            default:
                if (ControlGuards.LoadControlBlock(Device.Device, state) is { } common) return common;
                var input = InputOf(parameter);
                if (input is null) return null;
                if (input.ExternalLock is { } external) return external;
                return lease is null
                    ? input.Lock.IsHeld ? $"Ввод «{input.Title}» занят: {input.Lock.Reason ?? "другой процесс управления"}." : null
                    : input.Lock.IsHeldBy(lease) ? null
                    : $"Ввод «{input.Title}» занят: {input.Lock.Reason ?? "другой процесс управления"}.";
        }
    }

    /// <summary>
    /// The input is matched by reference identity of the group's AUTO input, not by value. A
    /// parameter without a group or a matching input gets null.
    /// </summary>
    private InputControl? InputOf(ParameterModel parameter)
    {
        var input = parameter.Group?.AutoInput;
        return input is null ? null : inputs.FirstOrDefault(item => ReferenceEquals(item.Input, input));
    }
}

/// <summary>
/// Counts consecutive wrong service passwords and sets a pause after MaxFailures of them. Access is
/// serialised by sync, so concurrent checks count correctly.
/// </summary>
internal sealed class ServiceGate(
    string fingerprint,
    TimeProvider clock,
    MivoNia.Runtime.Journal.EventJournal journal)
{
    /// <summary>Неверных паролей подряд до паузы.</summary>
    public const int MaxFailures = 5;

    /// <summary>Пауза после неверных паролей.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMinutes(5);

    private readonly object sync = new();
    /// <summary>
    /// Wrong passwords since the last correct one or the last pause.
    /// </summary>
    private int failures;
    /// <summary>
    /// Null means no pause. An expired value is cleared lazily by PauseText.
    /// </summary>
    private DateTimeOffset? pausedUntil;

    public string Fingerprint { get; } = fingerprint;

    public TimeProvider Clock { get; } = clock;

    public MivoNia.Runtime.Journal.EventJournal Journal { get; } = journal;

    /// <summary>Почему пароль сейчас не проверяется; <c>null</c> — пауза кончилась.</summary>
    public string? PauseText()
    {
        lock (sync)
        {
            if (pausedUntil is not { } end) return null;
            var left = end - Clock.GetUtcNow();
            // An expired pause is cleared here, so the next call skips the time check.
            if (left <= TimeSpan.Zero) { pausedUntil = null; return null; }
            return $"Пять неверных паролей подряд — следующая попытка через {ServiceAccess.Minutes(left)} мин.";
        }
    }

    /// <summary>Зачесть проверку пароля; текст, если только что наступила пауза.</summary>
    public string? Register(bool correct, IDeviceLink device)
    {
        lock (sync)
        {
            // A correct password resets the series. Wrong ones return null until the fifth.
            if (correct) { failures = 0; return null; }
            if (++failures < MaxFailures) return null;
            // At the fifth failure the counter restarts from zero, so after the pause another five
            // wrong passwords are allowed.
            failures = 0;
            pausedUntil = Clock.GetUtcNow() + Pause;
        }

        // Серия неверных паролей пишется в журнал.
        Journal.Add(MivoNia.Runtime.Journal.JournalLevel.Warning, device.Device.Name,
            $"Пять неверных сервисных паролей подряд — пауза {Pause.TotalMinutes:0} мин.",
            SourceRef.Device(device.Device.Id).ToString());
        // The journal entry above is written outside the lock, and only when a pause begins.
        return $"Пять неверных паролей подряд — следующая попытка через {Pause.TotalMinutes:0} мин.";
    }
}

/// <summary>
/// Замок сервисных параметров функции АВТО.
/// </summary>
public sealed class ServiceAccess
{
    /// <summary>Сколько запись открыта после пароля или последней записи.</summary>
    public static readonly TimeSpan OpenTime = TimeSpan.FromMinutes(10);

    private readonly ServiceGate gate;
    private readonly IDeviceLink device;
    private readonly object sync = new();
    /// <summary>
    /// Null means service writes are closed. Past values are cleared lazily by OpenUntil.
    /// </summary>
    private DateTimeOffset? until;

    internal ServiceAccess(ServiceGate gate, IDeviceLink device)
    {
        this.gate = gate;
        this.device = device;
    }

    /// <summary>До какого момента записи разрешены; <c>null</c> — закрыты.</summary>
    public DateTimeOffset? OpenUntil
    {
        get
        {
            lock (sync)
            {
                // Expiry is applied on read, so IsLocked sees the window closed as soon as the
                // time passes.
                if (until is { } end && gate.Clock.GetUtcNow() >= end) until = null;
                return until;
            }
        }
    }

    /// <summary>Сколько ещё открыто записи; <c>null</c> — закрыто.</summary>
    public TimeSpan? Remaining => OpenUntil is { } end ? end - gate.Clock.GetUtcNow() : null;

    /// <summary>
    /// Ввести сервисный пароль. Проверка хэшем — открытого пароля в коде нет; проверка идёт
    /// на рабочем потоке. <c>null</c> — запись открыта, иначе текст отказа.
    /// </summary>
    public async Task<string?> OpenAsync(string password, CancellationToken cancellationToken = default)
    {
        // A paused gate refuses before any hash check, and an empty password is rejected without
        // counting as a failure.
        if (gate.PauseText() is { } blocked) return blocked;
        if (password.Length == 0) return "Введите пароль.";
        // The hash check runs on the thread pool. Cancellation stops it only if the task has not
        // started yet.
        var correct = await Task.Run(() => MivoNia.Core.Signing.ServicePassword.Verify(password, gate.Fingerprint), cancellationToken).ConfigureAwait(false);
        // The failure that starts a pause gets the pause text appended to it.
        if (gate.Register(correct, device) is { } failure) return "Неверный пароль. " + failure;
        if (!correct) return "Неверный пароль.";
        // A correct password opens the window for OpenTime from now, replacing any earlier end
        // time.
        lock (sync)
            until = gate.Clock.GetUtcNow() + OpenTime;
        gate.Journal.Add(MivoNia.Runtime.Journal.JournalLevel.Action, device.Device.Name,
            $"Оператор: открыта запись сервисных параметров ({OpenTime.TotalMinutes:0} мин после последней записи).", Target);
        return null;
    }

    public void Close()
    {
        lock (sync)
        {
            // Closing a window that is already closed or expired only clears the field and writes
            // no journal entry.
            if (until is not { } end || gate.Clock.GetUtcNow() >= end) { until = null; return; }
            until = null;
        }
        gate.Journal.Add(MivoNia.Runtime.Journal.JournalLevel.Action, device.Device.Name,
            "Оператор: запись сервисных параметров закрыта.", Target);
    }

    /// <summary>Удачная запись продлевает окно. Закрытого и истекшего не трогает.</summary>
    internal void Touch()
    {
        // Only a window that is still open is extended. For example, a write at minute 9 of 10
        // moves the end to 10 minutes after that write.
        lock (sync)
            if (until is { } end && gate.Clock.GetUtcNow() < end)
                until = gate.Clock.GetUtcNow() + OpenTime;
    }

    public static string LockedText(string name) =>
        $"«{name}» — сервисный параметр: запись — после сервисного пароля.";

    /// <summary>Минуты для текста: округление вверх, не меньше одной (1,2 → 2).</summary>
    public static int Minutes(TimeSpan left) => Math.Max(1, (int)Math.Ceiling(left.TotalMinutes - 1e-9));

    /// <summary>
    /// Journal target that identifies this device.
    /// </summary>
    private string Target => SourceRef.Device(device.Device.Id).ToString();
}
