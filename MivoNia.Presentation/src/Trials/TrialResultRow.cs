using System;
using System.Linq;
using System.Collections.Generic;
using MivoNia.Core;

namespace MivoNia.Presentation.Trials;

/// <summary>One result row of a case: the voltage and frequency figures, the verdict with its
/// tone, the metric lines and optional notes.</summary>
public sealed record TrialResultRow(
    string Number,
    string Caption,
    string TransientU,
    string RecoveryU,
    string TransientF,
    string RecoveryF,
    string SteadyU,
    string SteadyF,
    string Verdict,
    Tone Tone,
    IReadOnlyList<TrialResultLine> Lines,
    IReadOnlyList<string> Notes,
    int StepIndex,
    double StartS,
    double EndS)
{
    /// <summary>
    /// Notes must not be null, or this and NotesText throw. A list holding only empty strings still
    /// counts as having notes.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;
    /// <summary>The notes joined by line breaks; empty when there are none.</summary>
    public string NotesText => string.Join(Environment.NewLine, Notes);
}
