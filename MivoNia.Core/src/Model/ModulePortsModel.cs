namespace MivoNia.Core.Model;

/// <summary>
/// Связи устройства: порт управления и общий порт.
/// </summary>
public sealed record ModulePortsModel(ModulePortModel Control, ModulePortModel Shared);
