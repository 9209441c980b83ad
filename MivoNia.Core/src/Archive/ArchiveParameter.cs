/*
 * Describes one archive value to show: where it is read from (register address, type and scale,
 * channel index, or online-flag names) and how it is labelled. Caption adds the unit after a
 * comma, and Display prefixes register parameters with their address.
 */
using MivoNia.Core.Registers;

namespace MivoNia.Core.Archive;

public sealed record ArchiveParameter(
    string Key,
    string Title,
    string Group,
    string Unit,
    ArchiveParameterKind Kind,
    int Address = 0,
    RegisterType Type = RegisterType.U16,
    double Scale = 1,
    string? ValueKind = null,
    int Channel = -1,
    IReadOnlyList<string>? Names = null)
{
    public string Caption => Unit.Length == 0 ? Title : $"{Title}, {Unit}";

    public string Display => Kind == ArchiveParameterKind.Register
        ? $"{Address} · {Caption}"
        : Caption;

    public bool IsBits => Kind == ArchiveParameterKind.Register && RegisterTypes.IsBits(Type);

    public bool IsCode => ValueKind is not null && ValueKind != "Number" && !IsBits;
}
