using System.Collections.Generic;
using MivoNia.Core;

namespace MivoNia.Presentation.States;

/// <summary>Recorded look of a single apparatus row.</summary>
public sealed record ApparatusRowLook(
    string Details,
    string EarthingText,
    Tone EarthingTone,
    string CurrentText,
    string StartCurrentText,
    string RemainText,
    IReadOnlyList<string> ActiveAlarms);
