using MivoNia.Core;

namespace MivoNia.Presentation.Trials;

/// <summary>One row of the event journal: a running time, an event, the colour of its dot.</summary>
public sealed record TrialEventLine(
    string Time,
    string Kind,
    string Text,
    Tone Tone)
{ }
