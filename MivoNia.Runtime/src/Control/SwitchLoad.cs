/*
 * Builds one summary line of the steps switched on across the given sections. It counts the steps,
 * sums active power and splits reactive power by sign into inductive and capacitive parts. Returns
 * null when no data or no step is on.
 */
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Control;

/// <summary>
/// Сумма включённых ступеней по секциям — одинаковый текст для разных окон.
/// </summary>
internal static class SwitchLoad
{
    /// <summary><c>null</c> — данных снимка нет или включённых ступеней нет.</summary>
    public static string? Text(DeviceRuntimeState state, IEnumerable<StepSectionModel> sections)
    {
        if (!state.CanUseData) return null;
        return Text(state.Data!, sections);
    }

    /// <summary><c>null</c> — включённых ступеней нет.</summary>
    public static string? Text(DeviceData data, IEnumerable<StepSectionModel> sections)
    {
        var count = 0;
        long activeW = 0, markedVar = 0, implicitVar = 0;
        foreach (var section in sections)
            for (var step = section.FirstStep; step < section.FirstStep + section.StepCount; step++)
            {
                var input = section.Input;
                // Step numbers run from the section's FirstStep, and the same absolute index is
                // used for both the input's step state and its power tables.
                var state = data.Inputs[input.Index].Steps[step];
                if (!state.IsOn) continue;
                count++;
                activeW += input.StepActiveW[step];
                var var = input.StepReactiveVar[step];
                // A positive value is summed as inductive. A negative value is negated and summed
                // as capacitive.
                if (var > 0) markedVar += var;
                else implicitVar -= var;
            }

        if (count == 0) return null;

        var parts = new List<string>();
        // Active power is shown when it is non-zero, or when there is no reactive part, so a line
        // of 0 W is still produced.
        if (activeW > 0 || (markedVar == 0 && implicitVar == 0))
            parts.Add(Units.Power(activeW, LoadKind.Active));
        if (markedVar > 0) parts.Add(Units.Power(markedVar, LoadKind.Inductive) + LoadKinds.ToMark(LoadKind.Inductive));
        if (implicitVar > 0) parts.Add(Units.Power(implicitVar, LoadKind.Capacitive) + LoadKinds.ToMark(LoadKind.Capacitive));

        // Russian plural of "step": 1, 21 → "ступень"; 2–4, 22 → "ступени"; 5, 11–14 → "ступеней".
        return $"включено {count} {(count % 10 == 1 && count % 100 != 11 ? "ступень" : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14 ? "ступени" : "ступеней")}" +
               $" — {string.Join(", ", parts)}";
    }
}
