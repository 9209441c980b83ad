/*
 * Immutable row describing one addressed parameter with value, unit and group.
 */
namespace MivoNia.App.Services;
public sealed record ParameterSetRow(int Address, string Name, string Value, string Unit, string Text, string Group);
