/*
 * Declares immutable records for profile listings, public profile requests and responses, program
 * releases and modem registration; they only hold values.
 */
namespace MivoNia.Cloud.Client;

/// <summary>
/// FileId and Size are value types, so each version always carries them, while the descriptive
/// fields may be null.
/// </summary>
public sealed record ProfileVersion(
    string Ide,
    string? Model,
    string? Version,
    DateTime? IssuedUtc,
    string? Fingerprint,
    string? SignedBy,
    int FileId,
    long Size);

public sealed record ProfilesResponse(IReadOnlyList<ProfileVersion> Profiles);

/// <summary>
/// Have defaults to null, so callers may omit it.
/// </summary>
public sealed record PublicProfileRequest(string Serial, string Ide, string? Have = null);

public sealed record PublicProfileResponse(
    string Ide,
    string? Model,
    string? Version,
    DateTime? IssuedUtc,
    string? Fingerprint,
    string FileName,
    string File,
    bool Unchanged = false);

/// <summary>Описание новой версии программы.</summary>
public sealed record ProgramRelease(string Version, string Edition, DateTime DateUtc, string Notes, string PageUrl);

/// <summary>Регистрация модема агентом.</summary>
public sealed record ModemRegisterRequest(string Code, string PublicKey, string Imei, string Model, string AgentVersion);
