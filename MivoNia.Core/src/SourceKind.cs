/*
 * Lists the kinds of source a piece of data can come from.
 */
namespace MivoNia.Core;

/// <summary>Источник данных.</summary>
public enum SourceKind
{
    Alarms,
    Device,
    Input,
    Group,
    Scheme,
    Health,
    Meter,
}
