using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One step of a trial program, with its level, approach, hold and checks already worded.</summary>
/// <param name="Number">The step's place in the program.</param>
/// <param name="Section">The section header the step belongs under.</param>
/// <param name="Caption">What the step does.</param>
/// <param name="Level">The level it drives to.</param>
/// <param name="Approach">How it gets there.</param>
/// <param name="Hold">How long it holds.</param>
/// <param name="Checks">What it is checked against.</param>
public sealed record TrialStepSummary(
    int Number,
    string Section,
    string Caption,
    string Level,
    string Approach,
    string Hold,
    string Checks)
{
    /// <summary>Reads one trial step into the row the table shows.</summary>
    public static TrialStepSummary From(int number, TrialStep step) => new(
        Number: number,
        Section: step.Section ?? string.Empty,
        Caption: step.Caption,
        Level: TrialProgramText.Level(step),
        Approach: TrialProgramText.Approach(step),
        Hold: TrialProgramText.Hold(step),
        Checks: TrialProgramText.Checks(step));
}
