using System;

namespace MivoNia.Cloud.Client;

/// Registration of one laptop with an account.
public sealed record RegisterRequest(string Email, string Password, string Code, string PublicKey,
    string Computer, string WindowsUser, string AppVersion);

/// <summary>
/// Server's answer to RegisterRequest. Under CloudJson its members are read from camelCase names
/// such as laptopId and serverTimeUtc.
/// </summary>
public sealed record RegisterResponse(string LaptopId, string Account, string Role, DateTime ServerTimeUtc);

/// One row of the account's laptop list. `LastUploadUtc` is null when no upload is recorded.
public sealed record LaptopInfo(string LaptopId, string Account, string Role, string Computer,
    string WindowsUser, DateTime RegisteredUtc, DateTime? LastUploadUtc);
