namespace MivoNia.Core.Signing;

/// <summary>
/// The outcome of verifying a profile's manufacturer signature; MIVONIA §7 (“подписанные профили”).
/// </summary>
public sealed record SignatureStatus(SignatureState State, string? KeyId, string Message)
{
    /// <summary>Whether the signed content is confirmed to be exactly what a trusted key signed.</summary>
    public bool IsValid => State == SignatureState.Valid;
}
