namespace MivoNia.Cloud.Client;

/// <summary>The ides the client wants a profile for.</summary>
public sealed record ProfilesRequest(IReadOnlyList<string> Ides);
