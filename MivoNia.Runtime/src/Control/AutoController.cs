/*
 * Controls the AUTO function of one input: it reports why a write is refused, switches AUTO on or
 * off with a command, and reads or writes the setpoint the device reports as active. Switching
 * AUTO holds the input lock for the whole command. Setpoint writes go through ParameterController,
 * which applies its own checks and takes its own lease when needed. The active number arrives
 * 1-based in the input data but is shown to the operator counted from zero.
 */
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;

namespace MivoNia.Runtime.Control;

/// <summary>
/// Управление функцией АВТО: включение и отключение на выбранном вводе, чтение действующей
/// уставки. Номер действующей уставки в тексте для оператора показывается счётом с нуля.
/// </summary>
public sealed class AutoController
{
    private readonly InputControl input;
    private readonly ParameterController parameters;

    internal AutoController(InputControl input, AutoModel model, ParameterController parameters)
    {
        this.input = input;
        this.parameters = parameters;
        Model = model;
    }

    public AutoModel Model { get; }

    public AutoData? Data => input.Data?.Auto;

    public string? WriteBlock
    {
        get
        {
            // Reasons are checked in a fixed order: an external lock on the input first, then the
            // device guard. The guard is the load-control check when the AUTO flag is written
            // remotely, and the general parameter check otherwise.
            var explicitReason = input.ExternalLock
                                 ?? (Model.On.Write == ParameterWrite.Remote
                                     ? ControlGuards.LoadControlBlock(input.Device.Device, input.Device.State)
                                     : ControlGuards.ParameterBlock(input.Device.Device, input.Device.State));
            if (explicitReason is not null) return explicitReason;
            // A busy input lock is reported only when no stronger reason exists, and it names the
            // current holder's reason.
            return input.Lock.IsHeld
                ? $"Ввод «{input.Title}» занят: {input.Lock.Reason}."
                : null;
        }
    }

    public int ActiveNumber
    {
        get
        {
            var number = Data?.ActiveNumber;
            // An absent or out-of-range number falls back to 1. With 3 setpoints, a reported 5 or
            // a null gives 1, so ActiveSetpoint is the first setpoint rather than an index error.
            return number is >= 1 && number <= Model.Setpoints.Count ? number.Value : 1;
        }
    }

    /// <summary>Уставка, действующая сейчас.</summary>
    public ParameterModel ActiveSetpoint => Model.Setpoints[ActiveNumber - 1];

    /// <summary>
    /// Включение и отключение функции АВТО на этом вводе — через блокировку ввода.
    /// </summary>
    public async Task SetAutoAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var block = WriteBlock;
        if (block is not null) throw new ControlBlockedException(block);

        // The lease is released when the method returns, after the awaited command finishes. If
        // another process holds the lock, the write is refused instead of waiting.
        using var lease = input.Lock.TryAcquire(enabled ? "включается режим АВТО" : "отключается режим АВТО")
                          ?? throw new ControlBlockedException($"Ввод «{input.Title}» занят: {input.Lock.Reason}.");
        input.MarkManualCommand();
        var type = input.Device.Device.Type;
        var conditions = new List<CommandCondition>();
        if (Model.On.Write == ParameterWrite.Remote) conditions.AddRange(CommandConditions.LoadControl(type));
        // This condition is evaluated again later, separately from the check at entry. It fails if
        // an external lock appeared or if this lease no longer holds the input lock.
        conditions.Add(new LocalCondition(() =>
        {
            if (input.ExternalLock is { } external) return external;
            return input.Lock.IsHeldBy(lease)
                ? null
                : $"Ввод «{input.Title}» занят: {input.Lock.Reason}.";
        }));

        await input.Device.ExecuteAsync(new DeviceCommand
        {
            Address = Model.On.Address,
            Words = Model.On.Encode(enabled ? 1 : 0, type.ByteOrder),
            Kind = WriteKind.Control,
            Source = CommandSource.Operator,
            Action = enabled ? "включение режима АВТО" : "отключение режима АВТО",
            DoneText = enabled ? "Оператор: режим АВТО включён." : "Оператор: режим АВТО отключён.",
            Title = input.Title,
            Target = input.Reference.ToString(),
            Fields = new Dictionary<string, string>(StringComparer.Ordinal) { ["auto"] = enabled ? "1" : "0" },
            Conditions = conditions
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Действующий номер пришёл и попадает в список уставок (или уставка всего одна).
    /// </summary>
    public bool IsActiveKnown
    {
        get
        {
            var number = Data?.ActiveNumber;
            // With a single setpoint there is nothing to choose between, so a missing or
            // out-of-range number still counts as known.
            return Model.Setpoints.Count == 1 || number is >= 1 && number <= Model.Setpoints.Count;
        }
    }

    public string? ActiveProblem
    {
        get
        {
            if (IsActiveKnown) return null;
            var number = Data?.ActiveNumber;
            // The reported number is shifted to zero-based for the text. For example, a PLC value
            // of 4 with 3 setpoints reads as setpoint 3 of numbers 0…2.
            return number is null
                ? "Номер действующей уставки АВТО — нет данных."
                : $"ПЛК сообщает номер действующей уставки АВТО {(number.Value - 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                  $"(счёт с 0) — такой уставки нет: уставок {Model.Setpoints.Count}, номера 0…{Model.Setpoints.Count - 1}.";
        }
    }

    /// <summary>Почему действующую уставку сейчас нельзя изменить; <c>null</c> — можно.</summary>
    public string? SetpointBlock
    {
        get
        {
            var problem = ActiveProblem;
            // The per-parameter block from ParameterController applies only once the active
            // setpoint is known. Otherwise the problem text explains why no setpoint is chosen.
            return problem is null ? parameters.BlockOf(ActiveSetpoint) : problem + " Какую уставку править, неизвестно — уставки можно изменить во вкладке «АВТО».";
        }
    }

    /// <summary>Записать значение в действующую уставку АВТО.</summary>
    public Task WriteSetpointAsync(double kw, CancellationToken cancellationToken = default)
    {
        var problem = ActiveProblem;
        if (problem is not null) throw new ControlBlockedException(problem + " Какую уставку править, неизвестно — уставки можно изменить во вкладке «АВТО».");
        // Range, lock, service and input-lease checks all happen inside
        // ParameterController.WriteAsync.
        return parameters.WriteAsync(ActiveSetpoint, kw, cancellationToken);
    }
}
