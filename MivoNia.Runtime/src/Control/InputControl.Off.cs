/*
 * Removes the input's load with one write of a mask in which no step is on. It follows the same
 * blocking and lease rules as a manual toggle and adds an ExternalLock check at execution time.
 * After success the mask is stored as lastGroupMask, so toggles wait until the poll shows the
 * steps off.
 */
namespace MivoNia.Runtime.Control;

using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;
using MivoNia.Runtime.Devices;

public sealed partial class InputControl
{
    /// <summary>
    /// Снимает нагрузку с ввода одной командой: маска без включённых ступеней.
    /// </summary>
    public async Task SwitchOffAllAsync(CancellationToken cancellationToken = default)
    {
        string? blocked = ControlBlock;
        if (blocked is not null)
            throw new ControlBlockedException(blocked);
        ControlLock.Lease lease = Lock.TryAcquire("снятие нагрузки ввода")
            ?? throw new ControlBlockedException($"Ввод «{Title}» занят: {Lock.Reason}.");
        using (lease)
        {
            MarkManualCommand();
            // A fresh bool array is all false, so every step is off in the mask.
            uint[] mask = StepMask.FromStates(new bool[Input.StepCount]);
            DeviceCommand template = MaskCommand(mask, lease, CommandSource.Operator, "снятие нагрузки ввода");
            DeviceCommand command = template with
            {
                Conditions = [.. template.Conditions, new LocalCondition(() => ExternalLock)]
            };
            await Device.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
            // Stored only after ExecuteAsync succeeds, together with the time it was sent.
            lock (pendingSync)
                lastGroupMask = (mask, Clock.GetTimestamp());
        }
    }
}
