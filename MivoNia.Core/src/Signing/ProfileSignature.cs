using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MivoNia.Core.Configuration;

namespace MivoNia.Core.Signing;

/// <summary>
/// A P-256 (ES256) signature over a profile's content bytes; MIVONIA §7 (manufacturer-signed profiles).
/// </summary>
/// <remarks>
/// The wire form is the IEEE P1363 concatenation <c>r || s</c> (64 bytes), which is what JOSE and WebCrypto produce too.
/// </remarks>
public static partial class ProfileSignature
{
    /// <summary>The only accepted signature algorithm.</summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// Signing and verifying must both use this fixed 64-byte r||s form. A DER-encoded signature
    /// checked under this format does not verify.
    /// </summary>
    private const DSASignatureFormat WireFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    /// <summary>Whether <paramref name="keyId"/> is an acceptable key identifier (1–64 of <c>[A-Za-z0-9._-]</c>).</summary>
    public static bool IsValidKeyId(string? keyId) => keyId is not null && KeyIdRegex().IsMatch(keyId);

    /// <summary>Signs the content bytes with a developer/organisation key; returns the embeddable DTO.</summary>
    public static SignatureDto Sign(ReadOnlySpan<byte> contentBytes, SigningKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The same ProfileFile.SignedMessage wrapping is applied in VerifyBytes. Signing the bare
        // content bytes here would make every verification fail.
        byte[] raw = key.Key.SignData(ProfileFile.SignedMessage(contentBytes), HashAlgorithmName.SHA256, WireFormat);
        return new SignatureDto { KeyId = key.KeyId, Algorithm = Algorithm, Value = Convert.ToBase64String(raw) };
    }

    /// <summary>
    /// Verifies an envelope's embedded signature against the application’s trusted keys; MIVONIA §7. Never
    /// throws: a malformed signature block is itself reported as <see cref="SignatureState.Malformed"/>.
    /// The envelope must carry its exact file bytes (<see cref="ProfileEnvelope.ContentBytes"/>), otherwise
    /// the signature cannot be checked and the profile is treated as <see cref="SignatureState.Malformed"/>.
    /// </summary>
    public static SignatureStatus Verify(ProfileEnvelope envelope, IEnumerable<TrustedKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        SignatureDto? signature = envelope.Signature;
        // A blank or whitespace-only value counts as unsigned (Missing), not Malformed.
        if (signature is null || string.IsNullOrWhiteSpace(signature.Value))
        {
            return new SignatureStatus(SignatureState.Missing, KeyId: null, "Профиль не подписан.");
        }
        // This comes after the Missing test, so an unsigned profile without bytes still reports
        // Missing.
        if (envelope.ContentBytes is null)
        {
            return new SignatureStatus(SignatureState.Malformed, signature.KeyId, "Отсутствует подписываемое содержимое.");
        }
        // The comparison is ordinal and case-sensitive, so "es256" is reported as Malformed.
        if (!string.Equals(signature.Algorithm, Algorithm, StringComparison.Ordinal))
        {
            return new SignatureStatus(
                SignatureState.Malformed,
                signature.KeyId,
                $"Неизвестный алгоритм подписи «{signature.Algorithm}». Ожидается {Algorithm}.");
        }

        // The first entry with a matching KeyId wins, and later duplicates are ignored. The lookup
        // precedes Base64 decoding, so an unknown key with a garbage value reports UnknownKey.
        TrustedKey? key = trustedKeys.FirstOrDefault(item => string.Equals(item.KeyId, signature.KeyId, StringComparison.Ordinal));
        if (key is null)
        {
            return new SignatureStatus(
                SignatureState.UnknownKey,
                signature.KeyId,
                $"Профиль подписан ключом «{signature.KeyId}», которого нет в списке доверенных ключей приложения.");
        }

        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(signature.Value);
        }
        catch (FormatException)
        {
            return new SignatureStatus(SignatureState.Malformed, signature.KeyId, "Значение подписи не является Base64.");
        }

        // A trusted key whose bytes fail to import also comes back false, so it surfaces as
        // Invalid rather than Malformed.
        bool valid = VerifyBytes(envelope.ContentBytes, raw, key);
        return valid
            ? new SignatureStatus(SignatureState.Valid, signature.KeyId, $"Подпись верна (ключ «{signature.KeyId}»).")
            : new SignatureStatus(SignatureState.Invalid, signature.KeyId, "Подпись не совпадает: содержимое профиля изменено после подписания.");
    }

    /// <summary>Raw check of a signature over content bytes against one trusted key.</summary>
    public static bool VerifyBytes(ReadOnlySpan<byte> contentBytes, ReadOnlySpan<byte> signature, TrustedKey key)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(key.PublicKeyBytes, out _);
        }
        catch (CryptographicException)
        {
            return false;
        }
        // Only 256-bit keys verify; a trusted key on another curve always yields false.
        if (ecdsa.KeySize != 256)
        {
            return false;
        }
        return ecdsa.VerifyData(ProfileFile.SignedMessage(contentBytes), signature, HashAlgorithmName.SHA256, WireFormat);
    }

    [GeneratedRegex("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyIdRegex();
}
