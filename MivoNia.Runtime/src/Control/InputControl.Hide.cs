/*
 * Lets the operator hide or show an input's steps by writing the input's hide mask, which is
 * separate from the switching mask. Hide commands run one at a time behind hideGate. Each one
 * builds the new mask from the last polled hide words, overlaid with hides that were sent but not
 * yet confirmed, so it does not erase them. After a successful write it stores its own pending
 * entry, so IsHidden and later commands see the change before a poll shows it. PruneHidden drops
 * an entry when the session changes, when PendingTimeout passes, or when the poll shows the same
 * state. All this state is guarded by the class-wide pendingSync.
 */
namespace MivoNia.Runtime.Control;

using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;
using MivoNia.Runtime.Devices;

public sealed partial class InputControl
{
    /// <summary>Причина, по которой скрытие ступеней сейчас запрещено (<c>null</c> — разрешено).</summary>
    public string? HideBlock => Input.HideMask is null
        ? $"У ввода «{Title}» нет маски скрытия ступеней."
        : ControlGuards.ParameterBlock(Device.Device, Device.State) ?? ExternalLock;

    /// <summary>Ступень скрыта оператором — с учётом ещё не подтверждённых опросом команд скрытия.</summary>
    public bool IsHidden(int stepIndex)
    {
        // State is read once, so the data and the session used for pruning come from the same
        // snapshot.
        DeviceRuntimeState state = Device.State;
        InputData? data = state.Data?.Inputs[Input.Index];
        // Without polled data no step counts as hidden.
        if (data is null)
            return false;
        lock (pendingSync)
        {
            // Stale entries are pruned first, so an expired or confirmed entry cannot hide the
            // polled value.
            PruneHidden(data, state.Session);
            // An unconfirmed command wins over the poll. For example, if a hide was sent but the
            // poll still shows the step visible, the result is true.
            return pendingHides.TryGetValue(stepIndex, out PendingHide? pending)
                ? pending.Hidden
                : data.HiddenByOperator[stepIndex];
        }
    }

