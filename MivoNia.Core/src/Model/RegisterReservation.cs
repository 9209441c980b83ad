using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Зарезервированный диапазон регистров с названием и владельцем.
/// </summary>
public sealed record RegisterReservation(
    AddressRange Range,
    string Title,
    string OwnerPath);
