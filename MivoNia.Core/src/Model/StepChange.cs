using MivoNia.Core.Codes;

namespace MivoNia.Core.Model;

/// <summary>
/// One step's change of state between two reads of an input.
/// </summary>
public sealed record StepChange(int Input, int Step, StepState Before, StepState After,
    bool HiddenBefore, bool HiddenAfter)
{
    /// <summary>It has just moved to <see cref="StepState.On"/>.</summary>
    public bool SwitchedOn => Before != StepState.On && After == StepState.On;

    /// <summary>It has left <see cref="StepState.On"/> for something else: switched off, fault, no answer.</summary>
    public bool SwitchedOff => Before == StepState.On && After != StepState.On;

    /// <summary>
    /// Both states are available positions and they differ.
    /// </summary>
    public bool IsSwitching => StateTexts.IsAvailable(Before) && StateTexts.IsAvailable(After) && Before != After;

    /// <summary>The switcher has picked a fault that was not there before.</summary>
    public bool BecameFaulty => !IsFault(Before) && IsFault(After);

    /// <summary>The fault a switcher picked has been reset.</summary>
    public bool FaultCleared => IsFault(Before) && !IsFault(After);

    /// <summary>A device's link went up or down between reads: it is not the device's state that changed.</summary>
    public bool HiddenChanged => HiddenBefore != HiddenAfter;

    /// <summary>
    /// Whether <paramref name="state"/> lies beyond the switcher's regular states.
    /// </summary>
    public static bool IsFault(StepState state) => state > StepState.Hidden;
}
