using System.Security.Cryptography;

namespace MivoNia.Core.Signing;

/// <summary>
/// A developer/organisation key pair for signing register profiles; the §7 signing model — “подписывается
/// подписью разработчика или организации, в которую верит оперативное приложение”.
/// </summary>
/// <remarks>
/// The private key never travels as a plain value: it is persisted only inside a password-protected
/// <see cref="SigningKeyFile"/>. Dispose when done.
/// </remarks>
public sealed class SigningKey : IDisposable
{
    /// <summary>
    /// Internal, so code outside the assembly gets instances through SigningKeyFile.Open rather
    /// than wrapping any ECDsa.
    /// </summary>
    internal SigningKey(string keyId, ECDsa key)
    {
        KeyId = keyId;
        Key = key;
    }

    /// <summary>Identifier the application’s “Доверенные ключи подписи” list matches against.</summary>
    public string KeyId { get; }

    /// <summary>The P-256 key pair.</summary>
    internal ECDsa Key { get; }

    /// <summary>Base64 (SPKI, DER) of the public key — what a trusted-keys entry contains.</summary>
    public string PublicKeySpki => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>The public half, ready to be added to an app’s trusted set.</summary>
    public TrustedKey ToTrustedKey() => new(KeyId, PublicKeySpki);

    /// <summary>
    /// After disposal the key can no longer sign, and PublicKeySpki and ToTrustedKey can no longer
    /// export.
    /// </summary>
    public void Dispose() => Key.Dispose();
}
