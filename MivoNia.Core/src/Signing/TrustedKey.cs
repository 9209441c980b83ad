namespace MivoNia.Core.Signing;

/// <summary>
/// One entry of the application's trusted signing keys: the key id a signature names and the
/// public key as Base64 (SPKI, DER), as <see cref="SigningKey.PublicKeySpki"/> exports it.
/// </summary>
public sealed record TrustedKey(string KeyId, string PublicKeySpki)
{
    /// <summary>
    /// The SPKI bytes; empty when the text is not Base64, so the import in
    /// <see cref="ProfileSignature.VerifyBytes"/> fails and the key verifies nothing.
    /// </summary>
    public byte[] PublicKeyBytes
    {
        get
        {
            var buffer = new byte[PublicKeySpki.Length];
            return Convert.TryFromBase64String(PublicKeySpki, buffer, out int written) ? buffer[..written] : [];
        }
    }
}
