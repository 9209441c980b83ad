namespace MivoNia.Cloud.Client;

/// <summary>Answer to a modem registration.</summary>
public sealed record ModemRegisterResponse(string ModemId, string Address, DateTime ServerTimeUtc);
