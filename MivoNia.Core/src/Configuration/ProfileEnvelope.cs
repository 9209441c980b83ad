/*
 * Holds a profile's format, optional format version, raw content bytes, signature and the line
 * where content starts.
 */
namespace MivoNia.Core.Configuration;

public sealed class ProfileEnvelope
{
    public string Format { get; init; } = null!;
    public int? FormatVersion { get; init; }
    public byte[] ContentBytes { get; init; } = null!;
    public SignatureDto Signature { get; init; } = null!;
    public int ContentLine { get; init; }
}
