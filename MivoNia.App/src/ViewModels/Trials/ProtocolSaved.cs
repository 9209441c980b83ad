namespace MivoNia.App.ViewModels.Trials;

/// <summary>A protocol has been written.</summary>
/// <param name="Path">Where it was written.</param>
/// <param name="Warning">What needs a look before it is signed, when anything did.</param>
public sealed record ProtocolSaved(string Path, string Warning);
