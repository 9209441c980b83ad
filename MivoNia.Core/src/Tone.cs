/*
 * Lists display tones, from none and neutral to warning and danger.
 */
namespace MivoNia.Core;

/// <summary>Оттенок отображения.</summary>
public enum Tone
{
    None,
    Neutral,
    Info,
    Success,
    Warning,
    Danger,
    Accent,
}
