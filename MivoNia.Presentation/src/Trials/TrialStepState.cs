/*
 * Six states valued zero to five; an unset TrialStepState field reads as Pending.
 */
namespace MivoNia.Presentation.Trials;

public enum TrialStepState
{
    Pending,
    Current,
    Done,
    Warning,
    Failed,
    Interrupted,
}
