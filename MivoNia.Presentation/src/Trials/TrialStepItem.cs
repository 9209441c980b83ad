using MivoNia.Core;

namespace MivoNia.Presentation.Trials;

/// <summary>One case of the running program, as the step column shows it.</summary>
public sealed record TrialStepItem(
    int Number,
    string Caption,
    string LevelText,
    string Section,
    TrialStepState State,
    string Note)
{
    /// <summary>
    /// True when the step carries a section caption; a null and an empty section both count as
    /// none.
    /// </summary>
    public bool HasSection => !string.IsNullOrEmpty(Section);

    /// <summary>True when a note is shown under the row.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>The Segoe Fluent glyph for the state.</summary>
    public string Icon => State switch
    {
        TrialStepState.Current => "\uE768",
        TrialStepState.Done => "\uE73E",
        TrialStepState.Warning => "\uE7BA",
        TrialStepState.Failed or TrialStepState.Interrupted => "\uE711",
        _ => "\uEA3A"
    };

    /// <summary>The colour of the badge, the border and the level text for the state.</summary>
    public Tone Tone => State switch
    {
        TrialStepState.Current => Tone.Accent,
        TrialStepState.Done => Tone.Success,
        TrialStepState.Warning => Tone.Warning,
        TrialStepState.Failed or TrialStepState.Interrupted => Tone.Danger,
        _ => Tone.Neutral
    };

    /// <summary>
    /// True only for a step not yet reached. Pending falls to the default branch of both switches
    /// above, so it takes the neutral tone and the fallback glyph.
    /// </summary>
    public bool IsPending => State == TrialStepState.Pending;
}
