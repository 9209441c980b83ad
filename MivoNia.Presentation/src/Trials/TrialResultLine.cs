using MivoNia.Core;

namespace MivoNia.Presentation.Trials;

/// <summary>One metric of a finished case: a caption, a value, the norm it is measured
/// against, the verdict with its tone, and an optional note.</summary>
public sealed record TrialResultLine(
    string Caption,
    string Value,
    string Norm,
    string Verdict,
    Tone Tone,
    string Note)
{
    /// <summary>True when the line carries a note.</summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);

    /// <summary>A value longer than twelve characters does not fit the narrow value column
    /// and wraps to a line of its own beneath the caption.</summary>
    public bool IsWide => Value.Length > 12;
}
