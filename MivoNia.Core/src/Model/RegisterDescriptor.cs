using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Типизированное описание одного регистра.
/// </summary>
public sealed record RegisterDescriptor(
    string Key,
    string Title,
    string Group,
    int Address,
    RegisterType Type,
    bool Writable,
    RegisterRole Role,
    double Scale,
    string Unit,
    ValueKind Kind,
    string OwnerPath)
{
    public int Width => RegisterTypes.Width(Type);

    /// <summary>
    /// Inclusive last address: Address 100 with width 2 gives End 101.
    /// </summary>
    public int End => Address + Width - 1;

    public AddressRange Range => new(Address, Width);

    public bool IsParameter { get; init; }

    /// <summary>
    /// Имя перечисления для значений вида <see cref="ValueKind.Enum"/>.
    /// </summary>
    public string? Enum { get; init; }
}
