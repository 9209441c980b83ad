namespace MivoNia.Cloud.Client;

/// <summary>The size and short identity a client discloses about one local file when
/// checking where the cloud's copy of it stands. <paramref name="Identity"/> and
/// <paramref name="Sha256"/> are present only where the consumer's probe counts them
/// cheap (cached bytes, the archive's content hash) — per file, never a directory walk;
/// the cloud compares what it is given and infers no other binding.</summary>
public sealed record FileProbe(string Key, CloudFileKind Kind, long Length, string? Identity = null, string? Sha256 = null);

/// <summary>The cloud's holding of a checked file: its validated contiguous prefix
/// <paramref name="Stored"/>, whether it is <paramref name="Complete"/>, and — once
/// computed for the full prefix — its SHA-256, so equal hashes prove byte-identity. A
/// key with no holding comes back all zero.</summary>
public sealed record FileState(string Key, long Stored, bool Complete, string Sha256);

/// <summary>
/// One request probes many files in a single round trip.
/// </summary>
public sealed record FileStatusRequest(IReadOnlyList<FileProbe> Files);

/// <summary>
/// Each state carries its Key, so results pair with probes by key rather than by position.
/// </summary>
public sealed record FileStatusResponse(IReadOnlyList<FileState> Files);

/// <summary>
/// An append reports only length and completion; no key or hash comes back here.
/// </summary>
public sealed record AppendResponse(long Stored, bool Complete);