    /// <summary>Оператор скрывает/показывает ступень на панели ввода: запись маски скрытия ступеней.</summary>
    public async Task SetStepHiddenAsync(int stepIndex, bool hidden, CancellationToken cancellationToken = default)
    {
        // The unsigned cast also rejects negative indexes: -1 becomes a huge value that is never
        // below StepCount.
        if ((uint)stepIndex >= Input.StepCount)
            throw new ArgumentOutOfRangeException(nameof(stepIndex));
        // The block is checked before waiting on the gate, so a forbidden request fails at once
        // with its reason as the message.
        string? blocked = HideBlock;
        if (blocked is not null)
            throw new ControlBlockedException(blocked);

        // A null HideBlock means HideMask was set when it was checked.
        InputMaskModel mask = Input.HideMask!;
        // Команды скрытия выполняются по одной: каждая строит маску поверх предыдущей.
        await hideGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The finally block releases the gate on every exit: the early return, any throw, and
        // cancellation of ExecuteAsync.
        try
        {
            DeviceRuntimeState state = Device.State;
            InputData? data = state.Data?.Inputs[Input.Index];
            if (data?.HideWords is not { } current)
                throw new ControlBlockedException($"Нет данных ввода «{Title}».");
            // Маска строится из прочитанной с наложением ещё не подтверждённых скрытий, чтобы не затереть их.
            uint[] logical = current.ToArray();
            // The lock is held only while pending entries are pruned and overlaid, not across the
            // device write.
            lock (pendingSync)
            {
                PruneHidden(data, state.Session);
                // Pending entries are placed at their StepBits positions, the same mapping used
                // for the requested step below.
                foreach ((int index, PendingHide pending) in pendingHides)
                    SetBit(logical, Input.StepBits[index], pending.Hidden);
            }
            // The test runs after the overlay, so repeating a request that is still pending
            // returns without writing anything.
            if (StepMask.IsSet(logical, Input.StepBits[stepIndex]) == hidden)
                return;      // уже в нужном состоянии
            SetBit(logical, Input.StepBits[stepIndex], hidden);

            string caption = Input.StepCaption(stepIndex);
            StepSectionModel section = Input.SectionOf(stepIndex);
            Dictionary<string, string> fields = new(StringComparer.Ordinal)
            {
                ["input"] = Input.Id,
                ["step"] = Input.StepNumber(stepIndex).ToString(CultureInfo.InvariantCulture),
                ["hidden"] = hidden ? "1" : "0"
            };
            // The section id is added only for inputs that have sections; otherwise the field is
            // absent.
            if (Input.HasSections)
                fields["section"] = section.Id;
            // Besides the mask words, the command carries two conditions. ExternalLock is read
            // again through a lambda. RegistersEqual holds a copy of the hide mask registers taken
            // from the snapshot that was just read, together with the message used when they no
            // longer match.
            DeviceCommand command = new()
            {
                Address = mask.Address,
                Words = StepMask.Encode(logical, mask, Device.Device.Type.ByteOrder),
                Kind = WriteKind.Parameter,
                Source = CommandSource.Operator,
                Action = hidden ? "скрытие " + Genitive(caption) : "возврат " + Genitive(caption),
                DoneText = $"Оператор: {caption} {(hidden ? "скрыта" : "возвращена")}.",
                Title = Title,
                Target = Reference.ToString(),
                Fields = fields,
                Session = state.Session,
                Conditions =
                [
                    new LocalCondition(() => ExternalLock),
                    new RegistersEqual(mask.Address, state.Data!.Snapshot.Words.Slice(mask.Address, mask.RegisterCount).ToArray(),
                        null, "Маска скрытия ступеней изменилась после чтения — команда не отправлена, повторите.")
                ]
            };
            // The pending entry is stored only after ExecuteAsync returns. If it throws, nothing
            // is recorded and the poll stays authoritative.
            await Device.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
            lock (pendingSync)
                pendingHides[stepIndex] = new PendingHide(hidden, state.Session, Clock.GetTimestamp());
        }
        finally
        {
            hideGate.Release();
        }
    }

    /// <summary>
    /// Callers hold pendingSync. The loop walks a copy, so entries can be removed while it runs.
    /// </summary>
    private void PruneHidden(InputData data, long session)
    {
        foreach ((int index, PendingHide pending) in pendingHides.ToArray())
        {
            // An entry is removed when it belongs to another session, when it is older than
            // PendingTimeout, or when the polled bit already equals the requested state.
            if (pending.Session != session || Clock.GetElapsedTime(pending.At) > PendingTimeout ||
                data.HiddenByOperator[index] == pending.Hidden)
                pendingHides.Remove(index);
        }
    }

    /// <summary>
    /// Word is bit / 32 and bit position is bit % 32. For example, bit 37 touches word 1 with mask
    /// 1u &lt;&lt; 5 = 0x20, and the other bits stay unchanged.
    /// </summary>
    private static void SetBit(uint[] mask, int bit, bool value)
    {
        if (value)
            mask[bit / 32] |= 1u << (bit % 32);
        else
            mask[bit / 32] &= ~(1u << (bit % 32));
    }

    /// <summary>
    /// Only a caption that starts with "ступень" is changed: "ступень 3" becomes "ступени 3". Any
    /// other caption is returned as it is.
    /// </summary>
    private static string Genitive(string caption) => caption.StartsWith("ступень", StringComparison.Ordinal)
        ? "ступени" + caption["ступень".Length..]
        : caption;

    /// <summary>Скрытие или возврат ступени, ещё не подтверждённые опросом прибора.</summary>
    private sealed record PendingHide(bool Hidden, long Session, long At);

    /// <summary>
    /// Initial and maximum count are both 1, so only one hide command builds and writes a mask at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim hideGate = new(1, 1);

    /// <summary>
    /// Keyed by step index, and read and written only under pendingSync.
    /// </summary>
    private readonly Dictionary<int, PendingHide> pendingHides = [];
}
