namespace MivoNia.Core.Model;

/// <summary>
/// Последовательный порт устройства.
/// </summary>
public sealed record ModulePortModel(int Port, int ConnectionsAddress);
